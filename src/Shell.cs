/*
 * Hosts the wizard: a fixed-size form with a logo and a content panel into which the Navigator
 * places one view at a time. Run must be called after the form is shown; it sets the title, clears
 * the Accept and Cancel buttons whenever a view is removed, and hands the panel to the Navigator.
 * It then checks the operating system and framework, which may end the setup, and finally opens a
 * ProgressView that runs the InitializeTask with the command line arguments.
 */
using System.Windows.Forms;

namespace ELVALIX.DBS.Setup
{
    /// <summary>
    /// Form container for view controls.
    /// </summary>
    public class Shell : Form
    {
        private System.ComponentModel.IContainer components = null;
        private PictureBox logoPicturebox;
        private Panel contentPanel;

        public Shell()
        {
            InitializeComponent();
        }

        public void Run(ArgsCollection args)
        {
            Text = string.Format(Properties.Resources.Shell_Title, "DBS");

            // When a view leaves the panel its Accept and Cancel buttons are cleared, so Enter and
            // Escape never point at controls of a removed view; each new view sets its own.
            contentPanel.ControlRemoved += (sender, e) =>
            {
                CancelButton = null;
                AcceptButton = default;
            };

            // The Navigator must hold the panel before the Goto call below places a view in it.
            Utils.Navigator.Initialize(contentPanel);

            WindowState = FormWindowState.Normal;

            CheckSystemVersions();

            Tasks.InitializeTask task = new Tasks.InitializeTask(args);
            Utils.Navigator.Goto<Views.ProgressView>(x =>
            {
                x.Run(task);
            });
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Private

        /// <summary>
        /// Gathers warnings for Windows versions with major number 5 and for a .NET Framework below
        /// the required level, and ends the setup if any were found.
        /// </summary>
        private static void CheckSystemVersions()
        {
            System.Text.StringBuilder messages = new System.Text.StringBuilder();

            // Check for Windows XP
            if (System.Environment.OSVersion.Version.Major == 5)
            {
                messages.AppendLine(Properties.Resources.XPandFwkWarning_XPInfo);
                messages.AppendLine();
            }

            // Check for .Net 4.7
            string regFwk = $"{Microsoft.Win32.Registry.LocalMachine}\\software\\microsoft\\net framework setup\\ndp\\v4\\full";
            // Missing values read as empty strings and are then parsed below.
            string strVersionFwk = Microsoft.Win32.Registry.GetValue(regFwk, "Version", string.Empty).ToString();
            string strReleaseFwk = Microsoft.Win32.Registry.GetValue(regFwk, "Release", string.Empty).ToString();
            System.Version versionFwk;

            if ((string.IsNullOrWhiteSpace(strVersionFwk) == true) || (System.Version.TryParse(strVersionFwk, out versionFwk) == false))
            {
                versionFwk = new System.Version(0, 0, 0, 0);
            }

            int releaseFwk;

            if (int.TryParse(strReleaseFwk, out releaseFwk) == false)
            {
                releaseFwk = 0;
            }
            
            // Both parts must pass: e.g. Version 4.8.3761 with Release 0 still warns, because the
            // release is below 378675.
            if (versionFwk.CompareTo(new System.Version(4, 7, 0)) < 0 || releaseFwk < 378675)
            {
                messages.AppendLine(Properties.Resources.XPandFwkWarning_Additional);
            }


            // The setup exits only when at least one warning was collected, and only after the
            // user closes the message box.
            if (messages.Length > 0)
            {
                CustomMessageBox.CustomMessageBox.Show(
                    messages.ToString(),
                    Properties.Resources.XPandFwkWarning_Title,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Asterisk);

                Utils.Exit();
            }
        }

        /// <summary>
        /// Layout and localized texts come from the form's resources for the current UI culture.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Shell));
            this.logoPicturebox = new PictureBox();
            this.contentPanel = new Panel();
            ((System.ComponentModel.ISupportInitialize)(this.logoPicturebox)).BeginInit();
            this.SuspendLayout();
            // 
            // logoPicturebox
            // 
            this.logoPicturebox.BackColor = System.Drawing.Color.Black;
            resources.ApplyResources(this.logoPicturebox, "logoPicturebox");
            this.logoPicturebox.Image = Properties.Resources.InstallLogo;
            this.logoPicturebox.Name = "logoPicturebox";
            this.logoPicturebox.TabStop = false;
            // 
            // contentPanel
            // 
            resources.ApplyResources(this.contentPanel, "contentPanel");
            this.contentPanel.Name = "contentPanel";
            // 
            // Shell
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.contentPanel);
            this.Controls.Add(this.logoPicturebox);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Shell";
            ((System.ComponentModel.ISupportInitialize)(this.logoPicturebox)).EndInit();
            this.ResumeLayout(false);
        }
        #endregion
    }
}
