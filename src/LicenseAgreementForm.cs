/*
 * A dialog showing a text box and a single close button, with its texts, sizes and layout applied
 * from the form's resources. Enter and Escape both trigger the close button, which ends the dialog
 * with DialogResult.Cancel.
 */
using System.ComponentModel;
using System.Windows.Forms;

namespace ELVALIX.DBS.Setup
{
    /// <summary>
    /// This window shows the license agreement
    /// </summary>
    public class LicenseAgreementForm : Form
    {
        private IContainer components;
        private Button closeButton;
        /// <summary>
        /// Its content comes from the resources through ApplyResources, not from code.
        /// </summary>
        private TextBox textBox1;

        /// <summary>
        /// Constructor
        /// </summary>
        public LicenseAgreementForm()
        {
            InitializeComponent();
        }

        #region Overrides done by Designers

        /// <summary>
        /// Cleans up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            var managedResources = new System.ComponentModel.ComponentResourceManager(typeof(LicenseAgreementForm));
            this.closeButton = new System.Windows.Forms.Button();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // closeButton
            // 
            managedResources.ApplyResources(this.closeButton, "closeButton");
            this.closeButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.closeButton.Name = "closeButton";
            this.closeButton.UseVisualStyleBackColor = true;
            // 
            // textBox1
            // 
            managedResources.ApplyResources(this.textBox1, "textBox1");
            this.textBox1.Name = "textBox1";
            // 
            // LicenseAgreementForm
            // 
            this.AcceptButton = this.closeButton;
            managedResources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.closeButton;
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.closeButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "LicenseAgreementForm";
            this.ShowIcon = false;
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
