/*
 * Loads the EPM user list and a login report together, sorts each user as active or inactive and
 * by time since last login, and gives the counts and a filterable list to a WPF view. LoadUsers
 * fills the cached _allUsers and the metric properties, then calls Filter, which rebuilds the
 * bound Users collection from that cache. The filter commands only call Filter, so they show
 * nothing until a load has run. ExportToExcel writes whatever Users currently holds into a new
 * workbook in the host Excel instance. Every property setter raises PropertyChanged so bound
 * controls refresh.
 */
using Captain_EPM_Addin.Core;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Excel = Microsoft.Office.Interop.Excel;

namespace Captain_EPM_Addin.UI.Controls.Wpf
{
    public class UserManagementViewModel : INotifyPropertyChanged
    {
        private EpmClient _client;
        private bool _isBusy;
        private string _statusMessage;
        private string _statsText;

        // New properties for extra metrics
        private int _totalCount;
        private int _activeCount;
        private int _inactiveCount;
        private int _noLogin90Count;
        private int _noLogin60Count;
        private int _savingsCount;

        /// <summary>
        /// The view binds to this list, and Filter clears and refills it in place rather than
        /// replacing it, so the binding keeps the same collection instance.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<UserItem> Users { get; set; }

        /// <summary>
        /// Filter only reads this cache and never changes it, so switching filters needs no new
        /// server call.
        /// </summary>
        private List<UserItem> _allUsers = new List<UserItem>(); // Store full list for filtering

        public bool IsBusy { get => _isBusy; set { _isBusy = value; OnPropertyChanged(); } }
        public string StatusMessage { get => _statusMessage; set { _statusMessage = value; OnPropertyChanged(); } }
        public string StatsText { get => _statsText; set { _statsText = value; OnPropertyChanged(); } }

        // New properties for binding
        public int TotalCount { get => _totalCount; set { _totalCount = value; OnPropertyChanged(); } }
        public int ActiveCount { get => _activeCount; set { _activeCount = value; OnPropertyChanged(); } }
        public int InactiveCount { get => _inactiveCount; set { _inactiveCount = value; OnPropertyChanged(); } }
        public int NoLogin90Count { get => _noLogin90Count; set { _noLogin90Count = value; OnPropertyChanged(); } }
        public int NoLogin60Count { get => _noLogin60Count; set { _noLogin60Count = value; OnPropertyChanged(); } }
        public int SavingsCount { get => _savingsCount; set { _savingsCount = value; OnPropertyChanged(); } }

        public ICommand RefreshCommand { get; }
        public ICommand ExportCommand { get; }

        // Command for filters
        public ICommand ShowAllCommand { get; }
        public ICommand ShowActiveCommand { get; }
        public ICommand ShowInactiveCommand { get; }
        public ICommand ShowNoLogin90Command { get; }
        public ICommand ShowNoLogin60Command { get; }
        public ICommand ShowSavingsCommand { get; }

        public UserManagementViewModel()
        {
            Users = new System.Collections.ObjectModel.ObservableCollection<UserItem>();
            // Refresh awaits LoadUsers inside the command lambda; each filter command passes a
            // fixed mode string, and any string that matches no case in Filter shows all users.
            RefreshCommand = new RelayCommand(async _ => await LoadUsers());
            ExportCommand = new RelayCommand(_ => ExportToExcel());

            ShowAllCommand = new RelayCommand(_ => Filter("All"));
            ShowActiveCommand = new RelayCommand(_ => Filter("Active"));
            ShowInactiveCommand = new RelayCommand(_ => Filter("Inactive"));
            ShowNoLogin90Command = new RelayCommand(_ => Filter("NoLogin90"));
            ShowNoLogin60Command = new RelayCommand(_ => Filter("NoLogin60"));
            ShowSavingsCommand = new RelayCommand(_ => Filter("Savings"));
        }

        public void Initialize(EpmClient client)
        {
            _client = client;
            // LoadUsers is started but not awaited here, so Initialize returns while the requests
            // are still running; a null client skips loading.
            if (_client != null) LoadUsers();
        }

