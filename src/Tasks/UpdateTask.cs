/*
 * Updates an installed copy in place: DoWork deploys into the target folder and registers the
 * version that deployment returned, then one of the completion hooks reports the outcome. With the
 * GUI it shows the wizard's final view; without it, it reports progress text and, on failure, sets
 * the process exit status.
 */
using ELVALIX.DBS.Setup.Properties;
using ELVALIX.DBS.Setup.Views;

namespace ELVALIX.DBS.Setup.Tasks
{
    /// <summary>
    /// Updates an existing installation: deploys the changed files, then registers the new
    /// version.
    /// </summary>
    public class UpdateTask : DeployTask
    {
        private readonly string _targetDirectory;

        private string _version;

        public UpdateTask(string targetDirectory)
        {
            // Normalised once through Slashify so deployment and registration receive the same
            // folder string.
            _targetDirectory = Utils.IO.Slashify(targetDirectory);
        }

        protected override void DoWork()
        {
            _version = DeployApplication(_targetDirectory);

            // DisplayVersion follows the deployed version; nothing is registered when stateless.
            RegisterApplication(_targetDirectory, _version);
        }

        protected override void TaskCompleted()
        {
            var message = string.Format(Resources.UpdateTask_Completed, "DBS");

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
            // The failure text is reported as progress in both modes; only the command-line path
            // sets UpdateFailed, which the tests read as the outcome.
            var message = string.Format(Resources.UpdateTask_Failure, "DBS");

            ReportProgress(message, false);

            if (Utils.Options.GUISetup)
            {
                Utils.Navigator.Goto<TaskCompletedView>(x => x.Run(message, TaskCompletedView.Command.ShowLog));
            }
            else
            {
                Utils.ProcessExitStatus = Utils.ExitStatus.UpdateFailed;
            }
        }
    }
}
