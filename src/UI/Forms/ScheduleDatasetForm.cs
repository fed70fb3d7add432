/*
 * Dialog for setting or cancelling a recurring extraction schedule on one data set. The chosen
 * recurrence, time, weekday or day of month become a five-field cron expression. That expression
 * is sent with a notification email to N8nIntegrationService. Only when that call succeeds are the
 * schedule fields written to the data set object and stored through DashboardService. The
 * constructor builds the controls before PopulateData restores the saved email and cron. The
 * recurrence combo's change handler shows only the inputs the chosen pattern uses.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.UI.Controls;

namespace Captain_EPM_Addin.UI.Forms
{
    /// <summary>
    /// Builds on CaptainForm: its header and content panels are restyled here, and every control
    /// goes in through AddBodyControl.
    /// </summary>
    public class ScheduleDatasetForm : CaptainForm
    {
        /// <summary>
        /// The data set being edited. Its schedule fields are overwritten after a successful save
        /// or disable.
        /// </summary>
        private DashboardDto _dataset;
        private DashboardService _dashboardService;
        /// <summary>
        /// Created by the form itself, unlike the dashboard service, which the caller supplies.
        /// </summary>
        private N8nIntegrationService _n8nService;

        private Label lblWarning;
        private ModernButton btnSave;
        private ModernButton btnCancel;
        private ModernButton btnDisable;
        private ComboBox cmbRecurrence;
        private DateTimePicker dtpTime;
        /// <summary>
        /// Holds the start-time, weekday and day-of-month inputs. The recurrence handler finds
        /// their labels by position in this panel.
        /// </summary>
        private Panel pnlDynamic;
        private ComboBox cmbDayOfWeek;
        private NumericUpDown nudDayOfMonth;
        private TextBox txtEmail;

        public ScheduleDatasetForm(DashboardDto dataset, DashboardService dashboardService)
        {
            _dataset = dataset;
            _dashboardService = dashboardService;
            _n8nService = new N8nIntegrationService();

            // SetupUI must run first, because PopulateData and ParseCronExpression write to
            // controls it creates.
            SetupUI();
            PopulateData();
        }

        private void SetupUI()
        {
            this.Text = "Schedule Data Set";
            this.Size = new Size(540, 480);
            this.StartPosition = FormStartPosition.CenterParent;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            // Modern dark theme styling
            if (_pnlHeader != null) _pnlHeader.BackColor = ThemeManager.Dark.Background;
            if (_lblTitle != null) _lblTitle.ForeColor = ThemeManager.Dark.TextPrimary;
            if (_btnClose != null) _btnClose.ForeColor = ThemeManager.Dark.TextMuted;
            if (_pnlContent != null) _pnlContent.BackColor = ThemeManager.Dark.Background;

            // Rows sit rowHeight apart from topStart: the dataset row at 60, recurrence at 110,
            // the dynamic panel at 160.
            int leftLabel = 30;
            int leftInput = 180;
            int inputWidth = 280;
            int rowHeight = 50;
            int topStart = 60;

            lblWarning = new Label
            {
                Text = "Configure when this data set should be automatically extracted and who to notify.",
                Top = 20,
                Left = leftLabel,
                Width = 450,
                Height = 40,
                Font = ThemeManager.BodyRegular,
                ForeColor = ThemeManager.Dark.TextSecondary
            };

            Label lblDataset = new Label 
            { 
                Text = "Dataset:", 
                Top = topStart, 
                Left = leftLabel, 
                AutoSize = true, 
                Font = ThemeManager.BodyRegular,
                ForeColor = ThemeManager.Dark.TextSecondary
            };
            TextBox txtDataset = new TextBox 
            { 
                Text = _dataset.Title, 
                Top = topStart, 
                Left = leftInput, 
                Width = inputWidth, 
                Font = new Font("Segoe UI", 10F), 
                ReadOnly = true,
                BackColor = ThemeManager.Dark.SurfaceLight,
                ForeColor = ThemeManager.Dark.TextPrimary,
                BorderStyle = BorderStyle.FixedSingle
            };

            Label lblRecurrence = new Label 
            { 
                Text = "Recurrence Pattern:", 
                Top = topStart + rowHeight, 
                Left = leftLabel, 
                AutoSize = true, 
                Font = ThemeManager.BodyRegular,
                ForeColor = ThemeManager.Dark.TextSecondary
            };
            cmbRecurrence = new ComboBox 
            { 
                Top = topStart + rowHeight, 
                Left = leftInput, 
                Width = inputWidth, 
                Font = new Font("Segoe UI", 10F), 
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = ThemeManager.Dark.Surface,
                ForeColor = ThemeManager.Dark.TextPrimary
            };
            cmbRecurrence.Items.AddRange(new object[] { "Hourly", "Daily", "Weekly", "Monthly" });
            cmbRecurrence.SelectedIndexChanged += CmbRecurrence_SelectedIndexChanged;

            // Dynamic options panel
            pnlDynamic = new Panel
            {
                Top = topStart + (rowHeight * 2),
                Left = leftLabel,
                Width = 480,
                Height = 100,
                BackColor = Color.Transparent
            };

            Label lblTime = new Label { Text = "Start Time:", Top = 10, Left = 0, AutoSize = true, Font = ThemeManager.BodyRegular, ForeColor = ThemeManager.Dark.TextSecondary };
            // The panel's own left edge is already leftLabel. Inputs inside it sit at leftInput -
            // leftLabel = 150 to line up with the inputs outside.
            dtpTime = new DateTimePicker 
            { 
                Top = 10, 
                Left = leftInput - leftLabel, 
                Width = 120, 
                Format = DateTimePickerFormat.Time, 
                ShowUpDown = true, 
                Font = new Font("Segoe UI", 10F)
            };
            
            // The weekday and day-of-month rows share Top 50. The recurrence handler shows at most
            // one of them.
            Label lblDay = new Label { Text = "Day of Week:", Top = 50, Left = 0, AutoSize = true, Font = ThemeManager.BodyRegular, ForeColor = ThemeManager.Dark.TextSecondary };
            cmbDayOfWeek = new ComboBox
            {
                Top = 50,
                Left = leftInput - leftLabel,
                Width = 150,
                Font = new Font("Segoe UI", 10F),
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = ThemeManager.Dark.Surface,
                ForeColor = ThemeManager.Dark.TextPrimary
            };
            // Listed Sunday first, so the selected index equals the cron weekday number (0 =
            // Sunday).
            cmbDayOfWeek.Items.AddRange(new object[] { "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday" });
            cmbDayOfWeek.SelectedIndex = 1; // Monday default

            Label lblDate = new Label { Text = "Day of Month:", Top = 50, Left = 0, AutoSize = true, Font = ThemeManager.BodyRegular, ForeColor = ThemeManager.Dark.TextSecondary };
            // Limited to 1–31, the range of the cron day-of-month field.
            nudDayOfMonth = new NumericUpDown
            {
                Top = 50,
                Left = leftInput - leftLabel,
                Width = 80,
                Minimum = 1,
                Maximum = 31,
                Value = 1,
                Font = new Font("Segoe UI", 10F),
                BackColor = ThemeManager.Dark.Surface,
                ForeColor = ThemeManager.Dark.TextPrimary
            };

            // The add order fixes the indices the recurrence handler reads: 0 is the time label, 2
            // the weekday label, 4 the day-of-month label. Reordering these lines would toggle the
            // wrong controls.
            pnlDynamic.Controls.Add(lblTime);
            pnlDynamic.Controls.Add(dtpTime);
            pnlDynamic.Controls.Add(lblDay);
            pnlDynamic.Controls.Add(cmbDayOfWeek);
            pnlDynamic.Controls.Add(lblDate);
            pnlDynamic.Controls.Add(nudDayOfMonth);

            // Starts 110 below the panel top, which leaves room for the 100-pixel panel; that is
            // 270. The buttons follow 60 lower, at 330.
            int topEmail = topStart + (rowHeight * 2) + 110;
            Label lblEmail = new Label 
            { 
                Text = "Notify Upon Finish:", 
                Top = topEmail, 
                Left = leftLabel, 
                AutoSize = true, 
                Font = ThemeManager.BodyRegular,
                ForeColor = ThemeManager.Dark.TextSecondary
            };
            txtEmail = new TextBox 
            { 
                Top = topEmail, 
                Left = leftInput, 
                Width = inputWidth, 
                Font = new Font("Segoe UI", 10F),
                BackColor = ThemeManager.Dark.Surface,
                ForeColor = ThemeManager.Dark.TextPrimary,
                BorderStyle = BorderStyle.FixedSingle
            };

            int topButtons = topEmail + 60;
            
            btnSave = new ModernButton 
            { 
                Text = "Save Schedule", 
                Top = topButtons, 
                Left = leftInput, 
                Width = 160, 
                Height = 40, 
                Style = ModernButton.ButtonStyle.DarkPrimary,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left
            };
            btnSave.Click += BtnSave_Click;

            btnCancel = new ModernButton 
            { 
                Text = "Close", 
                Top = topButtons, 
                Left = leftInput + 170, 
                Width = 90, 
                Height = 40, 
                Style = ModernButton.ButtonStyle.DarkGhost,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left
            };
            // Closes without setting DialogResult to OK, so the caller sees no change.
            btnCancel.Click += (s, e) => this.Close();

            btnDisable = new ModernButton 
            { 
                Text = "Cancel Schedule", 
                Top = topButtons, 
                Left = leftLabel, 
                Width = 130, 
                Height = 40, 
                Style = ModernButton.ButtonStyle.Danger,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left
            };
            btnDisable.Click += BtnDisable_Click;

            this.AddBodyControl(lblWarning);
            this.AddBodyControl(lblDataset);
            this.AddBodyControl(txtDataset);
            this.AddBodyControl(lblRecurrence);
            this.AddBodyControl(cmbRecurrence);
            this.AddBodyControl(pnlDynamic);
            this.AddBodyControl(lblEmail);
            this.AddBodyControl(txtEmail);
            this.AddBodyControl(btnSave);
            this.AddBodyControl(btnCancel);
            this.AddBodyControl(btnDisable);

            // Set only after every control exists and is added. The index change fires
            // CmbRecurrence_SelectedIndexChanged, which touches dtpTime and the panel's controls
            // by index. Daily also remains the choice when a saved cron matches no pattern.
            cmbRecurrence.SelectedIndex = 1; // Default to Daily
        }

        /// <summary>
        /// Hourly shows nothing in the panel and Daily shows the time. Weekly adds the weekday and
        /// Monthly adds the day of month. A null selection hides everything.
        /// </summary>
        private void CmbRecurrence_SelectedIndexChanged(object sender, EventArgs e)
        {
            var selected = cmbRecurrence.SelectedItem?.ToString();
            
            // Show/hide controls based on recurrence
            dtpTime.Visible = (selected == "Daily" || selected == "Weekly" || selected == "Monthly");
            pnlDynamic.Controls[0].Visible = dtpTime.Visible; // Time label

            pnlDynamic.Controls[2].Visible = (selected == "Weekly"); // Day label
            cmbDayOfWeek.Visible = (selected == "Weekly");

            pnlDynamic.Controls[4].Visible = (selected == "Monthly"); // Date label
            nudDayOfMonth.Visible = (selected == "Monthly");
        }

        private void PopulateData()
        {
            // A saved email wins. Otherwise the signed-in session email is used, or an empty
            // string when there is none.
            txtEmail.Text = string.IsNullOrEmpty(_dataset.NotificationEmail) ? CaptainSession.Email ?? "" : _dataset.NotificationEmail;
            
            // Restore the recurrence settings from the saved cron expression
            if (!string.IsNullOrEmpty(_dataset.ScheduleCron))
            {
                ParseCronExpression(_dataset.ScheduleCron);
            }

            // Cancel Schedule is offered only for a data set that is already scheduled.
            btnDisable.Visible = _dataset.IsScheduled;
            if (_dataset.IsScheduled)
            {
                lblWarning.Text = "This data set is currently scheduled via n8n.";
                lblWarning.ForeColor = ThemeManager.SuccessColor;
            }
        }

        /// <summary>
        /// Builds a five-field cron string (minute, hour, day of month, month, weekday) from the
        /// controls. For example, Daily at 14:30 gives "30 14 * * *". Weekly on Wednesday (index 3)
        /// at 09:05 gives "5 9 * * 3". Monthly on day 15 at 08:00 gives "0 8 15 * *".
        /// </summary>
        private string GenerateCronExpression()
        {
            string rec = cmbRecurrence.SelectedItem?.ToString();
            int minute = dtpTime.Value.Minute;
            int hour = dtpTime.Value.Hour;

            switch (rec)
            {
                case "Hourly":
                    // Hourly always fires at minute 0; the time picker is ignored.
                    return "0 * * * *";
                case "Daily":
                    return $"{minute} {hour} * * *";
                case "Weekly":
                    int dow = cmbDayOfWeek.SelectedIndex; // 0=Sunday
                    return $"{minute} {hour} * * {dow}";
                case "Monthly":
                    int dom = (int)nudDayOfMonth.Value;
                    return $"{minute} {hour} {dom} * *";
                default:
                    // With no recurrence selected, the result is midnight every day.
                    return "0 0 * * *";
            }
        }

        /// <summary>
        /// Reverses GenerateCronExpression as far as the fields allow. Input it cannot place leaves
        /// the controls at their defaults: Daily, the current time, Monday and day 1. The month
        /// field is read but not used.
        /// </summary>
        private void ParseCronExpression(string cron)
        {
            if (string.IsNullOrWhiteSpace(cron)) return;
            // Fields are split on single spaces, so a cron with doubled spaces yields more than
            // five parts and is ignored.
            var parts = cron.Split(' ');
            if (parts.Length != 5) return;

            string min = parts[0];
            string hour = parts[1];
            string dom = parts[2];
            string month = parts[3];
            string dow = parts[4];

            try
            {
                // Time
                if (hour == "*" && min == "0")
                {
                    // Minute 0 with any hour counts as Hourly, whatever the other fields hold. The
                    // method returns before touching the time.
                    cmbRecurrence.SelectedItem = "Hourly";
                    return;
                }

                if (int.TryParse(min, out int m) && int.TryParse(hour, out int h))
                {
                    // Only hour and minute matter; today's date just fills the required date part.
                    // An out-of-range value such as hour 25 makes the DateTime constructor throw.
                    // The empty catch absorbs it, leaving the form on its previous recurrence.
                    dtpTime.Value = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, h, m, 0);
                }

                // When both day fields are set, e.g. "0 8 15 * 3", none of these branches match
                // and the recurrence stays as it was.
                if (dom == "*" && dow == "*")
                {
                    cmbRecurrence.SelectedItem = "Daily";
                }
                else if (dom == "*" && dow != "*")
                {
                    cmbRecurrence.SelectedItem = "Weekly";
                    // A weekday outside 0–6, or one that is not a number such as "MON", keeps the
                    // default Monday.
                    if (int.TryParse(dow, out int d) && d >= 0 && d <= 6)
                        cmbDayOfWeek.SelectedIndex = d;
                }
                else if (dom != "*" && dow == "*")
                {
                    cmbRecurrence.SelectedItem = "Monthly";
                    if (int.TryParse(dom, out int dm) && dm >= 1 && dm <= 31)
                        nudDayOfMonth.Value = dm;
                }
            }
            catch { }
        }

        /// <summary>
        /// async void because it is an event handler. Failures inside the try are caught below, so
        /// they do not reach the message loop.
        /// </summary>
        private async void BtnSave_Click(object sender, EventArgs e)
        {
            // Both action buttons are disabled while the remote call runs, so a save and a cancel
            // cannot overlap. The finally block re-enables them on every path.
            btnSave.Enabled = false;
            btnDisable.Enabled = false;
            try
            {
                string calculatedCron = GenerateCronExpression();
                // The email is trimmed the same way here and when stored, so the n8n request and
                // the saved record agree.
                bool success = await _n8nService.ScheduleDatasetAsync(_dataset, calculatedCron, txtEmail.Text.Trim());
                
                if (success)
                {
                    _dataset.IsScheduled = true;
                    // The webhook URL field is cleared; the schedule is now described only by the
                    // cron and the email.
                    _dataset.ScheduleWebhookUrl = string.Empty;
                    _dataset.ScheduleCron = calculatedCron;
                    _dataset.NotificationEmail = txtEmail.Text.Trim();

                    // The local record is written only after the automation service accepted the
                    // schedule. If this call fails, the error is shown even though the remote
                    // schedule already exists.
                    if (!await _dashboardService.SetDatasetScheduleAsync(_dataset.Id, true, _dataset.ScheduleCron, _dataset.NotificationEmail))
                        throw new Exception("The schedule was not saved on the data set.");
                    MessageBox.Show("Schedule created successfully in n8n!", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // OK tells the caller that the data set's schedule changed.
                    this.DialogResult = DialogResult.OK;
                    this.Close();
                }
                else
                {
                    // Reached when the automation service reports failure. Nothing local is
                    // changed and the dialog stays open for another try.
                    MessageBox.Show("Failed to trigger webhook. Ensure the n8n webhook URL is reachable and accepts HTTP POST calls.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                // Any error keeps the dialog open with the current inputs intact.
                MessageBox.Show($"Error: {ex.Message}");
            }
            finally
            {
                btnSave.Enabled = true;
                btnDisable.Enabled = true;
            }
        }

        /// <summary>
        /// Nothing happens unless the user confirms. The remote schedule is disabled first; the
        /// local fields and record are cleared only after that call succeeds.
        /// </summary>
        private async void BtnDisable_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("Are you sure you want to stop this scheduled execution?", "Disable Schedule", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                btnDisable.Enabled = false;
                btnSave.Enabled = false;
                try
                {
                    if (!await _n8nService.DisableScheduleAsync(_dataset))
                        throw new Exception("the scheduler did not accept the request.");

                    // These in-memory fields change before the stored record does. A failed record
                    // update below leaves the object showing no schedule while the error is
                    // reported.
                    _dataset.IsScheduled = false;
                    _dataset.ScheduleWebhookUrl = "";
                    _dataset.ScheduleCron = "";

                    // The stored record is cleared with an empty cron and an empty email.
                    if (!await _dashboardService.SetDatasetScheduleAsync(_dataset.Id, false, "", ""))
                        throw new Exception("the data set's schedule was not cleared.");
                    MessageBox.Show("Schedule disabled.", "Info");
                    this.DialogResult = DialogResult.OK;
                    this.Close();
                }
                catch (Exception ex)
                {
                    // The messages thrown above are lower-case fragments written to complete this
                    // sentence.
                    MessageBox.Show($"Failed to disable: " + ex.Message);
                }
                finally
                {
                    btnDisable.Enabled = true;
                    btnSave.Enabled = true;
                }
            }
        }
    }
}
