/*
 * Backs a WPF health dashboard: Initialize stores the client and starts a health check, and the
 * two commands rerun that check or analyse the latest activity report. The health check tests
 * connectivity and then queries two reports, each inside its own try, so one failure marks only
 * its own card. The analysis lists activity reports, downloads the first one, strips tags from
 * HTML, caps the text and sends it in a prompt through LlmClient with the saved provider and
 * model. Both paths set IsBusy while they run and report progress or errors through bound string
 * and brush properties.
 */
using System;
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.Properties;
using Newtonsoft.Json.Linq;

namespace Captain_EPM_Addin.UI.Controls.Wpf
{
    public class HealthDashboardViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Null until Initialize receives a client; both operations check it first.
        /// </summary>
        private EpmClient _client;
        private LlmClient _llmClient;

        // Store fields
        private string _connectivityStatus = "Unknown";
        /// <summary>
        /// The fields start with placeholders so the cards can render before any check has run.
        /// </summary>
        private Brush _connectivityColor = System.Windows.Media.Brushes.Gray;
        private string _activeUserCount = "-";
        private string _invalidLoginCount = "-";
        private Brush _invalidLoginColor = System.Windows.Media.Brushes.Gray;
        private string _reportDate = "-";
        private string _lastRefreshTime = "-";
        private string _aiInsights;
        private bool _isBusy;

        public string ConnectivityStatus
        {
            get { return _connectivityStatus; }
            set { _connectivityStatus = value; OnPropertyChanged(); }
        }

        public Brush ConnectivityColor
        {
            get { return _connectivityColor; }
            set { _connectivityColor = value; OnPropertyChanged(); }
        }

        public string ActiveUserCount
        {
            get { return _activeUserCount; }
            set { _activeUserCount = value; OnPropertyChanged(); }
        }

        public string InvalidLoginCount
        {
            get { return _invalidLoginCount; }
            set { _invalidLoginCount = value; OnPropertyChanged(); }
        }

        public Brush InvalidLoginColor
        {
            get { return _invalidLoginColor; }
            set { _invalidLoginColor = value; OnPropertyChanged(); }
        }

        public string ReportDate
        {
            get { return _reportDate; }
            set { _reportDate = value; OnPropertyChanged(); }
        }

        public string LastRefreshTime
        {
            get { return _lastRefreshTime; }
            set { _lastRefreshTime = value; OnPropertyChanged(); }
        }

        public string AiInsights
        {
            get { return _aiInsights; }
            set { _aiInsights = value; OnPropertyChanged(); }
        }

        public bool IsBusy
        {
            get { return _isBusy; }
            set { _isBusy = value; OnPropertyChanged(); }
        }

        public ICommand RefreshCommand { get; }
        public ICommand AnalyzeReportCommand { get; }

        public HealthDashboardViewModel()
        {
            _llmClient = new LlmClient();

            // The async lambdas become async void Actions, so Execute returns before the work has
            // finished.
            RefreshCommand = new RelayCommand(async _ => await RunHealthCheck());
            AnalyzeReportCommand = new RelayCommand(async _ => await AnalyzeLatestReport());
        }

        /// <summary>
        /// Passing null keeps the placeholders; the check is started but not awaited, so it carries
        /// on from its first await after Initialize has returned.
        /// </summary>
        public void Initialize(EpmClient client)
        {
            _client = client;
            if (_client != null)
            {
                 RunHealthCheck();
            }
        }

