/*
 * Downloads transaction-log backup zips from an Azure blob container, checks each one's size
 * against the blob, extracts it, and restores the extracted files in name order with RESTORE LOG
 * WITH STANDBY against the configured database. Two JSON files on disk record the zips already
 * downloaded and the files already restored. Each run rereads them to skip finished work, so a run
 * can stop at any point and the next run resumes. Counts and start and end times go into Helpers'
 * shared session summary, which the email and Slack status reports print and then may reset. Other
 * methods prune old zips, publish heartbeats and realtime events, and end other user sessions on
 * the database before each restore.
 */
using TelteFen.Tools;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Azure.Storage.Blobs;
using Baksteen.Extensions.DeepCopy;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Data.SqlClient;
using RestoreMD.Messages;
using SlackNet;
using SlackNet.Blocks;
using SlackNet.WebApi;
using Hangfire;
using Hangfire.Server;

namespace RestoreMD
{
    public static class Processor
    {
        #region "Variables"
        /// <summary>
        /// A new Uri is built from configuration on every access, so a missing key or a malformed
        /// URL surfaces inside DownloadZipFiles and goes through that method's catch block.
        /// </summary>
        private static Uri sasUri => new Uri(Helpers.dicConfig["AzureBlobURL"]);  // Read on each access.
        private static string containerName => Helpers.dicConfig["AzureBlobContainer"];  // Same reason as above.

        #endregion "Variables"

        // Rewritten at every 5% milestone of a blob transfer with the current progress of the
        // download, and reset to inactive once the download run ends.
        private static readonly Serilog.ILogger downloadProgressLog = Serilog.Log.ForContext("SourceContext", "RestoreMD.DownloadProgress");
        /// <summary>
        /// Unlike the configuration properties above, this path is captured once, when the class is
        /// first initialised.
        /// </summary>
        private static readonly string progressFilePath = RestoreMDPaths.ProgressFilePath;
        // 1 while a DownloadZipFiles run is in progress (the session's DownloadIsActive stays set across runs while files are outstanding)
        private static int downloadRunning;

        /// <summary>
        /// Each call replaces the whole progress file with a single JSON snapshot, so a reader only
        /// ever sees the latest state. The download progress handler calls it at each 5% step, and
        /// the finally block of DownloadZipFiles calls it with an empty name, zero counts and
        /// isActive false to mark the file idle.
        /// </summary>
        private static void WriteDownloadProgress(string blobName, long bytesTransferred, long totalBytes, int percent, bool isActive)
        {
            // Any exception from creating the folder or writing the file is swallowed, so a locked
            // file or a full disk only leaves the snapshot stale.
            try
            {
                // CreateDirectory does nothing when the folder already exists, so it can run
                // before every write without a separate existence check.
                System.IO.Directory.CreateDirectory(RestoreMDPaths.LogPath);
                System.IO.File.WriteAllText(progressFilePath, Newtonsoft.Json.JsonConvert.SerializeObject(
                    new { BlobName = blobName, BytesTransferred = bytesTransferred, TotalBytes = totalBytes, Percent = percent, LastUpdateTime = DateTime.UtcNow, IsActive = isActive }));
            }
            catch
            {
                // Diagnostics-only file - never let an IO hiccup stall a real backup download.
            }
        }

