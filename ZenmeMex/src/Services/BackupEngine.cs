/*
 * Copies files from the source paths into a destination root in three passes: an inventory that
 * walks folders and drops excluded entries, a comparison that sums the bytes of files that differ,
 * and the copy itself, done one file at a time or in parallel. Both RunBackup overloads lead into
 * RunBackupInternal. It resets the speed fields and owns the list of source/destination pairs,
 * which ScanDirectory fills and ProcessSingleFile consumes. One BackupStats object collects counts
 * across all passes and threads. Progress goes out through PhaseStatusUpdated during setup and
 * through DetailedProgressUpdated and ProgressUpdated during the copy, with LogEmitted and
 * ErrorEmitted raised for each outcome.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ZenmeMex.Models;

namespace ZenmeMex.Services
{
    /// <summary>
    /// Detailed, professional real-time progress representation payload for rich UI feedback
    /// </summary>
    public class BackupProgressInfo
    {
        /// <summary>Index of the currently processed file</summary>
        public int CurrentFileIndex { get; set; }
        /// <summary>Total number of files queued for transfer/verification</summary>
        public int TotalFiles { get; set; }
        /// <summary>Display name of the currently active file</summary>
        public string CurrentFileName { get; set; }
        /// <summary>Absolute path of the currently active file</summary>
        public string CurrentFilePath { get; set; }

        /// <summary>Cumulative bytes physically written to destination</summary>
        public long TotalBytesCopied { get; set; }
        /// <summary>Total payload size calculated before the transfer (bytes)</summary>
        public long TotalBytesToCopy { get; set; }
        /// <summary>Percentage completion of the entire backup payload (0 to 100)</summary>
        public double VolumePercentage { get; set; }

        /// <summary>Bytes successfully written for the current active file</summary>
        public long CurrentFileBytesCopied { get; set; }
        /// <summary>Total size of the current active file (bytes)</summary>
        public long CurrentFileTotalBytes { get; set; }

        /// <summary>Average transfer throughput (B/s)</summary>
        public double SpeedBytesPerSec { get; set; }
        /// <summary>Estimated time left until total completion (seconds)</summary>
        public double RemainingSeconds { get; set; }
        /// <summary>Pre-formatted ETA string (e.g. "Reste env. 2 min 15 s")</summary>
        public string FormattedRemainingTime { get; set; }
        /// <summary>Pre-formatted volume comparison string (e.g. "125.4 Mo / 512.1 Mo (24%)")</summary>
        public string FormattedVolumeProgress { get; set; }
        /// <summary>Informative action message on the pipeline state</summary>
        public string StatusMessage { get; set; }
    }

    /// <summary>
    /// Core file backup engine handling incremental/full copy, progress tracking, speed, and exclusions
    /// </summary>
    public class BackupEngine
    {
        private Stopwatch _transferStopwatch;
        /// <summary>
        /// Global byte count at the last speed sample. ReportProgress subtracts it from the current
        /// total to get the bytes moved since that sample.
        /// </summary>
        private long _lastReportedBytes;
        /// <summary>
        /// Time of the last speed sample. ReportProgress recomputes _currentSpeed only when at
        /// least 0.4 s have passed since this time.
        /// </summary>
        private DateTime _lastSpeedCalcTime = DateTime.UtcNow;
        /// <summary>
        /// Starts at MinValue so that the first ReportPhase call always passes the 80 ms throttle.
        /// </summary>
        private DateTime _lastPhaseReportTime = DateTime.MinValue;
        /// <summary>
        /// Last computed throughput in bytes per second. Reports that fall inside the 0.4 s window
        /// reuse it.
        /// </summary>
        private double _currentSpeed;
        /// <summary>
        /// Parallel workers report at the same time, so one speed sample is taken at a time.
        /// </summary>
        private readonly object _speedLock = new object();
        /// <summary>
        /// Volume forecast from the comparison pass. ReportProgress divides by it for the
        /// percentage and the ETA, and a value of zero turns both off.
        /// </summary>
        private long _totalBytesToCopy;

        public event Action<LogEntry> LogEmitted;
        public event Action<BackupErrorItem> ErrorEmitted;
        /// <summary>
        /// Raised by ReportProgress after each file and every 512 KB inside files larger than 512
        /// KB.
        /// </summary>
        public event Action<BackupProgressInfo> DetailedProgressUpdated;
        /// <summary>(Backward compatibility event)</summary>
        public event Action<int, int, string, long> ProgressUpdated;

        /// <summary>
        /// Real-time phase/setup status update event (e.g. initial scanning and comparison phases).
        /// Throttled to prevent UI freezing and Dispatcher overloading.
        /// </summary>
        public event Action<string, string, bool, double> PhaseStatusUpdated;

        /// <summary>
        /// Passes a phase title, a detail, an indeterminate flag and a percentage to
        /// PhaseStatusUpdated. Calls that come within 80 ms of the last sent one are dropped unless
        /// force is set, so phase changes are sent as forced calls and are never lost.
        /// </summary>
        private void ReportPhase(string phaseTitle, string detailMessage, bool isIndeterminate, double progressPercent, bool force = false)
        {
            DateTime now = DateTime.UtcNow;
            if (!force)
            {
                // Example: calls at 0, 50 and 90 ms send only the first and the third, because 50
                // is under 80 while 90 minus 0 is not.
                if ((now - _lastPhaseReportTime).TotalMilliseconds < 80)
                    return;
            }
            // The timestamp is updated only when a report is actually sent, so skipped calls do
            // not extend the quiet period.
            _lastPhaseReportTime = now;

            PhaseStatusUpdated?.Invoke(phaseTitle, detailMessage, isIndeterminate, progressPercent);
        }

        private void EmitLog(LogLevel level, string message, string path = null)
        {
            LogEmitted?.Invoke(new LogEntry(level, message, path));
        }

        private void EmitError(string sourcePath, string destPath, string reason, string technical)
        {
            ErrorEmitted?.Invoke(new BackupErrorItem(sourcePath, destPath, reason, technical));
        }

        /// <summary>
        /// Execute a full or incremental backup task
        /// </summary>
        public BackupStats RunBackup(BackupTask task, string destinationRoot, CancellationToken cancelToken)
        {
            return RunBackupInternal(task.Name, task.SourcePaths, destinationRoot, task.Mode, task.ExcludedFolders, task.ExcludedExtensions, task.EnableParallelCopy, cancelToken);
        }

        /// <summary>
        /// Backward compatibility method
        /// </summary>
        public BackupStats RunBackup(BackupConfig config, string destinationRoot, CancellationToken cancelToken)
        {
            // Config-based runs carry no name, so a fixed label is used in the log messages.
            return RunBackupInternal("Sauvegarde", config.SourcePaths, destinationRoot, config.Mode, config.ExcludedFolders, config.ExcludedExtensions, config.EnableParallelCopy, cancelToken);
        }

        /// <summary>
        /// Runs the inventory, comparison and copy passes in that order and returns the filled
        /// stats. A cancellation makes the remaining loops stop early, and the stats are still
        /// returned with EndTime set.
        /// </summary>
        private BackupStats RunBackupInternal(
            string taskName,
            List<string> sourcePaths,
            string destinationRoot,
            BackupMode mode,
            List<string> excludedFolders,
            List<string> excludedExtensions,
            bool enableParallelCopy,
            CancellationToken cancelToken)
        {
            BackupStats stats = new BackupStats { StartTime = DateTime.Now };
            // The speed-sampling state is reset because one engine instance can run several
            // backups, and leftover values would distort the first speed reading.
            _transferStopwatch = Stopwatch.StartNew();
            _lastReportedBytes = 0;
            _lastSpeedCalcTime = DateTime.UtcNow;
            _currentSpeed = 0;

            EmitLog(LogLevel.Info, $"=== Demarrage : {taskName} ===");
            EmitLog(LogLevel.Info, $"Type : {(mode == BackupMode.Incremental ? "Incrementielle" : "Totale")} (Remplacement direct des fichiers modifies)");
            EmitLog(LogLevel.Info, $"Emplacement de destination : {destinationRoot}");
            EmitLog(LogLevel.Info, $"Strategie d'ecriture : {(enableParallelCopy ? "Parallele (SSD)" : "Sequentielle (securise pour cles USB & HDD)")}");

            // Each pair holds a source file path and its mirrored destination path. The inventory
            // fills this list and both later passes read it.
            List<Tuple<string, string>> filePairs = new List<Tuple<string, string>>();

            try
            {
                EmitLog(LogLevel.Info, "Recensement et analyse des dossiers sources...");
                ReportPhase("Inventaire des sources...", "Recherche des fichiers en cours...", isIndeterminate: true, progressPercent: 0, force: true);
                foreach (string sourcePath in sourcePaths)
                {
                    if (cancelToken.IsCancellationRequested) break;
                    if (string.IsNullOrEmpty(sourcePath)) continue;

                    if (File.Exists(sourcePath))
                    {
                        // A single source file goes straight into the destination root under its
                        // own name, with no parent folder.
                        string fileName = Path.GetFileName(sourcePath);
                        string destFile = Path.Combine(destinationRoot, fileName);
                        filePairs.Add(new Tuple<string, string>(sourcePath, destFile));
                        EmitLog(LogLevel.Info, $"Fichier source ajoute : {fileName}", sourcePath);
                    }
                    else if (Directory.Exists(sourcePath))
                    {
                        // A folder is mirrored as a subfolder named after its last segment. For
                        // example, C:\Data\Photos goes to destinationRoot\Photos.
                        string dirName = new DirectoryInfo(sourcePath).Name;
                        string currentDestDir = Path.Combine(destinationRoot, dirName);
                        EmitLog(LogLevel.Info, $"Exploration du dossier : {sourcePath}", sourcePath);
                        ScanDirectory(sourcePath, currentDestDir, excludedFolders, excludedExtensions, filePairs, stats, cancelToken);
                    }
                    else
                    {
                        // A missing path is counted as an error but does not stop the other
                        // sources.
                        EmitLog(LogLevel.Error, $"Chemin source introuvable : {sourcePath}", sourcePath);
                        EmitError(sourcePath, string.Empty, "Dossier ou fichier source introuvable sur le disque", "Chemin inexistant");
                        stats.ErrorsCount++;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception that escapes the loop ends the inventory for all remaining sources.
                // The pairs found so far are still compared and copied.
                EmitLog(LogLevel.Error, $"Erreur lors de l'analyse des sources : {ex.Message}");
                stats.ErrorsCount++;
            }

            // Excluded items were never added to filePairs, so they are added back here to give
            // the total seen. ScanDirectory adds one to FilesExcluded for each excluded folder as
            // well as for each excluded file.
            stats.TotalScannedFiles = filePairs.Count + stats.FilesExcluded;
            EmitLog(LogLevel.Info, $"Analyse terminee : {filePairs.Count:N0} fichiers inventories ({stats.FilesExcluded:N0} ignores par exclusions).");

            // With nothing to copy the run ends here, before the comparison and copy passes, so no
            // copy progress events are raised.
            if (filePairs.Count == 0)
            {
                stats.EndTime = DateTime.Now;
                EmitLog(LogLevel.Info, "Aucun fichier a copier.");
                return stats;
            }

            // Preliminary calculation phase: compute bytes to copy for accurate progress
            long totalBytesToCopy = 0;
            int filesToCopyCount = 0;
            int numFound = filePairs.Count;

            // Forced so that the switch to this phase shows even if the inventory reported less
            // than 80 ms earlier.
            ReportPhase("Préparation du transfert...", $"Comparaison de {numFound:N0} fichiers avec la destination...", isIndeterminate: false, progressPercent: 0, force: true);

            // Applies the same size and two-second time test as ProcessSingleFile, so the forecast
            // matches what the copy pass will write as long as the files do not change in between.
            for (int i = 0; i < numFound; i++)
            {
                if (cancelToken.IsCancellationRequested) break;
                var pair = filePairs[i];
                try
                {
                    FileInfo srcInfo = new FileInfo(pair.Item1);
                    // Files that are gone since the inventory add nothing to the forecast. The
                    // copy pass later reports them as errors.
                    if (!srcInfo.Exists) continue;

                    bool unchanged = false;
                    // Full mode never marks a file unchanged, so every existing source file counts
                    // toward the volume.
                    if (mode == BackupMode.Incremental && File.Exists(pair.Item2))
                    {
                        FileInfo destInfo = new FileInfo(pair.Item2);
                        bool sizeMatch = srcInfo.Length == destInfo.Length;
                        // Write times 1.5 s apart still match, while times 2.5 s apart do not.
                        bool dateMatch = Math.Abs((srcInfo.LastWriteTimeUtc - destInfo.LastWriteTimeUtc).TotalSeconds) <= 2.0;
                        if (sizeMatch && dateMatch)
                        {
                            unchanged = true;
                        }
                    }

                    if (!unchanged)
                    {
                        totalBytesToCopy += srcInfo.Length;
                        filesToCopyCount++;
                    }
                }
                catch { }

                // With 1,000 files this reports at i = 0, 300, 600, 900 and 999. The 80 ms
                // throttle in ReportPhase may still drop some of these.
                if (i % 300 == 0 || i == numFound - 1)
                {
                    // Uses i rather than i + 1, so the last of 1,000 files shows 99.9 rather than
                    // 100.
                    double comparePercent = numFound > 0 ? ((double)i / numFound) * 100.0 : 0;
                    ReportPhase("Comparaison avec la destination...", $"Vérification : {i + 1:N0} / {numFound:N0} fichiers ({FormatSize(totalBytesToCopy)} à transférer)...", isIndeterminate: false, progressPercent: comparePercent);
                }
            }

            stats.TotalBytesToCopy = totalBytesToCopy;
            stats.FilesToCopyCount = filesToCopyCount;
            // Copied into the field so that ReportProgress, which does not receive the stats, can
            // compute the percentage and the ETA.
            _totalBytesToCopy = totalBytesToCopy;

            EmitLog(LogLevel.Info, $"Prevision du transfert : {filesToCopyCount:N0} fichier(s) a copier/mettre a jour ({stats.FormattedBytesToCopy}).");

            ReportPhase("Démarrage de la copie...", $"Transfert de {filesToCopyCount:N0} fichier(s) ({stats.FormattedBytesToCopy})...", isIndeterminate: false, progressPercent: 0, force: true);

            // Counts files handled, whether copied, skipped or failed. totalFiles is every
            // inventoried pair, not only the files that need copying.
            int currentProcessed = 0;
            int totalFiles = filePairs.Count;

            if (enableParallelCopy)
            {
                // At least two workers run even on a one- or two-core machine. For example, 8
                // cores give 4 workers.
                ParallelOptions parallelOptions = new ParallelOptions
                {
                    CancellationToken = cancelToken,
                    MaxDegreeOfParallelism = Math.Max(2, Environment.ProcessorCount / 2)
                };

                try
                {
                    // Each pair is processed on a worker thread, so ProcessSingleFile and
                    // CopyFileWithProgress update the stats counters with Interlocked.
                    Parallel.ForEach(filePairs, parallelOptions, (pair, loopState) =>
                    {
                        if (cancelToken.IsCancellationRequested)
                        {
                            // Stop prevents new items from starting. Items already running either
                            // finish or stop at their own token checks.
                            loopState.Stop();
                            return;
                        }

                        // Passes the number of files finished so far as the index used by progress
                        // reports from inside the file.
                        ProcessSingleFile(pair.Item1, pair.Item2, mode, stats, cancelToken, currentProcessed, totalFiles);

                        // Interlocked gives each finished file a distinct count even when workers
                        // finish at the same moment.
                        int localProcessed = Interlocked.Increment(ref currentProcessed);
                        // The byte total is read atomically because a 64-bit read can tear in a
                        // 32-bit process. The two zeros mean this report carries no per-file
                        // figures.
                        ReportProgress(localProcessed, totalFiles, Path.GetFileName(pair.Item1), pair.Item1, 
                            Interlocked.Read(ref stats.TotalBytesCopied), 0, 0);
                    });
                }
                catch (OperationCanceledException)
                {
                    // Parallel.ForEach throws this when the options token is cancelled. Any file
                    // cut off mid-copy has already been deleted in ProcessSingleFile.
                    EmitLog(LogLevel.Warning, "Sauvegarde interrompue par l'utilisateur.");
                }
            }
            else
            {
                // One file at a time, so the writes reach the destination in list order.
                foreach (var pair in filePairs)
                {
                    if (cancelToken.IsCancellationRequested)
                    {
                        EmitLog(LogLevel.Warning, "Sauvegarde interrompue par l'utilisateur.");
                        break;
                    }

                    ProcessSingleFile(pair.Item1, pair.Item2, mode, stats, cancelToken, currentProcessed, totalFiles);
                    // The pre-increment makes the reported index one-based, so the first file
                    // reports 1 of total.
                    ReportProgress(++currentProcessed, totalFiles, Path.GetFileName(pair.Item1), pair.Item1, stats.TotalBytesCopied, 0, 0);
                }
            }

            // EndTime is set whether the run finished or was cancelled.
            stats.EndTime = DateTime.Now;

            // The summary depends only on the token state at this point, so a cancellation that
            // arrives after the last file still logs an interruption.
            if (cancelToken.IsCancellationRequested)
            {
                EmitLog(LogLevel.Warning, $"Sauvegarde interrompue. Duree : {stats.FormattedDuration}. {stats.FilesCopied} fichiers copies avant l'arret.");
            }
            else
            {
                EmitLog(LogLevel.Success, $"Sauvegarde de « {taskName} » terminee avec succes en {stats.FormattedDuration}.");
                EmitLog(LogLevel.Info, $"Bilan : {stats.FilesCopied} copies, {stats.FilesSkippedUnchanged} inchanges, {stats.FilesExcluded} exclus, {stats.ErrorsCount} erreurs. Volume transfere : {stats.FormattedBytes}.");
            }

            return stats;
        }

        /// <summary>
        /// Builds a BackupProgressInfo from the global byte total and raises both progress events.
        /// Speed is sampled again at most every 0.4 s, and the ETA is the remaining bytes divided
        /// by that speed.
        /// </summary>
        private void ReportProgress(int current, int total, string fileName, string filePath, long totalBytes, long fileBytes, long fileTotalBytes)
        {
            lock (_speedLock)
            {
                DateTime now = DateTime.UtcNow;
                double elapsedSinceLastReport = (now - _lastSpeedCalcTime).TotalSeconds;

                if (elapsedSinceLastReport >= 0.4)
                {
                    // For example, 20 MB more than the last sample over 0.5 s gives 40 MB/s.
                    long deltaBytes = totalBytes - _lastReportedBytes;
                    _currentSpeed = elapsedSinceLastReport > 0 ? deltaBytes / elapsedSinceLastReport : 0;
                    _lastReportedBytes = totalBytes;
                    _lastSpeedCalcTime = now;
                }
            }

            double volumePercent = 0;
            if (_totalBytesToCopy > 0)
            {
                // Clamped to the range 0 to 100. For example, 256 MB copied out of 512 MB gives
                // 50.
                volumePercent = Math.Min(100.0, Math.Max(0, ((double)totalBytes / _totalBytesToCopy) * 100.0));
            }
            else if (total > 0 && current >= total)
            {
                // When there is no byte forecast, as when every file is unchanged, the bar reaches
                // 100 only once the last file is handled.
                volumePercent = 100.0;
            }

            double remainingSeconds = 0;
            string etaString = "";
            // No ETA is shown below 1 KB/s or once the forecast is reached, which avoids huge or
            // negative estimates. In those cases the string stays empty.
            if (_currentSpeed > 1024.0 && _totalBytesToCopy > totalBytes)
            {
                // For example, 300 MB left at 2 MB/s gives 150 s, shown as 2 min 30 s.
                remainingSeconds = (_totalBytesToCopy - totalBytes) / _currentSpeed;
                if (remainingSeconds >= 3600)
                {
                    // For example, 5,430 s gives 1h 30m.
                    etaString = $"Reste env. {Math.Floor(remainingSeconds / 3600):0}h {Math.Floor((remainingSeconds % 3600) / 60):00}m";
                }
                else if (remainingSeconds >= 60)
                {
                    etaString = $"Reste env. {Math.Floor(remainingSeconds / 60):0} min {Math.Floor(remainingSeconds % 60):00} s";
                }
                else
                {
                    // Rounded up, so a fraction of a second never shows as 0 s.
                    etaString = $"Reste env. {Math.Ceiling(remainingSeconds):0} s";
                }
            }

            // Without a forecast, only the amount already copied is shown.
            string volumeStr = _totalBytesToCopy > 0
                ? $"{FormatSize(totalBytes)} / {FormatSize(_totalBytesToCopy)} ({volumePercent:0}%)"
                : FormatSize(totalBytes);

            DetailedProgressUpdated?.Invoke(new BackupProgressInfo
            {
                CurrentFileIndex = current,
                TotalFiles = total,
                CurrentFileName = fileName,
                CurrentFilePath = filePath,
                TotalBytesCopied = totalBytes,
                TotalBytesToCopy = _totalBytesToCopy,
                VolumePercentage = volumePercent,
                CurrentFileBytesCopied = fileBytes,
                CurrentFileTotalBytes = fileTotalBytes,
                SpeedBytesPerSec = _currentSpeed,
                RemainingSeconds = remainingSeconds,
                FormattedRemainingTime = etaString,
                FormattedVolumeProgress = volumeStr,
                StatusMessage = $"Traitement : {fileName} ({current} / {total})"
            });

            // Older subscribers get only the counts, the file name and the byte total.
            ProgressUpdated?.Invoke(current, total, fileName, totalBytes);
        }

        /// <summary>
        /// Walks a source folder recursively, depth first. It adds a pair for each file that is not
        /// excluded and mirrors the relative path under currentDestDir. Excluded folders, reparse
        /// points and unreadable folders are skipped together with their whole subtree.
        /// </summary>
        private void ScanDirectory(
            string currentSourceDir,
            string currentDestDir,
            List<string> excludedFolders,
            List<string> excludedExtensions,
            List<Tuple<string, string>> filePairs,
            BackupStats stats,
            CancellationToken cancelToken)
        {
            if (cancelToken.IsCancellationRequested) return;

            // For a drive root this name is empty, so the phase message below falls back to the
            // full path.
            string folderName = Path.GetFileName(currentSourceDir);
            if (IsFolderExcluded(currentSourceDir, folderName, excludedFolders))
            {
                stats.FilesExcluded++;
                EmitLog(LogLevel.Warning, $"Dossier ignore par regle d'exclusion : {currentSourceDir}", currentSourceDir);
                return;
            }

            DirectoryInfo dirInfo = null;
            try
            {
                dirInfo = new DirectoryInfo(currentSourceDir);
                // Reparse points such as junctions and symbolic links are not followed, which
                // keeps the walk from looping or leaving the source tree.
                if ((dirInfo.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
                {
                    return;
                }
            }
            catch
            {
                // A folder whose attributes cannot be read is dropped without logging and without
                // adding to the error count.
                return;
            }

            try
            {
                // Files are listed before recursing, so a folder's own files come before its
                // subfolders' files in filePairs.
                FileInfo[] files = dirInfo.GetFiles();

                foreach (FileInfo fileInfo in files)
                {
                    if (cancelToken.IsCancellationRequested) return;

                    // Each file is checked against the exclusion rules using both its full path
                    // and its bare name.
                    if (IsFileExcluded(fileInfo.FullName, fileInfo.Name, excludedExtensions))
                    {
                        stats.FilesExcluded++;
                        continue;
                    }

                    string destFileName = Path.Combine(currentDestDir, fileInfo.Name);
                    filePairs.Add(new Tuple<string, string>(fileInfo.FullName, destFileName));
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                // A denied listing skips this folder's subfolders as well as its files, because
                // the method returns before the recursion.
                stats.ErrorsCount++;
                EmitLog(LogLevel.Error, $"Acces refuse au dossier : {currentSourceDir}", currentSourceDir);
                EmitError(currentSourceDir, currentDestDir, "Acces refuse au dossier (droits administrateur requis)", ex.Message);
                return;
            }
            catch (Exception ex)
            {
                stats.ErrorsCount++;
                EmitLog(LogLevel.Error, $"Impossible d'explorer le dossier : {currentSourceDir}", currentSourceDir);
                EmitError(currentSourceDir, currentDestDir, "Erreur d'acces au dossier", ex.Message);
                return;
            }

            // Throttled, so in large trees only some folder names appear.
            ReportPhase("Inventaire des sources en cours...", $"Recherche : {filePairs.Count:N0} fichiers répertoriés ({(string.IsNullOrEmpty(folderName) ? currentSourceDir : folderName)})...", isIndeterminate: true, progressPercent: 0);

            try
            {
                // If listing the subfolders fails, the empty catch below drops the rest of this
                // subtree without logging. Files already added stay in the list.
                var subDirs = dirInfo.GetDirectories();
                foreach (DirectoryInfo subDir in subDirs)
                {
                    if (cancelToken.IsCancellationRequested) return;

                    // Reparse subfolders are filtered here as well, so junctions are never
                    // entered.
                    if ((subDir.Attributes & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint)
                    {
                        string nextDestDir = Path.Combine(currentDestDir, subDir.Name);
                        ScanDirectory(subDir.FullName, nextDestDir, excludedFolders, excludedExtensions, filePairs, stats, cancelToken);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Copies one pair, or skips it in incremental mode when size and write time match, and
        /// then stamps the source write time on the copy. Every failure is counted, the destination
        /// file is deleted once the copy has opened it, and a translated reason is emitted, so one
        /// bad file never stops the run.
        /// </summary>
        private void ProcessSingleFile(
            string srcPath,
            string destPath,
            BackupMode mode,
            BackupStats stats,
            CancellationToken cancelToken,
            int currentIndex,
            int totalFiles)
        {
            // Set once the copy has opened, and so truncated, the destination. Before that, a
            // failure such as a locked source leaves the earlier backup copy untouched.
            bool destinationOpened = false;
            try
            {
                FileInfo srcInfo = new FileInfo(srcPath);
                if (!srcInfo.Exists)
                {
                    // Incremented with Interlocked because parallel workers share the stats.
                    Interlocked.Increment(ref stats.ErrorsCount);
                    EmitLog(LogLevel.Error, $"Fichier source introuvable : {srcPath}", srcPath);
                    EmitError(srcPath, destPath, "Fichier source introuvable", "Le fichier a pu etre deplace ou supprime");
                    return;
                }

                // This test must stay identical to the one in the comparison pass, or the forecast
                // and the actual volume will differ.
                if (mode == BackupMode.Incremental && File.Exists(destPath))
                {
                    FileInfo destInfo = new FileInfo(destPath);
                    bool sizeMatch = srcInfo.Length == destInfo.Length;
                    bool dateMatch = Math.Abs((srcInfo.LastWriteTimeUtc - destInfo.LastWriteTimeUtc).TotalSeconds) <= 2.0;

                    if (sizeMatch && dateMatch)
                    {
                        Interlocked.Increment(ref stats.FilesSkippedUnchanged);
                        return;
                    }
                }

                string destDirPath = Path.GetDirectoryName(destPath);
                // Creates the mirrored folder chain the first time it is needed. CreateDirectory
                // also builds any missing parent folders.
                if (!string.IsNullOrEmpty(destDirPath) && !Directory.Exists(destDirPath))
                {
                    Directory.CreateDirectory(destDirPath);
                }

                CopyFileWithProgress(srcPath, destPath, cancelToken, stats, currentIndex, totalFiles, ref destinationOpened);

                try
                {
                    // Copying the source write time is what lets the next incremental run treat
                    // the file as unchanged. If this step fails the error is ignored, and the file
                    // is copied again next time.
                    File.SetLastWriteTimeUtc(destPath, srcInfo.LastWriteTimeUtc);
                }
                catch { }

                // Counted only after the whole copy has finished.
                Interlocked.Increment(ref stats.FilesCopied);
                EmitLog(LogLevel.Success, $"Copie terminee : {Path.GetFileName(srcPath)} ({FormatSize(srcInfo.Length)})", srcPath);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is not counted as an error. The destination, already truncated by
                // FileMode.Create, is deleted so that no partial copy remains.
                CleanPartialFile(destPath);
            }
            catch (UnauthorizedAccessException ex)
            {
                Interlocked.Increment(ref stats.ErrorsCount);
                if (destinationOpened) CleanPartialFile(destPath);
                EmitLog(LogLevel.Error, $"Acces refuse : {Path.GetFileName(srcPath)}", srcPath);
                EmitError(srcPath, destPath, "Acces refuse (droits administrateur necessaires ou fichier protege)", ex.Message);
            }
            catch (IOException ioEx)
            {
                Interlocked.Increment(ref stats.ErrorsCount);
                if (destinationOpened) CleanPartialFile(destPath);
                // Maps the error's HRESULT to a reason the user can read and keeps the raw message
                // as the technical detail.
                string detailReason = TranslateIoError(ioEx);
                EmitLog(LogLevel.Error, $"{detailReason} : {Path.GetFileName(srcPath)}", srcPath);
                EmitError(srcPath, destPath, detailReason, ioEx.Message);
            }
            catch (Exception ex)
            {
                Interlocked.Increment(ref stats.ErrorsCount);
                if (destinationOpened) CleanPartialFile(destPath);
                EmitLog(LogLevel.Error, $"Erreur sur {Path.GetFileName(srcPath)} : {ex.Message}", srcPath);
                EmitError(srcPath, destPath, "Erreur inattendue", ex.Message);
            }
        }

        /// <summary>
        /// Streams the file in 64 KB chunks and adds each chunk to the shared byte total. For files
        /// larger than 512 KB it reports progress every 512 KB. Cancellation is checked after each
        /// read and thrown as OperationCanceledException, which ProcessSingleFile handles by
        /// deleting the destination.
        /// </summary>
        private void CopyFileWithProgress(string srcPath, string destPath, CancellationToken cancelToken, BackupStats stats, int currentIndex, int totalFiles, ref bool destinationOpened)
        {
            byte[] buffer = new byte[65536];
            FileInfo fileInfo = new FileInfo(srcPath);
            long fileTotalBytes = fileInfo.Length;
            long fileTotalCopied = 0;
            long lastReportedFileBytes = 0;

            // ReadWrite sharing allows reading files that other programs still hold open for
            // writing. The destination is opened exclusively and is created or truncated.
            using (FileStream srcStream = new FileStream(srcPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (FileStream destStream = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                destinationOpened = true;
                int bytesRead;
                while ((bytesRead = srcStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (cancelToken.IsCancellationRequested)
                    {
                        throw new OperationCanceledException();
                    }

                    destStream.Write(buffer, 0, bytesRead);
                    fileTotalCopied += bytesRead;
                    // Interlocked.Add returns the new total, so each worker reports a consistent
                    // global figure.
                    long globalTotalCopied = Interlocked.Add(ref stats.TotalBytesCopied, bytesRead);

                    // For example, a 2 MB file reports after 512 KB, 1 MB, 1.5 MB and 2 MB,
                    // because eight 64 KB reads make 512 KB. Smaller files are reported only by
                    // the caller once they are done.
                    if (fileTotalBytes > 512 * 1024 && (fileTotalCopied - lastReportedFileBytes) >= (512 * 1024))
                    {
                        lastReportedFileBytes = fileTotalCopied;
                        ReportProgress(currentIndex, totalFiles, Path.GetFileName(srcPath), srcPath, globalTotalCopied, fileTotalCopied, fileTotalBytes);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the file if it exists and ignores any failure, such as a file that is still
        /// locked, so the original error is the one reported.
        /// </summary>
        private void CleanPartialFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch { }
        }

        /// <summary>
        /// Groups a few HRESULT values into fixed French messages and falls back to a generic
        /// input/output message for any other code.
        /// </summary>
        private string TranslateIoError(IOException ioEx)
        {
            int hr = Marshal.GetHRForException(ioEx);
            if (hr == unchecked((int)0x80070020) || hr == unchecked((int)0x80070021))
            {
                return "Fichier verrouille par un autre logiciel en cours d'utilisation";
            }
            if (hr == unchecked((int)0x80070070))
            {
                return "Espace disque insuffisant sur le lecteur de destination";
            }
            if (hr == unchecked((int)0x80070002) || hr == unchecked((int)0x80070003))
            {
                return "Fichier source introuvable";
            }
            return "Erreur d'entree/sortie sur le fichier";
        }

        /// <summary>
        /// A rule that contains a drive separator or starts with a UNC prefix is matched as an
        /// absolute path and covers the folder and everything under it. Any other rule matches a
        /// folder by name or as a whole path segment, ignoring case.
        /// </summary>
        private bool IsFolderExcluded(string fullPath, string folderName, List<string> excludedList)
        {
            if (excludedList == null || excludedList.Count == 0) return false;

            // Slashes are unified and trailing separators removed, so C:/Temp/ and C:\Temp compare
            // equal.
            string normalizedFull = (fullPath ?? "").Replace("/", "\\").TrimEnd('\\').ToLowerInvariant();
            string normalizedFolderName = (folderName ?? "").ToLowerInvariant();

            foreach (string excl in excludedList)
            {
                if (string.IsNullOrEmpty(excl)) continue;
                string cleanExcl = excl.Trim().Replace("/", "\\").TrimEnd('\\').ToLowerInvariant();

                if (cleanExcl.Contains(":\\") || cleanExcl.StartsWith("\\\\"))
                {
                    // The added separator keeps a rule for C:\Temp from also excluding
                    // C:\Temporary.
                    if (normalizedFull.Equals(cleanExcl, StringComparison.OrdinalIgnoreCase) ||
                        normalizedFull.StartsWith(cleanExcl + "\\", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                else
                {
                    // For example, a rule cache excludes every folder named cache at any depth.
                    if (normalizedFolderName.Equals(cleanExcl, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                    // The separators on both sides make a rule bin match ...\bin\... but not
                    // ...\binary. A multi-segment rule such as build\tmp can also match that
                    // sequence anywhere in the path.
                    if (normalizedFull.Contains("\\" + cleanExcl + "\\") ||
                        normalizedFull.EndsWith("\\" + cleanExcl))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Absolute rules match the full path exactly or by wildcard. A *.ext rule matches by name
        /// suffix, other wildcard rules must match the whole name, and plain rules match the exact
        /// name. Case is ignored throughout.
        /// </summary>
        private bool IsFileExcluded(string fullPath, string fileName, List<string> excludedPatterns)
        {
            if (excludedPatterns == null || excludedPatterns.Count == 0) return false;

            string normalizedName = (fileName ?? "").ToLowerInvariant();
            string normalizedFullPath = (fullPath ?? "").Replace("/", "\\").ToLowerInvariant();

            foreach (string pattern in excludedPatterns)
            {
                if (string.IsNullOrEmpty(pattern)) continue;
                string cleanPattern = pattern.Trim().ToLowerInvariant();

                if (cleanPattern.Contains(":\\") || cleanPattern.StartsWith("\\\\"))
                {
                    string normCleanPattern = cleanPattern.Replace("/", "\\");
                    if (normalizedFullPath.Equals(normCleanPattern, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                    if (normCleanPattern.Contains("*") || normCleanPattern.Contains("?"))
                    {
                        // The pattern is escaped first, then the escaped * becomes .* and ?
                        // becomes one character, anchored so the whole path must match.
                        // C:\Logs\*.tmp therefore also matches files in deeper folders, because .*
                        // crosses separators.
                        string regexPattern = "^" + Regex.Escape(normCleanPattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
                        if (Regex.IsMatch(normalizedFullPath, regexPattern, RegexOptions.IgnoreCase))
                        {
                            return true;
                        }
                    }
                    // Absolute rules never fall through to the name tests.
                    continue;
                }

                // For example, *.tmp becomes .tmp and excludes report.tmp. The length check sends
                // a bare *. to the general wildcard branch.
                if (cleanPattern.StartsWith("*.") && cleanPattern.Length > 2)
                {
                    string ext = cleanPattern.Substring(1);
                    if (normalizedName.EndsWith(ext))
                    {
                        return true;
                    }
                }
                else if (cleanPattern.Contains("*") || cleanPattern.Contains("?"))
                {
                    string regexPattern = "^" + Regex.Escape(cleanPattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
                    if (Regex.IsMatch(normalizedName, regexPattern, RegexOptions.IgnoreCase))
                    {
                        return true;
                    }
                }
                else
                {
                    // A plain rule matches the name only, so backup.log is excluded in every
                    // folder.
                    if (normalizedName.Equals(cleanPattern, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Uses binary units with one decimal place and French unit names. For example, 1,536 bytes
        /// gives 1.5 Ko, with the decimal separator taken from the current culture, and 1,000 bytes
        /// stays 1000 octets.
        /// </summary>
        private string FormatSize(long bytes)
        {
            if (bytes >= (1024 * 1024 * 1024))
                return $"{bytes / (1024.0 * 1024 * 1024):0.0} Go";
            if (bytes >= (1024 * 1024))
                return $"{bytes / (1024.0 * 1024):0.0} Mo";
            if (bytes >= 1024)
                return $"{bytes / 1024.0:0.0} Ko";
            return $"{bytes} octets";
        }
    }
}
