using System.Windows.Forms;

namespace ELVALIX.DBS.Setup
{
    /// <summary>
    /// Base of every view that the navigator shows in the shell.
    /// </summary>
    public class View : UserControl
    {
        /// <summary>
        /// Binds Esc to the button on the form that hosts the view. The shell clears this binding
        /// when the view leaves.
        /// </summary>
        protected void SetCancelButton(Button button)
        {
            var form = FindForm();

            if (form != null)
            {
                form.CancelButton = button;
            }
        }
    }
}
