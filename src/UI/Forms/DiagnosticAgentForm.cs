/*
 * Shows a fixed-size, screen-centred dark window titled "Captain's Log" that holds one
 * DiagnosticChatControl, which the constructor creates and adds.
 */
using System.Drawing;
using System.Windows.Forms;
using Captain_EPM_Addin.UI.Controls;

namespace Captain_EPM_Addin.UI.Forms
{
    public class DiagnosticAgentForm : Form
    {
        public DiagnosticAgentForm()
        {
            this.Text = "Captain EPM - Captain's Log";
            this.Size = new Size(1100, 750);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(2, 6, 23);

            // The chat control is added with no docking or size set here, so its own defaults
            // decide where it sits in the 1100x750 window.
            var chat = new DiagnosticChatControl();
            this.Controls.Add(chat);
        }
    }
}
