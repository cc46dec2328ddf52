/*
 * Uninstalls the application: after a progress message it waits until the application exe is not
 * running, then removes the installation directory found by Utils, and user data if requested. GUI
 * setup shows a completion or failure view. Silent setup reports nothing on success and sets
 * UninstallFailed on failure.
 */
using ELVALIX.DBS.Setup.Properties;
using ELVALIX.DBS.Setup.Views;

namespace ELVALIX.DBS.Setup.Tasks
{
    public class UninstallTask : DeployTask
    {
        private readonly bool _deleteUserData;

        public UninstallTask(bool deleteUserData)
        {
            _deleteUserData = deleteUserData;
        }

        protected override void DoWork()
        {
            var message = string.Format(Resources.UninstallTask_DoWork_RemovingApp, "DBS");

            ReportProgress(message, false);

            // Precedes removal; in silent setup it calls Utils.Exit with FendevelIsRunning when
            // the exe keeps running.
            VerifyCabasIsNotRunning();

            var installationDirectory = Utils.Directories.GetInstallationDirectory();

            RemoveApplication(installationDirectory, _deleteUserData);
        }

        protected override void TaskCompleted()
        {
            if (Utils.Options.GUISetup)
            {
                var message = string.Format(Resources.UninstallTask_Completed, "DBS");

                Utils.Navigator.Goto<TaskCompletedView>(x => x.Run(message, TaskCompletedView.Command.None));
            }
        }

        protected override void TaskFailed()
        {
            if (Utils.Options.GUISetup)
            {
                var message = string.Format(Resources.UninstallTask_Failure, "DBS");

                Utils.Navigator.Goto<TaskCompletedView>(x => x.Run(message, TaskCompletedView.Command.ShowLog));
            }
            else
            {
                Utils.ProcessExitStatus = Utils.ExitStatus.UninstallFailed;
            }
        }
    }
}
