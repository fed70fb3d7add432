/*
 * Wraps a control in a centred CaptainForm of the given title and size, fills the form's body with
 * it and shows it non-modally.
 */
using System.Drawing;
using System.Windows.Forms;
using Captain_EPM_Addin.UI.Controls;

namespace Captain_EPM_Addin
{
    public partial class Ribbon
    {
        /// <summary>Shows a pane (a UserControl) inside a CaptainForm.</summary>
        private static void ShowPane(Control pane, string title, Size size)
        {
            var form = new CaptainForm { Text = title, Size = size, StartPosition = FormStartPosition.CenterScreen };
            // Fill docking makes the pane follow the form when it is resized.
            pane.Dock = DockStyle.Fill;
            form.AddBodyControl(pane);
            form.Show();
        }
    }
}