        private async Task RunHealthCheck()
        {
            if (_client == null)
            {
                // With no client, only the connectivity card changes, and IsBusy is left as it
                // was.
                ConnectivityStatus = "Not Logged In";
                ConnectivityColor = System.Windows.Media.Brushes.Red;
                return;
            }

            IsBusy = true;
            try
            {
                // 1. Connectivity Check
                bool isConnected = await _client.TestConnection();
                ConnectivityStatus = isConnected ? "Connected" : "Failed";
                ConnectivityColor = isConnected ? System.Windows.Media.Brushes.Green : System.Windows.Media.Brushes.Red;

                // 2. User Login Report (Active Users)
                try 
                {
                    // The number shown is the count of entries returned; a failure marks only this
                    // card as Error, and the check continues.
                    var users = await _client.GetUserLoginReportAsync(90);
                    ActiveUserCount = users.Count.ToString();
                }
                catch { ActiveUserCount = "Error"; }

                // 3. Invalid Login Check
                try 
                {
                    var invalidJson = await _client.GetInvalidLoginReportAsync();
                    InvalidLoginCount = "0 (Safe)";
                    InvalidLoginColor = System.Windows.Media.Brushes.Green;
                    // The card starts green and turns orange only when the raw response text
                    // contains the exact fragment "status":1.
                    if (invalidJson.Contains("\"status\":1")) // Treat a status of 1 as reported failures
                    {
                        InvalidLoginCount = "Issues Found";
                        InvalidLoginColor = System.Windows.Media.Brushes.Orange;
                    }
                }
                catch 
                { 
                    InvalidLoginCount = "Unavailable"; 
                    InvalidLoginColor = System.Windows.Media.Brushes.Gray;
                }

                // Set whenever the connectivity test itself did not throw, because the two report
                // blocks catch their own errors.
                LastRefreshTime = DateTime.Now.ToString("HH:mm:ss");
            }
            catch (Exception ex)
            {
                // Only an exception from the connectivity test reaches this point, and it leaves
                // the other cards and the refresh time unchanged.
                ConnectivityStatus = "Error: " + ex.Message;
                ConnectivityColor = System.Windows.Media.Brushes.Red;
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task AnalyzeLatestReport()
        {
            if (_client == null) return;

            IsBusy = true;
            AiInsights = "🔍 Fetching latest Activity Report...";
            await Task.Delay(100); // UI Refresh

            try
            {
                // 1. Find latest report
                var reports = await _client.ListActivityReportsAsync();
                if (reports.Count == 0)
                {
                    AiInsights = "No activity reports found.";
                    // Returning here still runs the finally block, so IsBusy is cleared.
                    return;
                }

                // Take the first report in the list
                var latest = reports[0]; 
                // Only the first entry, in the order the client returns them, is used; its name
                // both fills ReportDate and picks the file to download.
                string fileName = latest["name"]?.ToString();
                ReportDate = fileName;

                AiInsights = $"Downloading {fileName}...";
                
                // 2. Download Content
                var contentBytes = await _client.DownloadActivityReportAsync(fileName);
                // The bytes are decoded as UTF-8 whatever the report's format.
                string content = System.Text.Encoding.UTF8.GetString(contentBytes);
                
                // Strip tags from HTML reports
                if (fileName.EndsWith(".html"))
                {
                   // Each tag is replaced with a space rather than removed, so words from
                   // neighbouring elements stay apart.
                   content = System.Text.RegularExpressions.Regex.Replace(content, "<.*?>", " ");
                }

                // Limit content size for LLM
                if (content.Length > 50000) 
                    content = content.Substring(0, 50000) + $"\n... [Truncated. Original size: {contentBytes.Length} bytes]";

                // The text was capped above at 50,000 characters, with a note giving the
                // downloaded byte count taken before tag stripping; a 120,000-byte report is noted
                // as 120000 bytes.
                AiInsights = "🤖 Analyzing with AI...";

                // 3. Analyze
                string prompt = $@"
Analyze this Oracle EPM Activity Report data and provide a concise summary.
Focus on:
1. Top 3 Performance KPIs (Avg Response Time, User Count, etc).
2. Any critical Errors or Warnings found.
3. Most active users or expensive rules.

Keep the response short (under 150 words) and use bullet points.

Report Data:
{content}
";
                
                string provider = Settings.Default.AiProvider;
                string model = Settings.Default.AiModel;
                // These fallbacks differ from the chat panel's Claude defaults, so with no saved
                // settings the dashboard uses Gemini with gemini-pro.
                if (string.IsNullOrEmpty(provider)) provider = "Gemini";
                if (string.IsNullOrEmpty(model)) model = "gemini-pro";

                // No image is sent; the reply replaces the progress text unchanged.
                var insights = await _llmClient.SendMessageAsync(provider, model, prompt, null);
                AiInsights = insights;
            }
            catch (Exception ex)
            {
                // A failure at any step, including listing or downloading, ends in this message.
                AiInsights = "Analysis Failed: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Unlike SimpleCommand, it takes only a synchronous Action and rejects a null one when
    /// constructed.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        /// <summary>
        /// With no predicate, CanExecute is always true.
        /// </summary>
        public bool CanExecute(object parameter) => _canExecute == null || _canExecute(parameter);
        public void Execute(object parameter) => _execute(parameter);
        /// <summary>
        /// Re-checked only when WPF's CommandManager raises RequerySuggested; nothing in this class
        /// raises it directly.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
    }
}
