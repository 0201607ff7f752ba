/*
 * Takes a device IP address, validates and pings it, then reads the device's /pictures/ HTML
 * listing for date-named links and, inside each, for .json and .png file links.
 * downloadButton_Click drives the flow: getImagesFromUrl builds a map from local day folder to
 * file URLs, DownloadFiles walks each day's URLs one at a time through getWebFile, and each
 * download's completion handler adds the file to a password-protected inner zip and deletes the
 * local copy. A shared byte budget, BytesRemaining guarded by Sync, is reset on each click,
 * reduced as files are zipped, and checked before each day and each file so the run can stop
 * early. Unless the run is cancelled, the inner zip is then wrapped in a timestamped outer zip
 * split into segments of maxZipFileSizeMb. The cancel button cancels the CancellationTokenSource
 * that the loops and the completion handlers check.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Net;
using HtmlAgilityPack;
using Ionic.Zip;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Linq;
using _500082_MarsDataDownloadTool.Properties;
using HtmlDocument = HtmlAgilityPack.HtmlDocument;

namespace _500082_MarsDataDownloadTool
{
    public partial class MarsDataDownloadTool : Form
    {
        private bool userCancel = false;
        /// <summary>
        /// Replaced with a fresh source on each download click, so a cancel from an earlier run
        /// does not carry into the next one; cancelButton_Click cancels whichever source is
        /// current.
        /// </summary>
        private CancellationTokenSource cts;
        
        public MarsDataDownloadTool()
        {
            InitializeComponent();

            firmwareVersionLabel.Text = FenmelinVersion.GetVersion();

            // Size limits come from application settings; if reading them throws, the same 200 MB
            // segment size and 500 MB total are used instead.
            try
            {
                maxZipFileSizeMb = Settings.Default.MaxZipSizeMb;
                maxTotalFileSizeMb = Settings.Default.MaxTotalSizeMb;
            }
            catch (Exception)
            {
                maxZipFileSizeMb = 200;
                maxTotalFileSizeMb = 500;
            }
            cts = new CancellationTokenSource();
        }
        /// <summary>
        /// Prefix of the user-facing zip; the click handler appends a timestamp and ".zip".
        /// </summary>
        private string zipFileName = "MarsSupportFiles";
        /// <summary>
        /// Captured when the form is created; day folders are built beneath it, and it is stripped
        /// from those paths to get the folder names used inside the zip.
        /// </summary>
        private string defaultlocation = Directory.GetCurrentDirectory();
        /// <summary>
        /// Segment size in MB for the split output of the outer zip.
        /// </summary>
        private int maxZipFileSizeMb = 200;
        /// <summary>
        /// Total budget in MB, loaded into BytesRemaining at the start of each run.
        /// </summary>
        private int maxTotalFileSizeMb = 500;

        /// <summary>
        /// Downloads one URL into localDir under a renamed extension. The completion handler it
        /// attaches zips the file into zipname under the folder given by path. Any exception is
        /// swallowed, so one failed file does not stop the caller's loop.
        /// </summary>
        private async Task getWebFile(string localDir, string url, string path, string zipname, CancellationToken ct)
        {
            try
            {
                // Example: a URL ending "/a.json" is saved as "a.atono1", and one ending "/b.png"
                // as "b.atono2"; any other ending returns without downloading.
                var responseFileName = Path.GetFileName(url);
                if (url.EndsWith(".json"))
                {
                    responseFileName = responseFileName.Replace(".json", ".atono1");
                }
                else if (url.EndsWith(".png"))
                {
                    responseFileName = responseFileName.Replace(".png", ".atono2");
                }
                else
                {
                    return;
                }

                // Checked before the folder is created, so a cancelled or full run makes no
                // further requests.
                if (ct.IsCancellationRequested || ZipFull())
                {
                    return;
                }

                Directory.CreateDirectory(localDir);
                using (WebClient client = new WebClient())
                {
                    Interlocked.Increment(ref count);
                    // The handler captures this file's local path, its folder inside the zip and
                    // the token, so each download zips only its own file.
                    client.DownloadFileCompleted += DownloadFileCompleted(Path.Combine(localDir, responseFileName), path, zipname, ct);
                    await client.DownloadFileTaskAsync(url, Path.Combine(localDir, responseFileName));
                }
            }
            catch (Exception ex)
            {
            }
        }
        static int count = 1;

        void OnDownloadCompleted(object sender, AsyncCompletedEventArgs e)
        {
            Console.WriteLine(((WebClient)sender).QueryString["fileName"]);
        }

        /// <summary>
        /// Builds a completion handler for one file. On a download error it shows a message and
        /// returns, leaving the local file in place. Otherwise, unless cancelled, it adds the file
        /// to the inner zip, saves, and charges the file's length against the byte budget. In both
        /// of those cases the local copy is then deleted.
        /// </summary>
        public AsyncCompletedEventHandler DownloadFileCompleted(string filename, string zipdir, string zipfile, CancellationToken ct)
        {
            return new AsyncCompletedEventHandler((sender, e) =>
            {
                if (e.Error != null)
                {
                    //show popup if connection failure occurs
                    MessageBox.Show("Communication Error.  Please check ethernet connection and/or device status.", "Communication Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                if (!ct.IsCancellationRequested)
                {
                    // Opening by file name reads an existing archive or starts a new one, so
                    // successive handlers append to the same inner zip.
                    using (ZipFile zip = new ZipFile(zipfile))
                    {
                        zip.Password = "INNER_ZIP_PASSWORD_PLACEHOLDER";
                        zip.AddFile(filename, zipdir);
                        zip.Save();
                        // The length is that of the uncompressed local file, so the budget counts
                        // downloaded bytes, not compressed ones.
                        var fi = new FileInfo(filename);
                        ZippedFileAdded(fi.Length);
                    }
                }
                File.Delete(filename);
            });
        }

        //size of file in bytes
        private long BytesRemaining = 500 * 1024 * 1024;  //current file size max 500 MB
        /// <summary>
        /// Guards BytesRemaining, which both the completion handlers and the click handler's loop
        /// read or write.
        /// </summary>
        private object Sync = new object();

        /// <summary>
        /// The budget may go below zero, because the file that crosses the limit is still added in
        /// full; ZipFull treats any value of zero or less as full.
        /// </summary>
        private void ZippedFileAdded(long size)
        {
            lock (Sync)
            {
                BytesRemaining -= size;
                try
                {
                    File.AppendAllText(@"c:\fenmelin\log.txt", $"Zip File Added {size} Remaining {BytesRemaining}" + Environment.NewLine);
                }
                catch (IOException)
                {
                    // No log is written where its folder does not exist.
                }
            }
        }

        /// <summary>
        /// Example: with 1 MB left, a 3 MB file is still zipped, leaving -2 MB; this check then
        /// stops every later day and file.
        /// </summary>
        private bool ZipFull()
        {
            lock (Sync)
            {
                return BytesRemaining <= 0;
            }
        }

        /// <summary>
        /// Multiplying by a long keeps the result from overflowing int for budgets above 2047 MB.
        /// Example: 500 gives 524,288,000 bytes.
        /// </summary>
        private void SetBytesRemaining(int mb)
        {
            lock (Sync)
            {
                BytesRemaining = mb * 1024L * 1024;
            }
        }

        /// <summary>
        /// The in-zip folder is filedir with defaultlocation removed, so each day's files sit under
        /// their day folder name inside the archive.
        /// </summary>
        private async Task DownloadFiles(string filedir, IEnumerable<string> urlList, string defaultlocation, string zipname, CancellationToken ct)
        {
            // Descending order puts names that sort later first; because the loop stops when the
            // budget runs out, those are the files kept.
            urlList = urlList.OrderByDescending(s => s);
            foreach (var url in urlList)
            {
                if (ZipFull())
                {
                    break;
                }
                await getWebFile(filedir, url, filedir.Replace(defaultlocation, ""), zipname, ct);
            }
        }

        /// <summary>
        /// The whole run happens on the UI thread. Awaits and DoEvents calls let the Cancel button
        /// be clicked between downloads.
        /// </summary>
        private async void downloadButton_Click(object sender, EventArgs e)
        {
            try
            {
                // A new source for this run, so a cancel from the previous run does not apply
                // here.
                cts = new CancellationTokenSource();
                // The budget is reset before validation, so every run starts from the full
                // configured total.
                SetBytesRemaining(maxTotalFileSizeMb);
                statusLabel.Text = "";

                //validate ip address
                if (!validIp(IpAddressTextBox.Text))
                {
                    MessageBox.Show("Please enter a valid Mars Ip Address", "Invalid Ip Address", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                var marsIp = IpAddressTextBox.Text;

                //verify Mars Ip address
                if (!PingMars(marsIp))
                {
                    MessageBox.Show("Device not found.  Please verify Mars Ip Address and/or ethernet connection to device", "Device not found", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // The device lists day folders as links under this path; the trailing slash
                // matters because child URLs are built by appending link text.
                var marsurl = String.Format("http://{0}/pictures/", marsIp);

                //disable download and show cancel button
                downloadButton.Enabled = false;
                cancelButton.Visible = true;
                //Extracting images from url
                var files = getImagesFromUrl(marsurl, defaultlocation);

                //return if no files found
                if (files.Count < 1)
                {
                    MessageBox.Show("No image files found", "No files found", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    downloadButton.Enabled = true;
                    cancelButton.Visible = false;
                    return;
                }

                DateTime time = DateTime.Now;
                // The fields are not zero-padded, so 9:05 gives "_9_5" at the end of the name.
                string userZipName = String.Format("{0}_{1}_{2}_{3}_{4}_{5}.zip",
                        zipFileName, time.Year, time.Month, time.Day, time.Hour, time.Minute);
                // A relative name, so the inner zip is created in the process's current directory.
                string internalZip = "SupportFiles.zip"; //zip file created by service

                // Delete the zip file if it exists
                File.Delete(internalZip);

                //set up progress bar
                downloadProgressBar.Visible = true;
                downloadProgressBar.Value = 0;
                downloadProgressBar.Minimum = 0;
                // One step per day folder plus one, so the bar reaches Maximum only when it is set
                // explicitly after the outer zip is written.
                downloadProgressBar.Maximum = files.Count + 1;
                int totalfilesloaded = 0;

                statusLabel.Text = String.Format("Creating support file(s) with the prefix {0}", userZipName.Replace(".zip", ""));

                // The keys are local day folder paths; descending order visits folders that sort
                // later first.
                var sortedKeys = files.Keys.OrderByDescending(s => s);

                foreach (var day in sortedKeys)
                {
                    try
                    {
                        if (files[day].Count > 0)
                        {
                            if (cts.IsCancellationRequested)
                            {
                                statusLabel.Text = "Operation Cancelled";
                                break;
                            }

                            if (ZipFull())
                            {
                                //cancel out if zip file is full
                                break;
                            }

                            await DownloadFiles(day, files[day], defaultlocation, internalZip, cts.Token);

                            // This counts listed URLs, not downloads that succeeded, so it is
                            // nonzero whenever any non-empty day was processed.
                            totalfilesloaded += files[day].Count;
                            downloadProgressBar.Value += 1;
                            // Lets the form repaint and handle a Cancel click between days.
                            Application.DoEvents();
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }

                //remove directory with images
                foreach (var day in files.Keys)
                {
                    // Each day folder is removed with its contents; a folder that was never
                    // created throws, and that error is ignored.
                    try
                    {
                        Directory.Delete(day, true);
                    }
                    catch (Exception ex)
                    {
                    }
                }

                Application.DoEvents();

                //if no files downloaded then alert no files available
                if (totalfilesloaded == 0)
                {
                    // Reached when every day list was empty, or when a cancel or a full budget
                    // stopped the loop before any non-empty day was processed.
                    statusLabel.Text = "No files found";
                    MessageBox.Show("No files found", "No files found", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    downloadButton.Enabled = true;
                    cancelButton.Visible = false;
                    downloadProgressBar.Visible = false;
                    return;
                }

                //only process zip if user didnt cancel
                if (cts.IsCancellationRequested)
                {
                    try
                    {
                        statusLabel.Text = "Operation Cancelled";
                    }
                    catch (Exception ex)
                    {
                    }

                }
                else
                {
                    // The inner zip exists only if at least one completion handler saved a file
                    // into it.
                    if (File.Exists(internalZip))
                    {
                        try
                        {
                            statusLabel.Text = String.Format("Finalizing support file(s) with the prefix {0}\nThis will take some time...", userZipName.Replace(".zip", ""));
                            downloadButton.Enabled = true;
                            cancelButton.Visible = false;

                            Application.DoEvents();

                            //create user zip file
                            int numFiles = 0;
                            using (ZipFile zip = new ZipFile(userZipName))
                            {
                                zip.Password = "OUTER_ZIP_PASSWORD_PLACEHOLDER";
                                zip.AddFile(internalZip);
                                // Example: 200 MB gives segments of 209,715,200 bytes, and an
                                // archive larger than that is split across several files.
                                zip.MaxOutputSegmentSize = 1024 * 1024 * maxZipFileSizeMb;
                                zip.Save();
                                // Counts the segment files written, with 1 for an archive that was
                                // not split.
                                numFiles = zip.NumberOfSegmentsForMostRecentSave;
                            }

                            StringBuilder successFileNames = new StringBuilder();

                            successFileNames.Append(String.Format("Created {0} Support file(s) saved to {1}\n\nFiles : ", numFiles, defaultlocation));
                            // The names follow the split layout of .zip, then .z01 and so on; for
                            // example, 3 segments give X.zip, X.z01 and X.z02.
                            for (int i = 0; i < numFiles; i++)
                            {
                                if (i == 0)
                                {
                                    successFileNames.Append(userZipName);
                                }
                                else
                                {
                                    successFileNames.Append(", ");
                                    // "{0,2:00}" pads the index to two digits, so 1 becomes "01".
                                    successFileNames.Append(userZipName.Replace(".zip", String.Format(".z{0,2:00}", i)));
                                }
                            }
                            downloadProgressBar.Value = downloadProgressBar.Maximum;
                            downloadProgressBar.Visible = false;
                            successFileNames.Append("\n\n");
                            statusLabel.Text = String.Format("Created {0} support file(s) saved to {1}\nFile names start with: {2}"
                                , numFiles, defaultlocation, userZipName.Replace(".zip", ".z*"));
                            MessageBox.Show(successFileNames.ToString(), "Support files created", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("Error processing file", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                }

                // Delete the zip file if it exists
                File.Delete(internalZip);
                // Reached after both the success and the cancelled paths, so the form's controls
                // are restored for the next run.
                downloadButton.Enabled = true;
                cancelButton.Visible = false;
                downloadProgressBar.Visible = false;
            }
            catch (OperationCanceledException)
            {
                MessageBox.Show("Download cancelled", "Download cancelled", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                downloadButton.Enabled = true;
                cancelButton.Visible = false;
                downloadProgressBar.Visible = false;
            }

        }

        /// <summary>
        /// Get images from url
        /// </summary>
        /// <param name="url">Url to process</param>
        /// <param name="folderImagesPath">Folder Image path to store images downloaded</param>
        /// <returns></returns>
        public Dictionary<string, List<string>> getImagesFromUrl(string url, string folderImagesPath)
        {
            //Dictionary og images found. filepath and list of daily files
            var images = new Dictionary<string, List<string>>();

            // The parsed base URI is later used to get each day's folder name relative to it.
            Uri URL = new Uri(url);

            var documentNode = LoadHtmlDocument(URL);

            //return if no document node (error) 
            if (documentNode == null)
            {
                return images;
            }
            var hyperlinks = documentNode.SelectNodes("//a");
            if (hyperlinks == null)
            {
                return images;
            }

            //Days
            int numFilesRead = 0;
            foreach (HtmlNode hltag in hyperlinks)
            {
                DateTime dt;
                // Only links whose text parses as a date after '/' is turned into a space and '_'
                // into '-' are treated as day folders; every other link is ignored.
                if (DateTime.TryParse(hltag.InnerText.Replace('/', ' ').Replace('_', '-'), out dt))
                {
                    // The day URL is built by appending the link text to the base URL, so the
                    // listing is expected to use relative link names.
                    Uri childURL = new Uri(url + hltag.InnerText);
                    var docDay = LoadHtmlDocument(childURL);

                    //skip day if no document node (error)
                    if (docDay == null)
                    {
                        continue;   //next day
                    }
                    var htmlCollectionDay = docDay.SelectNodes("//a");
                    if (htmlCollectionDay == null)
                    {
                        continue;   //next day
                    }

                    //files
                    List<string> filesFound = new List<string>();
                    // The day link's path relative to the base URL becomes the local folder name
                    // under folderImagesPath.
                    var directory = URL.MakeRelativeUri(childURL).ToString();
                    foreach (HtmlNode node in htmlCollectionDay)
                    {
                        // This is a substring match, so any name containing "json" or "png" is
                        // listed; getWebFile later downloads only URLs that end with ".json" or
                        // ".png".
                        if (node.InnerText.Contains("json") || node.InnerText.Contains("png"))
                        {
                            filesFound.Add(childURL.AbsoluteUri + node.InnerText);
                            numFilesRead++;
                        }
                    }

                    //add daily list
                    images.Add(Path.Combine(folderImagesPath, directory), filesFound);
                }
            }
            return images;

        }

        /// <summary>
        /// Downloads synchronously with the shared client, renaming .json to .ato1 and .png to
        /// .ato2, and writes any failure to the console instead of throwing.
        /// </summary>
        private static void DownloadImage(string folderImagesPath, Uri url, WebClient webClient)
        {
            try
            {
                var responseFileName = Path.GetFileName(url.ToString());
                responseFileName = responseFileName.Replace(".json", ".ato1");
                responseFileName = responseFileName.Replace(".png", ".ato2");

                webClient.DownloadFile(url, Path.Combine(folderImagesPath, responseFileName));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Returns the root node of the fetched page, or null after showing an error box if the
        /// request or parse throws; callers treat null as "skip".
        /// </summary>
        private static HtmlNode LoadHtmlDocument(Uri uri)
        {
            var doc = new HtmlDocument();

            WebClient client = new WebClient();

            try
            {
                doc.LoadHtml(client.DownloadString(uri));
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error loading support data, please check Mars connection and try again", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
            finally
            {
                client.Dispose();
            }
            return doc.DocumentNode;
        }

        private bool validIp(string input)
        {
            Regex regex = new Regex(@"^((?:25[0-5]|2[0-4]\d|[01]?\d\d?)\.(?:25[0-5]|2[0-4]\d|[01]?\d\d?)\.(?:25[0-5]|2[0-4]\d|[01]?\d\d?)\.(?:25[0-5]|2[0-4]\d|[01]?\d\d?))(?::(6553[0-5]|655[0-2]\d|65[0-4]\d\d|6[0-4]\d{3}|[1-5]\d{4}|\d{2,4}))?$");

            return regex.IsMatch(input);
        }

        /// <summary>
        /// Colours the box green or pink on each change, using the same check that the download
        /// click applies.
        /// </summary>
        private void IpAddressTextBox_TextChanged(object sender, EventArgs e)
        {
            var tb = (TextBox)sender;
            if (validIp(tb.Text))
            {
                tb.BackColor = Color.PaleGreen;
            }
            else
            {
                tb.BackColor = Color.Pink;
            }
        }

        /// <summary>
        /// Returns true only on a successful echo reply; the finally block disposes the Ping
        /// whether Send returns or throws.
        /// </summary>
        public static bool PingMars(string ip)
        {
            Ping ping = null;
            bool result = false;
            try
            {
                ping = new Ping();

                if (ip.Contains(":"))
                {
                    result = ping.Send(ip.Remove(ip.IndexOf(':'))).Status == IPStatus.Success;
                }
                else
                {
                    result = ping.Send(ip).Status == IPStatus.Success;
                }
                return result;

            }
            finally
            {
                if (ping != null)
                {
                    ping.Dispose();
                }
            }
        }

        /// <summary>
        /// Cancelling is seen at the next day boundary in the click handler, before the next file
        /// in getWebFile, and in each completion handler before it zips.
        /// </summary>
        private void cancelButton_Click(object sender, EventArgs e)
        {
            userCancel = true;
            cancelButton.Visible = false;

            if (cts != null)
            {
                cts.Cancel();
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

    }
}