        /// <summary>
        /// Download Zip Files from Azure Blob
        /// </summary>
        public static async Task DownloadZipFiles()
        {
            // If a previous run's download is still active, don't start a second download on top of it.
            if (Interlocked.Exchange(ref downloadRunning, 1) == 1)
            {
                // Interlocked.Exchange sets the flag and returns its old value in one atomic step,
                // so when two invocations overlap only one of them sees 0 and runs. The other
                // lands here and returns without touching the flag, which the running call clears
                // in its finally block.
                Console.WriteLine("DownloadZipFiles: a download is already in progress from an earlier run - skipping this invocation.");
                Serilog.Log.Warning("DownloadZipFiles: a download is already in progress from an earlier run - skipping this invocation.");
                return;
            }

            // All the work sits in one try block so that the finally below always marks the
            // progress file idle and releases the flag, even when the catch rethrows.
            try
            {
                // Remove zips left behind by downloads that did not complete
                await RemoveFailedZipDownloads();

                // Create a BlobServiceClient using a SAS token
                var blobServiceClient = new BlobServiceClient(sasUri);

                // Get the BlobContainerClient
                var containerClient = blobServiceClient.GetBlobContainerClient(containerName);

                // List blobs in the container with shared access signature
                var blobs = containerClient.GetBlobs().ToList();

                // The list is read once, before the loop. Names that AddSuccessfulDownloadToList
                // saves during this run go to disk but not into this copy, which is why the
                // end-of-session check reads the list again.
                List<string> lstSuccessfulDownloads;
                lstSuccessfulDownloads = await GetSuccessfulDownloadList();

                // Mark the download session as started when there is anything left to download.
                if (Helpers.BeginDownloadSessionIfNeeded(
                    blobs.Any(b => b.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) && !lstSuccessfulDownloads.Contains(System.IO.Path.GetFileName(b.Name)))))
                {
                    // The argument is true when at least one .zip blob's file name, with any
                    // virtual folder path removed, is missing from the success list. The warning
                    // is written only when the helper returns true.
                    Serilog.Log.Warning("Download session started");
                }

                // Blobs that are not zips are ignored. Each zip is downloaded, checked and
                // extracted to completion before the next one starts.
                foreach (var blob in blobs)
                {
                    if (blob.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                    {
                        // The match uses only the file name. A blob whose name is already listed
                        // is skipped even if its contents in storage have changed, and two blobs
                        // with the same file name in different folders count as one.
                        if (lstSuccessfulDownloads.Contains(System.IO.Path.GetFileName(blob.Name)) == false)
                        {
                            Console.WriteLine("Downloading --> " + blob.Name);
                            Serilog.Log.Warning("Downloading --> " + blob.Name);
                            Helpers.AddToStatusFile(DateTime.UtcNow, "Downloading --> " + blob.Name);

                            var blobClient = containerClient.GetBlobClient(blob.Name);
                            // When the listing reports no content length, totalBytes is 0 and the
                            // progress handler reports 0% for the whole transfer.
                            var totalBytes = blob.Properties.ContentLength ?? 0L;
                            Helpers.PublishRealtimeEvent(new RestoreMDDownloadStartedMessage(
                                Environment.MachineName, Helpers.dicConfig["SiteName"].ToString(),
                                blob.Name, totalBytes, DateTime.UtcNow));

                            // DownloadToAsync's progress handler fires constantly during the transfer;
                            // track the last 5% milestone logged/published so only ~20 checkpoints per blob get
                            // written out instead of hundreds.
                            int lastReportedPercent = -1;
                            var progress = new Progress<long>(bytesTransferred =>
                            {
                                // The percentage uses long arithmetic and integer division. For
                                // example, 734,003,200 of 1,468,006,400 bytes gives 73,400,320,000
                                // / 1,468,006,400 = 50.
                                int percent = totalBytes > 0 ? (int)(bytesTransferred * 100 / totalBytes) : 0;
                                // Only multiples of 5 that differ from the last report are
                                // published. Because lastReportedPercent starts at -1, the first
                                // 0% callback is reported. A callback that jumps past a multiple
                                // of 5 produces no report for that step.
                                if (percent != lastReportedPercent && percent % 5 == 0)
                                {
                                    lastReportedPercent = percent;
                                    // The megabyte figures use integer division by 1,048,576 and
                                    // round down, so 1,572,864 bytes is logged as 1 MB.
                                    downloadProgressLog.Information("Downloading {BlobName} --> {TransferredMB} MB / {TotalMB} MB ({Percent}%)",
                                        blob.Name, bytesTransferred / (1024 * 1024), totalBytes / (1024 * 1024), percent);
                                    WriteDownloadProgress(blob.Name, bytesTransferred, totalBytes, percent, isActive: true);
                                    Helpers.PublishRealtimeEvent(new RestoreMDDownloadProgressMessage(
                                        Environment.MachineName, Helpers.dicConfig["SiteName"].ToString(),
                                        blob.Name, bytesTransferred, totalBytes, percent, DateTime.UtcNow));
                                }
                            });

                            // The file is saved under ZipDownloadPath using only the blob's file
                            // name. This is the same name the size check, the success list and
                            // RemoveFailedZipDownloads all key on.
                            await blobClient.DownloadToAsync(
                                System.IO.Path.Combine(Helpers.dicConfig["ZipDownloadPath"].ToString(), System.IO.Path.GetFileName(blob.Name)),
                                new Azure.Storage.Blobs.Models.BlobDownloadToOptions { ProgressHandler = progress });

                            //before moving on check that the file downloaded matches the size of the file in azure
                            DirectoryInfo directory = new DirectoryInfo(Helpers.dicConfig["ZipDownloadPath"].ToString());

                            // Filtering the folder listing by exact name gives one FileInfo, or
                            // none if the file is gone. With none, neither branch runs, the name
                            // is never listed, and the next run downloads the blob again.
                            List<FileInfo> files = directory.GetFiles().Where(x => x.Name == System.IO.Path.GetFileName(blob.Name)).ToList();

                            foreach (FileInfo retriveFile in files)
                            {
                                // ContentLength is a nullable long. Comparing null with a length
                                // is false, so a blob whose listing carries no length always takes
                                // the delete branch below.
                                if (blob.Properties.ContentLength == retriveFile.Length)
                                {
                                    // Unzip download (file sizes match what Azure says)
                                    await AddSuccessfulDownloadToList(System.IO.Path.GetFileName(blob.Name));
                                    // The name has already been saved to the success list at this
                                    // point. A later run therefore treats this zip as downloaded
                                    // even if the extraction below throws and ends the run. The
                                    // session counter rises once per zip that passes the size
                                    // check.
                                    Helpers.RecordFileDownloaded();
                                    Console.WriteLine("    [Downloading] UnZipping File --> " + blob.Name);
                                    Serilog.Log.Warning("    [Downloading] UnZipping File --> " + blob.Name);
                                    Helpers.AddToStatusFile(DateTime.UtcNow, "    [Downloading] UnZipping File --> " + blob.Name);
                                    // An empty filter string applies no name filter, so every
                                    // entry in the zip is extracted into UnZipPath, where
                                    // ProcessLogFilesForRestore looks for files to restore.
                                    FastZip fast = new FastZip();
                                    fast.ExtractZip(
                                        System.IO.Path.Combine(Helpers.dicConfig["ZipDownloadPath"].ToString(), System.IO.Path.GetFileName(blob.Name)),
                                        Helpers.dicConfig["UnZipPath"].ToString(),
                                        string.Empty
                                    );
                                    Console.WriteLine("    [Downloading] UnZip Completed --> " + blob.Name);
                                    Serilog.Log.Warning("    [Downloading] UnZip Completed --> " + blob.Name);
                                    Helpers.AddToStatusFile(DateTime.UtcNow, "    [Downloading] UnZip Completed --> " + blob.Name);

                                    Helpers.PublishRealtimeEvent(new RestoreMDDownloadCompletedMessage(
                                        Environment.MachineName, Helpers.dicConfig["SiteName"].ToString(),
                                        blob.Name, totalBytes, DateTime.UtcNow));
                                }
                                else
                                {
                                    // A size mismatch deletes the zip without listing its name, so
                                    // the next run downloads it again from scratch.
                                    System.IO.File.Delete(System.IO.Path.Combine(Helpers.dicConfig["ZipDownloadPath"].ToString(), System.IO.Path.GetFileName(blob.Name)));
                                    Console.WriteLine("    [Downloading] Deleted Bad File --> " + blob.Name);
                                    Serilog.Log.Warning("    [Downloading] Deleted Bad File --> " + blob.Name);
                                    Helpers.AddToStatusFile(DateTime.UtcNow, "    [Downloading] Deleted Bad File --> " + blob.Name);

                                    Helpers.PublishRealtimeEvent(new RestoreMDDownloadFailedMessage(
                                        Environment.MachineName, Helpers.dicConfig["SiteName"].ToString(),
                                        blob.Name, "Size mismatch — deleted", DateTime.UtcNow));
                                }
                            }
                        }
                        else
                        {
                            Console.WriteLine("    [Downloading] Skipping --> " + blob.Name);
                            Serilog.Log.Warning("    [Downloading] Skipping --> " + blob.Name);
                        }
                    }
                }

                // Mark the download session complete once nothing remains outstanding.
                List<string> lstSuccessfulDownloadsAfter = await GetSuccessfulDownloadList();
                // The list is read again because the copy taken before the loop lacks this run's
                // additions. The argument is true while any .zip blob from the listing at the
                // start of the run is still unlisted, for example one deleted after a size
                // mismatch. The completion log is written only when the helper returns true.
                if (Helpers.EndDownloadSessionIfDrained(
                    blobs.Any(b => b.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) && !lstSuccessfulDownloadsAfter.Contains(System.IO.Path.GetFileName(b.Name)))))
                {
                    // The counts are read from the shared session summary after the helper has
                    // updated it.
                    var summary = Helpers.SessionSummary;
                    Serilog.Log.Warning("Download session completed — {FilesDownloaded} file(s) downloaded, started {StartTime}",
                        summary.FilesDownloaded, summary.DownloadStartTime);
                }
            }
            catch (Exception ex)
            {
                // The session is closed as failed before anything is logged. The exception is then
                // rethrown so the caller sees the failure, and the finally block still runs
                // afterwards.
                Helpers.EndDownloadSessionOnFailure();
                Console.WriteLine(ex.Message);
                Serilog.Log.Fatal(ex, "Exception [DownloadZipFiles]");
                Helpers.AddToStatusFile(DateTime.UtcNow, "Exception [DownloadZipFiles]");
                Helpers.PublishRealtimeEvent(new RestoreMDExceptionMessage(
                    Environment.MachineName, Helpers.dicConfig["SiteName"].ToString(), "DownloadZipFiles", ex.Message, ex.StackTrace, DateTime.UtcNow));
                throw;
            }
            finally
            {
                // Mark the progress file idle once the run has ended (successfully or not).
                WriteDownloadProgress(string.Empty, 0L, 0L, 0, isActive: false);
                // The flag is released only after the idle snapshot is written. Otherwise a new
                // run could start, write an active snapshot, and then have it overwritten by this
                // run's idle one.
                Interlocked.Exchange(ref downloadRunning, 0);
            }
        }

