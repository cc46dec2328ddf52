/*
 * Holds the setup program's shared state and helpers as nested static classes: parsed options,
 * per-user or machine-wide paths, file names, registry access, manifest URIs, file and process
 * helpers, and view navigation. Most of them read Options.MachineGlobalSetup, which picks Program
 * Files, the common Start Menu and HKEY_LOCAL_MACHINE over the per-user locations and
 * HKEY_CURRENT_USER. Options.Initialize must run before Utils.Initialize, which fills Registry,
 * Directories, Files and Uris in that order; Files reads Directories and Uris reads Files.
 * Changing the machine-global option afterwards needs those Initialize calls repeated, as
 * Utils.Initialize does itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using ELVALIX.DBS.Setup.Views;
using Microsoft.Win32;

namespace ELVALIX.DBS.Setup
{
    public static class Utils
    {
        /// <summary>
        /// Used as folder names under the application-data and Program Files roots.
        /// </summary>
        public const string CompanyName = "ELVALIX";
        public const string ApplicationName = "DBS";
        public const string ApplicationRegistryName = "DBS";

        /// <summary>
        /// These values become the process exit code through Exit.
        /// </summary>
        public enum ExitStatus
        {
            Ok = 0,
            InstallFailed = 10,
            UninstallFailed = 20,
            UpdateFailed = 30,
            BuildFailed = 40,
            UserIsNotAdministrator = 50,
            FendevelIsRunning = 99
        }

        /// <summary>
        /// Set to Ok by Initialize; the parameterless Exit ends the process with whatever value it
        /// holds then.
        /// </summary>
        public static ExitStatus ProcessExitStatus { get; set; }

        /// <summary>
        /// Settles the install scope before anything else runs. When no machine-global flag was
        /// given and no per-user install is found, it switches to machine-global and probes again;
        /// if that also finds nothing, it switches back, so a fresh install defaults to per-user.
        /// Example: an app installed only machine-wide and started without -machineglobal ends with
        /// MachineGlobal set and every path pointing at the machine-wide locations.
        /// </summary>
        public static void Initialize()
        {
            ProcessExitStatus = ExitStatus.Ok;

            Registry.Initialize();
            Directories.Initialize(Options.MachineGlobalSetup);
            Files.Initialize();
            Uris.Initialize();
            // The log path does not depend on the scope, so the previous run's log is removed
            // once, before probing.
            IO.DeleteFile(Files.Log);

            if (!Options.MachineGlobalSetup && !IsApplicationInstalled())
            {
                Options.AddOption(Options.SetupOption.MachineGlobal);
                Directories.Initialize(Options.MachineGlobalSetup);
                Files.Initialize();
                Uris.Initialize();

                if (!IsApplicationInstalled())
                {
                    Options.RemoveOption(Options.SetupOption.MachineGlobal);
                    Directories.Initialize(Options.MachineGlobalSetup);
                    Files.Initialize();
                    Uris.Initialize();
                }
            }
        }

        public static bool IsUserAdministrator()
        {
            try
            {
                // Any failure while querying the current identity is reported as not an
                // administrator.
                return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool IsApplicationInstalled()
        {
            // The && stops before GetExe when the registry has no install location, because GetExe
            // combines that value with the exe name and a null path would throw. Both checks use
            // the hive of the current scope.
            return !string.IsNullOrWhiteSpace(Registry.GetValue(Registry.UninstallDirectory, "InstallLocation")) &&
                   IO.FileExists(Files.GetExe());
        }

        public static void Exit()
        {
            System.Environment.Exit((int)ProcessExitStatus);
        }

        public static void Exit(ExitStatus status)
        {
            System.Environment.Exit((int)status);
        }

        /// <summary>
        /// Overwrites the log file with a timestamp line and the exception text, so entries written
        /// earlier by LogAppend are replaced. Outside GUI mode the same text also goes to the
        /// console.
        /// </summary>
        public static void Log(Exception exception)
        {
            var log = new StringBuilder();
            log.AppendLine(DateTime.Now.ToString());
            log.Append(exception.ToString());
            IO.Write(Files.Log, log.ToString());

            if (!Options.GUISetup)
            {
                Console.WriteLine(log.ToString());
            }
        }

        /// <summary>
        /// Appends the text as given, with no timestamp or line break added, and echoes it to the
        /// console outside GUI mode.
        /// </summary>
        public static void LogAppend(string feedbackLog)
        {
            IO.WriteAppend(Files.Log, feedbackLog);

            if (!Options.GUISetup)
            {
                Console.WriteLine(feedbackLog);
            }
        }

        public static class Options
        {
            /// <summary>
            /// Null until Initialize runs; every other member of Options reads or changes this set.
            /// </summary>
            private static HashSet<SetupOption> opts;

            /// <summary>
            /// Parse matches these flags ignoring case.
            /// </summary>
            public const string MachineGlobalSetupOption = "-machineglobal";
            public const string StateLessSetupOption = "-stateless";

            public enum SetupOption
            {
                GUI,
                MachineGlobal,
                StateLess
            }

            public static void Initialize()
            {
                opts = new HashSet<SetupOption>();
            }

            public static bool MachineGlobalSetup
            {
                get { return HasOption(SetupOption.MachineGlobal); }
            }

            public static bool GUISetup
            {
                get { return HasOption(SetupOption.GUI); }
            }

            public static bool StateLessSetup
            {
                get { return HasOption(SetupOption.StateLess); }
            }

            /// <summary>
            /// Strips the recognised flags from args and records them, repeating until a pass
            /// removes nothing. SkipOption drops every case-insensitive occurrence, so duplicates
            /// go in one pass. Example: [-stateless, install, -MachineGlobal] loses both flags on
            /// the first pass (3 to 1), the second pass removes nothing, and the result is
            /// [install]. The GUI option is never set here; only AddOption sets it.
            /// </summary>
            public static ArgsCollection Parse(ArgsCollection args)
            {
                int argsCountReference;

                do
                {
                    argsCountReference = args.Count;

                    if (args.HasOption(MachineGlobalSetupOption))
                    {
                        opts.Add(SetupOption.MachineGlobal);
                        args = args.SkipOption(MachineGlobalSetupOption);
                    }

                    if (args.HasOption(StateLessSetupOption))
                    {
                        opts.Add(SetupOption.StateLess);
                        args = args.SkipOption(StateLessSetupOption);
                    }
                }
                while (args.Count != argsCountReference);

                return args;
            }

            public static bool HasOption(SetupOption opt)
            {
                return opts.Any(x => opt == x);
            }

            public static void AddOption(SetupOption opt)
            {
                opts.Add(opt);
            }

            public static void RemoveOption(SetupOption opt)
            {
                opts.Remove(opt);
            }

            /// <summary>
            /// Puts the active flags back in front of args. Each flag is prepended, so with both
            /// active [x] becomes [-stateless, -machineglobal, x]; a flag already present is not
            /// added again.
            /// </summary>
            public static ArgsCollection AppendOptions(ArgsCollection args)
            {
                if (MachineGlobalSetup)
                {
                    args = args.PrependOption(MachineGlobalSetupOption);
                }

                if (StateLessSetup)
                {
                    args = args.PrependOption(StateLessSetupOption);
                }

                return args;
            }
        }

        public static class Directories
        {
            public static string LocalApplicationDataRoot { get; private set; }
            public static string LocalApplicationData { get; private set; }
            public static string RoamingApplicationDataRoot { get; private set; }
            public static string RoamingApplicationData { get; private set; }
            public static string DefaultInstallDirectory { get; private set; }
            public static string UserData { get; private set; }
            public static string StartMenu { get; private set; }
            public static string Desktop { get; private set; }

            /// <summary>
            /// Only computes paths; nothing is created on disk. Per-user setup installs under the
            /// local application-data folder as CompanyName\ApplicationName\Application, and
            /// machine-global setup under the 32-bit Program Files folder with the same tail.
            /// UserData is always under the roaming folder, whatever the scope.
            /// </summary>
            public static void Initialize(bool machineGlobalSetup)
            {
                LocalApplicationDataRoot =
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);

                LocalApplicationData = IO.Combine(LocalApplicationDataRoot,
                                                          CompanyName,
                                                          ApplicationName);

                RoamingApplicationDataRoot =
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);

                RoamingApplicationData = IO.Combine(RoamingApplicationDataRoot,
                                                    CompanyName,
                                                    ApplicationName);

                UserData = IO.Combine(RoamingApplicationData, "UserData");

                DefaultInstallDirectory = machineGlobalSetup
                                              ? IO.Combine(
                                                  System.Environment.GetFolderPath(
                                                      System.Environment.SpecialFolder.ProgramFilesX86),
                                                  CompanyName,
                                                  ApplicationName,
                                                  "Application")
                                              : IO.Combine(LocalApplicationData, "Application");

                // The Start Menu folder is the all-users one for machine-global setup and the
                // current user's otherwise, each with an ApplicationName subfolder.
                StartMenu = machineGlobalSetup
                                ? IO.Combine(
                                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonStartMenu),
                                    ApplicationName)
                                : IO.Combine(
                                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.StartMenu),
                                    ApplicationName);

                // Mono names no all-users desktop (an empty path); the user's desktop stands in.
                var commonDesktop = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonDesktopDirectory);

                Desktop = machineGlobalSetup && commonDesktop.Length > 0
                              ? commonDesktop
                              : System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory);
            }

            /// <summary>
            /// Reads InstallLocation from the current scope's uninstall key; the result is null
            /// when the key or the value is missing.
            /// </summary>
            public static string GetInstallationDirectory()
            {
                return Registry.GetValue(Registry.UninstallDirectory, "InstallLocation");
            }
        }

        public static class Files
        {
            public static string SetupManifestName { get; private set; }
            public static string ApplicationManifestName { get; private set; }
            public static string InstallationManifest { get; private set; }
            public static string ExeName { get; private set; }
            public static string SetupName { get; private set; }
            public static string Setup { get; private set; }
            public static string ShortcutName { get; private set; }
            public static string Suffix { get; private set; }
            public static string Log { get; private set; }
            public static string OldSettings { get; private set; }

            /// <summary>
            /// All values are fixed names except Log, in the temp folder, and OldSettings, which
            /// needs Directories.Initialize to have run first because it reads
            /// RoamingApplicationDataRoot.
            /// </summary>
            public static void Initialize()
            {
                SetupManifestName = "setup.manifest";
                ApplicationManifestName = "application.manifest";
                ExeName = "CAB.DBS.Shell.Client.exe";
                SetupName =  "setup.exe";
                ShortcutName = "DBS.lnk";
                Suffix = ".deploy";
                Log = IO.Combine(IO.GetTempDirectory(), "dbssetup.log");

                var fendevelSettingsFolderName = "DBS";

                OldSettings = IO.Combine(Directories.RoamingApplicationDataRoot,
                                        CompanyName,
                                        fendevelSettingsFolderName,
                                        "settings.sdf");
            }

            /// <summary>
            /// Needs a recorded install location; with none, the combine gets a null path and
            /// throws.
            /// </summary>
            public static string GetExe()
            {
                return IO.Combine(Directories.GetInstallationDirectory(), ExeName);
            }
        }

        public static class IO
        {
            /// <summary>
            /// Milliseconds to pause after each create or delete.
            /// </summary>
            private const int _sleep = 50;

            public static string Combine(params string[] paths)
            {
                return Path.Combine(paths);
            }

            /// <summary>
            /// Relative paths are resolved against the process's current directory.
            /// </summary>
            public static string GetAbsolutePath(string path)
            {
                return !Path.IsPathRooted(path) ? Path.GetFullPath(path) : path;
            }

            /// <summary>
            /// Adds one trailing separator when it is missing, so later joins and comparisons of
            /// directory paths line up.
            /// </summary>
            public static string Slashify(string directory)
            {
                return !directory.EndsWith(Path.DirectorySeparatorChar.ToString()) ? directory + Path.DirectorySeparatorChar : directory;
            }

            public static bool DirectoryExists(string directory)
            {
                return Directory.Exists(directory);
            }

            /// <summary>
            /// Creates missing ancestors first by recursing upward, then the directory itself,
            /// pausing after each level it creates. An existing directory returns at once, with no
            /// pause.
            /// </summary>
            public static void CreateDirectory(string directory)
            {
                if (DirectoryExists(directory))
                {
                    return;
                }

                var parentDirectory = new DirectoryInfo(directory).Parent.FullName;

                if (!DirectoryExists(parentDirectory))
                {
                    CreateDirectory(parentDirectory);
                }

                Directory.CreateDirectory(directory);

                // Avoid racy behaviour
                Thread.Sleep(_sleep);
            }

            /// <summary>
            /// Deletes recursively with all contents; a missing directory is ignored.
            /// </summary>
            public static void DeleteDirectory(string directory)
            {
                if (!DirectoryExists(directory))
                {
                    return;
                }

                Directory.Delete(directory, true);

                // Avoid racy behaviour
                Thread.Sleep(_sleep);
            }

            /// <summary>
            /// Always returns a path with a trailing separator. At a root, GetDirectoryName returns
            /// null and Slashify then throws.
            /// </summary>
            public static string GetParentDirectory(string path)
            {
                // If path ends with a separator we remove it because it confuses GetDirectoryName.
                path = path.EndsWith(Path.DirectorySeparatorChar.ToString()) ? path.Substring(0, path.Length - 1) : path;
                // Example: C:\a\b\ becomes C:\a\b, its directory name is C:\a, and the result is
                // C:\a\.
                return Slashify(Path.GetDirectoryName(path));
            }

            /// <summary>
            /// This listing and GetFiles both go through all nested subdirectories, not just the
            /// top level.
            /// </summary>
            public static IEnumerable<string> GetDirectories(string path)
            {
                return Directory.GetDirectories(path, "*", SearchOption.AllDirectories);
            }

            public static string GetFileName(string path)
            {
                return Path.GetFileName(path);
            }

            public static IEnumerable<string> GetFiles(string directory)
            {
                return Directory.GetFiles(directory, "*", SearchOption.AllDirectories);
            }

            public static string GetTempDirectory()
            {
                return Path.GetTempPath();
            }

            public static void DeleteFile(string file)
            {
                if (!FileExists(file))
                {
                    return;
                }

                File.Delete(file);

                // Avoid racy behaviour
                Thread.Sleep(_sleep);
            }

            /// <summary>
            /// SHA-512 over the whole file, returned as Base64: the 64 hash bytes give an
            /// 88-character string.
            /// </summary>
            public static string GetHash(string file)
            {
                using (var stream = File.OpenRead(file))
                {
                    using (var hasher = HashAlgorithm.Create("sha512"))
                    {
                        return Convert.ToBase64String(hasher.ComputeHash(stream));
                    }
                }
            }

            public static long GetSize(string file)
            {
                return new FileInfo(file).Length;
            }

            public static bool FileExists(string file)
            {
                return File.Exists(file);
            }

            public static void Copy(string sourceFile, string targetFile)
            {
                Copy(sourceFile, targetFile, false);
            }

            /// <summary>
            /// Replaces the file's content, creating the file if needed.
            /// </summary>
            public static void Write(string file, string content)
            {
                File.WriteAllText(file, content);
            }
            public static void WriteAppend(string file, string content)
            {
                File.AppendAllText(file, content);
            }

            /// <summary>
            /// Creates the target's parent directories first; with overwrite false, an existing
            /// target makes File.Copy throw.
            /// </summary>
            public static void Copy(string sourceFile, string targetFile, bool overwrite)
            {
                CreateDirectory(GetParentDirectory(targetFile));
                File.Copy(sourceFile, targetFile, overwrite);
            }

            /// <summary>
            /// Removes empty directories from directory upward and stops below parentDirectory,
            /// which is never deleted. Both paths are slashified first so that the case-insensitive
            /// comparison matches with or without trailing separators.
            /// </summary>
            public static void DeleteDirectoryIfEmpty(string directory, string parentDirectory)
            {
                directory = Slashify(directory);
                parentDirectory = Slashify(parentDirectory);

                // If parentDirectory doesn't exist, do nothing
                if (!DirectoryExists(parentDirectory))
                {
                    return;
                }

                // Remove trailing '\' from directory till we find parentDirectory
                for (var iter = directory;
                     !iter.Equals(parentDirectory, StringComparison.CurrentCultureIgnoreCase);
                     iter = GetParentDirectory(iter))
                {
                    // This first walk touches nothing on disk and only climbs the path text. A
                    // directory that is not under parentDirectory climbs to the drive root and
                    // throws there, before anything is removed.
                    if (String.IsNullOrEmpty(iter))
                    {
                        throw new InvalidOperationException();
                    }
                }

                for (var iter = directory;
                     !iter.Equals(parentDirectory, StringComparison.CurrentCultureIgnoreCase);
                     iter = GetParentDirectory(iter))
                {
                    // Missing levels are skipped. The first level that still holds a file or
                    // subdirectory ends the walk, since its ancestors cannot be empty either.
                    // Example: with parent A and directory A\B\C, an empty C is deleted, then B if
                    // C was its only content.
                    if (DirectoryExists(iter))
                    {
                        if (Directory.GetDirectories(iter).Any() || Directory.GetFiles(iter).Any())
                        {
                            return;
                        }

                        DeleteDirectory(iter);
                    }
                }
            }

            /// <summary>
            /// Writes sourceFile gzip-compressed to targetFile, creating its folder and replacing
            /// any existing target. The compression stream is disposed before the target stream,
            /// which writes the gzip trailer before the file is closed.
            /// </summary>
            public static void Compress(string sourceFile, string targetFile)
            {
                CreateDirectory(GetParentDirectory(targetFile));

                using (var sourceStream = File.Open(sourceFile, FileMode.Open, FileAccess.Read))
                {
                    using (var targetStream = File.Create(targetFile))
                    {
                        using (var compressionStream = new GZipStream(targetStream,
                                                                   CompressionMode.Compress))
                        {
                            sourceStream.CopyTo(compressionStream);
                        }
                    }
                }
            }

            /// <summary>
            /// Reverses Compress: the gzip stream wraps the source, and its plain bytes are copied
            /// to a new or replaced targetFile.
            /// </summary>
            public static void Decompress(string sourceFile, string targetFile)
            {
                CreateDirectory(GetParentDirectory(targetFile));

                using (var sourceStream = File.Open(sourceFile, FileMode.Open, FileAccess.Read))
                {
                    using (var targetStream = File.Create(targetFile))
                    {
                        using (var decompressionStream = new GZipStream(sourceStream,
                                                                     CompressionMode.Decompress))
                        {
                            decompressionStream.CopyTo(targetStream);
                        }
                    }
                }
            }

            /// <summary>
            /// The client, and its proxy when one is configured, both authenticate with the current
            /// Windows user's default credentials.
            /// </summary>
            public static WebClient CreateWebClient()
            {
                var webClient = new WebClient { UseDefaultCredentials = true };

                if (webClient.Proxy != null)
                {
                    webClient.Proxy.Credentials = CredentialCache.DefaultCredentials;
                }

                return webClient;
            }
        }

        public static class Process
        {
            /// <summary>
            /// Puts arg ahead of args and delegates.
            /// </summary>
            public static void Start(string exe, string arg, bool startMinimized = false, params string[] args)
            {
                var arguments = new List<string> { arg };
                arguments.AddRange(args);
                Start(exe, startMinimized, arguments.ToArray());
            }

            /// <summary>
            /// Arguments are joined with single spaces and never quoted, so the caller must quote
            /// any value that contains a space. The child starts in the folder of exe. Disposing
            /// the Process object afterwards only releases the local handle and leaves the child
            /// running.
            /// </summary>
            public static void Start(string exe, bool startMinimized = false, params string[] args)
            {
                var processWindowStyle = startMinimized
                                             ? ProcessWindowStyle.Minimized
                                             : ProcessWindowStyle.Normal;

                var p = new System.Diagnostics.Process
                            {
                                StartInfo =
                                    {
                                        Arguments = string.Join(" ", args),
                                        FileName = exe,
                                        WorkingDirectory = IO.GetParentDirectory(exe),
                                        WindowStyle = processWindowStyle
                                    }
                            };

                using (p)
                {
                    p.Start();
                }
            }

            public static int StartAndWait(string exe, string arg, bool startMinimized = false, params string[] args)
            {
                var arguments = new List<string> { arg };
                arguments.AddRange(args);
                return StartAndWait(exe, startMinimized, arguments.ToArray());
            }

            /// <summary>
            /// Starts the child the same way as Start, but blocks until it exits and returns its
            /// exit code.
            /// </summary>
            public static int StartAndWait(string exe, bool startMinimized = false, params string[] args)
            {
                var processWindowStyle = startMinimized
                                             ? ProcessWindowStyle.Minimized
                                             : ProcessWindowStyle.Normal;

                var p = new System.Diagnostics.Process
                            {
                                StartInfo =
                                    {
                                        Arguments = string.Join(" ", args),
                                        FileName = exe,
                                        WorkingDirectory = IO.GetParentDirectory(exe),
                                        WindowStyle = processWindowStyle
                                    }
                            };

                using (p)
                {
                    p.Start();
                    p.WaitForExit();

                    return p.ExitCode;
                }
            }
        }

        public static class Registry
        {
            /// <summary>
            /// Set once by Initialize to the uninstall entry's key path; the same path is used
            /// under either hive.
            /// </summary>
            public static string UninstallDirectory { get; set; }

            public static void Initialize()
            {
                UninstallDirectory = string.Format("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{0}", ApplicationRegistryName);
            }

            /// <summary>
            /// Opens each key read-only and returns null when any segment is missing. Intermediate
            /// keys are disposed once their child is open; the caller disposes the returned key.
            /// </summary>
            private static RegistryKey GetKey(string key, RegistryKey baseKey)
            {
                var targetKey = baseKey;
                var subkeys = key.Split('\\');

                foreach (var subkey in subkeys)
                {
                    var parentKey = targetKey;
                    targetKey = targetKey.OpenSubKey(subkey);

                    if (parentKey != baseKey)
                    {
                        parentKey.Dispose();
                    }

                    if (targetKey == null)
                    {
                        break;
                    }
                }

                return targetKey;
            }

            private static string GetValue(string key, string name, RegistryKey baseKey)
            {
                using (var targetKey = GetKey(key, baseKey))
                {
                    // A missing key, or a missing value inside an existing key, gives null.
                    return targetKey == null ? null : targetKey.GetValue(name)?.ToString();
                }
            }

            /// <summary>
            /// Reads from HKEY_LOCAL_MACHINE in machine-global mode and from HKEY_CURRENT_USER
            /// otherwise, so the result follows the option at call time.
            /// </summary>
            public static string GetValue(string key, string name)
            {
                return GetValue(key, name, Options.MachineGlobalSetup ? Microsoft.Win32.Registry.LocalMachine : Microsoft.Win32.Registry.CurrentUser);
            }

            /// <summary>
            /// Uses the same hive rule as GetValue.
            /// </summary>
            public static void SetValue(string key, string name, object value)
            {
                var baseKey = Options.MachineGlobalSetup ? Microsoft.Win32.Registry.LocalMachine : Microsoft.Win32.Registry.CurrentUser;
                var targetKey = baseKey;

                // CreateSubKey opens or creates every segment, so the full path exists before the
                // value is written. Each opened key is disposed once its child is open.
                foreach (var subkey in key.Split('\\'))
                {
                    var parentKey = targetKey;
                    targetKey = targetKey.CreateSubKey(subkey);

                    if (parentKey != baseKey)
                    {
                        parentKey.Dispose();
                    }
                }

                targetKey.SetValue(name, value);
                targetKey.Dispose();
            }

            /// <summary>
            /// Deletes the last segment's key with all its subkeys. Parents are opened read-only
            /// except the last one, which is opened writable because deleting a child needs write
            /// access on it. Example: A\B\C opens A read-only and B writable, then deletes C. A
            /// missing intermediate key ends the loop quietly, and the false flag means a missing
            /// final key is no error either.
            /// </summary>
            public static void DeleteKey(string key)
            {
                var targetKey = Options.MachineGlobalSetup? Microsoft.Win32.Registry.LocalMachine : Microsoft.Win32.Registry.CurrentUser;
                var subkeys = key.Split('\\');

                for (var i = 0; i < subkeys.Length; ++i)
                {
                    if (i == subkeys.Length - 1)
                    {
                        targetKey.DeleteSubKeyTree(subkeys[i], false);
                    }
                    else
                    {
                        targetKey = targetKey.OpenSubKey(subkeys[i], i == subkeys.Length - 2);

                        if (targetKey == null)
                        {
                            break;
                        }
                    }
                }
            }

            /// <summary>
            /// Value names written into the uninstall entry.
            /// </summary>
            public static class Keys
            {
                public const string DisplayIcon = "DisplayIcon";
                public const string DisplayName = "DisplayName";
                public const string DisplayVersion = "DisplayVersion";
                public const string Publisher = "Publisher";
                public const string UninstallString = "UninstallString";
                public const string NoModify = "NoModify";
                public const string NoRepair = "NoRepair";
                public const string InstallLocation = "InstallLocation";
            }
        }

        public static class Uris
        {
            public static string Root { get; private set; }
            public static string SetupManifest { get; private set; }
            public static string ApplicationManifest { get; private set; }

            /// <summary>
            /// The base comes from the application settings, and a value that is not an absolute
            /// URI makes new Uri throw here. Needs Files.Initialize first for the manifest names.
            /// </summary>
            public static void Initialize()
            {
                var applicationRootUri = Properties.Settings.Default.ApplicationRootUri;
                Uris.Root = new Uri(applicationRootUri).AbsoluteUri;
                Uris.SetupManifest =
                    Uris.Create(applicationRootUri, Files.SetupManifestName).AbsoluteUri;
                Uris.ApplicationManifest =
                    Uris.Create(applicationRootUri, Files.ApplicationManifestName).AbsoluteUri;
            }

            /// <summary>
            /// Resolves relativeUri against baseUri by standard URI rules. A base path ending in
            /// /app/ gives /app/setup.manifest, but one ending in /app gives /setup.manifest,
            /// because a last segment without a slash is replaced.
            /// </summary>
            public static Uri Create(string baseUri, string relativeUri)
            {
                return new Uri(new Uri(baseUri), relativeUri);
            }
        }

        public static class Navigator
        {
            /// <summary>
            /// Set by Initialize, which must run before the first Goto.
            /// </summary>
            private static Control _container;

            public static void Initialize(Control container)
            {
                _container = container;
            }

            /// <summary>
            /// Creates a new view of type T, removes everything in the container, fills the
            /// container with the view and only then calls run, so run sees the view already placed
            /// and docked.
            /// </summary>
            public static void Goto<T>(Action<T> run) where T : View, new()
            {
                var view = new T();
                _container.Controls.Clear();
                _container.Controls.Add(view);
                view.Dock = DockStyle.Fill;
                run(view);
            }
        }
    }
}
