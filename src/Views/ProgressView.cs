/*
 * Run subscribes to the task's progress before calling Execute, so reports raised from the start
 * reach the handler. Each report rewrites the label, the bar style and the Cancel state, and
 * Cancel forwards to the task.
 */
using System;
using System.Windows.Forms;
using ELVALIX.DBS.Setup.Tasks;

namespace ELVALIX.DBS.Setup.Views
{
    /// <summary>
    /// Runs a task and shows its progress; Cancel stays enabled while the task allows it.
    /// </summary>
    public class ProgressView : View
    {
        private System.ComponentModel.IContainer components = null;
        private Label infoLabel;
        private ProgressBar progressBar;
        private Button cancelButton;

        private ITask _task;

        public ProgressView()
        {
            InitializeComponent();
        }

        public void Run(ITask task)
        {
            _task = task;

            _task.ProgressChanged += task_ProgressChanged;
            _task.Execute();
        }

        #region Events

        private void task_ProgressChanged(Progress progress)
        {
            infoLabel.Text = progress.Info;

            // No percent means the task cannot tell how far it is.
            if (progress.Percent.HasValue)
            {
                progressBar.Style = ProgressBarStyle.Continuous;
                // ProgressBar.Value throws when set outside Minimum..Maximum, so Percent must fall
                // within the bar's range.
                progressBar.Value = progress.Percent.Value;
            }
            else
            {
                progressBar.Style = ProgressBarStyle.Marquee;
            }

            // Taken from every report, so a later report with CanCancel false disables Cancel
            // again.
            cancelButton.Enabled = progress.CanCancel;
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            _task.Cancel();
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

        /// <summary>
        /// Cancel starts disabled and the bar as a marquee until the first report arrives.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ProgressView));
            this.infoLabel = new Label();
            this.progressBar = new ProgressBar();
            this.cancelButton = new Button();
            this.SuspendLayout();
            // 
            // infoLabel
            // 
            resources.ApplyResources(this.infoLabel, "infoLabel");
            this.infoLabel.Name = "infoLabel";
            // 
            // progressBar
            // 
            resources.ApplyResources(this.progressBar, "progressBar");
            this.progressBar.Name = "progressBar";
            this.progressBar.Style = ProgressBarStyle.Marquee;
            // 
            // cancelButton
            // 
            resources.ApplyResources(this.cancelButton, "cancelButton");
            this.cancelButton.Enabled = false;
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new EventHandler(this.cancelButton_Click);
            // 
            // ProgressView
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.infoLabel);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.cancelButton);
            this.Name = "ProgressView";
            this.ResumeLayout(false);
        }
    }
}