        /// <summary>
        /// Process LOG Files for RESTORE
        /// </summary>
        public static async Task ProcessLogFilesForRestore()
        {
            // If a restore is already running against the target database, don't stack a second RESTORE LOG on top of it.
            if (IsRestoreCurrentlyRunning() == true)
            {
                // Overlap is detected only through SQL Server's request list, not an in-process
                // flag. IsRestoreCurrentlyRunning returns false when its own query fails, so in
                // that case the run goes ahead.
                Console.WriteLine("ProcessLogFilesForRestore: a RESTORE command is already active against the target database - skipping this invocation.");
                Serilog.Log.Warning("ProcessLogFilesForRestore: a RESTORE command is already active against the target database - skipping this invocation.");
                return;
            }

            // The variable is declared outside the try so the catch can name the file being
            // processed. It is still empty if the failure happens before the loop.
            string fileToRestore = string.Empty;
            try
            {
                // Directory.GetFiles returns full paths. Files renamed with the SKIPPED suffix,
                // matched without regard to case, are left out for good.
                List<string> lstUnzipped = Directory.GetFiles(Helpers.dicConfig["UnZipPath"].ToString()).Where(f => !f.EndsWith("SKIPPED", StringComparison.OrdinalIgnoreCase)).ToList();

                // The full paths are sorted with the default string comparer, and files are
                // restored in that order. A file that sorts ahead of an older log backup fails
                // with error 4305, which RestoreLogFile turns into Skip-WaitForOlderFile.
                List<string> lstLogFiles_Sorted = (from c in lstUnzipped orderby c select c).ToList();

                // The restored list is read once. Entries are file names only, so the checks below
                // compare Path.GetFileName of each full path.
                List<string> lstPreviouslyProcessed = await GetSuccessfulRestoredLogsList();

                // Mark the restore session as started when there is anything left to restore.
                if (Helpers.BeginRestoreSessionIfNeeded(
                    lstLogFiles_Sorted.Any(f => !lstPreviouslyProcessed.Contains(System.IO.Path.GetFileName(f)))))
                {
                    Serilog.Log.Warning("Restore session started");
                    Helpers.PublishRealtimeEvent(new RestoreMDRestoreSessionStartedMessage(
                        Environment.MachineName, Helpers.dicConfig["SiteName"].ToString(),
                        Helpers.SessionSummary.RestoreStartTime ?? DateTime.UtcNow));
                }

                // Only unrestored files are counted and indexed. With 10 files of which 3 are
                // unrestored, RestoreLogFile receives indexes 1 to 3 with a count of 3.
                int filesToRestoreCount = lstLogFiles_Sorted.Count(f => !lstPreviouslyProcessed.Contains(System.IO.Path.GetFileName(f)));
                int fileIndex = 0;

                foreach (var file in lstLogFiles_Sorted)
                {
                    // The variable is updated before any work on the file, so the catch reports
                    // the file in hand.
                    fileToRestore = file;

                    Console.WriteLine("Check Log Process -> " + file);
                    if (lstPreviouslyProcessed.Contains(System.IO.Path.GetFileName(file)) == false)
                    {
                        fileIndex++;
                        Console.WriteLine("    Processing Log");
                        Serilog.Log.Warning("    Processing Log");
                        // Inside its try block, RestoreLogFile turns SQL and other errors into a
                        // status string instead of throwing. That string decides what happens to
                        // the file below.
                        var (strResult, strError) = await RestoreLogFile(file, fileIndex, filesToRestoreCount);
                        Helpers.PublishRealtimeEvent(new RestoreMDRestoreFileMessage(
                            Environment.MachineName, Helpers.dicConfig["SiteName"].ToString(),
                            System.IO.Path.GetFileName(file), strResult, strError, DateTime.UtcNow));
                        // The possible results are Success, Skip-WaitForOlderFile, Skip-Included
                        // and Failure. Only Success and Skip-Included act on the file. After the
                        // other two, the file stays in place under its own name and is tried again
                        // on the next run.
                        if (strResult == "Success")
                        {
                            // The name is recorded before the file is deleted. If the delete
                            // throws, the next run still skips the file because it is in the list.
                            Helpers.RecordFileRestored();
                            await AddSuccessfulRestoredLogToList(System.IO.Path.GetFileName(file));
                            if (System.IO.File.Exists(file) == true)
                            {
                                // Deleting the restored file is what stops GetPendingRestoreCount
                                // from counting it.
                                System.IO.File.Delete(file);
                                Console.WriteLine("    Removed Log File --> " + file);
                                Serilog.Log.Warning("    Removed Log File --> " + file);
                            }
                        }
                        else if (strResult == "Skip-Included")
                        {
                            //important to not delete file as there is no scenario to download this file again
                            System.IO.File.Move(file, file + "SKIPPED");
                            Console.WriteLine("    Skip-Included Log File --> " + file);
                            Serilog.Log.Warning("    Skip-Included Log File --> " + file);
                            Helpers.AddToStatusFile(DateTime.UtcNow, "    Skip-Included Log File --> " + file);
                        }
                    }
                    else
                    {
                        Console.WriteLine("    Skipping Log Processing (Previously Processed)");
                        Serilog.Log.Warning("    Skipping Log Processing (Previously Processed)");
                    }
                }

                // Mark the restore session complete once nothing remains unprocessed.
                List<string> lstRemainingLogFiles = Directory.GetFiles(Helpers.dicConfig["UnZipPath"].ToString()).Where(f => !f.EndsWith("SKIPPED", StringComparison.OrdinalIgnoreCase)).ToList();
                // The folder is rescanned and the list reread after the loop. What remains are
                // files that failed or are waiting for older ones; SKIPPED files are excluded. The
                // argument is true while any of them is unrestored.
                List<string> lstNowProcessed = await GetSuccessfulRestoredLogsList();
                if (Helpers.EndRestoreSessionIfDrained(
                    lstRemainingLogFiles.Any(f => !lstNowProcessed.Contains(System.IO.Path.GetFileName(f)))))
                {
                    var summary = Helpers.SessionSummary;
                    Serilog.Log.Warning("Restore session completed — {FilesRestored} file(s) restored, {FilesDownloaded} file(s) downloaded, started {StartTime}",
                        summary.FilesRestored, summary.FilesDownloaded, summary.RestoreStartTime);
                    // If a start or end time in the summary is null, the current UTC time is
                    // published in its place.
                    Helpers.PublishRealtimeEvent(new RestoreMDRestoreSessionCompletedMessage(
                        Environment.MachineName, Helpers.dicConfig["SiteName"].ToString(),
                        summary.RestoreStartTime ?? DateTime.UtcNow, summary.RestoreEndTime ?? DateTime.UtcNow,
                        summary.FilesRestored, summary.FilesDownloaded));
                }
            }
            catch (Exception ex)
            {
                // As in DownloadZipFiles, the session is closed as failed, the error is reported
                // with the file in hand, and the exception is rethrown.
                Helpers.EndRestoreSessionOnFailure();
                Console.WriteLine(ex.Message);
                Serilog.Log.Fatal(ex, "Exception [ProcessLogFilesForRestore]  BackUpFile - {restoreFile}", fileToRestore);
                Helpers.AddToStatusFile(DateTime.UtcNow, "Exception [ProcessLogFilesForRestore] BackUpFile - " + fileToRestore);
                Helpers.PublishRealtimeEvent(new RestoreMDExceptionMessage(
                    Environment.MachineName, Helpers.dicConfig["SiteName"].ToString(), "ProcessLogFilesForRestore", ex.Message, ex.StackTrace, DateTime.UtcNow));
                throw;
            }
        }

