/*
 * Runs the setup either as a guided wizard or as a console tool, chosen from the command line.
 * Main registers the crash logger and the translation resolver first, then initializes Options,
 * strips -nolanguage and normalizes the rest of the arguments. With no arguments, or a first
 * argument not starting with '-', it opens the Shell form. Otherwise it sets up a console and
 * dispatches on -build, -install, -uninstall or -update, printing usage for anything else. Task
 * progress goes to ConsoleFeedback, which buffers it in FeedbackLog; that buffer is written to the
 * log once, just before the final Exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using ELVALIX.DBS.Setup.Tasks;
using static ELVALIX.DBS.Setup.Utils;
using Process = System.Diagnostics.Process;
using ELVALIX.DBS.Setup.Views;

namespace ELVALIX.DBS.Setup
{
    /// <summary>
    /// The program entry point.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Collects every progress line reported through ConsoleFeedback; its content reaches the
        /// log only when Main appends it near its end.
        /// </summary>
        private static readonly StringBuilder FeedbackLog = new StringBuilder();

        [STAThread]
        public static void Main(string[] arguments)
        {
            // Global exception handler so failures are logged
            AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;

            // Load translation assemblies
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomainOnAssemblyResolve;

            // Determine working mode
            
            Options.Initialize();

            // Remove language argument before parsing other arguments
            ArgsCollection args = new ArgsCollection(arguments);
            // -nolanguage forces the invariant UI culture, so resource lookups use the neutral
            // strings instead of a translation.
            if ( args.HasOption("-nolanguage") )
            {
                System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.InvariantCulture;

                // The option is removed before Options.Parse so the parser never sees it.
                args = args.SkipOption("-nolanguage");
            }

            // Parse and normalize arguments (accepting the old forms)
            args = Options.Parse(args);

            // Validate command line options
            if (Options.MachineGlobalSetup && Options.StateLessSetup)
            {
                // Machine-global and stateless setup exclude each other, so the run stops with
                // InstallFailed.
                Console.WriteLine(Properties.Resources.Program_IllegalOptionCombination);
                Exit(ExitStatus.InstallFailed);
            }

            // If no arguments are passed, then setup can only run as GUI
            if (args.Count == 0 || args[0][0] != '-')
            {
                // For example, "setup.exe C:\Target" has no leading '-', so it is treated as a GUI
                // run.
                Options.AddOption(Options.SetupOption.GUI);
            }

            // Initialize utils
            Utils.Initialize();


            // Setup with no parameters -> guided wizard setup
            if (Options.GUISetup)
            {
                // In GUI mode the process drops any console it holds, so no console window stays
                // beside the form.
                FreeConsole();

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // Run is started from Shown so the work begins only after the form is first
                // displayed, on the UI thread.
                var shell = new Shell();
                shell.Shown += (sender, e) =>
                {
                    shell.Run(args);
                };

                // Blocks until the Shell closes; control then falls through to the log save and
                // Exit at the end of Main.
                Application.Run(shell);
            }

            // Setup with command line parameters
            else
            {
                // Initialize console
                SetupConsole();

                // Process options
                if ( args.FirstIs("-build") )
                {
                    try
                    {
                        // PackageBuilder receives the arguments that follow -build.
                        new PackageBuilder().Execute(args.SkipFirst());
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex);
                        // On success ProcessExitStatus keeps its current value; only a failure
                        // sets BuildFailed before Exit is called.
                        ProcessExitStatus = ExitStatus.BuildFailed;
                    }

                    Exit();
                }

                // As Installer
                {
                    // Verify Admin Rights
                    if (!IsUserAdministrator() && Options.HasOption(Options.SetupOption.MachineGlobal))
                    {
                        // Administrator rights are checked only for machine-global setups;
                        // per-user runs skip the check.
                        Console.WriteLine(Properties.Resources.AdminRightsRequired);
                        Exit(ExitStatus.UserIsNotAdministrator);
                    }

                    // Run tasks according to default

                    if ( args.FirstIs("-install") )
                    {
                        try
                        {
                            // The setup version is verified before any install work, so a failed
                            // check lands in the catch below with InstallFailed.
                            InitializeTask.VerifySetupVersion(args);

                            // The optional second argument is the target directory; without it the
                            // default directory is used. Console installs always request a desktop
                            // shortcut.
                            new InstallTask(
                                    args.Count > 1
                                    ? args[1]
                                    : Directories.DefaultInstallDirectory, createDesktopShortcut: true)
                                .Execute(ConsoleFeedback);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex);

                            // The exception goes both to the console and to the log file, so
                            // unattended callers can read the cause later.
                            Utils.LogAppend(ex.ToString());

                            ProcessExitStatus = ExitStatus.InstallFailed;
                        }
                    }
                    else if ( args.FirstIs("-uninstall") )
                    {
                        try
                        {
                            // Passing false keeps the user data folder; the rest of the
                            // installation is removed.
                            new UninstallTask(deleteUserData: false).Execute(ConsoleFeedback);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex);

                            Utils.LogAppend(ex.ToString());

                            // Uninstall failures reuse the InstallFailed status.
                            ProcessExitStatus = ExitStatus.InstallFailed;
                        }
                    }
                    else if ( args.FirstIs("-update") )
                    {
                        try
                        {
                            InitializeTask.VerifySetupVersion(args);

                            // A stateless update takes its directory from the second argument;
                            // otherwise the recorded installation directory is used.
                            new UpdateTask(Options.StateLessSetup ? args[1] : Directories.GetInstallationDirectory()).Execute(ConsoleFeedback);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex);

                            Utils.LogAppend(ex.ToString());

                            ProcessExitStatus = ExitStatus.UpdateFailed;
                        }
                    }
                    else // Print usage
                    {
                        // Usage output leaves ProcessExitStatus unchanged.
                        Console.WriteLine(Process.GetCurrentProcess().MainModule.FileName + Properties.Resources.Program_CmdLineOpts_Row1);
                        Console.WriteLine(Properties.Resources.Program_CmdLineOpts_Row2);
                        Console.WriteLine(Properties.Resources.Program_CmdLineOpts_Row3);
                        Console.WriteLine(Properties.Resources.Program_CmdLineOpts_Row4);
                        Console.WriteLine("");
                        Console.WriteLine(Properties.Resources.Program_CmdLineOpts_Row6Pt1 + "-machineglobal" + Properties.Resources.Program_CmdLineOpts_Row6Pt2);
                        Console.WriteLine(Properties.Resources.Program_CmdLineOpts_Row7Pt1 + "-stateless" + Properties.Resources.Program_CmdLineOpts_Row7Pt2);
                    }
                }
            }

            // Save process log
            Utils.LogAppend(FeedbackLog.ToString());

            // Exit following ProcessExitStatus
            Exit();
        }

        #region Event handlers

        /// <summary>
        /// Logs any unhandled exception and, in GUI mode only, shows it in a message box as well.
        /// </summary>
        private static void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = (Exception) e.ExceptionObject;

            Utils.Log(ex);

            if ( Options.GUISetup )
            {
                MessageBox.Show(ex.ToString(),Properties.Resources.Program_UnexpectedSetupError);
            }
        }

        /// <summary>
        /// Satellite assemblies are embedded as resources. Their names are built from the culture
        /// and assembly name, with every '-' turned into '_'. For example, culture fr-CA and
        /// assembly X.resources give ELVALIX.DBS.Setup.Translations.fr_CA.X.resources.dll.
        /// </summary>
        private static Assembly CurrentDomainOnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Handles every resolve request the domain raises; a request with no matching embedded
            // resource gets null back.
            AssemblyName assemblyName = new AssemblyName(args.Name);

            // Load from setup resources (tranlations.<culture>.<assembly>.dll)
            string expectedResourceName =
                (typeof (Program).Namespace + ".Translations." + assemblyName.CultureInfo.Name + "." + assemblyName.Name + ".dll")
                .Replace('-', '_');

            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(expectedResourceName))
            {
                // Returning null lets the runtime continue its normal failure handling for that
                // assembly.
                if ( stream == null ) return null;

                // The buffer is sized from the stream length and the assembly is loaded from these
                // bytes in memory.
                byte[] assemblyRawBytes = new byte[stream.Length];
                stream.Read(assemblyRawBytes, 0, assemblyRawBytes.Length);
                return Assembly.Load(assemblyRawBytes);
            }
        }

        #endregion

        #region Console

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool AllocConsole();

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool FreeConsole();

        [DllImport("kernel32", SetLastError = true)]
        static extern bool AttachConsole(int dwProcessId);

        [DllImport("user32.dll")]
        static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", SetLastError = true)]
        static extern uint GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId);

        /// <summary>
        /// Output goes to the console of the window in the foreground when that window belongs to
        /// cmd; any other foreground process gets a new console window instead.
        /// </summary>
        private static void SetupConsole()
        {
            // Reopen output to stdout so the caller can be aware of the setup outcome
            int processId;
            // Finds the process that owns the foreground window, which is taken to be the caller.
            GetWindowThreadProcessId(GetForegroundWindow(), out processId);
            var process = Process.GetProcessById(processId);

            if ( process.ProcessName.ToLower() == "cmd" )
            {
                // Attaching reuses the caller's console, so the outcome appears in the same
                // command window.
                AttachConsole(process.Id);
            }
            else
            {
                AllocConsole();
            }
        }

        /// <summary>
        /// Turns one progress report into one buffered line, e.g. "&lt;time&gt;: Copying files:
        /// 40%", or "&lt;time&gt;: Copying files" when Percent has no value. Nothing is printed to
        /// the console here.
        /// </summary>
        private static void ConsoleFeedback(Tasks.Progress progress)
        {
            FeedbackLog.Append(DateTime.Now.ToString());
            FeedbackLog.Append(": ");
            FeedbackLog.Append(progress.Info);
            // AppendLine ends each entry, so every report takes exactly one line in FeedbackLog.
            FeedbackLog.AppendLine(progress.Percent.HasValue ? ": " + progress.Percent.Value + "%" : "");
        }

        #endregion

    }
}
