/*
 * Shows the audit log control for the supplied client in a window that can be minimised and
 * maximised, and starts loading the logs asynchronously when the form loads.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.UI.Controls;

namespace Captain_EPM_Addin.UI.Forms
{
    public class AuditLogForm : Controls.CaptainForm
    {
        private readonly EpmClient _client;
        private AuditLogControl _auditControl;

        public AuditLogForm(EpmClient client)
        {
            _client = client;
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.Text = "Audit Log Viewer";
            this.Size = new Size(1400, 900);
            this.StartPosition = FormStartPosition.CenterScreen;
            
            // Enable window controls for better usability
            this.MinimizeBox = true;
            this.MaximizeBox = true;

            _auditControl = new AuditLogControl(_client);
            _auditControl.Dock = DockStyle.Fill;
            
            AddBodyControl(_auditControl);

            // Auto-load on show
            this.Load += async (s, e) => await _auditControl.LoadLogsAsync();
        }
    }
}
