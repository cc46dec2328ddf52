/*
 * Installs the application: DeployApplication fetches the files, then settings migration, shortcut
 * creation and registration run in order. Cancellation is checked before each step, and a
 * cancelled install is removed along with its user data. Completion and failure run through Task's
 * callbacks, which show a completion view in GUI setup or report progress and set an exit status
 * in silent setup.
 */
using System;
using ELVALIX.DBS.Setup.Properties;
using ELVALIX.DBS.Setup.Views;

namespace ELVALIX.DBS.Setup.Tasks
{
    public class InstallTask : DeployTask
    {
        private readonly string _targetDirectory;
        private readonly bool _createDesktopShortcut;

        private string _version;

        public InstallTask(string targetDirectory, bool createDesktopShortcut)
        {
            _targetDirectory = Utils.IO.Slashify(targetDirectory);

            _createDesktopShortcut = createDesktopShortcut;

            // Lets progress reports during downloads offer cancellation.
            CanCancelDeploy = true;
        }

        protected override void DoWork()
        {
            // A cancelled deploy returns null, so the loop's first check removes the application.
            // Task then calls TaskFailed, which calls RemoveApplication again without user data
            // and, in silent setup, sets InstallFailed.
            _version = DeployApplication(_targetDirectory);

            foreach (var operation in new Action[]
                {
                    MigrateUserSettings, 
                    () => CreateShortcuts(_targetDirectory, _createDesktopShortcut),
                    () => RegisterApplication(_targetDirectory, _version)
                })
            {
                if (CancellationPending)
                {
                    RemoveApplication(_targetDirectory, true);

                    return;
                }

                operation.Invoke();
            }
        }

        protected override void TaskCompleted()
        {
            var message = string.Format(Resources.InstallTask_Completed, "DBS", _version);

            if (Utils.Options.GUISetup)
            {
                Utils.Navigator.Goto<TaskCompletedView>(x => x.Run(message, TaskCompletedView.Command.Start));
            }
            else
            {
                ReportProgress(message, false);
            }
        }

        protected override void TaskFailed()
        {
            ReportProgress(Resources.InstallTask_FailureProgress, false);

            RemoveApplication(_targetDirectory, false);

            if (Utils.Options.GUISetup)
            {
                var message = string.Format(Resources.InstallTask_Failure, "DBS");

                Utils.Navigator.Goto<TaskCompletedView>(x => x.Run(message, TaskCompletedView.Command.ShowLog));
            }
            else
            {
                Utils.ProcessExitStatus = Utils.ExitStatus.InstallFailed;
            }
        }

        /// <summary>
        /// Copies the old settings file into the user data folder, overwriting any copy there;
        /// stateless setups skip it.
        /// </summary>
        private static void MigrateUserSettings()
        {
            if (Utils.Options.StateLessSetup)
            {
                return;
            }

            var oldSettingsFile = Utils.Files.OldSettings;

            if (Utils.IO.FileExists(oldSettingsFile))
            {
                var fileName = Utils.IO.GetFileName(oldSettingsFile);
                var targetFile = Utils.IO.Combine(Utils.Directories.UserData, fileName);

                Utils.IO.Copy(oldSettingsFile, targetFile, true);
            }
        }
    }
}
