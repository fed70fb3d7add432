/*
 * Shows a dialog that collects a dataset name, an export job chosen from a searchable dropdown,
 * and a sharing flag. Job definitions for the given app name load asynchronously once the form is
 * shown. Those whose JobType marks an export are kept in _allJobs, or every job if none match.
 * ApplyFilter rebuilds the dropdown from _allJobs whenever the search text or the A-Z box changes,
 * and it is the only place that enables the Create button. Create runs ValidateInputs, which
 * copies the choices into the public properties before the dialog closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.UI.Controls;

namespace Captain_EPM_Addin.UI.Forms
{
    public class JobSelectionForm : CaptainForm
    {
        private ComboBox _comboJobs;
        private TextBox _txtName;
        private TextBox _txtSearch;
        private CheckBox _chkSort;
        private CheckBox _chkPublic;
        private ModernButton _btnCreate;
        private readonly JobService _jobService;
        private readonly string _appName;

        public string SelectedJobName { get; private set; }
        public string DatasetName { get; private set; }
        public bool IsPublic { get; private set; }

        private List<string> _allJobs = new List<string>();

        public JobSelectionForm(JobService jobService, string appName)
        {
            _jobService = jobService;
            _appName = appName;
            InitializeComponent();

            // Jobs are fetched only after the window first appears, so the dialog is visible with
            // its placeholder while the request runs.
            this.Shown += async (s, e) => await LoadJobsAsync();
        }

        private async System.Threading.Tasks.Task LoadJobsAsync()
        {
            try
            {
                // The placeholder and the disabled combo and button stop a create while the
                // request is pending.
                _comboJobs.Items.Clear();
                _comboJobs.Items.Add("Loading available jobs...");
                _comboJobs.SelectedIndex = 0;
                _comboJobs.Enabled = false;
                _btnCreate.Enabled = false;

                var jobs = await _jobService.GetJobDefinitionsAsync(_appName);

                // Filter Jobs: a JobType of 'EXPORT_DATA' or 'Export Data' marks an export job
                var exportJobs = jobs
                    .Where(j => j.JobType == "EXPORT_DATA" || j.JobType == "Export Data")
                    .Select(j => j.JobName)
                    .ToList();

                // For example, if the service returns only jobs of other types, every job name is
                // listed instead of an empty dropdown.
                if (exportJobs.Count == 0)
                {
                    // Fallback: If no export jobs found, show all
                    exportJobs = jobs.Select(j => j.JobName).ToList();
                }

                _allJobs = exportJobs;
                ApplyFilter();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to load jobs: " + ex.Message);
                _comboJobs.Items.Clear();
                _comboJobs.Items.Add("Error loading jobs");
            }
        }


        private void InitializeComponent()
        {
            try
            {
                this.Text = "Create Data Set";
                this.Size = new Size(400, 380);

                int yPos = 15;
                int indent = 20;
                int controlWidth = 340;

                // 1. Dataset Name
                Label lblName = new Label
                {
                    Text = "Dataset Name:",
                    Left = indent,
                    Top = yPos,
                    AutoSize = true,
                    Font = ThemeManager.BodyRegular,
                    ForeColor = ThemeManager.Light.TextSecondary
                };
                yPos += 22;
                _txtName = new TextBox
                {
                    Left = indent,
                    Top = yPos,
                    Width = controlWidth,
                    Text = $"Budget {DateTime.Now:yyyy-MM-dd}",
                    BackColor = ThemeManager.Light.InputBg,
                    ForeColor = ThemeManager.Light.TextPrimary,
                    BorderStyle = BorderStyle.FixedSingle,
                    Font = ThemeManager.BodyRegular
                };
                yPos += 35;

                // 2. Job Search
                Label lblSearch = new Label
                {
                    Text = "Search Job:",
                    Left = indent,
                    Top = yPos,
                    AutoSize = true,
                    Font = ThemeManager.BodyRegular,
                    ForeColor = ThemeManager.Light.TextSecondary
                };
                yPos += 22;

                // Search box
                _txtSearch = new TextBox
                {
                    Left = indent,
                    Top = yPos,
                    Width = 260,
                    BackColor = ThemeManager.Light.InputBg,
                    ForeColor = ThemeManager.Light.TextPrimary,
                    BorderStyle = BorderStyle.FixedSingle,
                    Font = ThemeManager.BodyRegular
                };
                _txtSearch.TextChanged += (s, e) => ApplyFilter();

                // A-Z checkbox
                _chkSort = new CheckBox
                {
                    Text = "A-Z",
                    Left = indent + 270,
                    Top = yPos,
                    Width = 70,
                    Checked = true,
                    ForeColor = ThemeManager.Light.TextSecondary,
                    BackColor = Color.Transparent,
                    Font = ThemeManager.BodyRegular
                };
                _chkSort.CheckedChanged += (s, e) => ApplyFilter();
                yPos += 35;

                // 3. Dropdown (Jobs)
                Label lblJob = new Label
                {
                    Text = "Select Export Job:",
                    Left = indent,
                    Top = yPos,
                    AutoSize = true,
                    Font = ThemeManager.BodyRegular,
                    ForeColor = ThemeManager.Light.TextSecondary
                };
                yPos += 22;

                _comboJobs = new ComboBox
                {
                    Left = indent,
                    Top = yPos,
                    Width = controlWidth,
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    BackColor = ThemeManager.Light.InputBg,
                    ForeColor = ThemeManager.Light.TextPrimary,
                    FlatStyle = FlatStyle.Flat,
                    Font = ThemeManager.BodyRegular
                };
                yPos += 35;

                // 4. Public Checkbox
                _chkPublic = new CheckBox
                {
                    Text = "Share with Organization (Public)",
                    Left = indent,
                    Top = yPos,
                    Width = 300,
                    Checked = false,
                    ForeColor = ThemeManager.Light.TextSecondary,
                    BackColor = Color.Transparent,
                    Font = ThemeManager.BodyRegular
                };
                yPos += 45;

                // Create FlowLayoutPanel for buttons (right side)
                FlowLayoutPanel btnPanel = new FlowLayoutPanel
                {
                    Left = indent,
                    Top = yPos,
                    Width = controlWidth,
                    Height = 45,
                    FlowDirection = FlowDirection.RightToLeft, // Buttons align right
                    Padding = new Padding(0),
                    BackColor = Color.Transparent
                };

                // Create Button (Rightmost)
                _btnCreate = new ModernButton
                {
                    Text = "Create Data Set",
                    Width = 140,
                    Height = 36,
                    Style = ModernButton.ButtonStyle.LightPrimary
                };
                _btnCreate.Enabled = false;
                _btnCreate.Click += (s, e) =>
                {
                    if (ValidateInputs())
                    {
                        this.DialogResult = DialogResult.OK;
                        this.Close();
                    }
                };
                _btnCreate.Margin = new Padding(10, 0, 0, 0);

                // Cancel Button (Left of Create)
                var btnCancel = new ModernButton
                {
                    Text = "Cancel",
                    Width = 90,
                    Height = 36,
                    Style = ModernButton.ButtonStyle.LightGhost
                };
                btnCancel.Click += (s, e) =>
                {
                    this.DialogResult = DialogResult.Cancel;
                    this.Close();
                };
                btnCancel.Margin = new Padding(0);

                // The panel flows right to left, so the first control added sits rightmost.
                btnPanel.Controls.Add(_btnCreate);  // Added first -> Rightmost
                btnPanel.Controls.Add(btnCancel);   // Added second -> Left of it

                // Add all controls to the body
                // Using consistent vertical spacing
                AddBodyControl(lblName);
                AddBodyControl(_txtName);

                AddBodyControl(lblSearch);
                AddBodyControl(_txtSearch);
                AddBodyControl(_chkSort);

                AddBodyControl(lblJob);
                AddBodyControl(_comboJobs);

                AddBodyControl(_chkPublic);
                AddBodyControl(btnPanel);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error initializing form: " + ex.ToString());
            }
        }


        private void ApplyFilter()
        {
            if (_comboJobs == null) return;
            // If the service returned no jobs, this early return leaves the loading placeholder in
            // place with both controls disabled.
            if (_allJobs == null || _allJobs.Count == 0) return;

            var filter = _txtSearch?.Text?.Trim() ?? "";
            var sortAZ = _chkSort?.Checked ?? false;

            IEnumerable<string> query = _allJobs.AsEnumerable();

            // Apply search filter
            if (!string.IsNullOrEmpty(filter))
            {
                // This is a case-insensitive substring match, so the filter "bud" keeps a job
                // named "Export Budget".
                query = query.Where(j => j.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0);
            }

            // Apply sort
            if (sortAZ)
            {
                // When A-Z is unchecked, jobs keep the order the service returned.
                query = query.OrderBy(j => j);
            }

            _comboJobs.Items.Clear();
            foreach (var job in query)
            {
                _comboJobs.Items.Add(job);
            }

            if (_comboJobs.Items.Count > 0)
            {
                _comboJobs.SelectedIndex = 0;
                _comboJobs.Enabled = true;
                _btnCreate.Enabled = true;
            }
            else
            {
                // The message is added but never selected, and the combo is disabled, so it can't
                // be submitted.
                _comboJobs.Items.Add(string.IsNullOrEmpty(filter) ? "No Export Jobs Found" : "No matches found");
                _comboJobs.Enabled = false;
                _btnCreate.Enabled = false;
            }
        }

        private bool ValidateInputs()
        {
            if (string.IsNullOrWhiteSpace(_txtName.Text))
            {
                MessageBox.Show("Please enter a dataset name.", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            // Enabled is false whenever the list holds only a placeholder, so placeholder text
            // never becomes the job name.
            if (_comboJobs.SelectedItem == null || !_comboJobs.Enabled)
            {
                MessageBox.Show("Please select a valid export job.", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // These properties are set only when validation passes, so callers should read them
            // only after the dialog returns OK.
            SelectedJobName = _comboJobs.SelectedItem.ToString();
            DatasetName = _txtName.Text.Trim();
            IsPublic = _chkPublic.Checked;

            return true;
        }
    }
}
