/*
 * Drives the whole download path end to end: each test writes random files into a device folder,
 * starts the device script on a free loopback port, types that address into the form through
 * FormDriver, and reads back the archives the form leaves in the working folder. ArchivedFiles
 * opens the user's archive in two layers so the bytes can be compared with what Serve wrote. The
 * constructor moves the current directory into the working folder, and Dispose kills the script,
 * restores the directory and deletes both folders, so each test starts clean. Size limits are
 * changed on Settings.Default and put back afterwards.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using _500082_MarsDataDownloadTool.Properties;
using Ionic.Zip;
using Xunit;

namespace _500082_MarsDataDownloadTool.Tests
{
    /// <summary>
    /// Download Files and Cancel against the Mars device stand-in (stubs/mars-device.sh), run from a
    /// temporary working folder. The tests run with MONO_IOMAP=all, which reads the log path
    /// c:\fenmelin\log.txt as c:/fenmelin/log.txt, a folder the working folder lacks, as on a machine without it.
    /// </summary>
    public class DownloadTests : IDisposable
    {
        /// <summary>
        /// Both folders get random names under the temp path, so each test instance has its own
        /// pair.
        /// </summary>
        private readonly string deviceFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string workingFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Kept so Dispose can undo the constructor's change to the process-wide current directory.
        /// </summary>
        private readonly string previousDirectory = Environment.CurrentDirectory;
        private readonly Random random = new Random();
        private Process device;

        public DownloadTests()
        {
            Directory.CreateDirectory(workingFolder);
            Directory.CreateDirectory(deviceFolder);
            // The tests expect the form's archives to appear in the current directory, and
            // UserArchives reads them from this folder.
            Environment.CurrentDirectory = workingFolder;
        }

        /// <summary>
        /// Writes length random bytes to pictures/path under the device folder, creating the date
        /// folder as needed, and returns them so a test can compare the archived copy byte for
        /// byte.
        /// </summary>
        private byte[] Serve(string path, int length)
        {
            var bytes = new byte[length];
            random.NextBytes(bytes);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(deviceFolder, "pictures", path)));
            File.WriteAllBytes(Path.Combine(deviceFolder, "pictures", path), bytes);
            return bytes;
        }

        /// <summary>
        /// Binding to port 0 lets the system pick an unused port. The listener stops at once so the
        /// device script can take the port, or, in the no-listing test, so that nothing listens on
        /// it.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Starts the stand-in on the device folder and returns the address to type.</summary>
        private string StartDevice()
        {
            // Walks up from the folder holding the test binaries until one contains
            // stubs/mars-device.sh, so the script is found from whichever output folder the tests
            // run in.
            var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(root.FullName, "stubs", "mars-device.sh")))
            {
                root = root.Parent;
            }
            int port = FreePort();
            device = Process.Start(new ProcessStartInfo("bash", $"\"{Path.Combine(root.FullName, "stubs", "mars-device.sh")}\" \"{deviceFolder}\" {port}") { UseShellExecute = false });
            // Retries a TCP connection every 50 ms, for up to 20 seconds, until one succeeds. This
            // keeps the form's first request from racing the script's start-up, and refused
            // connections are swallowed so the loop can retry.
            for (var clock = Stopwatch.StartNew(); clock.Elapsed < TimeSpan.FromSeconds(20); System.Threading.Thread.Sleep(50))
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                    {
                        break;
                    }
                }
                catch (SocketException)
                {
                }
            }
            return "127.0.0.1:" + port;
        }

        /// <summary>
        /// Returns the live driver while the download runs; the caller disposes it, which closes
        /// the form.
        /// </summary>
        private FormDriver Download(string address)
        {
            var driver = new FormDriver();
            driver["IpAddressTextBox"].Text = address;
            driver.Click("downloadButton");
            return driver;
        }

        private string[] UserArchives()
        {
            // Split segments share this prefix, so every segment is listed.
            return Directory.GetFiles(workingFolder, "MarsSupportFiles_*").Select(Path.GetFileName).ToArray();
        }

        /// <summary>The files in the internal zip of the user's archive, by name, opened with the source's two passwords.</summary>
        private Dictionary<string, byte[]> ArchivedFiles(string userZip)
        {
            var files = new Dictionary<string, byte[]>();
            // The outer zip holds SupportFiles.zip, which is extracted into memory and then read
            // as a second zip with its own password.
            using (var outer = ZipFile.Read(Path.Combine(workingFolder, userZip)))
            using (var internalZip = new MemoryStream())
            {
                outer.Password = "OUTER_ZIP_PASSWORD_PLACEHOLDER";
                outer["SupportFiles.zip"].Extract(internalZip);
                // The stream is rewound after extraction so that reading starts at its first byte.
                internalZip.Position = 0;
                using (var inner = ZipFile.Read(internalZip))
                {
                    inner.Password = "INNER_ZIP_PASSWORD_PLACEHOLDER";
                    foreach (var entry in inner)
                    {
                        var bytes = new MemoryStream();
                        entry.Extract(bytes);
                        // Keys keep the entry's folder, such as 2024_01_15/status.atono1.
                        files[entry.FileName] = bytes.ToArray();
                    }
                }
            }
            return files;
        }

        [Fact]
        public void DownloadPacksTheDaysJsonAndPngFilesIntoOneProtectedArchive()
        {
            // Only the json and png files in date-named folders should come back, with their
            // extensions changed to atono1 and atono2. The txt file and the png in a folder not
            // named as a date must be left out.
            var json = Serve("2024_01_15/status.json", 100);
            var png = Serve("2024_01_16/camera.png", 3000);
            Serve("2024_01_16/readme.txt", 10);
            Serve("notes/other.png", 10);

            using (var driver = Download(StartDevice()))
            {
                driver.PumpUntil(() => driver.Captions.Contains("Support files created"));

                var userZip = Assert.Single(UserArchives());
                var files = ArchivedFiles(userZip);
                Assert.Equal(new[] { "2024_01_15/status.atono1", "2024_01_16/camera.atono2" }, files.Keys.OrderBy(k => k));
                Assert.Equal(json, files["2024_01_15/status.atono1"]);
                Assert.Equal(png, files["2024_01_16/camera.atono2"]);
                // The final message names the archive. Neither temporary folders nor the
                // intermediate SupportFiles.zip may remain beside it.
                Assert.Contains(userZip, driver.Texts.Last());
                Assert.Empty(Directory.GetDirectories(workingFolder));
                Assert.False(File.Exists(Path.Combine(workingFolder, "SupportFiles.zip")));
            }
        }

        [Fact]
        public void SizeSettingsStopFilesAtTheBudgetAndSplitTheArchive()
        {
            Serve("2024_01_15/z.png", 1024 * 1024);
            Serve("2024_01_16/a.png", 1024 * 1024);
            Serve("2024_01_16/b.png", 1024 * 1024);
            Serve("2024_01_16/c.png", 1024 * 1024);
            var address = StartDevice();
            // The device script is started before the limits change. A 2 MB budget over four 1 MB
            // files leaves room for two, and the 1 MB segment limit forces the archive to split.
            Settings.Default["MaxTotalSizeMb"] = 2;
            Settings.Default["MaxZipSizeMb"] = 1;
            try
            {
                using (var driver = Download(address))
                {
                    driver.PumpUntil(() => driver.Captions.Contains("Support files created"));

                    var segments = UserArchives();
                    Assert.True(segments.Length > 1);
                    // Every segment name, the .zip one included, must appear in the last message.
                    Assert.All(segments, segment => Assert.Contains(segment, driver.Texts.Last()));
                    // Newest day first and its files in descending order, until 2 MB are used.
                    var files = ArchivedFiles(segments.Single(s => s.EndsWith(".zip")));
                    // c and then b use 1 MB each and reach the 2 MB budget; a, and z from the
                    // older day, would exceed it and are left out.
                    Assert.Equal(new[] { "2024_01_16/b.atono2", "2024_01_16/c.atono2" }, files.Keys.OrderBy(k => k));
                }
            }
            finally
            {
                // Restored to the values the settings file holds, which the next test checks, so
                // later tests run with the normal limits.
                Settings.Default["MaxTotalSizeMb"] = 500;
                Settings.Default["MaxZipSizeMb"] = 200;
            }
        }

        [Fact]
        public void SettingsFileBesideTheProgramHoldsBothLimits()
        {
            // Reads the program's own config file beside its assembly rather than
            // Settings.Default, so values changed at run time by other tests cannot affect the
            // result.
            var config = ConfigurationManager.OpenExeConfiguration(typeof(MarsDataDownloadTool).Assembly.Location);
            var settings = ((ClientSettingsSection)config.GetSection("applicationSettings/_500082_MarsDataDownloadTool.Properties.Settings")).Settings;
            Assert.Equal("200", settings.Get("MaxZipSizeMb").Value.ValueXml.InnerText);
            Assert.Equal("500", settings.Get("MaxTotalSizeMb").Value.ValueXml.InnerText);
        }

        [Fact]
        public void CancelStopsTheRunAndWritesNoArchive()
        {
            Serve("2024_01_15/a.png", 100000);
            Serve("2024_01_16/b.png", 100000);

            using (var driver = Download(StartDevice()))
            {
                // Cancel is clicked straight after Download, before any message pumping, so the
                // run stops early. The test then waits for the download button to be enabled
                // again.
                driver.Click("cancelButton");
                driver.PumpUntil(() => driver["downloadButton"].Enabled);

                Assert.Equal("Operation Cancelled", driver["statusLabel"].Text);
                Assert.Empty(UserArchives());
                // Cancelling shows no message box at all, not even an error.
                Assert.Empty(driver.Captions);
            }
        }

        [Fact]
        public void DeviceWithoutAListingShowsTheLoadingErrorThenNoFiles()
        {
            // Nothing listens on a freshly freed port. Both boxes are recorded by the time the
            // click returns, so they are shown and closed during the click itself, without
            // PumpUntil.
            using (var driver = Download("127.0.0.1:" + FreePort()))
            {
                Assert.Equal(new[] { "Error", "No files found" }, driver.Captions);
                Assert.Equal("No image files found", driver.Texts.Last());
                Assert.True(driver["downloadButton"].Enabled);
                Assert.Empty(UserArchives());
            }
        }

        public void Dispose()
        {
            if (device != null)
            {
                // The script is killed and awaited before the folders are deleted, so it no longer
                // serves from the device folder.
                device.Kill();
                device.WaitForExit();
            }
            // The current directory is restored before the working folder it points to is deleted.
            Environment.CurrentDirectory = previousDirectory;
            Directory.Delete(workingFolder, true);
            Directory.Delete(deviceFolder, true);
        }
    }
}
