/*
 * End-to-end tests of the command-line side of setup: package building, install, update,
 * uninstall, option parsing, and the bash start script run as a real process. Each test prepares a
 * package through Input and Serve, selects a command with Start or StartAt, and runs a task
 * through Run. It then checks files, registry values, shortcuts and Utils.ProcessExitStatus. Input
 * takes a version followed by file-name and content pairs, as the assertions on the built package
 * show.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using ELVALIX.DBS.Setup.Tasks;
using Xunit;

namespace ELVALIX.DBS.Setup.Tests
{
    public class CommandLineTests : SetupTest
    {
        /// <summary>
        /// Built with Path.Combine so it matches the platform-separated Name that the manifest
        /// records for the nested file.
        /// </summary>
        private static readonly string Sub = Path.Combine("sub", "b.txt");

        [Fact]
        public void BuildMakesADeploymentPackage()
        {
            var input = Input("1.2.3", "a.txt", "alpha", Sub, "beta");
            StartAt("http://127.0.0.1:1/", "-build");
            Directory.CreateDirectory(Package);
            // A leftover file in the output folder; the build must empty the folder first, as the
            // next assert checks.
            File.WriteAllText(Path.Combine(Package, "stale.txt"), "");

            new PackageBuilder().Execute(new ArgsCollection(new[] { input, Package }));

            Assert.False(File.Exists(Path.Combine(Package, "stale.txt")));
            Assert.True(File.Exists(Path.Combine(Package, "setup.exe")));
            // setup.manifest carries the hash of the setup assembly that built the package.
            Assert.Equal(Utils.IO.GetHash(typeof(Utils).Assembly.Location),
                         XElement.Load(Path.Combine(Package, "setup.manifest")).Element("Hash").Value);

            var manifest = XElement.Load(Path.Combine(Package, "application.manifest"));
            Assert.Equal("1.2.3", manifest.Element("Version").Value);
            var file = manifest.Descendants("File").Single(x => x.Element("Name").Value == Sub);
            var deploy = Path.Combine(Package, "application", Sub + ".deploy");
            // Size holds the length of the compressed .deploy file, not of the source content.
            Assert.Equal(new FileInfo(deploy).Length.ToString(), file.Element("Size").Value);

            // Each .deploy file is a gzip stream of the original content.
            using (var gzip = new GZipStream(File.OpenRead(deploy), CompressionMode.Decompress))
            using (var reader = new StreamReader(gzip))
            {
                Assert.Equal("beta", reader.ReadToEnd());
            }

            // Without AppSettings.config the version is the client exe's file version.
            File.Delete(Path.Combine(input, "AppSettings.config"));
            new PackageBuilder().Execute(new ArgsCollection(new[] { input, Package }));
            Assert.Equal(FileVersionInfo.GetVersionInfo(typeof(Utils).Assembly.Location).FileVersion,
                         XElement.Load(Path.Combine(Package, "application.manifest")).Element("Version").Value);
        }

        [Fact]
        public void InstallDeploysMigratesLinksAndRegisters()
        {
            Serve(Input("1.2.3", "a.txt", "alpha", Sub, "beta"));
            // A leftover uninstall key without InstallLocation counts as no installation.
            Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\DBS").SetValue("DisplayName", "DBS");
            var args = Start("-install");
            // An empty file at OldSettings gives the install something to migrate; the test later
            // expects settings.sdf in the user data folder.
            Utils.IO.Write(Utils.IO.Combine(Work, "placeholder"), "");
            Utils.IO.Copy(Utils.IO.Combine(Work, "placeholder"), Utils.Files.OldSettings, true);

            // Passes here; the hash test below shows it throws once the hash in setup.manifest
            // differs.
            InitializeTask.VerifySetupVersion(args);
            var lines = Run(new InstallTask(Utils.Directories.DefaultInstallDirectory, createDesktopShortcut: true));

            Assert.Equal(Utils.ExitStatus.Ok, Utils.ProcessExitStatus);
            Assert.Contains(string.Format(Properties.Resources.InstallTask_Completed, "DBS", "1.2.3"), lines);
            Assert.True(Utils.IsApplicationInstalled());
            Assert.Equal(Utils.IO.Slashify(Utils.Directories.DefaultInstallDirectory), Utils.Directories.GetInstallationDirectory());
            Assert.Equal("beta", File.ReadAllText(Installed(Sub)));
            Assert.Equal("1.2.3", Utils.Registry.GetValue(Utils.Registry.UninstallDirectory, "DisplayVersion"));
            Assert.True(File.Exists(Path.Combine(Utils.Directories.UserData, "settings.sdf")));

            foreach (var folder in new[] { Utils.Directories.StartMenu, Utils.Directories.Desktop })
            {
                var link = File.ReadAllBytes(Path.Combine(folder, "DBS.lnk"));
                // 0x4C is the shell link header size that opens every .lnk file; the installed exe
                // path is then searched for as UTF-16 text in the bytes after the first 78.
                Assert.Equal(0x4C, BitConverter.ToInt32(link, 0));
                Assert.Contains(Installed(Utils.Files.ExeName), Encoding.Unicode.GetString(link, 78, link.Length - 78));
            }
        }

        [Fact]
        public void InstallOfAnAlteredFileFails()
        {
            Serve(Input("1.2.3", "a.txt", "alpha"));
            var deploy = Path.Combine(Package, "application", "a.txt.deploy");
            Utils.IO.Write(deploy + ".txt", "altered");
            // The .deploy now holds compressed "altered" while the manifest still describes
            // "alpha", so the install must fail, leave nothing registered and name the file in the
            // log.
            Utils.IO.Compress(deploy + ".txt", deploy);
            Start("-install");

            Run(new InstallTask(Utils.Directories.DefaultInstallDirectory, createDesktopShortcut: true));

            Assert.Equal(Utils.ExitStatus.InstallFailed, Utils.ProcessExitStatus);
            Assert.Null(Utils.Directories.GetInstallationDirectory());
            Assert.Contains("a.txt", File.ReadAllText(Utils.Files.Log));
        }

        [Fact]
        public void StatelessInstallsLeaveNoTraceAndMachineGlobalOnesAreFound()
        {
            Serve(Input("1.2.3", "a.txt", "alpha"));
            var stateless = Path.Combine(Work, "stateless");
            var args = Start("-stateless", "-install", stateless);
            // args[1] is the folder after -install once the options are taken out; stateless still
            // gets createDesktopShortcut true, yet no shortcut and no registration may appear.
            Run(new InstallTask(args[1], createDesktopShortcut: true));

            Assert.Equal("alpha", File.ReadAllText(Path.Combine(stateless, "a.txt")));
            Assert.Null(Utils.Directories.GetInstallationDirectory());
            Assert.False(File.Exists(Path.Combine(Utils.Directories.Desktop, "DBS.lnk")));

            var machine = Path.Combine(Work, "machine");
            args = Start("-machineglobal", "-install", machine);
            Run(new InstallTask(args[1], createDesktopShortcut: true));
            // The registered uninstall command carries -machineglobal, so uninstalling acts on the
            // same scope.
            Assert.Contains("-machineglobal", Utils.Registry.GetValue(Utils.Registry.UninstallDirectory, "UninstallString"));

            // A later run without -machineglobal finds the machine-wide installation.
            Start("-uninstall");
            // The option was not passed this time; the setup detects the machine-wide installation
            // on its own.
            Assert.True(Utils.Options.MachineGlobalSetup);
            Run(new UninstallTask(deleteUserData: false));
            Assert.False(Directory.Exists(machine));
            Assert.False(File.Exists(Path.Combine(Utils.Directories.Desktop, "DBS.lnk")));
        }

        [Fact]
        public void SetupOfAnotherHashIsRefused()
        {
            Serve(Input("1.2.3"));
            var manifest = Path.Combine(Package, "setup.manifest");
            // Prefixing the stored hash with x makes it differ from the running setup, and
            // VerifySetupVersion throws a plain Exception naming setup.exe.
            File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("<Hash>", "<Hash>x"));
            var args = Start("-install");

            var error = Assert.Throws<Exception>(() => InitializeTask.VerifySetupVersion(args));

            Assert.Equal(string.Format(Properties.Resources.DeployTask_DeployApplication__FileSignatureFailure, "setup.exe"), error.Message);
        }

        [Fact]
        public void UpdateReplacesRemovesAndFollowsTheVersion()
        {
            Serve(Input("1.2.3", "a.txt", "alpha", Sub, "beta"));
            Start("-install");
            Run(new InstallTask(Utils.Directories.DefaultInstallDirectory, createDesktopShortcut: false));
            // The 1.2.4 package drops the nested file, so the update must delete it as well as
            // replace a.txt.
            Serve(Input("1.2.4", "a.txt", "gamma"));

            Start("-update");
            Run(new UpdateTask(Utils.Directories.GetInstallationDirectory()));

            Assert.Equal(Utils.ExitStatus.Ok, Utils.ProcessExitStatus);
            Assert.Equal("gamma", File.ReadAllText(Installed("a.txt")));
            Assert.False(File.Exists(Installed(Sub)));
            Assert.Equal("1.2.4", Utils.Registry.GetValue(Utils.Registry.UninstallDirectory, "DisplayVersion"));

            // The setup is pointed at a port where this test runs no server, so the update cannot
            // download and ends with UpdateFailed.
            StartAt("http://127.0.0.1:" + PackageServer.FreePort() + "/", "-update");
            Run(new UpdateTask(Utils.Directories.GetInstallationDirectory()));
            Assert.Equal(Utils.ExitStatus.UpdateFailed, Utils.ProcessExitStatus);
        }

        [Fact]
        public void UninstallRemovesTheInstallation()
        {
            Serve(Input("1.2.3", "a.txt", "alpha"));
            Start("-install");
            Run(new InstallTask(Utils.Directories.DefaultInstallDirectory, createDesktopShortcut: true));
            var installation = Utils.Directories.GetInstallationDirectory();

            Start("-uninstall");
            Run(new UninstallTask(deleteUserData: false));

            Assert.Equal(Utils.ExitStatus.Ok, Utils.ProcessExitStatus);
            Assert.False(Utils.IsApplicationInstalled());
            Assert.Null(Utils.Directories.GetInstallationDirectory());
            Assert.False(Directory.Exists(installation));
            Assert.False(Directory.Exists(Utils.Directories.StartMenu));
            Assert.False(File.Exists(Path.Combine(Utils.Directories.Desktop, "DBS.lnk")));
            Assert.False(Directory.Exists(Utils.Directories.LocalApplicationData));
            Assert.False(Directory.Exists(Utils.Directories.RoamingApplicationData));
        }

        [Fact]
        public void OptionsAreTakenOutAnywhereAndPutBackInFront()
        {
            Utils.Options.Initialize();

            // Options match case-insensitively, may appear anywhere and may repeat; Parse returns
            // only the remaining arguments.
            var args = Utils.Options.Parse(new ArgsCollection(new[] { "-Stateless", "-install", "-machineglobal", "dir", "-stateless" }));

            Assert.Equal(new[] { "-install", "dir" }, (string[])args);
            Assert.True(Utils.Options.MachineGlobalSetup && Utils.Options.StateLessSetup);
            // AppendOptions puts the options back in front in a fixed order, stateless before
            // machineglobal, whatever order they were given in.
            Assert.Equal(new[] { "-stateless", "-machineglobal", "-install", "dir" }, (string[])Utils.Options.AppendOptions(args));
        }

        [Fact]
        public void TheStartScriptRunsTheProgram()
        {
            // An unknown option prints the usage text and still exits with 0.
            var usage = Program("-foo");
            Assert.Equal(0, usage.Item1);
            Assert.Contains(Properties.Resources.Program_CmdLineOpts_Row3, usage.Item2);

            // Combining -machineglobal with -stateless is refused with exit code 10 and an
            // explanatory message.
            var illegal = Program("-machineglobal", "-stateless", "-install");
            Assert.Equal(10, illegal.Item1);
            Assert.Contains(Properties.Resources.Program_IllegalOptionCombination, illegal.Item2);

            // -nolanguage is taken out first, so -build is still the command.
            Assert.Contains("Valid options are setup.exe build", Program("-nolanguage", "-build", "x").Item2);
        }

        [Fact]
        public void TheSetupCopiesAskTheServerOfTheSetupThatMadeThem()
        {
            Server = new PackageServer(Package);
            var builder = Path.Combine(Work, "builder", "setup.exe");
            var other = Path.Combine(Work, "other", "setup.exe");
            foreach (var setup in new[] { builder, other })
            {
                Utils.IO.Copy(typeof(Utils).Assembly.Location, setup);
                // Each copy gets its own config with the configured update address replaced by
                // this test server's Uri, so both ask the same server.
                File.WriteAllText(setup + ".config", File.ReadAllText(typeof(Utils).Assembly.Location + ".config").Replace("https://updates.example/setup/", Server.Uri));
            }

            // A setup that differs from the served one runs the served one in its place.
            File.AppendAllText(other, "x");
            var installation = Path.Combine(Work, "installed");
            Assert.Equal(0, ProgramAt(builder, "-build", Input("1.2.3", "a.txt", "alpha"), Package).Item1);
            Assert.Equal(0, ProgramAt(other, "-install", installation).Item1);
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(installation, "a.txt")));

            ProgramAt(builder, "-build", Input("1.2.4", "a.txt", "gamma"), Package);
            // Runs the setup.exe that the install placed in the installation folder, so the update
            // comes from the copy the install left behind.
            Assert.Equal(0, ProgramAt(Path.Combine(installation, "setup.exe"), "-update").Item1);
            Assert.Equal("gamma", File.ReadAllText(Path.Combine(installation, "a.txt")));

            // The served setup ran from the temp folder, which took the Start-menu folder.
            Utils.IO.DeleteDirectory(Path.Combine(Path.GetTempPath(), "DBS"));
        }

        private static Tuple<int, string> Program(params string[] args)
        {
            return ProgramAt(typeof(Utils).Assembly.Location, args);
        }

        /// <summary>
        /// Walks up from the test base directory until it finds stubs/setup, runs that script with
        /// bash, and passes the setup to use in SETUP_EXE. It returns the exit code with everything
        /// written to standard output. Arguments are joined with single spaces without quoting.
        /// </summary>
        private static Tuple<int, string> ProgramAt(string exe, params string[] args)
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "setup")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }

            var start = new ProcessStartInfo("bash", "\"" + Path.Combine(root, "stubs", "setup") + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["SETUP_EXE"] = exe;

            using (var process = System.Diagnostics.Process.Start(start))
            {
                // Standard output is read to the end before WaitForExit, so a full pipe buffer
                // cannot stall the child while this waits.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return Tuple.Create(process.ExitCode, output);
            }
        }
    }
}
