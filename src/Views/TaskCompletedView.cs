/*
 * Final wizard page: Run records a Command, shows the message, shows the command button unless the
 * command is None, and makes Close the Esc button. The command button then launches either the
 * installed exe or the log, and Close exits.
 */
using System;
using System.Windows.Forms;
using ELVALIX.DBS.Setup.Properties;

namespace ELVALIX.DBS.Setup.Views
{
    /// <summary>
    /// Ends the wizard: shows how a task ended, with an optional command and Close.
    /// </summary>
    public class TaskCompletedView : View
    {
        /// <summary>
        /// None hides the command button; Start and ShowLog choose both its text and the file it
        /// opens.
        /// </summary>
        public enum Command
        {
            None,
            Start,
            ShowLog
        }

        private System.ComponentModel.IContainer components = null;
        private Label messageLabel;
        private Button commandButton;
        private Button closeButton;

        private Command _command;

        public TaskCompletedView()
        {
            InitializeComponent();
        }

        public void Run(string message, Command command)
        {
            _command = command;

            messageLabel.Text = message;

            commandButton.Visible = command != Command.None;
            // Every command other than Start, None included, gets the ShowLog text; with None the
            // button is hidden anyway.
            commandButton.Text = command == Command.Start ? Resources.TaskCompletedView_Command_Start : Resources.TaskCompletedView_Command_ShowLog;

            SetCancelButton(closeButton);
        }

        #region Events

        private void commandButton_Click(object sender, EventArgs e)
        {
            // Start runs the installed application; ShowLog opens the log with its usual program.
            // A cancelled task logs nothing, so there may be no log to open.
            var file = _command == Command.Start ? Utils.Files.GetExe() : Utils.Files.Log;

            // When the file is missing the click does nothing and shows no message.
            if (Utils.IO.FileExists(file))
            {
                Utils.Process.Start(file);
            }
        }

        private void closeButton_Click(object sender, EventArgs e)
        {
            Utils.Exit();
        }

        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TaskCompletedView));
            this.messageLabel = new Label();
            this.commandButton = new Button();
            this.closeButton = new Button();
            this.SuspendLayout();
            // 
            // messageLabel
            // 
            resources.ApplyResources(this.messageLabel, "messageLabel");
            this.messageLabel.Name = "messageLabel";
            // 
            // commandButton
            // 
            resources.ApplyResources(this.commandButton, "commandButton");
            this.commandButton.Name = "commandButton";
            this.commandButton.UseVisualStyleBackColor = true;
            this.commandButton.Click += new EventHandler(this.commandButton_Click);
            // 
            // closeButton
            // 
            resources.ApplyResources(this.closeButton, "closeButton");
            this.closeButton.Name = "closeButton";
            this.closeButton.UseVisualStyleBackColor = true;
            this.closeButton.Click += new EventHandler(this.closeButton_Click);
            // 
            // TaskCompletedView
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.messageLabel);
            this.Controls.Add(this.commandButton);
            this.Controls.Add(this.closeButton);
            this.Name = "TaskCompletedView";
            this.ResumeLayout(false);
        }
    }
}
