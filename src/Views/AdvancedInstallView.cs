/*
 * Lets the user pick between the default install directory and a custom one, and whether to create
 * a desktop shortcut. Picking the custom option enables the path box, Browse button and warning.
 * Install asks for confirmation when the chosen directory already exists and holds any file or
 * folder, then opens a ProgressView running an InstallTask for that path. Back returns to the
 * InstallView and Cancel exits the setup. Run must be called after navigation so Escape maps to
 * Cancel.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using ELVALIX.DBS.Setup.Properties;
using ELVALIX.DBS.Setup.Tasks;
using static ELVALIX.DBS.Setup.Utils;

namespace ELVALIX.DBS.Setup.Views
{
    public class AdvancedInstallView : View
    {
        private System.ComponentModel.IContainer components = null;
        private Button installButton;
        private Button cancelButton;
        private RadioButton localApplicationDataRadioButton;
        private RadioButton customDirectoryRadionButton;
        private TextBox customDirectoryTextbox;
        private Button browseButton;
        private CheckBox createDesktopShortcutCheckbox;
        private Label warningLabel;
        private PictureBox warningImage;
        private Button backButton;
        private GroupBox groupBox1;

        public AdvancedInstallView()
        {
            InitializeComponent();
        }

        public void Run()
        {
            SetCancelButton(cancelButton);
        }

        #region Events

        /// <summary>
        /// Only the custom radio button is wired to this handler; since it toggles together with
        /// the default option, both choices pass through here.
        /// </summary>
        private void customLocationRadionButton_CheckedChanged(object sender, EventArgs e)
        {
            warningImage.Image = customDirectoryRadionButton.Checked ? Resources.Warning : Resources.WarningDisabled;
            // The path box, Browse button and warning label are usable only while the custom
            // option is selected.
            warningLabel.Enabled = customDirectoryTextbox.Enabled = browseButton.Enabled = customDirectoryRadionButton.Checked;
        }

        private void backButton_Click(object sender, EventArgs e)
        {
            Utils.Navigator.Goto<InstallView>(x =>
            {
                x.Run(cancelToCurrentView: true);
            });
        }

        private void browseButton_Click(object sender, EventArgs e)
        {
            // The dialog opens at the path currently typed, and the text changes only when the
            // user confirms with OK.
            using (FolderBrowserDialog browser = new FolderBrowserDialog { SelectedPath = customDirectoryTextbox.Text })
            {
                if ( browser.ShowDialog(this) == DialogResult.OK )
                {
                    customDirectoryTextbox.Text = browser.SelectedPath;
                }
            }
        }

        private void installButton_Click(object sender, EventArgs e)
        {
            string path = GetPath();

            // Show warning messages in some cases
            if ( Utils.IO.DirectoryExists(path) )
            {
                // Check if the directory is empty
                if ( Utils.IO.GetDirectories(path).Any() || Utils.IO.GetFiles(path).Any() )
                {
                    StringBuilder emptyWarning = new StringBuilder();
                    emptyWarning.AppendLine(Resources.AdvancedInstallView_NonEmptyDirectory);
                    emptyWarning.Append(Resources.AdvancedInstallView_ContinuePrompt);

                    // The default answer is No, so pressing Enter keeps the user on this view.
                    if ( MessageBox.Show(this, emptyWarning.ToString(), Resources.AdvancedInstallView_ConfirmLocation, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes )
                    {
                        return;
                    }
                }
            }

            // The shortcut choice follows the checkbox, which starts checked.
            InstallTask task = new InstallTask(path, createDesktopShortcutCheckbox.Checked);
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

        /// <summary>
        /// Get install path from options
        /// </summary>
        /// <returns>path where DBS will be installed</returns>
        private string GetPath()
        {
            // The custom path text is used as typed.
            return localApplicationDataRadioButton.Checked ? Directories.DefaultInstallDirectory : customDirectoryTextbox.Text;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Starts with the default-directory option selected and the warning image in its disabled
        /// form, matching the disabled custom controls.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AdvancedInstallView));
            this.warningLabel = new Label();
            this.createDesktopShortcutCheckbox = new CheckBox();
            this.browseButton = new Button();
            this.customDirectoryTextbox = new TextBox();
            this.customDirectoryRadionButton = new RadioButton();
            this.localApplicationDataRadioButton = new RadioButton();
            this.installButton = new Button();
            this.cancelButton = new Button();
            this.warningImage = new PictureBox();
            this.backButton = new Button();
            this.groupBox1 = new GroupBox();
            ((System.ComponentModel.ISupportInitialize)(this.warningImage)).BeginInit();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // warningLabel
            // 
            resources.ApplyResources(this.warningLabel, "warningLabel");
            this.warningLabel.Name = "warningLabel";
            // 
            // createDesktopShortcutCheckbox
            // 
            resources.ApplyResources(this.createDesktopShortcutCheckbox, "createDesktopShortcutCheckbox");
            this.createDesktopShortcutCheckbox.Checked = true;
            this.createDesktopShortcutCheckbox.CheckState = CheckState.Checked;
            this.createDesktopShortcutCheckbox.Name = "createDesktopShortcutCheckbox";
            this.createDesktopShortcutCheckbox.UseVisualStyleBackColor = true;
            // 
            // browseButton
            // 
            resources.ApplyResources(this.browseButton, "browseButton");
            this.browseButton.Name = "browseButton";
            this.browseButton.UseVisualStyleBackColor = true;
            this.browseButton.Click += new EventHandler(this.browseButton_Click);
            // 
            // customDirectoryTextbox
            // 
            resources.ApplyResources(this.customDirectoryTextbox, "customDirectoryTextbox");
            this.customDirectoryTextbox.Name = "customDirectoryTextbox";
            // 
            // customDirectoryRadionButton
            // 
            resources.ApplyResources(this.customDirectoryRadionButton, "customDirectoryRadionButton");
            this.customDirectoryRadionButton.Name = "customDirectoryRadionButton";
            this.customDirectoryRadionButton.UseVisualStyleBackColor = true;
            this.customDirectoryRadionButton.CheckedChanged += new EventHandler(this.customLocationRadionButton_CheckedChanged);
            // 
            // localApplicationDataRadioButton
            // 
            resources.ApplyResources(this.localApplicationDataRadioButton, "localApplicationDataRadioButton");
            this.localApplicationDataRadioButton.Checked = true;
            this.localApplicationDataRadioButton.Name = "localApplicationDataRadioButton";
            this.localApplicationDataRadioButton.TabStop = true;
            this.localApplicationDataRadioButton.UseVisualStyleBackColor = true;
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
            // warningImage
            // 
            this.warningImage.Image = Resources.WarningDisabled;
            resources.ApplyResources(this.warningImage, "warningImage");
            this.warningImage.Name = "warningImage";
            this.warningImage.TabStop = false;
            // 
            // backButton
            // 
            resources.ApplyResources(this.backButton, "backButton");
            this.backButton.Name = "backButton";
            this.backButton.UseVisualStyleBackColor = true;
            this.backButton.Click += new EventHandler(this.backButton_Click);
            // 
            // groupBox1
            // 
            resources.ApplyResources(this.groupBox1, "groupBox1");
            this.groupBox1.Controls.Add(this.localApplicationDataRadioButton);
            this.groupBox1.Controls.Add(this.customDirectoryRadionButton);
            this.groupBox1.Controls.Add(this.warningImage);
            this.groupBox1.Controls.Add(this.customDirectoryTextbox);
            this.groupBox1.Controls.Add(this.warningLabel);
            this.groupBox1.Controls.Add(this.browseButton);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.TabStop = false;
            // 
            // AdvancedInstallView
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.backButton);
            this.Controls.Add(this.installButton);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.createDesktopShortcutCheckbox);
            this.Name = "AdvancedInstallView";
            ((System.ComponentModel.ISupportInitialize)(this.warningImage)).EndInit();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
