using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ELVALIX.DBS.Setup.Tasks;
using Xunit;

// The setup keeps its state in statics (options, paths, the task context), as one process does.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ELVALIX.DBS.Setup.Tests
{
    /// <summary>
    /// The update server: static files from a package folder on 127.0.0.1. While Gate is reset, a
    /// file stops halfway until it is set.
    /// </summary>
    public sealed class PackageServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _directory;

        public ManualResetEventSlim Gate { get; } = new ManualResetEventSlim(true);

        public string Uri { get; }

        public PackageServer(string directory)
        {
            _directory = directory;
            Uri = "http://127.0.0.1:" + FreePort() + "/";
            _listener.Prefixes.Add(Uri);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                try
                {
                    var context = _listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Reply(context));
                }
                catch (Exception)
                {
                    return;
                }
            }
        }

        private void Reply(HttpListenerContext context)
        {
            var file = Path.Combine(_directory, System.Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/')));
            try
            {
                if (!File.Exists(file))
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    return;
                }

                var bytes = File.ReadAllBytes(file);
                var half = bytes.Length / 2;
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, half);
                context.Response.OutputStream.Flush();
                Gate.Wait();
                context.Response.OutputStream.Write(bytes, half, bytes.Length - half);
                context.Response.Close();
            }
            catch (Exception)
            {
            }
        }

        public void Dispose()
        {
            Gate.Set();
            _listener.Close();
        }
    }

    /// <summary>
    /// Builds packages with PackageBuilder, serves them, and starts the setup's state the way
    /// Program.Main does. Whatever a test installed is uninstalled afterwards.
    /// </summary>
    public abstract class SetupTest : IDisposable
    {
        protected readonly string Work = Path.Combine(Path.GetTempPath(), "dbs-tests-" + Guid.NewGuid().ToString("N"));

        protected PackageServer Server;

        private static Control _ui;

        private Shell _shell;

        protected string Package
        {
            get { return Path.Combine(Work, "out"); }
        }

        /// <summary>
        /// An application folder: AppSettings.config with the version, the client exe (a copy of
        /// setup.exe) and the given files, as name and content pairs.
        /// </summary>
        protected string Input(string version, params string[] files)
        {
            var input = Path.Combine(Work, "in-" + version);
            Directory.CreateDirectory(input);
            File.Copy(typeof(Utils).Assembly.Location, Path.Combine(input, "CAB.DBS.Shell.Client.exe"));
            File.WriteAllText(Path.Combine(input, "AppSettings.config"),
                "<configuration><appSettings><add key=\"ClientVersion\" value=\"" + version + "\" /></appSettings></configuration>");

            for (var i = 0; i < files.Length; i += 2)
            {
                var file = Path.Combine(input, files[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, files[i + 1]);
            }

            return input;
        }

        protected void Serve(string input)
        {
            if (Server == null)
            {
                Server = new PackageServer(Package);
            }

            Start("-build");
            new PackageBuilder().Execute(new ArgsCollection(new[] { input, Package }));
        }

        protected ArgsCollection Start(params string[] arguments)
        {
            return StartAt(Server.Uri, arguments);
        }

        protected static ArgsCollection StartAt(string uri, params string[] arguments)
        {
            // The first Execute captures the context for every later task of the process.
            typeof(Task).GetField("_synchronizationContext", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            SynchronizationContext.SetSynchronizationContext(null);

            Properties.Settings.Default["ApplicationRootUri"] = uri;
            Utils.Options.Initialize();
            var args = Utils.Options.Parse(new ArgsCollection(arguments));

            if (args.Count == 0 || args[0][0] != '-')
            {
                Utils.Options.AddOption(Utils.Options.SetupOption.GUI);
            }

            Utils.Initialize();
            return args;
        }

        /// <summary>
        /// Runs a task as the command line does and returns its progress lines.
        /// </summary>
        protected static List<string> Run(ITask task)
        {
            var lines = new List<string>();
            task.Execute(x => lines.Add(x.Info));
            return lines;
        }

        protected static string Installed(string name)
        {
            return Path.Combine(Utils.Directories.GetInstallationDirectory(), name);
        }

        #region Wizard

        /// <summary>
        /// Opens the Shell on a UI thread of its own and runs it with these arguments, as Main
        /// does. The framework values stand for what Windows' framework installer writes.
        /// </summary>
        protected void Wizard(params string[] arguments)
        {
            var args = StartAt(Server != null ? Server.Uri : "http://127.0.0.1:" + PackageServer.FreePort() + "/", arguments);
            const string framework = @"HKEY_LOCAL_MACHINE\software\microsoft\net framework setup\ndp\v4\full";
            Microsoft.Win32.Registry.SetValue(framework, "Version", "4.8.04084");
            Microsoft.Win32.Registry.SetValue(framework, "Release", 528040);

            var shown = new ManualResetEventSlim();
            UiThread().Invoke((Action)(() =>
            {
                _shell = new Shell();
                _shell.Shown += (s, e) =>
                {
                    _shell.Run(args);
                    shown.Set();
                };
                _shell.Show();
            }));
            Assert.True(shown.Wait(TimeSpan.FromSeconds(30)));
        }

        /// <summary>
        /// One UI thread serves every test: Mono's WinForms marshals to the first thread that
        /// created a control for as long as the process lives.
        /// </summary>
        private static Control UiThread()
        {
            if (_ui == null)
            {
                var ready = new ManualResetEventSlim();
                var thread = new Thread(() =>
                {
                    _ui = new Control();
                    _ui.CreateControl();
                    ready.Set();
                    Application.Run();
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.IsBackground = true;
                thread.Start();
                ready.Wait();
            }

            return _ui;
        }

        protected T Ui<T>(Func<T> function)
        {
            return (T)_shell.Invoke(function);
        }

        protected string Title
        {
            get { return Ui(() => _shell.Text); }
        }

        protected static TControl Find<TControl>(Control parent, string name) where TControl : Control
        {
            return (TControl)parent.Controls.Find(name, true).Single();
        }

        /// <summary>
        /// Waits until the navigator shows a T, and returns it.
        /// </summary>
        protected T WaitFor<T>() where T : Control
        {
            return Poll(() => Find<Panel>(_shell, "contentPanel").Controls.OfType<T>().FirstOrDefault());
        }

        /// <summary>
        /// Waits for a modal window over the shell, such as a message box.
        /// </summary>
        protected Form WaitForDialog()
        {
            return Poll(() => Application.OpenForms.Cast<Form>().FirstOrDefault(x => x != _shell && x.Visible));
        }

        protected T Poll<T>(Func<T> function) where T : class
        {
            for (var i = 0; i < 600; ++i)
            {
                var found = Ui(function);
                if (found != null)
                {
                    return found;
                }

                Thread.Sleep(50);
            }

            throw new TimeoutException(typeof(T).Name + " not shown: " + Ui(() => string.Join(", ", Find<Panel>(_shell, "contentPanel").Controls.Cast<Control>().SelectMany(x => x.Controls.Cast<Control>().Select(y => x.Name + "." + y.Name + "=" + y.Text)))));
        }

        /// <summary>
        /// Clicks without waiting, since a click may open a modal window.
        /// </summary>
        protected void Click(Control parent, string name)
        {
            _shell.BeginInvoke((Action)(() => Find<Button>(parent, name).PerformClick()));
        }

        #endregion

        public void Dispose()
        {
            if (_shell != null)
            {
                Ui(() => { _shell.Close(); return 0; });
            }

            StartAt(Server != null ? Server.Uri : "http://127.0.0.1:1/", "-uninstall");
            if (Utils.IsApplicationInstalled())
            {
                Run(new UninstallTask(deleteUserData: true));
            }

            // A failed or cancelled first install leaves its files behind, as on Windows.
            Utils.IO.DeleteDirectory(Utils.Directories.LocalApplicationData);

            if (Server != null)
            {
                Server.Dispose();
            }

            Utils.IO.DeleteDirectory(Work);
        }
    }
}
