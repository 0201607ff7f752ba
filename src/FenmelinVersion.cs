using System.Reflection;

namespace _500082_MarsDataDownloadTool
{
    /// <summary>
    /// Version of this program, shown in the corner of the form.
    /// </summary>
    public static class FenmelinVersion
    {
        public static string GetVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
    }
}
