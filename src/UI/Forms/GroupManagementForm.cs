/*
 * Wraps a GroupManagementControl in a 440x620 CaptainForm titled "Group Management", filling the
 * body area that CaptainForm exposes.
 */
using System.Drawing;
using System.Windows.Forms;
using Captain_EPM_Addin.UI.Controls;

namespace Captain_EPM_Addin.UI.Forms
{
    public class GroupManagementForm : CaptainForm
    {
        public GroupManagementForm()
        {
            this.Text = "Group Management";
            this.Size = new Size(440, 620);
            
            var mgmtControl = new GroupManagementControl();
            // Fill docking lets the control stretch to whatever body area AddBodyControl places it
            // in.
            mgmtControl.Dock = DockStyle.Fill;
            
            this.AddBodyControl(mgmtControl);
        }
    }
}
