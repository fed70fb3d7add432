/*
 * Shows the approval state of one dataset, looked up by title. The constructor builds a fixed
 * layout, then starts an asynchronous load. The load finds the newest dashboard with that title,
 * asks the approval endpoint for its status and history, and fills the status label, the
 * three-step stepper and the history grid. InitializeUI must run before LoadDataAsync, because the
 * load writes into the controls it creates. The endpoint's JSON is read into private DTOs and
 * flattened into display rows, and values from the dashboard record stand in when the call fails
 * or returns no history.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows.Forms;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.UI.Controls;
using Newtonsoft.Json;

namespace Captain_EPM_Addin.UI.Forms
{
    public class ApprovalProcessForm : CaptainForm
    {
        /// <summary>
        /// Title used to pick the dataset, compared case-insensitively against each dashboard's
        /// Title; it also appears in the window caption.
        /// </summary>
        private string _datasetName;
        // Ensure Status matches server format (Draft, Submitted, Review, Approved, Rejected)
        // Client might see "Pending Approval" but server returns "UnderReview" or similar.
        // We will normalize in UI mapping.
        private DashboardDto _dataset; // Store the full dataset

        private Label _lblStatus;
        private FlowLayoutPanel _stepperPanel;
        private DataGridView _historyGrid;

        public ApprovalProcessForm(string datasetName)
        {
            _datasetName = datasetName;
            this.Text = "Approval Process: " + datasetName;
            this.Size = new Size(800, 600);
            this.StartPosition = FormStartPosition.CenterParent;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            InitializeUI();
            // LoadDataAsync is async void, so the constructor returns at its first await and the
            // form can show while data is still loading; its failures surface only through the
            // status label.
            LoadDataAsync();
        }

        private void InitializeUI()
        {
            // Apart from the header's fixed top, each control is placed from the Bottom of the one
            // above it, so changing a height or gap moves everything beneath it.
            int leftMargin = 30;
            
            // 1. Header
            var lblHeader = new Label
            {
                Text = "Approval Workflow",
                Font = ThemeManager.HeadingMedium,
                ForeColor = ThemeManager.TextPrimary,
                AutoSize = true,
                Location = new Point(leftMargin, 60)
            };
            AddBodyControl(lblHeader);

            // 2. Current Status Banner
            _lblStatus = new Label
            {
                Text = "Loading status...",
                Font = ThemeManager.BodyLarge,
                ForeColor = ThemeManager.TextSecondary,
                AutoSize = true,
                Location = new Point(leftMargin, lblHeader.Bottom + 10)
            };
            AddBodyControl(_lblStatus);

            // 3. Visual Stepper (Progress Bar style)
            _stepperPanel = new FlowLayoutPanel
            {
                Location = new Point(leftMargin, _lblStatus.Bottom + 30),
                Size = new Size(740, 80),
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoScroll = false,
                BackColor = Color.Transparent
            };
            AddBodyControl(_stepperPanel);

            // 4. History Title
            var lblHistory = new Label
            {
                Text = "Audit History & Comments",
                Font = ThemeManager.HeadingSmall,
                ForeColor = ThemeManager.TextPrimary,
                AutoSize = true,
                Location = new Point(leftMargin, _stepperPanel.Bottom + 20)
            };
            AddBodyControl(lblHistory);

            // 5. History Grid
            _historyGrid = new DataGridView
            {
                Location = new Point(leftMargin, lblHistory.Bottom + 10),
                Size = new Size(740, 300),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                AutoGenerateColumns = false,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false
            };
            
            // AutoGenerateColumns is off, so only these four columns show; each binds by
            // DataPropertyName to the matching ApprovalHistoryRow property, and Fill on Comment
            // gives it the remaining width.
            _historyGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Date", DataPropertyName = "Date", Width = 140 });
            _historyGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "User", DataPropertyName = "User", Width = 200 });
            _historyGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Action", DataPropertyName = "Action", Width = 120 });
            _historyGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Comment", DataPropertyName = "Comment", Width = 250, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });

            ThemeManager.StyleDataGridView(_historyGrid);
            AddBodyControl(_historyGrid);

            // 6. Close Button
            var btnClose = new ModernButton
            {
                Text = "Close",
                Style = ModernButton.ButtonStyle.Primary,
                Size = new Size(100, 36),
                Location = new Point(this.Width - leftMargin - 100, this.Height - 60), // Approximate
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };
            // The button is placed from the form's outer Width and Height, giving x 670, y 540 for
            // 800x600; the Bottom and Right anchors keep that offset if the form's size changes.
            btnClose.Click += (s, e) => Close();
            AddBodyControl(btnClose);
        }

        /// <summary>
        /// Works in three stages: pick the dataset from the user's dashboards, fetch its approval
        /// status and history, then render label, stepper and grid. Any exception outside the inner
        /// HTTP block, including one from the dashboard query, lands in the outer catch and only
        /// replaces the status text.
        /// </summary>
        private async void LoadDataAsync()
        {
            // Force creation of the window handle before updating controls
            _ = this.Handle;

            // Ensure we run on a context that allows UI updates
            // Since this might be called from Ribbon thread, await captures that context
            // If we are in a weird context, we should specify
            var ctx = SynchronizationContext.Current;
            // Reading Handle first creates the window on this thread; when no synchronization
            // context exists, a Windows Forms one is installed before the first await, so
            // continuations are posted back to this thread, where the controls can be touched.
            if (ctx == null)
            {
                // Fallback or ensure we have one
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            }

            try
            {
                // 1. Get Dataset Info to find ID
                var service = new DashboardService();
                var dashboards = await service.GetMyDashboardsAsync();
                
                // Several dashboards can share a title; the one with the latest CreatedAt wins, so
                // two named Budget resolve to the more recently created one.
                _dataset = dashboards
                    .Where(d => d.Title.Equals(_datasetName, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(d => d.CreatedAt)
                    .FirstOrDefault();

                // With no match the form stops here: the stepper stays empty, the grid stays
                // unbound, and only the label explains why.
                if (_dataset == null)
                {
                    _lblStatus.Text = "Status: Dataset not found on server.";
                    return;
                }

                // 2. Get Approval Status
                // Manually fetch and deserialize the approval status
                string apiUrl = AppConfig.GetApiUrl();
                // The tenant id goes into the query string, so it is URL-encoded; the dataset Id
                // goes into the path as the server returned it.
                string tenantId = System.Net.WebUtility.UrlEncode(Ribbon.CurrentTenantId);
                string datasetId = _dataset.Id; // GUID

                // These defaults also cover a non-success HTTP answer, which throws nothing: the
                // status stays Draft instead of falling back to the dashboard's own status, and
                // the history stays empty.
                string currentStatus = "Draft";
                List<ApprovalHistoryRow> historyItems = new List<ApprovalHistoryRow>();

                try 
                {
                    using (var client = new HttpClient())
                    {
                         // A request that runs past 10 seconds throws and is handled by the catch
                         // below, like any network or JSON failure.
                         client.Timeout = TimeSpan.FromSeconds(10);
                         var response = await client.GetAsync($"{apiUrl}/approval/{datasetId}?tenantId={tenantId}");
                         if (response.IsSuccessStatusCode)
                         {
                             var json = await response.Content.ReadAsStringAsync();
                             var status = JsonConvert.DeserializeObject<ApprovalStatusResponse>(json);
                             if (status != null)
                             {
                                 // A payload whose Status is null still counts as Draft.
                                 currentStatus = status.Status ?? "Draft";
                                 if (status.History != null)
                                 {
                                     foreach (var h in status.History)
                                     {
                                         // Each entry is flattened into strings: CreatedAt uses
                                         // the current culture's short date and time pattern
                                         // ("g"), and a null Comment becomes empty so the cell
                                         // shows blank.
                                         historyItems.Add(new ApprovalHistoryRow 
                                         { 
                                             Date = h.CreatedAt.ToString("g"), 
                                             User = h.ActorEmail, 
                                             Action = h.Action, 
                                             Comment = h.Comment ?? "" 
                                         });
                                     }
                                 }
                             }
                         }
                    }
                }
                catch 
                {
                    // Fallback to dashboard status if API fails
                    currentStatus = _dataset.Status ?? "Draft";
                }

                // Guarantees at least one row: after a failed call, a non-success answer or an
                // empty history, a single Created row built from the dashboard's CreatedAt and
                // CreatorEmail is shown.
                if (historyItems.Count == 0)
                {
                    // Dummy history if API returned nothing or failed
                     historyItems.Add(new ApprovalHistoryRow { Date = _dataset.CreatedAt.ToString("g"), User = _dataset.CreatorEmail ?? "Unknown", Action = "Created", Comment = "Dataset created." });
                }

                // The label prints the raw server text while RenderStepper normalizes it, so
                // UnderReview appears as is but lights the second step.
                _lblStatus.Text = "Current Status: " + currentStatus;
                RenderStepper(currentStatus);

                // 3. Populate History Grid
                _historyGrid.DataSource = historyItems;
            }
            catch (Exception ex)
            {
                _lblStatus.Text = "Error loading data: " + ex.Message;
            }
        }

        /// <summary>
        /// Rebuilds the stepper from a status string: three fixed steps, one chosen as current by
        /// trimmed, case-insensitive comparison, and every step up to it drawn as completed.
        /// Unrecognized values, including Draft, Review and null, leave the first step current.
        /// </summary>
        private void RenderStepper(string currentStatus)
        {
            // Clearing first lets the stepper be redrawn without stacking a second set of steps
            // after the first.
            _stepperPanel.Controls.Clear();

            var steps = new List<string> { "Draft", "Under Review", "Approved" };
            int currentIndex = 0;

            string statusNorm = (currentStatus ?? "Draft").Trim();
            
            // Map server status to workflow step
            if (statusNorm.Equals("UnderReview", StringComparison.OrdinalIgnoreCase) || 
                statusNorm.Equals("Submitted", StringComparison.OrdinalIgnoreCase) ||
                statusNorm.Equals("Pending Approval", StringComparison.OrdinalIgnoreCase))
            {
                currentIndex = 1;
            }
            else if (statusNorm.Equals("Approved", StringComparison.OrdinalIgnoreCase))
            {
                currentIndex = 2;
            }
            else if (statusNorm.Equals("Rejected", StringComparison.OrdinalIgnoreCase))
            {
                // Rejected replaces the final step
                steps[2] = "Rejected";
                // With Rejected at index 2, all three circles are filled and the last one reads
                // Rejected instead of Approved.
                currentIndex = 2;
            }

            for (int i = 0; i < steps.Count; i++)
            {
                // Example for Submitted (index 1): steps 1 and 2 get filled circles, only step 2
                // gets the bold label, and step 3 stays muted.
                bool isCompleted = i <= currentIndex;
                bool isCurrent = i == currentIndex;

                // Circle Indicator
                var circlePanel = new Panel
                {
                    Size = new Size(30, 30),
                    Location = new Point(85, 5), // Center above the label roughly
                    BackColor = isCompleted ? ThemeManager.PrimaryColor : ThemeManager.BackgroundColor
                };
                
                var lblNum = new Label
                {
                    Text = (i + 1).ToString(),
                    ForeColor = isCompleted ? Color.White : ThemeManager.TextMuted,
                    AutoSize = false,
                    Size = new Size(30, 30),
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = new Font("Segoe UI", 10, FontStyle.Bold)
                };
                // The 30px circle sits at x 85 in a 200px container, so its centre (85 + 15 = 100)
                // lines up with the centre of the 200px label below it.
                circlePanel.Controls.Add(lblNum);

                // Label below
                var lblStep = new Label
                {
                    Text = steps[i],
                    ForeColor = isCurrent ? ThemeManager.TextPrimary : ThemeManager.TextMuted,
                    Font = new Font("Segoe UI", 10, isCurrent ? FontStyle.Bold : FontStyle.Regular),
                    AutoSize = false,
                    Size = new Size(200, 20),
                    Location = new Point(0, 40),
                    TextAlign = ContentAlignment.MiddleCenter
                };

                // Container for this step
                var stepContainer = new Panel
                {
                    Size = new Size(200, 60),
                    BackColor = Color.Transparent
                };
                stepContainer.Controls.Add(circlePanel);
                stepContainer.Controls.Add(lblStep);

                // Each step is one 200x60 container; with the two 40px connectors the row needs 3
                // x 200 + 2 x 40 = 680px plus the containers' margins, which fits the 740px panel
                // with wrapping off.
                _stepperPanel.Controls.Add(stepContainer);

                // Connector Line
                if (i < steps.Count - 1)
                {
                    // A FlowLayoutPanel ignores Location, so the 20px top Margin is what lowers
                    // the line toward the circles' middle; its colour follows the step to its
                    // left, so at index 1 both connectors are drawn in the primary colour.
                    var line = new Panel
                    {
                        Size = new Size(40, 2),
                        Location = new Point(0, 20), // Middle height
                        Margin = new Padding(0, 20, 0, 0),
                        BackColor = isCompleted ? ThemeManager.PrimaryColor : ThemeManager.BorderColor
                    };
                    // FlowLayoutPanel adds sequentially, so the line sits between steps.
                    _stepperPanel.Controls.Add(line);
                }
            }
        }
        
        // --- DTOs for JSON deserialize ---
        private class ApprovalStatusResponse
        {
            /// <summary>
            /// LoadDataAsync reads Status and History from this response shape.
            /// </summary>
            public string DatasetId { get; set; }
            public string Status { get; set; }
            public string CurrentReviewerEmail { get; set; }
            public string OwnerEmail { get; set; }
            public bool IsReadOnly { get; set; }
            public List<ApprovalHistoryEntry> History { get; set; }
        }

        private class ApprovalHistoryEntry
        {
            /// <summary>
            /// One audit entry; Newtonsoft parses CreatedAt into a DateTime, which LoadDataAsync
            /// formats for display.
            /// </summary>
            public int Id { get; set; }
            public string ActorEmail { get; set; }
            public string Action { get; set; }
            public string Comment { get; set; }
            public DateTime CreatedAt { get; set; }
        }

        private class ApprovalHistoryRow
        {
            /// <summary>
            /// Every property is a string, so the grid shows Date exactly as LoadDataAsync
            /// formatted it.
            /// </summary>
            public string Date { get; set; }
            public string User { get; set; }
            public string Action { get; set; }
            public string Comment { get; set; }
        }
    }
}