        /// <summary>
        /// Publishes a heartbeat with this machine's installed versions, time zone, zip retention
        /// setting and the number of zip files waiting in the download folder.
        /// </summary>
        public static Task SendHeartbeat()
        {
            // Only the event build and publish sit in this outer try. Counting the files has its
            // own try below.
            try
            {
                // Null tells the receiver that the count could not be taken, as opposed to a count
                // of zero.
                int? pendingZipCount = null;
                // Every file in the folder is counted, not only zips. A missing folder logs a
                // warning and the heartbeat goes out with a null count.
                try { pendingZipCount = Directory.GetFiles(Helpers.dicConfig["ZipDownloadPath"].ToString()).Length; }
                catch (Exception ex) { Serilog.Log.Warning(ex, "SendHeartbeat: could not count ZipDownloadPath files"); }

                // Convert.ToInt32 throws if DaysToRetainZipFile is not an integer. That lands in
                // the catch below and is rethrown.
                Helpers.PublishRealtimeEvent(new RestoreMDHeartbeatMessage(
                    Environment.MachineName, Helpers.dicConfig["SiteName"].ToString(),
                    Helpers.GetInstalledVersion("RestoreMD.exe"), Helpers.GetInstalledVersion("RestoreMD.UI.exe"), DateTime.UtcNow,
                    TimeZoneInfo.Local.Id,
                    Convert.ToInt32(Helpers.dicConfig["DaysToRetainZipFile"].ToString()), pendingZipCount));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Serilog.Log.Fatal(ex, "Exception [SendHeartbeat]");
                Helpers.PublishRealtimeEvent(new RestoreMDExceptionMessage(
                    Environment.MachineName, Helpers.dicConfig["SiteName"].ToString(), "SendHeartbeat", ex.Message, ex.StackTrace, DateTime.UtcNow));
                throw;
            }

            // The method is not async, so an exception rethrown above reaches the caller directly
            // instead of as a faulted task.
            return Task.CompletedTask;
        }

