/*
 * Brings a target directory in line with a downloaded XML manifest of file names, hashes and
 * sizes. Missing or changed files are fetched one at a time as compressed copies, unpacked and
 * hash-checked, and unlisted files are deleted. Each download is asynchronous, but
 * DeployApplication blocks on a shared event that the WebClient handlers set. Those handlers also
 * report progress from the shared byte counters and react to cancellation. Subclasses add registry
 * registration, shortcuts, removal and a wait until the application exe stops running.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using ELVALIX.DBS.Setup.Properties;
using ELVALIX.DBS.Setup.vbAccelerator;

namespace ELVALIX.DBS.Setup.Tasks
{
    public abstract class DeployTask : Task
    {
        /// <summary>
        /// Holds the manifest sizes of files already handled in this deploy, whether downloaded or
        /// skipped as current; the progress handler adds the bytes of the file in flight.
        /// </summary>
        private long _completedBytes;
        private long _totalBytes;

        /// <summary>
        /// Set to -1 before the downloads so the first progress event always reports; later equal
        /// percentages are dropped.
        /// </summary>
        private int _previousPercentage;

        /// <summary>
        /// Recreated for each deploy and shared with the handlers, together with _event and
        /// _exception: a handler sets _event to release DeployApplication's wait, and
        /// DownloadFileCompleted stores the error for it to check.
        /// </summary>
        private WebClient _client;
        private ManualResetEventSlim _event;
        private Exception _exception;

        protected bool CanCancelDeploy { get; set; }

        public static string GetVersion()
        {
            return XElement.Parse(Utils.IO.CreateWebClient().DownloadString(new Uri(Utils.Uris.ApplicationManifest))).Element("Version").Value;
        }

        /// <summary>
        /// Returns the version of the manifest it deployed, or null whenever it sees cancellation;
        /// failures are thrown.
        /// </summary>
        protected string DeployApplication(string targetDirectory)
        {
            _completedBytes = 0;
            _totalBytes = 0;
    
            _client = Utils.IO.CreateWebClient();
            _event = new ManualResetEventSlim();

            targetDirectory = Utils.IO.Slashify(targetDirectory);

            ReportProgress(Resources.DeployTask_DeployApplication_DownloadingFileList, true);

            var manifest = XElement.Parse(_client.DownloadString(new Uri(Utils.Uris.ApplicationManifest)));
            var version = manifest.Element("Version").Value;

            // This is a deferred query, so each enumeration below re-projects the manifest
            // elements and re-parses Size.
            var files =
                from file in manifest.Element("Files").Elements("File")
                select
                    new
                        {
                            Name = file.Element("Name").Value,
                            Hash = file.Element("Hash").Value,
                            Size = long.Parse(file.Element("Size").Value)
                        };

            // For an existing install, the running-application check happens only if some file is
            // missing or differs, since only then would a file be replaced; Any stops at the first
            // such file.
            if (Utils.IsApplicationInstalled())
            {
                var needsUpdate = files
                    .Select(file => new { File = file, TargetFile = GetTargetFile(targetDirectory, file.Name) })
                    .Where(x => !Utils.IO.FileExists(x.TargetFile) || x.File.Hash != Utils.IO.GetHash(x.TargetFile))
                    .Any();

                if (needsUpdate) // Hash mismatch => attempt to update
                {
                    VerifyCabasIsNotRunning();
                }
            }

            _totalBytes = files.Sum(x => x.Size);

            _client.DownloadProgressChanged += DownloadProgressChanged;
            _client.DownloadFileCompleted += DownloadFileCompleted;

            _previousPercentage = -1;

            foreach (var file in files)
            {
                if (CancellationPending)
                {
                    return null;
                }

                var targetFile = GetTargetFile(targetDirectory, file.Name);
                // The compressed copy lands beside the target under a suffixed name, so the
                // existing file stays until Decompress replaces it.
                var sourceFile = targetFile + Utils.Files.Suffix;

                Utils.IO.CreateDirectory(Utils.IO.GetParentDirectory(sourceFile));

                if (!Utils.IO.FileExists(targetFile) || file.Hash != Utils.IO.GetHash(targetFile))
                {
                    // Reset then Wait blocks this thread until this file completes or a
                    // cancellation sets the event, so downloads run strictly in sequence.
                    _event.Reset();

                    var uri = Utils.Uris.Create(Utils.Uris.Root, "application/" + file.Name + Utils.Files.Suffix);

                    _client.DownloadFileAsync(uri, sourceFile);
                    _event.Wait();

                    // Checked before the error, because on cancellation the progress handler sets
                    // the event without any error being stored.
                    if (CancellationPending)
                    {
                        return null;
                    }

                    if (_exception != null)
                    {
                        throw new Exception(Resources.DeployTask_DeployApplication_ErrorDownloadingFile, _exception);
                    }

                    Utils.IO.Decompress(sourceFile, targetFile);
                    Utils.IO.DeleteFile(sourceFile);

                    if (file.Hash != Utils.IO.GetHash(targetFile))
                    {
                        throw new Exception(string.Format(Resources.DeployTask_DeployApplication__FileSignatureFailure, file.Name));
                    }
                }

                // Skipped files count too, so progress shows the share of the manifest already in
                // place: with files of 2 MB and 6 MB and the first one current, the second
                // download starts at 25 percent.
                _completedBytes += file.Size;
            }

            if (CancellationPending)
            {
                return null;
            }

            // Cuts targetDirectory's length off each existing path and deletes the file when the
            // rest matches no manifest name, ignoring case.
            foreach (var old in Utils.IO.GetFiles(targetDirectory).Where(x => !files.Any(y => y.Name.Equals(x.Substring(targetDirectory.Length), StringComparison.CurrentCultureIgnoreCase))))
            {
                Utils.IO.DeleteFile(old);
            }

            return version;
        }

        /// <summary>
        /// Throws when the combined path resolves outside the directory. The base gets exactly one
        /// trailing separator, so for "C:\App" or "C:\App\" the name "..\x.dll" resolves to
        /// "C:\x.dll" and is rejected, and a sibling like "C:\AppX" fails the prefix test. An empty
        /// directory means the current one.
        /// </summary>
        private static string GetTargetFile(string targetDirectory, string fileName)
        {
            var targetFile = Utils.IO.Combine(targetDirectory, fileName);
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(targetDirectory) ? "." : targetDirectory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

            if (!Path.GetFullPath(targetFile).StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception(string.Format(Resources.DeployTask_DeployApplication__FileSignatureFailure, fileName));
            }

            return targetFile;
        }

        /// <summary>
        /// Skipped for stateless setups. For UninstallString, a silent machine-wide setup gives the
        /// quoted setup path followed by "-machineglobal -uninstall". A per-user GUI setup gives
        /// the path, an empty argument and "uninstall".
        /// </summary>
        protected void RegisterApplication(string targetDirectory, string version)
        {
            if (Utils.Options.StateLessSetup)
            {
                return;
            }

            ReportProgress(Resources.DeployTask_RegisterApplication_UpdatingWindowsRegistry, 100, false);

            var setupFile = Utils.IO.Combine(targetDirectory, Utils.Files.SetupName);

            Utils.Registry.SetValue(Utils.Registry.UninstallDirectory, "DisplayIcon", setupFile);
            Utils.Registry.SetValue(Utils.Registry.UninstallDirectory, "DisplayName", "DBS");
            Utils.Registry.SetValue(Utils.Registry.UninstallDirectory, "DisplayVersion", version);
            Utils.Registry.SetValue(Utils.Registry.UninstallDirectory, "Publisher", "ELVALIX");
            Utils.Registry.SetValue(Utils.Registry.UninstallDirectory, "UninstallString", string.Format("\"{0}\" {1} {2}", setupFile, Utils.Options.MachineGlobalSetup ? "-machineglobal" : "", (Utils.Options.GUISetup ? "" : "-") + "uninstall"));
            Utils.Registry.SetValue(Utils.Registry.UninstallDirectory, "NoModify", 1);
            Utils.Registry.SetValue(Utils.Registry.UninstallDirectory, "NoRepair", 1);
            Utils.Registry.SetValue(Utils.Registry.UninstallDirectory, "InstallLocation", targetDirectory);
        }

        /// <summary>
        /// Does nothing unless Utils reports an install; user data goes only when removeUserData is
        /// set.
        /// </summary>
        protected void RemoveApplication(string installationDirectory, bool removeUserData)
        {
            if (!Utils.IsApplicationInstalled())
            {
                return;
            }

            Utils.Registry.DeleteKey(Utils.Registry.UninstallDirectory);

            Utils.IO.DeleteDirectory(Utils.Directories.StartMenu);
            Utils.IO.DeleteFile(Utils.IO.Combine(Utils.Directories.Desktop, Utils.Files.ShortcutName));

            Utils.IO.DeleteDirectory(installationDirectory);

            if (removeUserData)
            {
                Utils.IO.DeleteDirectory(Utils.Directories.UserData);
            }

            if (!Utils.Options.MachineGlobalSetup)
            {
                Utils.IO.DeleteDirectory(Utils.Directories.LocalApplicationData);
                Utils.IO.DeleteDirectory(Utils.Directories.RoamingApplicationData);

                Utils.IO.DeleteDirectoryIfEmpty(Utils.Directories.LocalApplicationData, Utils.Directories.LocalApplicationDataRoot);
                Utils.IO.DeleteDirectoryIfEmpty(Utils.Directories.RoamingApplicationData, Utils.Directories.RoamingApplicationDataRoot);
            }
        }

        /// <summary>
        /// On cancellation it cancels the download and sets the event at once, waking
        /// DeployApplication. Example: 3 MB done, 1 MB of the current file received and 8 MB in
        /// total give 4.0 and 8.0 for the text and 50 percent. That 50 is reported only if it
        /// differs from the last value.
        /// </summary>
        private void DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            if (CancellationPending)
            {
                _client.CancelAsync();
                _event.Set();
            }

            var completedMegaBytes = Math.Round((_completedBytes + e.BytesReceived) / 1024.0 / 1024.0, 1);
            var totalMegaBytes = Math.Round(_totalBytes / 1024.0 / 1024.0, 1);

            var info = string.Format(Resources.DeployTask_DownloadProgressChanged, completedMegaBytes, totalMegaBytes);
            var percent = (int)Math.Round((double)(_completedBytes + e.BytesReceived) / _totalBytes * 100.0);

            if (_previousPercentage == percent)
            {
                return;
            }

            _previousPercentage = percent;

            ReportProgress(info, percent, CanCancelDeploy);
        }

        private void DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            _exception = e.Error;

            _event.Set();
        }

        /// <summary>
        /// Loops until no process runs the application exe. The first hit only waits 500 ms and
        /// retries silently; after that, GUI setup asks the user to retry or cancel, and silent
        /// setup exits with FendevelIsRunning.
        /// </summary>
        protected void VerifyCabasIsNotRunning()
        {
            var firstTime = true;

            var fileName = Utils.Files.GetExe();

            while (true)
            {
                var isDBSRunning = false;

                var processes = Process.GetProcesses();

                foreach (var process in processes)
                {
                    // Reading MainModule can throw for processes this one may not inspect; those
                    // are skipped.
                    try
                    {
                        if (fileName.Equals(process.MainModule.FileName, StringComparison.CurrentCultureIgnoreCase))
                        {
                            isDBSRunning = true;

                            break;
                        }
                    }
                    catch
                    {
                    }
                }

                // Disposes the whole snapshot, including the processes after the break.
                Array.ForEach(processes, x => x.Dispose());

                if (!isDBSRunning)
                {
                    return;
                }

                if (firstTime)
                {
                    firstTime = false;

                    Thread.Sleep(500);
                }
                else
                {
                    // Retry loops straight back to a new scan, without the 500 ms pause.
                    if (Utils.Options.GUISetup)
                    {
                        if (MessageBox.Show(string.Format(Resources.DeployTask_VerifyCabasIsNotRunning_DemandRetry, "DBS"), "", MessageBoxButtons.RetryCancel) == DialogResult.Cancel)
                        {
                            Utils.Exit();
                        }
                    }
                    else
                    {
                        Utils.ProcessExitStatus = Utils.ExitStatus.FendevelIsRunning;

                        Utils.Exit();
                    }
                }
            }
        }

        /// <summary>
        /// Saves a link to the application exe, working in the install directory, into the Start
        /// Menu folder and optionally onto the desktop; stateless setups get none.
        /// </summary>
        protected void CreateShortcuts(string targetDirectory, bool createDesktopShortcut)
        {
            if (Utils.Options.StateLessSetup)
            {
                return;
            }

            foreach (var folder in (createDesktopShortcut ? new[] { Utils.Directories.StartMenu, Utils.Directories.Desktop } : new[] { Utils.Directories.StartMenu }))
            {
                Utils.IO.CreateDirectory(folder);

                using (var shortcutFile = new ShellLink())
                {
                    var targetFile = Utils.IO.Combine(targetDirectory, Utils.Files.ExeName);

                    shortcutFile.Target = targetFile;
                    shortcutFile.WorkingDirectory = targetDirectory;

                    shortcutFile.Save(Utils.IO.Combine(folder, Utils.Files.ShortcutName));
                }
            }
        }
    }
}
