/*
 * Lets the user tick the groups that may view a dashboard. Each group becomes a checkable row that
 * carries its DTO in Tag. On closing with OK, from the Shared button or Enter, the ids of the
 * ticked rows are gathered into SelectedGroupIds.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Captain_EPM_Addin.Core;

namespace Captain_EPM_Addin.UI.Forms
{
    public class ShareDashboardDialog : Controls.CaptainForm
    {
        public List<int> SelectedGroupIds { get; private set; } = new List<int>();

        private ListView lstGroups;
        private Button btnSave;
        private Button btnCancel;
        private List<TenantGroupDto> _allGroups;

        public ShareDashboardDialog(List<TenantGroupDto> allGroups)
        {
            _allGroups = allGroups;
            InitializeComponent();
            LoadData();
        }

        private void InitializeComponent()
        {
            this.Text = "Share Dashboard";
            this.Size = new Size(400, 500);
            this.StartPosition = FormStartPosition.CenterParent;
            this.MaximizeBox = false;

            // Info
            var lblInfo = new Label
            {
                Text = "Select groups that can view this dashboard.\nIf no groups are selected, only YOU can view it.",
                Location = new Point(10, 10),
                Size = new Size(360, 40),
                ForeColor = Color.Gray
            };
            this.Controls.Add(lblInfo);

            // List
            lstGroups = new ListView();
            lstGroups.Location = new Point(10, 60);
            lstGroups.Size = new Size(360, 350);
            lstGroups.View = View.Details;
            lstGroups.CheckBoxes = true;
            lstGroups.FullRowSelect = true;
            lstGroups.GridLines = true;
            lstGroups.Columns.Add("Group Name", 250);
            lstGroups.Columns.Add("Members", 80);
            this.Controls.Add(lstGroups);

            // Buttons: share with the selected groups, or skip to keep it private

            btnSave = new Button { Text = "Shared", DialogResult = DialogResult.OK, Location = new Point(200, 420), Size = new Size(80, 30) };
            btnSave.BackColor = Color.FromArgb(10, 24, 61); 
            btnSave.ForeColor = Color.White; 
            btnSave.FlatStyle = FlatStyle.Flat;
            this.Controls.Add(btnSave);
            this.AcceptButton = btnSave;

            btnCancel = new Button { Text = "Skip", DialogResult = DialogResult.Ignore, Location = new Point(290, 420), Size = new Size(80, 30) };
            this.Controls.Add(btnCancel);
            this.CancelButton = btnCancel;
        }

        private void LoadData()
        {
            lstGroups.Items.Clear();
            foreach (var g in _allGroups)
            {
                var item = new ListViewItem(g.Name);
                item.SubItems.Add(g.MemberCount.ToString());
                item.Tag = g;
                lstGroups.Items.Add(item);
            }
        }

        /// <summary>
        /// Ids are gathered only for OK; Skip or Escape returns Ignore and leaves SelectedGroupIds
        /// empty, as does closing any other way.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            if (this.DialogResult == DialogResult.OK)
            {
                // Collect selected
                foreach (ListViewItem item in lstGroups.CheckedItems)
                {
                    if (item.Tag is TenantGroupDto g)
                    {
                        SelectedGroupIds.Add(g.Id);
                    }
                }
            }
        }
    }
}
