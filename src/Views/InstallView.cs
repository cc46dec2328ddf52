/*
 * First wizard page: Run puts the version read by DeployTask.GetVersion into the greeting and
 * decides whether Esc maps to Cancel. Install starts an InstallTask for the default folder with a
 * desktop shortcut on ProgressView, Advanced moves to AdvancedInstallView, and Cancel exits.
 */
using System;
using System.Windows.Forms;
using ELVALIX.DBS.Setup.Properties;
using ELVALIX.DBS.Setup.Tasks;
using static ELVALIX.DBS.Setup.Utils;

namespace ELVALIX.DBS.Setup.Views
{
    /// <summary>
    /// The wizard's first view: the greeting with the served version, the licence, and the
    /// choice between a default and an advanced install.
    /// </summary>
    public class InstallView : View
    {
        private System.ComponentModel.IContainer components = null;
        private Label greetingLabel;
        private LinkLabel licenseLinkLabel;
        private Button advancedButton;
        private Button installButton;
        private Button cancelButton;

        public InstallView()
        {
            InitializeComponent();
        }

        public void Run(bool cancelToCurrentView)
        {
            string version;

            // Any exception while reading the version is swallowed and the unknown-version
            // resource text shown instead, so the page still opens.
            try
            {
                version = DeployTask.GetVersion();
            }
            catch (Exception)
            {
                version = Resources.InstallView_VersionLabel_Unknown;
            }

            greetingLabel.Text = string.Format(Resources.InstallView_Greeting, "DBS", version);

            // Back from the advanced view, Esc leaves the user on this view.
            if (!cancelToCurrentView)
            {
                SetCancelButton(cancelButton);
            }
        }

        #region Events

        private void licenseLinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            using (var form = new LicenseAgreementForm())
            {
                // Passing this as owner makes the licence modal over the wizard; the using block
                // disposes the form once it closes.
                form.ShowDialog(this);
            }
        }

        private void advancedButton_Click(object sender, EventArgs e)
        {
            Utils.Navigator.Goto<AdvancedInstallView>(x => x.Run());
        }

        private void installButton_Click(object sender, EventArgs e)
        {
            // The task is only constructed here; ProgressView.Run subscribes to its progress and
            // executes it.
            InstallTask task = new InstallTask(Directories.DefaultInstallDirectory, createDesktopShortcut: true);
            Utils.Navigator.Goto<ProgressView>(x =>
            {
                x.Run(task);
            });
        }

        private void cancelButton_Click(object sender, EventArgs e)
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

        /// <summary>
        /// Texts, sizes and positions come from the view's resource file through ApplyResources;
        /// only names, handlers and control order are set in code.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(InstallView));
            this.greetingLabel = new Label();
            this.licenseLinkLabel = new LinkLabel();
            this.advancedButton = new Button();
            this.installButton = new Button();
            this.cancelButton = new Button();
            this.SuspendLayout();
            // 
            // greetingLabel
            // 
            resources.ApplyResources(this.greetingLabel, "greetingLabel");
            this.greetingLabel.Name = "greetingLabel";
            // 
            // licenseLinkLabel
            // 
            resources.ApplyResources(this.licenseLinkLabel, "licenseLinkLabel");
            this.licenseLinkLabel.Name = "licenseLinkLabel";
            this.licenseLinkLabel.TabStop = true;
            this.licenseLinkLabel.LinkClicked += new LinkLabelLinkClickedEventHandler(this.licenseLinkLabel_LinkClicked);
            // 
            // advancedButton
            // 
            resources.ApplyResources(this.advancedButton, "advancedButton");
            this.advancedButton.Name = "advancedButton";
            this.advancedButton.UseVisualStyleBackColor = true;
            this.advancedButton.Click += new EventHandler(this.advancedButton_Click);
            // 
            // installButton
            // 
            resources.ApplyResources(this.installButton, "installButton");
            this.installButton.Name = "installButton";
            this.installButton.UseVisualStyleBackColor = true;
            this.installButton.Click += new EventHandler(this.installButton_Click);
            // 
            // cancelButton
            // 
            resources.ApplyResources(this.cancelButton, "cancelButton");
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new EventHandler(this.cancelButton_Click);
            // 
            // InstallView
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.greetingLabel);
            this.Controls.Add(this.licenseLinkLabel);
            this.Controls.Add(this.advancedButton);
            this.Controls.Add(this.installButton);
            this.Controls.Add(this.cancelButton);
            this.Name = "InstallView";
            this.ResumeLayout(false);
        }
    }
}
