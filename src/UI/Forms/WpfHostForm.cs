/*
 * Wraps any WPF UserControl in a resizable themed window with the given title and size, 400 by 600
 * by default, centred on its parent. The content fills the form through a docked ElementHost.
 */
using System.Windows.Forms;
using Captain_EPM_Addin.UI.Controls;

namespace Captain_EPM_Addin.UI.Forms
{
    public class WpfHostForm : CaptainForm
    {
        private System.Windows.Forms.Integration.ElementHost _elementHost;

        public WpfHostForm(System.Windows.Controls.UserControl wpfContent, string title, int width = 400, int height = 600)
        {
            this.Text = title;
            this.Width = width;
            this.Height = height;
            this.StartPosition = FormStartPosition.CenterParent;
            this.MaximizeBox = true;
            this.MinimizeBox = true;

            _elementHost = new System.Windows.Forms.Integration.ElementHost();
            _elementHost.Dock = DockStyle.Fill;
            _elementHost.Child = wpfContent;

            this.Controls.Add(_elementHost);
        }
    }
}
