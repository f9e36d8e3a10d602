using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Timers;
using System.Windows.Forms;

public class Updater
{
    private string UpdateUrl; // URL of the update server
    private string BackupDir; // Directory for backups
    private string DownloadFilePath; // Path to downloaded update
    private string AppExecutable; // Application executable
    private BackgroundWorker bgWorker; // Background worker
    private bool downloadComplete; // Download completion flag
    private bool downloadFinished; // Download ended, with or without an error
    private System.Timers.Timer updateTimeoutTimer; // Update timeout timer
    public Panel outerPanel; // Outer panel for loading bar
    public Panel innerPanel; // Inner panel for loading bar
    public Form updateForm; // Update form reference

    /// <summary>The environment variable that, when set, overrides the update server URL.</summary>
    public const string UrlVariable = "OBDEREL_UPDATE_URL";

    // Constructor
    public Updater()
    {
        UpdateUrl = "https://updates.obderel.example/api/update/";
        // An environment override points the updater at another update server, as the app's
        // OBDEREL_UPDATE_FEED does for its feed; an empty one leaves the built-in URL.
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable(UrlVariable)))
            UpdateUrl = Environment.GetEnvironmentVariable(UrlVariable);
        BackupDir = "backup";
        DownloadFilePath = "Obderel.zip";
        AppExecutable = "Obderel.exe";
        bgWorker = new BackgroundWorker();
        downloadComplete = false;
    }

    // Method to start the update process
    public updateErrors StartUpdateProcess()
    {
        StartTimeoutTimer();

        // Get the latest version
        string version = GetLatestVersion();

        // Download update
        if (!DownloadUpdate(version))
        {
            StopTimeoutTimer();
            return updateErrors.DOWNLOAD_FAILED;
        }

        // Verify checksum
        if (!VerifyChecksum(version))
        {
            StopTimeoutTimer();
            return updateErrors.CHECKSUM_MISMATCH;
        }

        // Backup current version
        if (!BackupCurrentVersion())
        {
            StopTimeoutTimer();
            return updateErrors.BACKUP_FAILED;
        }

        // Subscribe to background worker events
        bgWorker.WorkerReportsProgress = true;
        bgWorker.DoWork += new DoWorkEventHandler(BgWorker_DoWork);
        bgWorker.ProgressChanged += new ProgressChangedEventHandler(BgWorker_ProgressChanged);
        bgWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BgWorker_RunWorkerCompleted);

        // The timeout covers the download; once files are written the extraction runs to its end,
        // and a failure there restores the backup itself.
        StopTimeoutTimer();

        // Start background work
        bgWorker.RunWorkerAsync();

        return updateErrors.SUCCESS;
    }

    // Background worker handles update extraction
    private void BgWorker_DoWork(object sender, DoWorkEventArgs e)
    {
        ApplyUpdate();
    }

    // Track progress in a thread-safe manner
    private void BgWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
    {
        // Calculate loading bar width (percent-based)
        int width = (int)(outerPanel.Width * (e.ProgressPercentage / 100.0));

        // Cap width to the outer panel width
        if (width > outerPanel.Width)
            width = outerPanel.Width;

        // Update inner panel width
        innerPanel.Width = width;
    }

    // Handle task completion and errors
    private void BgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
        StopTimeoutTimer();
        if (e.Error != null)
        {
            // Rollback on failure
            RestoreBackup();
            Environment.Exit(4); // Exit with code 4
        }
        else
        {
            // Launch the updated application
            LaunchUpdatedApplication();
            Environment.Exit((int)updateErrors.SUCCESS); // Exit with code 0
        }
    }

    // Fetch the latest version from the update server
    private string GetLatestVersion()
    {
        try
        {
            WebClient client = new WebClient();
            string jsonResponse = client.DownloadString(UpdateUrl + "version").Trim(); // Expecting JSON: {"version":"<version>"}
            return ExtractValueFromJson(jsonResponse, "version");
        }
        catch (Exception)
        {
            return null;
        }
    }

    // Download the specified version of the application
    private bool DownloadUpdate(string version)
    {
        if (string.IsNullOrEmpty(version))
            return false;

        try
        {
            WebClient client = new WebClient();

            // Attach event handlers for progress and completion
            client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(DownloadProgressCallback);
            client.DownloadFileCompleted += new AsyncCompletedEventHandler(DownloadFileCompletedCallback);

            // Start the download
            client.DownloadFileAsync(new Uri(UpdateUrl + version + "/download"), DownloadFilePath);

            // Simulate blocking until the download ends, successfully or not
            while (!downloadFinished)
            {
                Application.DoEvents(); // Allow UI updates and event processing
            }

            return downloadComplete;
        }
        catch (Exception)
        {
            return false;
        }
    }

    // Download progress event handler
    private void DownloadProgressCallback(object sender, DownloadProgressChangedEventArgs e)
    {
        // Calculate loading bar width (percent-based)
        int width = (int)(outerPanel.Width * (e.ProgressPercentage / 100.0));

        // Cap width to the outer panel width
        if (width > outerPanel.Width)
            width = outerPanel.Width;

        // Update inner panel width
        innerPanel.Width = width;
    }

    // Download completion event handler
    private void DownloadFileCompletedCallback(object sender, AsyncCompletedEventArgs e)
    {
        if (e.Error != null)
        {
            downloadComplete = false;
        }
        else
        {
            downloadComplete = true;
        }
        downloadFinished = true;
    }

    // Verify the checksum of the downloaded file
    private bool VerifyChecksum(string version)
    {
        try
        {
            WebClient client = new WebClient();
            string url = UpdateUrl + version;
            string jsonResponse = client.DownloadString(url + "/checksum").Trim(); // Expecting JSON: {"checksum":"<hash>"}
            string expectedChecksum = ExtractValueFromJson(jsonResponse, "checksum");
            string actualChecksum = CalculateChecksum(DownloadFilePath);
            return expectedChecksum == actualChecksum;
        }
        catch (Exception)
        {
            return false;
        }
    }

    // Calculate SHA256 checksum
    private string CalculateChecksum(string filePath)
    {
        try
        {
            using (var stream = File.OpenRead(filePath))
            {
                using (var sha256 = SHA256.Create())
                {
                    byte[] hashBytes = sha256.ComputeHash(stream);
                    return BitConverter.ToString(hashBytes).Replace("-", "").ToLower();
                }
            }
        }
        catch (Exception)
        {
            return null;
        }
    }

    // Backup current version
    private bool BackupCurrentVersion()
    {
        try
        {
            if (!Directory.Exists(BackupDir))
                Directory.CreateDirectory(BackupDir);

            foreach (string file in Directory.GetFiles(".", "*.*"))
            {
                string fileName = Path.GetFileName(file);
                File.Copy(file, Path.Combine(BackupDir, fileName), true);
            }

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    // Apply the downloaded update with rollback on failure
    private void ApplyUpdate()
    {
        try
        {
            // Extract and apply the update
            foreach (var process in System.Diagnostics.Process.GetProcessesByName("Obderel"))
                process.Kill(); // Stop the running application

            using (FileStream fs = new FileStream(DownloadFilePath, FileMode.Open))
            using (ZipArchive archive = new ZipArchive(fs, ZipArchiveMode.Read))
            {
                int totalFiles = archive.Entries.Count;
                int processedFiles = 0;

                string baseDir = Path.GetFullPath(".");
                string basePrefix = baseDir.EndsWith(Path.DirectorySeparatorChar.ToString())
                    ? baseDir
                    : baseDir + Path.DirectorySeparatorChar;

                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string destinationPath = Path.GetFullPath(Path.Combine(baseDir, entry.FullName)); // Target location

                    // Entries must resolve to a location inside the application folder
                    if (!destinationPath.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(destinationPath, baseDir, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Archive entry points outside the application folder: " + entry.FullName);
                    string directoryPath = Path.GetDirectoryName(destinationPath); // Ensure directory exists

                    // Create directory for the entry if it doesn't exist
                    if (!Directory.Exists(directoryPath))
                        Directory.CreateDirectory(directoryPath);

                    // Only process files
                    if (!string.IsNullOrEmpty(entry.Name))
                    {
                        try
                        {
                            // Check file availability by opening it exclusively
                            using (FileStream checkStream = new FileStream(destinationPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                            {
                                checkStream.Close(); // File is free, no need to hold it
                            }

                            // Write the file
                            using (FileStream destination = new FileStream(destinationPath, FileMode.Create))
                            using (Stream entryStream = entry.Open())
                            {
                                entryStream.CopyTo(destination);
                            }
                        }
                        catch (IOException)
                        {
                            Console.WriteLine("Skipping file in use: " + destinationPath);
                        }
                    }

                    // Update progress
                    processedFiles++;
                    int progressPercentage = (int)((processedFiles / (double)totalFiles) * 100);

                    // Report progress to the background worker
                    bgWorker.ReportProgress(progressPercentage);
                }
            }

            // Delete the downloaded update file
            File.Delete(DownloadFilePath);
        }
        catch (Exception)
        {
            // Backup restoration on failure
            RestoreBackup();
            Environment.Exit(4); // Exit with code 4
        }
    }


    // Restore the backup
    private void RestoreBackup()
    {
        try
        {
            foreach (string file in Directory.GetFiles(BackupDir, "*.*"))
            {
                string fileName = Path.GetFileName(file);
                File.Copy(file, Path.Combine(".", fileName), true);
            }
        }
        catch (Exception)
        {
            Environment.Exit(5); // Exit with code 5
        }
    }

    // Launch the updated application
    private void LaunchUpdatedApplication()
    {
        try
        {
            System.Diagnostics.Process.Start(AppExecutable);
            updateForm.Close();
        }
        catch (Exception)
        {
            Environment.Exit(6); // Exit with code 6
        }
    }

    // Helper method to extract value from JSON string
    private string ExtractValueFromJson(string json, string key)
    {
        var match = new Regex($"\"{key}\":\"([^\"]*)\"").Match(json);
        if (match.Success)
            return match.Groups[1].Value;
        return null;
    }

    // Start the timeout timer
    private void StartTimeoutTimer()
    {
        updateTimeoutTimer = new System.Timers.Timer(60000); // 60 seconds timeout
        updateTimeoutTimer.Elapsed += new ElapsedEventHandler(OnTimeout);
        updateTimeoutTimer.AutoReset = false;
        updateTimeoutTimer.Start();
    }

    // Stop the timeout timer
    private void StopTimeoutTimer()
    {
        if (updateTimeoutTimer != null)
        {
            updateTimeoutTimer.Stop();
            updateTimeoutTimer = null;
        }
    }

    // Timeout event handler
    private void OnTimeout(object sender, ElapsedEventArgs e)
    {
        updateTimeoutTimer.Stop();
        // The timer raises this on a worker thread, so the form is closed on its own thread.
        updateForm.BeginInvoke(new MethodInvoker(updateForm.Close));
        Environment.Exit(7); // Exit with code 7
    }
}
