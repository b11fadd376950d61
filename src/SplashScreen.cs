/*
 * On being shown, the splash form fetches a pipe-separated content manifest from the update
 * server, compares each listed file's MD5 with the local copy, and downloads the differing ones
 * into randomly named temp files in the startup folder. A verified download is either moved
 * straight into place or, for executables other than Updater.exe, queued as a temp/target pair in
 * fileListIn and fileListOut. If that queue is non-empty the updater process is started with the
 * pairs; otherwise the game executable is started with the launcher's own arguments quoted. The
 * progress fields are shared by OnShown, DownloadFile, the progress handler and UpdateSplash, and
 * the debug log is written out before the application exits.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO;
using System.Configuration;
using BlockStarPlanet_Launcher.Properties;
using System.Collections.Generic;
using System.Threading;
using System.Timers;

namespace BlockStarPlanet_Launcher
{
    public partial class SplashScreen : Form
    {
        /// <summary>
        /// Parallel lists: entry i of fileListIn is a temp file name and entry i of fileListOut is
        /// its target relative path, so both must grow together because the updater argument loop
        /// reads them with the same index.
        /// </summary>
        List<string> fileListIn;
        List<string> fileListOut;
        /// <summary>
        /// Static so the static TryDeleteFile can append to it; each constructor call replaces it
        /// with a fresh builder.
        /// </summary>
        static StringBuilder debugOutput;
        Random random;
        string rootFolder;
        string[] args;
        string updaterDomain;
        /// <summary>
        /// Sum of manifest sizes for files whose hash differed; UpdateSplash shows nothing while it
        /// is zero.
        /// </summary>
        int totalAmountBytesToDownload = 0;
        /// <summary>
        /// Grows by a file's expected size after each DownloadFile that finishes without an
        /// exception.
        /// </summary>
        int amountBytesDownloadedFinishedFiles = 0;
        int fileInProgressSize = 0;
        /// <summary>
        /// Expected MD5 of the file being downloaded, read by DownloadFile after the transfer
        /// instead of being passed in.
        /// </summary>
        string fileInProgressHash;
        float fileInProgressFractionDownloaded = 0.0f;
        const int MB_SCALE = 1024*1024; //we are using base 2 for download sizes, that is what web services seem to use

        public SplashScreen(string[] args)
        {
            this.args = args;
            debugOutput = new StringBuilder();
            fileListIn = new List<string>();
            fileListOut = new List<string>();
            random = new Random();
            // The trailing backslash lets manifest paths be appended directly, as in rootFolder +
            // relativeFilePath.
            rootFolder = Application.StartupPath + "\\";

            //If domain name exists in config, that's used; otherwise, we're doing prod
            if(ConfigurationManager.AppSettings.HasKeys() 
                && ConfigurationManager.AppSettings.Get("Domain") != null)
            {
                // The value is concatenated with paths such as "launcher/v4/content.txt", so it
                // needs a trailing slash.
                updaterDomain = ConfigurationManager.AppSettings.Get("Domain");
            }
            else
            {
                updaterDomain = "https://updates.example/";
            }


            InitializeComponent();
            // The designer leaves the bar at 50 with placeholder text; both are reset and hidden
            // until UpdateSplash finds bytes to download.
            progressBar1.Value = 0;
            progressBar1.Visible = false;
            label1.Text = "";
        }

        /// <summary>
        /// Runs its stages in order: temp cleanup, manifest check, downloads, launch, log, exit.
        /// Each stage has its own try, so a failed manifest fetch leaves an empty download list and
        /// the game is still launched.
        /// </summary>
        protected override async void OnShown(EventArgs ea)
        {
            base.OnShown(ea);

            debugOutput.AppendLine("Deleting old tmp files");

            //Make sure we deleted any old tmp files
            string[] files = Directory.GetFiles(rootFolder, "TempFile*.tmp");
            foreach(string f in files)
            {
                // DownloadFile names its temp files with this pattern, so leftovers from an
                // earlier run are removed before new ones are created.
                TryDeleteFile(f);
            }

            string[] newLineArray = { "\r\n" };
            char[] separatorArray = { '|' };

            //get content manifest
            List<string> filesToDownload = new List<string>();
            try
            {
                debugOutput.AppendLine("Getting version data");
                string versionData;
                using(WebClient client = new WebClient())
                {
                    ServicePointManager.Expect100Continue = true;
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    // The random query value makes every request URL distinct so a cached copy of
                    // the manifest is not returned.
                    string versionUrl = updaterDomain + "launcher/v4/content.txt?v=" + random.NextDouble().ToString();
                    versionData = await client.DownloadStringTaskAsync(versionUrl);
                    debugOutput.AppendLine("Download of VersionData done");
                }
                // Each CRLF line reads "relativePath|md5|downloadPath|sizeInBytes"; for example
                // "data/a.swf|<md5>|files/a.swf|2097152" is a 2 MB file. RemoveEmptyEntries means
                // an empty field shifts the later ones, and a short line or bad size throws,
                // ending this loop while keeping the files already queued.
                string[] lines = versionData.Split(newLineArray, System.StringSplitOptions.RemoveEmptyEntries);

                //For each file specified in the manifest
                foreach (string line in lines)
                {
                    string[] parts = line.Split(separatorArray, System.StringSplitOptions.RemoveEmptyEntries);
                    foreach (string part in parts)
                    {
                        debugOutput.AppendLine("Part: '" + part + "'");
                    }
                    string relativeFilePath = parts[0];
                    string expectedHash = parts[1];
                    // download path = parts[2] but not needed now
                    int expectedSize = int.Parse(parts[3]);
                    debugOutput.AppendLine($"Expected size: '{expectedSize}'");

                    // Paths that resolve outside the startup folder, such as "..\x.dll", are never
                    // hashed or downloaded.
                    if (!IsInsideRootFolder(relativeFilePath))
                    {
                        debugOutput.AppendLine("Skipping file outside the launcher folder: " + relativeFilePath);
                        continue;
                    }

                    //check if we need to update that file
                    string currentHash = HashCalculator.CalculateMD5(rootFolder + relativeFilePath, debugOutput);
                    debugOutput.AppendLine("Expected hash: " + expectedHash);
                    // Equals is ordinal and case-sensitive, so the manifest hash must use the same
                    // hex case as HashCalculator's output.
                    if (!expectedHash.Equals(currentHash))
                    {
                        // The whole line is kept so the download loop can parse it again.
                        filesToDownload.Add(line);
                        totalAmountBytesToDownload += expectedSize;
                    }
                }
            }
            catch(Exception ex)
            {
                debugOutput.AppendLine(ex.Message);
                debugOutput.AppendLine(ex.ToString());
            }

            // Shows the bar at "Downloading 0 of N mb" when anything needs downloading.
            UpdateSplash();

            try
            {
                // Downloads are awaited one at a time, which keeps the single set of in-progress
                // fields valid.
                foreach (string download in filesToDownload)
                {
                    string[] parts = download.Split(separatorArray, System.StringSplitOptions.RemoveEmptyEntries);
                    foreach (string part in parts)
                    {
                        debugOutput.AppendLine("Part: '" + part + "'");
                    }
                    string fileName = parts[0];
                    string expectedHash = parts[1];
                    // downloadPath is relative; DownloadFile prefixes updaterDomain.
                    string downloadPath = parts[2] + "?v=" + random.NextDouble().ToString();
                    int expectedSize = int.Parse(parts[3]);

                    if (!IsInsideRootFolder(fileName))
                    {
                        debugOutput.AppendLine("Skipping file outside the launcher folder: " + fileName);
                        continue;
                    }

                    // Creates the target's directory before the download so the later File.Move
                    // into a subfolder succeeds.
                    CheckFolderExists(rootFolder + fileName);
                    // See if we really need to update
                    string currentHash = HashCalculator.CalculateMD5(rootFolder + fileName, debugOutput);
                    debugOutput.AppendLine("Expected hash: " + expectedHash);
                    // A path listed twice in the manifest gets both lines queued; the second is
                    // skipped here once the first has moved a matching file into place.
                    if (!expectedHash.Equals(currentHash))
                    {
                        debugOutput.AppendLine("They differ!");
                        // Must be set before each DownloadFile call, since that method verifies
                        // against this field.
                        fileInProgressHash = expectedHash;
                        await DownloadFile(fileName, downloadPath, expectedSize);
                    }
                }
            }
            catch(Exception ex)
            {
                debugOutput.AppendLine(ex.Message);
                debugOutput.AppendLine(ex.ToString());
            }

            UpdateSplash();

            try
            {
                // needed renames, should launch updater
                int listSize = fileListIn.Count;
                // A non-empty queue means at least one executable was downloaded but not put in
                // place.
                if (listSize > 0)
                {
                    var sb = new StringBuilder("");
                    for(int i=0;i<listSize;i++)
                    {
                        sb.Append(fileListIn[i]);
                        sb.Append(" ");
                        // Targets are escaped so spaces do not split an argument, e.g. "My
                        // Game.exe" becomes "My%20Game.exe"; temp names hold only "TempFile",
                        // digits and ".tmp".
                        sb.Append(Uri.EscapeDataString(fileListOut[i]));
                        sb.Append(" ");
                    }
                    // When the launcher's Debug flag is set, a trailing "debug" word follows the
                    // pairs.
                    if (BlockStarLauncher.Debug)
                    {
                        sb.Append("debug");
                    }
                    string updaterPath = rootFolder + "Updater.exe";
                    debugOutput.AppendLine("Launching the Updater: " + updaterPath);
                    debugOutput.AppendLine("With arguments: " + sb.ToString());
                    Process.Start(updaterPath, sb.ToString());
                }
                else
                {
                    var sb = new StringBuilder("YOUR_LAUNCH_TOKEN");
                    sb.Append(" ");
                    for (int i = 0; i < args.Length; i++)
                    {
                        // quoted, so that an argument with spaces reaches the game whole
                        string arg = Regex.Replace(args[i], @"(\\*)""", @"$1$1\""");
                        // Trailing backslashes are doubled so they do not escape the closing
                        // quote: C:\dir\ becomes "C:\dir\\".
                        sb.Append("\"" + Regex.Replace(arg, @"(\\+)$", "$1$1") + "\"");
                        sb.Append(" ");
                    }
                    string gamePath = rootFolder + "BlockStarPlanet.exe";
                    debugOutput.AppendLine("Launching the Game: " + gamePath);
                    // Logs the unquoted arguments, so this line differs from the command line
                    // actually passed.
                    debugOutput.AppendLine("With arguments: " + string.Join(" ", args));
                    Process.Start(gamePath, sb.ToString());
                }
            }
            catch(Exception ex)
            {
                debugOutput.AppendLine(ex.Message);
                debugOutput.AppendLine(ex.ToString());
            }

            // Log it to a file
            ExceptionLogger.Log(debugOutput.ToString());

            StartShutdown();
        }

        /// <summary>
        /// GetFullPath resolves ".." segments before the case-insensitive prefix test; paths that
        /// make it throw count as outside.
        /// </summary>
        private bool IsInsideRootFolder(string relativeFilePath)
        {
            try
            {
                string rootPath = Path.GetFullPath(rootFolder);
                string fullPath = Path.GetFullPath(rootFolder + relativeFilePath);
                return fullPath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Takes a file path and creates its directory; CreateDirectory does nothing when the
        /// folder already exists.
        /// </summary>
        void CheckFolderExists(string fileName)
        {
            string folderName = Path.GetDirectoryName(fileName);
            if(!string.IsNullOrWhiteSpace(folderName))
            Directory.CreateDirectory(folderName);
        }

        /// <summary>
        /// Example: total 3145728 bytes, 1048576 finished and a 2097152-byte file at 50% give
        /// 2097152 bytes, fraction 0.667, bar 67 of Maximum 100, and text "Downloading 2 of 3 mb"
        /// (floor of done MB, ceiling of total MB).
        /// </summary>
        void UpdateSplash()
        {
            if (totalAmountBytesToDownload > 0)
            {
                progressBar1.Visible = true;

                //Adjust overall progress for how much of the current download file is done
                int curFileAmountDownloaded = (int)Math.Round(fileInProgressSize * fileInProgressFractionDownloaded);
                int bytesDownloaded = amountBytesDownloadedFinishedFiles + curFileAmountDownloaded;
                float fractionDownloaded = (float)bytesDownloaded / totalAmountBytesToDownload;

                //progress bar percent
                progressBar1.Value = (int)Math.Round(fractionDownloaded * progressBar1.Maximum);

                //adjust displayed text
                int mbDownloaded = (int)Math.Floor((totalAmountBytesToDownload * fractionDownloaded) / MB_SCALE);
                int mbTotal = (int)Math.Ceiling((float)totalAmountBytesToDownload / MB_SCALE);
                label1.Text = "Downloading " + mbDownloaded + " of " + mbTotal + " mb";
            }
        }

        /// <summary>
        /// The temp name comes from a random double in invariant culture with the dot removed, e.g.
        /// 0.123456 gives "TempFile0123456.tmp". A hash mismatch deletes the temp file; Updater.exe
        /// and non-.exe files replace their target now; other .exe files are queued for the
        /// updater. On an exception the catch logs it and the byte counters are not advanced.
        /// </summary>
        async Task DownloadFile(string fileName, string downloadPath, int expectedSize)
        {
            try
            {
                using (var client = new WebClient())
                {
                    fileInProgressSize = expectedSize;
                    fileInProgressFractionDownloaded = 0.0f;

                    ServicePointManager.Expect100Continue = true;
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                    string rndValue = random.NextDouble().ToString(System.Globalization.CultureInfo.InvariantCulture);
                    rndValue = rndValue.Replace(".", "");
                    string downloadedName = "TempFile" + rndValue + ".tmp";

                    string fullDownloadPath = updaterDomain + downloadPath;
                    debugOutput.AppendLine("Downloading file: " + fullDownloadPath);
                    client.DownloadProgressChanged += DownloadStateChangedHandler;
                    
                    await client.DownloadFileTaskAsync(fullDownloadPath, rootFolder + downloadedName);
                    debugOutput.AppendLine(fileName + " downloaded into file " + rootFolder + downloadedName);

                    string downloadedHash = HashCalculator.CalculateMD5(rootFolder + downloadedName, debugOutput);
                    if (fileInProgressHash == null || !fileInProgressHash.Equals(downloadedHash))
                    {
                        debugOutput.AppendLine("Downloaded hash does not match for " + fileName + ": " + downloadedHash);
                        TryDeleteFile(rootFolder + downloadedName);
                    }
                    else if (fileName.Equals("Updater.exe") || !fileName.EndsWith(".exe"))
                    {
                        debugOutput.AppendLine("Attempting to update Updater");
                        string targetFile = rootFolder + fileName;
                        if (File.Exists(targetFile))
                        {
                            TryDeleteFile(targetFile);
                        }
                        File.Move(rootFolder + downloadedName, targetFile);
                        debugOutput.AppendLine("Finished updating Updater");
                    }
                    else
                    {
                        fileListIn.Add(downloadedName);
                        fileListOut.Add(fileName);
                    }
                    // Counted even when verification failed, so the bar still reaches the end.
                    amountBytesDownloadedFinishedFiles += expectedSize;

                    fileInProgressSize = 0;
                    fileInProgressFractionDownloaded = 0.0f;
                }
            }
            catch(Exception e)
            {
                debugOutput.AppendLine(e.Message);
                debugOutput.AppendLine(e.ToString());
            }
        }

        void DownloadStateChangedHandler(Object sender, DownloadProgressChangedEventArgs e)
        {
            // ProgressPercentage runs 0 to 100, so 45 becomes 0.45 of fileInProgressSize.
            fileInProgressFractionDownloaded = e.ProgressPercentage / 100.0f;
            UpdateSplash();
        }

        private void StartShutdown()
        {
            // Exits 100 ms later on a continuation rather than within OnShown itself.
            Task.Delay(100).ContinueWith(t => OnShutdownTimer());
        }

        private void OnShutdownTimer()
        {
            Application.Exit();
        }

        /// <summary>
        /// Tries up to five times, one second apart, only for lock or access errors; other
        /// exceptions reach the caller, and the first successful delete ends the loop.
        /// </summary>
        private static void TryDeleteFile(string file)
        {
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception e) when (e is UnauthorizedAccessException || e is IOException)
                {
                    // Out of luck
                    debugOutput.Append("File was locked. Wait a second\r\n");
                    Thread.Sleep(1000);
                    continue;
                }
                break;
            }
        }


        /// <summary>
        /// Subscribed in InitializeComponent; removing it means removing that subscription too.
        /// </summary>
        private void pictureBox1_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Subscribed in InitializeComponent; removing it means removing that subscription too.
        /// </summary>
        private void label1_Click(object sender, EventArgs e)
        {

        }
    }
}