        private async Task LoadUsers()
        {
            // Without a client there is nothing to query, so the previous list and metrics stay as
            // they were.
            if (_client == null) return;
            IsBusy = true;
            StatusMessage = "Loading users and login data...";
            // The visible list is emptied first so the view shows no stale rows during the load.
            Users.Clear();

            try
            {
                // Run both calls in parallel
                var usersTask = _client.GetUsersAsync();
                var loginReportTask = _client.GetUserLoginReportAsync(90); // Check for last 90 days activity

                // Both requests were started before this await, so they overlap; if either throws,
                // WhenAll rethrows into the catch below, and reading Result afterwards does not
                // block because both tasks are done.
                await Task.WhenAll(usersTask, loginReportTask);

                JArray users = usersTask.Result;
                var loginActivity = loginReportTask.Result;

                // A null user list skips all counting, so the cached list and metrics from the
                // previous load remain.
                if (users != null)
                {
                    int active = 0, inactive = 0;
                    int noLogin90 = 0, noLogin60 = 0;

                    _allUsers.Clear(); // Clear backup list

                    // The cutoffs are fixed once per load so every user is judged against the same
                    // moment. Example: a last login 75 days ago is older than the 60-day cutoff
                    // but not the 90-day one, so it counts only toward NoLogin60, while a user
                    // with no login entry counts toward both.
                    var now = DateTime.UtcNow;
                    var cutoff60 = now.AddDays(-60);
                    var cutoff90 = now.AddDays(-90);

                    foreach (var u in users)
                    {
                        string name = u["userName"]?.ToString() ?? "N/A";
                        // Only an active value that renders as "True", as a JSON boolean true
                        // does, marks a user Active; a missing value, false or any other value
                        // counts as Inactive.
                        string status = u["active"]?.ToString() == "True" ? "Active" : "Inactive";

                        DateTime? lastLoginDt = null;
                        string lastLoginStr = "Never";

                        // The login report is looked up by user name; a missing entry or a null
                        // date leaves the user at "Never" with no parsed date.
                        if (loginActivity.TryGetValue(name, out var dt) && dt.HasValue)
                        {
                            lastLoginDt = dt.Value;
                            lastLoginStr = dt.Value.ToString("yyyy-MM-dd HH:mm");
                        }

                        bool isNoLogin90 = !lastLoginDt.HasValue || lastLoginDt.Value < cutoff90;
                        bool isNoLogin60 = !lastLoginDt.HasValue || lastLoginDt.Value < cutoff60;

                        // Login-age counts are taken only among active users, so an inactive user
                        // who never logged in adds to the inactive count but to neither no-login
                        // count.
                        if (status == "Active")
                        {
                            active++;
                            // Count stats
                            if (isNoLogin90) noLogin90++;
                            if (isNoLogin60) noLogin60++;
                        }
                        else
                        {
                            inactive++;
                        }

                        var item = new UserItem
                        {
                            UserName = name,
                            Email = u["email"]?.ToString() ?? "N/A",
                            FirstName = u["firstName"]?.ToString() ?? "N/A",
                            LastName = u["lastName"]?.ToString() ?? "N/A",
                            LastLogin = lastLoginStr,
                            ParsedLastLogin = lastLoginDt, // Save raw date
                            Roles = ParseArray(u["roles"]),
                            Groups = ParseArray(u["groups"]),
                            Status = status
                        };

                        _allUsers.Add(item);
                    }

                    // Update Metric Properties
                    TotalCount = users.Count;
                    // TotalCount is the raw array size, which equals active plus inactive because
                    // each user increments exactly one of the two.
                    ActiveCount = active;
                    InactiveCount = inactive;
                    NoLogin90Count = noLogin90;
                    NoLogin60Count = noLogin60;
                    // The two groups do not overlap because the no-login counts cover only active
                    // users. Example: 10 inactive users plus 4 active users past the 90-day cutoff
                    // gives 14.
                    SavingsCount = inactive + noLogin90; // Inactive + Active users with no login

                    StatsText = $"Total: {users.Count} | Active: {active} | Inactive: {inactive} | No Login (90d): {noLogin90} | Potential Savings: {inactive + noLogin90}";

                    // Initial Filter: Show All
                    Filter("All");
                    // An empty message marks success; on failure the catch below puts the error
                    // text here instead.
                    StatusMessage = "";
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "Error: " + ex.Message;
            }
            finally
            {
                // IsBusy is reset in finally so a failed request still releases the busy state.
                IsBusy = false;
            }
        }

        /// <summary>
        /// Each where-clause is lazy and runs only during the final loop that copies matches into
        /// Users. The cutoffs are read from the clock on every call, so they can differ slightly
        /// from the ones LoadUsers used for the counts.
        /// </summary>
        private void Filter(string mode)
        {
            Users.Clear();
            IEnumerable<UserItem> filtered = _allUsers;

            var cutoff60 = DateTime.UtcNow.AddDays(-60);
            var cutoff90 = DateTime.UtcNow.AddDays(-90);

            switch (mode)
            {
                case "Active":
                    filtered = filtered.Where(u => u.Status == "Active");
                    break;
                case "Inactive":
                    filtered = filtered.Where(u => u.Status == "Inactive");
                    break;
                // The two no-login modes keep only active users, the same set LoadUsers counts,
                // and a user with no parsed date always passes.
                case "NoLogin60":
                    filtered = filtered.Where(u => u.Status == "Active" && (u.ParsedLastLogin == null || u.ParsedLastLogin < cutoff60));
                    break;
                case "NoLogin90":
                    filtered = filtered.Where(u => u.Status == "Active" && (u.ParsedLastLogin == null || u.ParsedLastLogin < cutoff90));
                    break;
                case "Savings":
                    // Inactive OR (Active AND no recorded login)
                    filtered = filtered.Where(u => u.Status == "Inactive" ||
                                                   (u.Status == "Active" && u.ParsedLastLogin == null));
                    break;
                    // "All" does nothing (shows everything)
            }

            foreach (var u in filtered) Users.Add(u);
        }

        /// <summary>
        /// Joins a JSON array's items with commas, so ["Admin","Viewer"] gives "Admin, Viewer"; a
        /// missing token, a non-array value or an empty array gives "None".
        /// </summary>
        private string ParseArray(JToken token)
        {
            if (token is JArray arr && arr.Count > 0)
                return string.Join(", ", arr.Select(x => x.ToString()));
            return "None";
        }

        /// <summary>
        /// Exports only the rows in Users, so an active filter limits what is written. It runs on
        /// the caller's thread, and any Excel interop failure lands in the catch and is shown
        /// through StatusMessage.
        /// </summary>
        private void ExportToExcel()
        {
            try
            {
                IsBusy = true;
                StatusMessage = "Exporting to Excel...";

                // Create a new Excel workbook
                var excelApp = Globals.ThisAddIn.Application;
                // A fresh workbook is opened so no existing sheet is changed; its first sheet is
                // renamed and filled.
                Excel.Workbook workbook = excelApp.Workbooks.Add();
                // Excel collections are 1-based, so index 1 is the first sheet.
                Excel.Worksheet worksheet = (Excel.Worksheet)workbook.Worksheets[1];
                worksheet.Name = "EPM Users";

                // Headers
                string[] headers = { "Username", "Email", "First Name", "Last Name", "Last Login", "Roles", "Groups", "Status" };
                // Cells are 1-based, so header i goes to column i + 1 of row 1, giving columns A
                // through H for the eight headers.
                for (int i = 0; i < headers.Length; i++)
                {
                    worksheet.Cells[1, i + 1] = headers[i];
                }

                // Formatting headers
                var headerRange = worksheet.Range[worksheet.Cells[1, 1], worksheet.Cells[1, headers.Length]];
                headerRange.Font.Bold = true;
                headerRange.Interior.Color = 14265144;
                headerRange.Font.Color = -1;

                // Data
                object[,] data = new object[Users.Count, headers.Length];
                for (int i = 0; i < Users.Count; i++)
                {
                    var u = Users[i];
                    data[i, 0] = u.UserName;
                    data[i, 1] = u.Email;
                    data[i, 2] = u.FirstName;
                    data[i, 3] = u.LastName;
                    data[i, 4] = u.LastLogin;
                    data[i, 5] = u.Roles;
                    data[i, 6] = u.Groups;
                    data[i, 7] = u.Status;
                }

                // With three users the target is A2:H4, which is rows 2 to Count + 1. With no
                // users the end cell would fall in the header row, so the write is skipped and
                // only the headers remain.
                if (Users.Count > 0)
                {
                    Excel.Range start = worksheet.Cells[2, 1];
                    Excel.Range end = worksheet.Cells[Users.Count + 1, headers.Length];
                    Excel.Range range = worksheet.Range[start, end];
                    range.Value2 = data;
                }

                // AutoFit columns
                worksheet.Columns.AutoFit();

                StatusMessage = "Export complete.";
            }
            catch (Exception ex)
            {
                StatusMessage = "Export Error: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so each setter raises the event
        /// for itself without a literal string.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
