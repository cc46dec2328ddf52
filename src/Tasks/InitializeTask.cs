using System;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using ELVALIX.DBS.Setup.Properties;
using ELVALIX.DBS.Setup.Views;

namespace ELVALIX.DBS.Setup.Tasks
{
    /// <summary>
    /// The wizard's first task: makes sure this setup is the one the server serves, then shows the
    /// install view, or the uninstall confirmation when started with "uninstall".
    /// </summary>
    public class InitializeTask : Task
    {
        private readonly ArgsCollection _args;

        public InitializeTask(ArgsCollection args)
        {
            _args = args;
        }

        /// <summary>
        /// Returns when the running setup matches setup.manifest. Otherwise the served setup is
        /// downloaded, checked and run with the same arguments, and this process exits with its
        /// exit code.
        /// </summary>
        public static void VerifySetupVersion(ArgsCollection args)
        {
            var client = Utils.IO.CreateWebClient();
            var manifest = XElement.Parse(client.DownloadString(new Uri(Utils.Uris.SetupManifest)));
            var name = manifest.Element("Name").Value;
            var hash = manifest.Element("Hash").Value;

            if (hash == Utils.IO.GetHash(Assembly.GetExecutingAssembly().Location))
            {
                return;
            }

            var setupFile = Utils.IO.Combine(Utils.IO.GetTempDirectory(), name);
            client.DownloadFile(Utils.Uris.Create(Utils.Uris.Root, name), setupFile);

            if (hash != Utils.IO.GetHash(setupFile))
            {
                throw new Exception(string.Format(Resources.DeployTask_DeployApplication__FileSignatureFailure, name));
            }

            // The downloaded setup takes this one's configuration, and so asks the same server.
            var configuration = Assembly.GetExecutingAssembly().Location + ".config";

            if (Utils.IO.FileExists(configuration))
            {
                Utils.IO.Copy(configuration, setupFile + ".config", true);
            }

            Utils.Exit((Utils.ExitStatus)Utils.Process.StartAndWait(setupFile, false, Utils.Options.AppendOptions(args)));
        }

        protected override void DoWork()
        {
            ReportProgress(Resources.InitializeTask_DoWork_Loading, false);

            VerifySetupVersion(_args);
        }

        protected override void TaskCompleted()
        {
            // "uninstall" is the verb of the UninstallString that a wizard install registers.
            if (_args.FirstIs("uninstall"))
            {
                var message = string.Format(Resources.UninstallView_RemoveApplication, Utils.Directories.GetInstallationDirectory());

                if (MessageBox.Show(message, string.Format(Resources.Shell_Title, "DBS"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    Utils.Exit();
                }

                var task = new UninstallTask(deleteUserData: false);
                Utils.Navigator.Goto<ProgressView>(x => x.Run(task));
            }
            else
            {
                Utils.Navigator.Goto<InstallView>(x => x.Run(cancelToCurrentView: false));
            }
        }

        protected override void TaskFailed()
        {
            var message = string.Format(Resources.InitializeTask_TaskFailed_UnableToStart, "DBS");

            Utils.Navigator.Goto<TaskCompletedView>(x => x.Run(message, TaskCompletedView.Command.ShowLog));
        }
    }
}