        /// <summary>
        /// The method is marked async but awaits nothing, so it runs synchronously to the end. A
        /// rethrown exception reaches the caller as a faulted task.
        /// </summary>
        public static async Task PruneZipDownloads()
        {
            try
            {
                DateOnly? dBackUpDate = default;

                // The cutoff is a UTC calendar date taken from DaysToRetainZipFile. The comparison
                // below is strict: with a cutoff on the 3rd, a zip dated the 2nd is deleted and
                // one dated the 3rd is kept.
                DateOnly dPruneDate = DateOnly.FromDateTime(DateTime.UtcNow.AddDays(Convert.ToInt32(Helpers.dicConfig["DaysToRetainZipFile"].ToString()).NegativeNumber()));

                // Every file in the folder is checked, whether or not it appears in the success
                // list.
                List<string> lstFiles = Directory.GetFiles(Helpers.dicConfig["ZipDownloadPath"].ToString()).ToList();

                foreach (var file in lstFiles)
                {
                    // Zip file names follow the convention <prefix>YYYYMMDD_HHMMSS_N.zip
                    dBackUpDate = GetBackUpDateFromZipFile(System.IO.Path.GetFileName(file));

                    // Comparing a null DateOnly? with a date is false, so a file whose name does
                    // not parse into a date is never pruned.
                    if (dBackUpDate < dPruneDate)
                    {
                        Helpers.AddToStatusFile(DateTime.UtcNow, "Pruning " + file);
                        Helpers.PublishRealtimeEvent(new RestoreMDPrunedMessage(
                            Environment.MachineName, Helpers.dicConfig["SiteName"].ToString(), System.IO.Path.GetFileName(file), DateTime.UtcNow));
                        // The deleted zip's name stays in the success list, so DownloadZipFiles
                        // does not fetch the blob again, and RemoveFailedZipDownloads has nothing
                        // to remove.
                        System.IO.File.Delete(file);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Serilog.Log.Fatal(ex, "Exception [PruneZipDownloads]");
                Helpers.AddToStatusFile(DateTime.UtcNow, "Exception [PruneZipDownloads]");
                Helpers.PublishRealtimeEvent(new RestoreMDExceptionMessage(
                    Environment.MachineName, Helpers.dicConfig["SiteName"].ToString(), "PruneZipDownloads", ex.Message, ex.StackTrace, DateTime.UtcNow));
                throw;
            }
        }


        //--------------------------------------
        public static async Task SendStatusEmail()
        {
            //Declare Variables
            string sTO = "";
            string sSubject = "";
            StringBuilder msgBody = new StringBuilder();

            try
            {
                Helpers.AddToStatusFile(DateTime.UtcNow, "Prepping Status Email");

                SortedDictionary<DateTime, string> dicSorted = new SortedDictionary<DateTime, string>();
                // The report works on a snapshot. Only the snapshot's keys are then removed from
                // the live dictionary, so entries added by other jobs after the copy survive for
                // the next report. When the email and the Slack post both run, each entry goes out
                // in whichever runs first.
                ConcurrentDictionary<DateTime, string> dicToProcess = Helpers.dicStatus.DeepCopy() ?? new ConcurrentDictionary<DateTime, string>();
                foreach (var key in dicToProcess.Keys) Helpers.dicStatus.TryRemove(key, out _);

                // Session summary is supplemental context, not distinct events - its own keys would
                // otherwise sort oldest above the already newest-first milestone list.
                int pendingRestoreCount = await GetPendingRestoreCount();
                // The summary block is written first, so it heads the body above the event lines.
                AppendSessionSummary(msgBody, pendingRestoreCount);
                // The reset helper is called only after the summary text is built, so it cannot
                // blank the counts being reported. It is told whether any files still wait to be
                // restored.
                Helpers.ResetSessionSummaryIfNotPending(pendingRestoreCount > 0);

                foreach (var item in dicToProcess)
                {
                    // Keys come from a dictionary, so they are unique and Add cannot hit a
                    // duplicate.
                    dicSorted.Add(item.Key, item.Value);
                }

                // A SortedDictionary orders keys oldest first, and Enumerable.Reverse flips that
                // order. Entries at 09:00 and 09:05 therefore print with 09:05 on top.
                foreach (var item in dicSorted.Reverse())
                {
                    msgBody.AppendLine($"{item.Key}  -  {item.Value}");
                }

                ////End Message Body
                sTO = "support@mail.example";
                // The subject combines the configured site name and the machine name, so reports
                // from several machines can be told apart.
                sSubject = Helpers.dicConfig["SiteName"] + " [" + Environment.MachineName + "] - RestoreMD Status";

                // The arguments are a sender, a one-entry recipient list, the subject, the body
                // and an empty final argument.
                Email.SendEmail_Azure("RestoreMD@mail.example",
                    new List<string> { sTO },
                    sSubject,
                    msgBody.ToString(),
                    "");

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Serilog.Log.Fatal(ex, "Exception [SendStatusEmail]");
                Helpers.AddToStatusFile(DateTime.UtcNow, "Exception [SendStatusEmail]");
                Helpers.PublishRealtimeEvent(new RestoreMDExceptionMessage(
                    Environment.MachineName, Helpers.dicConfig["SiteName"].ToString(), "SendStatusEmail", ex.Message, ex.StackTrace, DateTime.UtcNow));
                throw;
            }
        }

        // Prevents overlapping runs of this job; a failed post is not retried and the job is deleted.
        [DisableConcurrentExecution(timeoutInSeconds: 900)]
        [AutomaticRetry(Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Delete)]
        public static async Task PostStatusToSlack()
        {
            // Declare Variables
            StringBuilder msgBody = new StringBuilder();

            // Unlike the other jobs, this catch only logs and does not rethrow, so the job never
            // fails. Together with Attempts = 0, nothing ever retries a post.
            try
            {
                string slackBotToken = Helpers.dicConfig["SlackBotToken"].ToString();
                string slackChannel = Helpers.dicConfig["SlackChannel"].ToString();

                // Only the token is checked. The early return comes before the status dictionary
                // is drained, so without a token every entry is left for the email report.
                if (string.IsNullOrWhiteSpace(slackBotToken))
                {
                    Serilog.Log.Warning("SlackBotToken not configured. Skipping Slack post.");
                    return;
                }

                Helpers.AddToStatusFile(DateTime.UtcNow, "Prepping Status Slack Post");

                SortedDictionary<DateTime, string> dicSorted = new SortedDictionary<DateTime, string>();
                // Same drain as the email report. Entries removed here are gone from the shared
                // dictionary even if the post below fails.
                ConcurrentDictionary<DateTime, string> dicToProcess = Helpers.dicStatus.DeepCopy() ?? new ConcurrentDictionary<DateTime, string>();
                foreach (var key in dicToProcess.Keys) Helpers.dicStatus.TryRemove(key, out _);

                // Session summary is supplemental context, not distinct events - its own keys would
                // otherwise sort oldest above the already newest-first milestone list.
                int pendingRestoreCount = await GetPendingRestoreCount();
                AppendSessionSummary(msgBody, pendingRestoreCount);
                // The reset helper again runs after the summary text is captured, so the posted
                // counts are the ones from before any reset.
                Helpers.ResetSessionSummaryIfNotPending(pendingRestoreCount > 0);

                foreach (var item in dicToProcess)
                {
                    dicSorted.Add(item.Key, item.Value);
                }

                // Lines print newest first. The bool returned by SendSlackMessageAsync is not
                // checked, so a failed post is recorded only by that method's own logging.
                foreach (var item in dicSorted.Reverse())
                {
                    msgBody.AppendLine($"{item.Key}  -  {item.Value}");
                }

                // Send to Slack
                await SendSlackMessageAsync(
                    slackBotToken,
                    slackChannel,
                    msgBody.ToString(),
                    Helpers.dicConfig["SiteName"] + " Restore Status",
                    "MD Restore Bot",
                    ":database:"
                );
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Serilog.Log.Error(ex, "Exception [PostStatusToSlack]");
            }
        }

        /// <summary>
        /// Returns true only after PostMessage completes without an exception. Slack API errors and
        /// any other exception are logged and turned into false; nothing is thrown to the caller.
        /// </summary>
        public static async Task<bool> SendSlackMessageAsync(
            string botToken,
            string channel,
            string message,
            string? title = null,
            string? username = "MD Restore Bot",
            string? iconEmoji = ":database:"
        )
        {
            try
            {
                // A new API client is built from the token on every call.
                var slack = new SlackServiceBuilder().UseApiToken(botToken).GetApiClient();

                // The header carries the title, or "Status Update" when none is given. The body is
                // wrapped in triple backticks so Slack shows it as a fixed-width block and keeps
                // the line layout.
                var blocks = new List<Block>
                {
                    new HeaderBlock
                    {
                        Text = new PlainText(title ?? "Status Update")
                    },
                    new SectionBlock
                    {
                        Text = new Markdown($"```{message}```")
                    }
                };

                // The doubled braces in the interpolated string produce single literal braces. The
                // text therefore becomes Slack's date token: the Unix seconds, a display format,
                // and the server's UTC DateTime after the pipe as fallback text.
                blocks.Add(new ContextBlock
                {
                    Elements = new List<IContextElement>
                    {
                        new Markdown($"<!date^{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}^{{date_short_pretty}} at {{time}}|{DateTime.UtcNow}>")
                    }
                });

                // Text is set to the title as the message's plain-text fallback. Unlike the
                // header, it stays null when no title is passed.
                var payload = new Message
                {
                    Channel = channel,
                    Username = username,
                    IconEmoji = iconEmoji,
                    Text = title,
                    Blocks = blocks
                };

                await slack.Chat.PostMessage(payload);

                Console.WriteLine("Slack message sent successfully");
                Serilog.Log.Information("Slack message sent successfully");
                return true;
            }
            catch (SlackException ex)
            {
                Console.WriteLine($"Slack API error: {ex.ErrorCode} - {ex.Message}");
                Serilog.Log.Warning(ex, $"Slack API error: {ex.ErrorCode}");
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error sending Slack message: {ex.Message}");
                Serilog.Log.Error(ex, "Exception [SendSlackMessageAsync]");
                return false;
            }
        }


        /// <summary>
        /// The whole JSON list is read (created empty if missing), the name appended, and the file
        /// rewritten. Duplicates are not checked, so a name added twice appears twice.
        /// </summary>
        public static async Task AddSuccessfulDownloadToList(string fileToAdd)
        {
            string logFile = RestoreMDPaths.SuccessfulDownloadsLogPath;
            var lstDownloads = await GetSuccessfulDownloadList();
            lstDownloads.Add(fileToAdd);
            await System.IO.File.WriteAllTextAsync(logFile, Newtonsoft.Json.JsonConvert.SerializeObject(lstDownloads));
        }

        /// <summary>
        /// Same read, append and rewrite cycle as the downloads list, on the restored-files file.
        /// </summary>
        public static async Task AddSuccessfulRestoredLogToList(string fileToAdd)
        {
            string logFile = RestoreMDPaths.SuccessfulRestoreLogsPath;
            var lstRestoredLogs = await GetSuccessfulRestoredLogsList();
            lstRestoredLogs.Add(fileToAdd);
            await System.IO.File.WriteAllTextAsync(logFile, Newtonsoft.Json.JsonConvert.SerializeObject(lstRestoredLogs));
        }

        public static DateOnly? GetBackUpDateFromZipFile(string fileName)
        {
            // File names look like YYYYMMDD_HHMMSS_SeqNum
            // https://stackoverflow.com/questions/65629703/convert-ddmmyyyy-to-date-only-format-yyyy-mm-dd-in-net-c-sharp
            // we produce YYYY-MM-DD whichh is NOT NET Culture free, so we do by hand
            string dd = "";
            string mm = "";
            string yyyy = "";

            // Both Replace calls remove every occurrence, not only a leading prefix or a trailing
            // extension. The ".zip" match is case-sensitive.
            string sDate = fileName.Replace(Helpers.dicConfig["ZipFilePrefix"].ToString(), string.Empty).Replace(".zip", string.Empty);

            // The first eight characters left are read as four digits of year, two of month and
            // two of day.
            yyyy = sDate.Substring(0, 4);
            mm = sDate.Substring(4, 2);
            dd = sDate.Substring(6, 2);

            // The invariant culture reads month/day/year, which is the order the string is rebuilt
            // in. An impossible value such as month 13 makes TryParse fail.
            if (DateOnly.TryParse($"{mm}/{dd}/{yyyy}", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateOnly dBackUpDate))

            {
                return dBackUpDate;
            }
            else
            {
                // The failure is noted in the status log and null is returned, which
                // PruneZipDownloads treats as "never prune".
                Helpers.AddToStatusFile(DateTime.UtcNow, "GetBackUpDateFromZipFile dBackUpDate= FAILED | strDate=" + sDate);

                return null;
            }
        }

        /// <summary>
        /// A missing file is created holding an empty JSON array, and an empty list is returned. A
        /// file holding JSON null also yields an empty list. Malformed JSON makes Newtonsoft throw
        /// to the caller.
        /// </summary>
        public static async Task<List<string>> GetSuccessfulDownloadList()
        {
            string logFile = RestoreMDPaths.SuccessfulDownloadsLogPath;
            if (System.IO.File.Exists(logFile))
            {
                string retString = await System.IO.File.ReadAllTextAsync(logFile);
                return Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(retString) ?? new List<string>();
            }
            else
            {
                await System.IO.File.WriteAllTextAsync(logFile, Newtonsoft.Json.JsonConvert.SerializeObject(new List<string>()));
                return new List<string>();
            }
        }

        /// <summary>
        /// Same behaviour as GetSuccessfulDownloadList, for the restored-files file.
        /// </summary>
        public static async Task<List<string>> GetSuccessfulRestoredLogsList()
        {
            string logFile = RestoreMDPaths.SuccessfulRestoreLogsPath;
            if (System.IO.File.Exists(logFile))
            {
                string retString = await System.IO.File.ReadAllTextAsync(logFile);
                return Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(retString) ?? new List<string>();
            }
            else
            {
                await System.IO.File.WriteAllTextAsync(logFile, Newtonsoft.Json.JsonConvert.SerializeObject(new List<string>()));
                return new List<string>();
            }
        }

        // Files are deleted once successfully restored, so files still unzipped but not yet restored
        // are exactly what this counts.
        private static async Task<int> GetPendingRestoreCount()
        {
            // The same SKIPPED filter as ProcessLogFilesForRestore, so both agree on what remains.
            // With 5 files, 2 of them SKIPPED and 1 already listed as restored, the count is 2.
            List<string> lstUnzipped = Directory.GetFiles(Helpers.dicConfig["UnZipPath"].ToString()).Where(f => !f.EndsWith("SKIPPED", StringComparison.OrdinalIgnoreCase)).ToList();
            List<string> lstProcessed = await GetSuccessfulRestoredLogsList();
            return lstUnzipped.Count(f => !lstProcessed.Contains(Path.GetFileName(f)));
        }

        /// <summary>
        /// Appends a summary block to the body, ending with a blank line that separates it from the
        /// event lines.
        /// </summary>
        private static void AppendSessionSummary(StringBuilder msgBody, int pendingRestoreCount)
        {
            var summary = Helpers.SessionSummary;
            // An asterisk on the restored count marks that files are still waiting to be restored.
            string restoredText = pendingRestoreCount > 0 ? $"{summary.FilesRestored}*" : summary.FilesRestored.ToString();
            msgBody.AppendLine($"Files Downloaded: {summary.FilesDownloaded}");
            if (summary.DownloadStartTime.HasValue)
            {
                msgBody.AppendLine($"Download Started: {summary.DownloadStartTime:yyyy-MM-ddTHH:mm:ss} UTC");
            }
            // A recorded end time takes precedence. The in-progress note appears only when there
            // is no end time and the session is still marked active.
            if (summary.DownloadEndTime.HasValue)
            {
                msgBody.AppendLine($"Download Ended: {summary.DownloadEndTime:yyyy-MM-ddTHH:mm:ss} UTC");
            }
            else if (summary.DownloadIsActive)
            {
                msgBody.AppendLine($"* Download still in progress");
            }
            msgBody.AppendLine($"Files Restored: {restoredText}");
            if (summary.RestoreStartTime.HasValue)
            {
                msgBody.AppendLine($"Restore Started: {summary.RestoreStartTime:yyyy-MM-ddTHH:mm:ss} UTC");
            }
            if (summary.RestoreEndTime.HasValue)
            {
                msgBody.AppendLine($"Restore Ended: {summary.RestoreEndTime:yyyy-MM-ddTHH:mm:ss} UTC");
            }
            if (pendingRestoreCount > 0)
            {
                msgBody.AppendLine($"* {pendingRestoreCount} file(s) still waiting to be restored");
            }
            msgBody.AppendLine();
        }

        /// <summary>
        /// Builds one T-SQL batch that adds a kill statement for every user session on the restore
        /// database other than its own and those whose program name is RestoreMD. The batch runs
        /// the kills and returns the kill list and host list as one row. Errors are logged and not
        /// thrown, so the restore that follows still runs.
        /// </summary>
        public static void KillDBConnections()
        {
            System.Text.StringBuilder sbSQL = new System.Text.StringBuilder();
            DataTable dtblTemp = new DataTable();
            try
            {
                sbSQL.ClearAppend(" USE [master]; ");
                sbSQL.Append(" DECLARE @kill varchar(8000)='', @hosts varchar(8000)=''; ");
                sbSQL.Append(" SELECT ");
                // With sessions 53 and 61 matching, @kill becomes "kill 53;" and "kill 61;" joined
                // with the padding spaces, and @hosts collects each session's host name in the
                // same way.
                sbSQL.Append("     @kill = @kill + 'kill ' + CONVERT(varchar(5), session_id) + ';      ',  ");
                sbSQL.Append("     @hosts = @hosts + CONVERT(varchar(128), host_name) + ';     '  ");
                sbSQL.Append(" FROM sys.dm_exec_sessions ");
                // The database name is placed in a string literal for db_id, so single quotes in
                // it are doubled.
                sbSQL.Append($" Where session_id != @@SPID and is_user_process = 1 and program_name != 'RestoreMD' and database_id  = db_id('{Helpers.dicConfig["RestoreDatabase"]?.ToString().Replace("'", "''")}'); ");
                // When no session matches, @kill is an empty string and EXEC runs nothing.
                sbSQL.Append(" EXEC(@kill); ");
                sbSQL.Append(" Select @kill KillList, @hosts HostList; ");

                using (SqlConnection conn = new SqlConnection(Helpers.ConnectionString))
                {
                    conn.Open();
                    dtblTemp = SQLData.GetDataTable(conn, sbSQL);
                } // Conn

                // The kill list is empty when nothing was ended, so a status entry is written only
                // when sessions were killed.
                foreach (DataRow dr in dtblTemp.Rows)
                {
                    if (dr["KillList"].ToString() != "")
                    {
                        Helpers.AddToStatusFile(DateTime.UtcNow, $"Kill List {dr["KillList"]} / Host List {dr["HostList"]}");
                    }
                }

            }
            catch (Exception ex)
            {
                // Failures are swallowed here; RestoreLogFile goes on regardless.
                Serilog.Log.Error(ex, "Exception [KillDBConnections]");
                Helpers.AddToStatusFile(DateTime.UtcNow, $"Exception [KillDBConnections]- {ex}");
            }
        }


        /// <summary>
        /// Checks whether a RESTORE command is already running against the restore database, so an
        /// overlapping run can skip instead of stacking another RESTORE LOG on the same database.
        /// Returns false on an error so a transient query problem does not block restores.
        /// </summary>
        public static bool IsRestoreCurrentlyRunning()
        {
            System.Text.StringBuilder sbSQL = new System.Text.StringBuilder();
            DataTable dtblTemp = new DataTable();
            try
            {
                // Joining to sys.dm_exec_sql_text adds each request's statement text to the row.
                sbSQL.ClearAppend(" SELECT session_id AS SPID, r.command, a.text AS Query, DB_Name(r.database_id) DBName ");
                sbSQL.Append(" FROM sys.dm_exec_requests r ");
                sbSQL.Append(" CROSS APPLY sys.dm_exec_sql_text(r.sql_handle) a ");
                sbSQL.Append(" WHERE r.command IN ('RESTORE DATABASE','RESTORE HEADERONLY','RESTORE LOG') ");
                // The name is placed in a string literal for DB_Name, with single quotes doubled.
                sbSQL.Append($"   AND DB_Name(r.database_id) = '{Helpers.dicConfig["RestoreDatabase"]?.ToString().Replace("'", "''")}'; ");

                using (SqlConnection conn = new SqlConnection(Helpers.ConnectionString))
                {
                    conn.Open();
                    dtblTemp = SQLData.GetDataTable(conn, sbSQL);
                }

                foreach (DataRow dr in dtblTemp.Rows)
                {
                    Serilog.Log.Warning("IsRestoreCurrentlyRunning: SPID {SPID} already running {Command} against {DBName}", dr["SPID"], dr["command"], dr["DBName"]);
                }

                // Any matching row counts as a running restore; each one has already been logged
                // above.
                return dtblTemp.Rows.Count > 0;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Exception [IsRestoreCurrentlyRunning] - proceeding as if not running");
                Helpers.AddToStatusFile(DateTime.UtcNow, $"Exception [IsRestoreCurrentlyRunning]- {ex}");
                return false;
            }
        }

        /// <summary>
        /// Deletes every file in ZipDownloadPath whose name is not in the success list, zip or not.
        /// DownloadZipFiles calls it first, so a zip cut off mid-transfer, which was never listed,
        /// is removed and downloaded fresh.
        /// </summary>
        public static async Task RemoveFailedZipDownloads()
        {
            //Consistency for DLoad Checks
            List<string> lstSuccessfulDownloads;
            lstSuccessfulDownloads = await GetSuccessfulDownloadList();
            List<string> lstZips = Directory.GetFiles(Helpers.dicConfig["ZipDownloadPath"].ToString()).ToList<string>();
            foreach (string file in lstZips)
            {
                Console.WriteLine("Checking Zip " + file + " --> " + System.IO.Path.GetFileName(file));
                Serilog.Log.Warning("Checking Zip " + file + " --> " + System.IO.Path.GetFileName(file));
                // Listed files are kept. They were verified and extracted, and PruneZipDownloads
                // removes them by age.
                if (lstSuccessfulDownloads.Contains(System.IO.Path.GetFileName(file)) == false)
                {
                    Console.WriteLine("    Deleting (Prior Failed Download --> " + file);
                    Serilog.Log.Warning("    Deleting (Prior Failed Download --> " + file);
                    Helpers.AddToStatusFile(DateTime.UtcNow, "    Deleting (Prior Failed Download --> " + file);
                    //Just in case some downloaded zip was not completed - remove it and allow download process to get a clean copy
                    //A file still in use cannot be deleted; keep processing and retry on the next run
                    try
                    {
                        // The existence check covers a file that disappeared between the folder
                        // listing and this point.
                        if (System.IO.File.Exists(file) == true)
                        {
                            System.IO.File.Delete(file);
                        }
                    }
                    catch (IOException ex)
                    {
                        // A file that cannot be deleted is logged and left for the next run. Only
                        // IOException and UnauthorizedAccessException are caught; anything else
                        // propagates to the caller.
                        Console.WriteLine("    Could not delete " + file + " - still in use, will retry next run: " + ex.Message);
                        Serilog.Log.Warning("    Could not delete " + file + " - still in use, will retry next run: " + ex.Message);
                        continue;
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        Console.WriteLine("    Could not delete " + file + " - still in use, will retry next run: " + ex.Message);
                        Serilog.Log.Warning("    Could not delete " + file + " - still in use, will retry next run: " + ex.Message);
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// Restores one log file and returns a (result, error) pair: "Success" with no error, or
        /// "Skip-WaitForOlderFile", "Skip-Included" or "Failure" with a message.
        /// ProcessLogFilesForRestore uses the result to keep, rename or delete the file.
        /// </summary>
        public static async Task<(string result, string? error)> RestoreLogFile(
    string logFile,
    int fileIndex,
    int fileCount
)
        {
            string strCommand = string.Empty;
            string fileName = Path.GetFileName(logFile);
            // The percentage counts files finished before this one: index 3 of 8 gives (2 * 100) /
            // 8 = 25. A count of 0 gives 0.
            int percentComplete = fileCount > 0 ? ((fileIndex - 1) * 100) / fileCount : 0;

            // Progress message with the number of files already restored in this batch.
            Helpers.PublishRealtimeEvent(new RestoreMDRestoreProgressMessage(
                Environment.MachineName, Helpers.dicConfig["SiteName"].ToString(),
                fileName, fileIndex, fileCount, percentComplete, 0, DateTime.UtcNow));

            try
            {
                Console.WriteLine("Restoring --> " + logFile);
                Serilog.Log.Warning("Restoring --> " + logFile);
                Helpers.AddToStatusFile(DateTime.UtcNow, "Restoring --> " + logFile);

                // The database name is bracket-quoted with ] doubled, and both paths are N''
                // literals with ' doubled. WITH STANDBY leaves the database readable between
                // restores and still able to take further log restores, using the undo file from
                // GetStandbyUndoFile.
                strCommand = $"RESTORE LOG [{Helpers.dicConfig["RestoreDatabase"]?.ToString().Replace("]", "]]")}] From DISK = N'{logFile?.Replace("'", "''")}' WITH  STANDBY = N'{Helpers.GetStandbyUndoFile().Replace("'", "''")}';";

                // kill any other connections
                KillDBConnections();
                // Other sessions are cleared just before this connection opens, because RESTORE
                // needs exclusive use of the database.
                using (SqlConnection SQLConn = new SqlConnection(Helpers.ConnectionString))
                {
                    SQLConn.Open();

                    // Get this connection's SPID so a separate polling connection can watch
                    // sys.dm_exec_requests for RESTORE LOG's own live progress counter while the real
                    // restore work runs on its own connection (see PollRestoreProgress below - RESTORE
                    // LOG has no streaming progress message of its own over a plain SqlConnection).
                    int restoreSpid;
                    using (SqlCommand spidCommand = new SqlCommand("SELECT @@SPID", SQLConn))
                    {
                        // @@SPID is this connection's session id. The polling query uses it to
                        // find this restore's request row.
                        restoreSpid = Convert.ToInt32(spidCommand.ExecuteScalar());
                    }

                    using (var progressCts = new CancellationTokenSource())
                    {
                        // Polling starts before the restore and runs alongside it on its own
                        // connections, since this connection is busy for the whole restore.
                        Task pollTask = PollRestoreProgress(restoreSpid, fileName, fileIndex, fileCount, percentComplete, progressCts.Token);
                        try
                        {
                            // Task.Run moves the blocking SQL call onto the thread pool. An
                            // exception from it comes out of the await and reaches the catch
                            // blocks below.
                            await Task.Run(() =>
                            {
                                //not awaitable so run it via a task run to avoid blocking
                                TelteFen.Tools.SQLData.SQLExecute(SQLConn, strCommand);
                            });
                        }
                        finally
                        {
                            // Cancelling in finally stops polling whether the restore succeeded or
                            // threw. Awaiting the poll task ensures no progress event is published
                            // after this method returns.
                            progressCts.Cancel();
                            try { await pollTask; } catch (OperationCanceledException) { }
                        }
                    }

                }

                Console.WriteLine("     Restore Succeeded " + logFile);
                Serilog.Log.Warning("     Restore Succeeded " + logFile);
                Helpers.AddToStatusFile(DateTime.UtcNow, "Restore Succeeded " + logFile);
                return ("Success",null);
            }
            catch (SqlException ex) when (ex.Number == 4305)
            {
                // Error 4305 becomes Skip-WaitForOlderFile. The caller leaves the file as it is,
                // so it is tried again on a later run.
                Console.WriteLine($"SQL Error {ex.Number}: {ex.Message}");
                Serilog.Log.Error($"Restore Failed - SQL Error {ex.Number}: {ex.Message}");
                Helpers.AddToStatusFile(DateTime.UtcNow, $"Restore Failed FileName {logFile} - SQLError {ex.Number} indicates lsn is too NEW, you need to restore earlier files first.");
                return ("Skip-WaitForOlderFile", $"SQL Error {ex.Number}: {ex.Message}");
            }
            catch (SqlException ex) when (ex.Number == 4326)
            {
                // Error 4326 becomes Skip-Included. The caller renames the file with the SKIPPED
                // suffix so it is never tried again.
                Console.WriteLine($"SQL Error {ex.Number}: {ex.Message}");
                Serilog.Log.Error($"Restore Failed - SQL Error {ex.Number}: {ex.Message}");
                Helpers.AddToStatusFile(DateTime.UtcNow, $"Restore Failed FileName {logFile} - SQLError {ex.Number} indicates lsn is too OLD, this file is already included in the database.");
                return ("Skip-Included", $"SQL Error {ex.Number}: {ex.Message}");
            }
            catch (SqlException ex)
            {
                // Any other SQL error becomes Failure with its number. The file stays in the
                // folder and is retried on the next run.
                Console.WriteLine("     Restore Failed");
                Console.WriteLine(ex.ToString());
                Helpers.AddToStatusFile(DateTime.UtcNow, $"Restore Failed {logFile} - {ex.ToString()}");
                Serilog.Log.Error("     Restore Failed");
                Serilog.Log.Error(ex.ToString());
                return ("Failure", $"SQL Error {ex.Number}: {ex.Message}");
            }
            catch (Exception ex)
            {
                // Non-SQL errors, such as a failure to open the connection, are also turned into
                // Failure rather than thrown.
                Console.WriteLine("     Restore Failed");
                Console.WriteLine(ex.ToString());
                Helpers.AddToStatusFile(DateTime.UtcNow, $"Restore Failed {logFile} - {ex.ToString()}");
                Serilog.Log.Error("     Restore Failed");
                Serilog.Log.Error(ex.ToString());
                return ("Failure", ex.Message);
            }
        }

        /// <summary>
        /// Polls percent_complete of the restore's own SPID in sys.dm_exec_requests from a separate
        /// connection every few seconds until cancelled, publishing a progress event at each 5% step.
        /// Query errors are swallowed so polling can never fail the actual restore.
        /// </summary>
        private static async Task PollRestoreProgress(int spid, string fileName, int fileIndex, int fileCount, int filesPercent, CancellationToken token)
        {
            // Starting at -1 means the first multiple of 5 that is read is always published.
            int lastReportedFilePercent = -1;
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // The delay comes first, so a restore that finishes within three seconds is
                    // never polled. A cancelled delay throws an OperationCanceledException, which
                    // the catch below absorbs.
                    await Task.Delay(TimeSpan.FromSeconds(3), token);
                    // Each poll opens and disposes its own connection, separate from the one
                    // running the restore.
                    using (var pollConn = new SqlConnection(Helpers.ConnectionString))
                    {
                        await pollConn.OpenAsync(token);
                        using (var pollCmd = new SqlCommand("SELECT percent_complete FROM sys.dm_exec_requests WHERE session_id = @spid;", pollConn))
                        {
                            pollCmd.Parameters.AddWithValue("@spid", spid);
                            object? scalar = await pollCmd.ExecuteScalarAsync(token);
                            // No row, or a null value, means the request has ended. The loop then
                            // keeps waiting until it is cancelled.
                            if (scalar == null || scalar == DBNull.Value) continue; // request already finished
                            // percent_complete is a real number and is rounded: 47.4 gives 47,
                            // which is not published, while 49.7 gives 50, which is.
                            int filePercent = (int)Math.Round(Convert.ToDouble(scalar));
                            if (filePercent != lastReportedFilePercent && filePercent % 5 == 0)
                            {
                                lastReportedFilePercent = filePercent;
                                // filesPercent stays at the batch value computed before this file
                                // started, while filePercent carries the progress within the file.
                                Helpers.PublishRealtimeEvent(new RestoreMDRestoreProgressMessage(
                                    Environment.MachineName, Helpers.dicConfig["SiteName"].ToString(),
                                    fileName, fileIndex, fileCount, filesPercent, filePercent, DateTime.UtcNow));
                            }
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Normal - the restore itself finished or the file was skipped.
            }
            catch (Exception ex)
            {
                // Any other error ends polling for this file for good. The restore itself carries
                // on unaffected.
                Serilog.Log.Warning(ex, "PollRestoreProgress: could not poll percent_complete for SPID {SPID} / {FileName}", spid, fileName);
            }
        }
    }
}
