using System.Windows.Forms;

namespace CustomMessageBox
{
    /// <summary>
    /// The setup's message box for the prerequisite warnings.
    /// </summary>
    public static class CustomMessageBox
    {
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(text, caption, buttons, icon);
        }
    }
}
