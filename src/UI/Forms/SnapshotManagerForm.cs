/*
 * Hosts the WPF SnapshotManagerView inside the themed form and hands it the EpmClient supplied by
 * the caller. The constructor sets the title and size, then builds a full-size panel holding an
 * ElementHost whose child view is initialised with that client.
 */
using System.Drawing;
using System.Net.Http;
using System.Windows.Forms;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.UI.Controls;
using Captain_EPM_Addin.UI.Controls.Wpf;

namespace Captain_EPM_Addin.UI.Forms
{
    public class SnapshotManagerForm : CaptainForm
    {
        private System.Windows.Forms.Integration.ElementHost _elementHost;
        private EpmClient _client;

        public SnapshotManagerForm(EpmClient client)
        {
            _client = client;
            InitializeComponent();
            SetupWpfContent();
        }

        private void InitializeComponent()
        {
            this.Text = "Snapshot Manager";
            this.Size = new Size(1100, 750);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MinimizeBox = true;
            this.MaximizeBox = true;
        }

        private void SetupWpfContent()
        {
            // Create containers
            Panel pnlContainer = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = ThemeManager.Dark.Background,
                Padding = new Padding(0)
            };

            // ElementHost
            _elementHost = new System.Windows.Forms.Integration.ElementHost
            {
                Dock = DockStyle.Fill,
                Child = new SnapshotManagerView()
            };
            
            // Init View with Client
            var view = _elementHost.Child as SnapshotManagerView;
            // Initialize runs only if the child really is a SnapshotManagerView.
            if (view != null)
            {
                view.Initialize(_client);
            }

            pnlContainer.Controls.Add(_elementHost);

            this.Controls.Add(pnlContainer);
            // Docking follows z-order, so bringing the fill panel to the front makes it take the
            // space left by the other docked controls.
            pnlContainer.BringToFront();
        }
    }
}
