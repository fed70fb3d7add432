/*
 * Code-behind for a chat panel that sends typed text or the current Excel selection to an LLM
 * client, together with metadata context, and shows each reply as a chat bubble. When the view
 * loads or the refresh button is clicked, it fills the model dropdown from the client, falling
 * back to built-in model names per provider. The provider comes from saved settings and becomes
 * "Claude" when empty. The sync button asks MetadataService to refresh metadata for the first
 * application the EPM connection returns, and GetMetadataContext later reads that service's cached
 * context for every prompt. AddMessage can be called from any thread because it marshals itself
 * onto the UI thread.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Captain_EPM_Addin.Core;

namespace Captain_EPM_Addin.UI.Controls.Wpf
{
    public partial class AiAssistantView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// One client instance, created in the constructor, serves both model listing and message
        /// sending.
        /// </summary>
        private LlmClient _aiClient;

        public AiAssistantView()
        {
            InitializeComponent();
            _aiClient = new LlmClient();
            // Loaded can fire again when the control is re-added to the visual tree, so the model
            // list is fetched each time that happens.
            this.Loaded += AiAssistantView_Loaded;
        }

        /// <summary>
        /// Exceptions inside RefreshModelsAsync are caught there, so none escape this async void
        /// handler.
        /// </summary>
        private async void AiAssistantView_Loaded(object sender, RoutedEventArgs e)
        {
            // Auto-load models when view becomes visible
            await RefreshModelsAsync();
        }

        private async Task RefreshModelsAsync()
        {
            try
            {
                 var settings = Properties.Settings.Default;
                 // Reload re-reads the persisted settings, so a provider changed elsewhere since
                 // startup is picked up here.
                 settings.Reload();
                 string provider = settings.AiProvider;
                 if(string.IsNullOrEmpty(provider)) provider = "Claude"; // Default
                 
                 var models = await _aiClient.GetAvailableModelsAsync(provider);
                 
                 // The combo box is touched only through the dispatcher; when already on the UI
                 // thread, Invoke runs the delegate inline.
                 this.Dispatcher.Invoke(() => {
                     // Clearing first keeps repeated refreshes from duplicating entries.
                     CmbModel.Items.Clear();
                     // A null or empty model list falls through to a fixed list chosen by an
                     // exact, case-sensitive provider match, so any other value, for example
                     // "openai", gets the Claude names.
                     if (models != null && models.Count > 0)
                     {
                         foreach (var m in models)
                         {
                             CmbModel.Items.Add(new ComboBoxItem { Content = m });
                         }
                     }
                     else
                     {
                         // Provider-specific fallbacks
                         if (provider == "Gemini")
                         {
                             CmbModel.Items.Add(new ComboBoxItem { Content = "gemini-1.5-flash" });
                             CmbModel.Items.Add(new ComboBoxItem { Content = "gemini-1.5-pro" });
                             CmbModel.Items.Add(new ComboBoxItem { Content = "gemini-1.5-flash-001" });
                         }
                         else if (provider == "OpenAI")
                         {
                             CmbModel.Items.Add(new ComboBoxItem { Content = "gpt-4o" });
                             CmbModel.Items.Add(new ComboBoxItem { Content = "gpt-4o-mini" });
                             CmbModel.Items.Add(new ComboBoxItem { Content = "gpt-4-turbo" });
                             CmbModel.Items.Add(new ComboBoxItem { Content = "gpt-4" });
                             CmbModel.Items.Add(new ComboBoxItem { Content = "gpt-3.5-turbo" });
                         }
                         else // Claude
                         {
                             CmbModel.Items.Add(new ComboBoxItem { Content = "claude-3-5-sonnet-20241022" });
                             CmbModel.Items.Add(new ComboBoxItem { Content = "claude-3-5-haiku-20241022" });
                             CmbModel.Items.Add(new ComboBoxItem { Content = "claude-3-opus-20240229" });
                             CmbModel.Items.Add(new ComboBoxItem { Content = "claude-3-sonnet-20240229" });
                             CmbModel.Items.Add(new ComboBoxItem { Content = "claude-3-haiku-20240307" });
                         }
                     }

                     // Selecting the first entry gives SendMessage and AnalyzeSelection a
                     // SelectedItem to read the model from.
                     if(CmbModel.Items.Count > 0) CmbModel.SelectedIndex = 0;
                     LblProvider.Text = $"Provider: {provider}";
                 });
            }
            catch 
            {
                 // On failure, a single Claude model is added only when the list is empty, so a
                 // list from an earlier successful refresh is kept.
                 this.Dispatcher.Invoke(() => {
                     if (CmbModel.Items.Count == 0) {
                         CmbModel.Items.Add(new ComboBoxItem { Content = "claude-3-5-sonnet-20241022" });
                         CmbModel.SelectedIndex = 0;
                     }
                 });
            }
        }

        private async void BtnRefreshModels_Click(object sender, RoutedEventArgs e)
        {
            await RefreshModelsAsync();
        }

        private async void BtnSend_Click(object sender, RoutedEventArgs e)
        {
            await SendMessage();
        }

        private async void TxtInput_KeyDown(object sender, KeyEventArgs e)
        {
            // Only the Return key sends; all other keys reach the text box as usual.
            if (e.Key == Key.Return)
            {
                await SendMessage();
            }
        }

        private async Task SendMessage()
        {
            // Input that is empty or only whitespace is ignored without echoing a bubble.
            string userText = TxtInput.Text.Trim();
            if (string.IsNullOrEmpty(userText)) return;

            // UI Update
            AddMessage(userText, true);
            // The box is cleared right after echoing the text, before the reply is awaited.
            TxtInput.Text = "";
            
            // Call AI
            try
            {
                string provider = "Claude"; // Default
                // Any exception while reading the setting leaves the "Claude" default in place.
                try { provider = Properties.Settings.Default.AiProvider; } catch { }
                if (string.IsNullOrEmpty(provider)) provider = "Claude";

                // With nothing selected in the dropdown, the model falls back to the literal shown
                // here.
                string model = (CmbModel.SelectedItem as ComboBoxItem)?.Content.ToString() ?? "claude-3-5-sonnet";
                
                // Select Context
                string context = GetMetadataContext();

                // Any exception from the client becomes an error bubble rather than leaving this
                // async path.
                string response = await _aiClient.SendMessageAsync(provider, model, userText, context);
                AddMessage(response, false);
            }
            catch (Exception ex)
            {
                // isError gives the bubble a red background with white text.
                AddMessage($"Error: {ex.Message}", false, isError: true);
            }
        }

        public async Task AnalyzeSelection()
        {
            try
            {
                // The helper's "No cells selected." reply is handled like empty text, so no prompt
                // is sent without data.
                string selectionData = ExcelHelper.GetSelectionAsText();
                if(string.IsNullOrWhiteSpace(selectionData) || selectionData == "No cells selected.") 
                {
                    MessageBox.Show("Please select cells with data first.");
                    return;
                }

                // The status line is shown as a user bubble, on the right.
                AddMessage("[Analyzing Selection...]", true);
                
                // Unlike SendMessage, this settings read is not wrapped on its own; an exception
                // goes to the outer catch and shows as an error bubble.
                string provider = Properties.Settings.Default.AiProvider;
                if(string.IsNullOrEmpty(provider)) provider = "Claude";

                // safely get model on UI thread
                string model = "";
                // The lambda assigns the captured local, and Invoke returns only after it runs, so
                // model holds the selection when the prompt is sent.
                this.Dispatcher.Invoke(() => {
                    model = (CmbModel.SelectedItem as ComboBoxItem)?.Content.ToString() ?? "claude-3-5-sonnet";
                });

                // The selection text is embedded verbatim between blank lines, followed by the
                // fixed analysis instruction.
                string prompt = $"Analyze this Excel data:\n\n{selectionData}\n\nProvide 3 key insights and identify any anomalies.";

                string context = GetMetadataContext();

                string response = await _aiClient.SendMessageAsync(provider, model, prompt, context);
                 AddMessage(response, false);
            }
            catch (Exception ex)
            {
                 AddMessage($"Error: {ex.Message}", false, isError: true);
            }
        }

        private async void BtnAnalyzeSelection_Click(object sender, RoutedEventArgs e)
        {
            await AnalyzeSelection();
        }

        private async void BtnSyncMetadata_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                AddMessage("[Syncing Metadata... This may take a minute]", true);
                
                // A null client means no connection has been made, so the sync stops with an error
                // bubble.
                var epmClient = Globals.ThisAddIn.GetEpmClient();
                
                if (epmClient == null) 
                {
                    AddMessage("Error: Not connected. Please Connect in the Ribbon first.", false, true);
                    return;
                }

                var metadataService = new Core.MetadataService(epmClient);
                
                // The response is expected to be JSON with an "items" array of applications.
                string appResponse = await epmClient.GetAsync("/HyperionPlanning/rest/v3/applications");
                // Use the first application returned
                var jo = Newtonsoft.Json.Linq.JObject.Parse(appResponse);
                // If "items" is missing or empty, indexing throws, and the catch reports it as
                // "Sync Failed".
                var appName = jo["items"][0]["name"].ToString();
                
                // The refresh runs against the first application only; other applications are not
                // loaded.
                await metadataService.RefreshMetadataAsync(appName);
                
                AddMessage($"Metadata Synced! \nLoaded Context for app '{appName}'.", false);
            }
            catch (Exception ex)
            {
                AddMessage($"Sync Failed: {ex.Message}", false, true);
            }
        }

        /// <summary>
        /// A new MetadataService is built on every call; without a client it is built with null,
        /// and any exception yields an empty string, so prompts are still sent, just without
        /// context.
        /// </summary>
        private string GetMetadataContext()
        {
            try
            {
                // Use MetadataService to read cache
                var client = Globals.ThisAddIn.GetEpmClient();
                if (client != null)
                {
                    var service = new Core.MetadataService(client);
                    return service.GetCachedContext();
                }
                
                // Fallback for offline context retrieval
                var serviceOffline = new Core.MetadataService(null);
                return serviceOffline.GetCachedContext();
            }
            catch 
            { 
                return ""; 
            }
        }

        /// <summary>
        /// Calls from other threads re-enter through Dispatcher.Invoke and return, so the bubble is
        /// always built on the UI thread.
        /// </summary>
        private void AddMessage(string text, bool isUser, bool isError = false)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => AddMessage(text, isUser, isError));
                return;
            }

            // User bubbles are blue and right-aligned, errors red, all others white; every bubble
            // is left-aligned unless it is a user message.
            var border = new System.Windows.Controls.Border
            {
                CornerRadius = new System.Windows.CornerRadius(10),
                Padding = new System.Windows.Thickness(10),
                Margin = new System.Windows.Thickness(5),
                HorizontalAlignment = isUser ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left,
                Background = isUser ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(37, 99, 235)) : 
                             isError ? System.Windows.Media.Brushes.Red : System.Windows.Media.Brushes.White,
                MaxWidth = 300
            };
            
            // Assistant bubbles get a light gray border so white-on-white stays visible.
            if (!isUser && !isError) {
                border.Background = System.Windows.Media.Brushes.White;
                border.BorderBrush = System.Windows.Media.Brushes.LightGray;
                border.BorderThickness = new System.Windows.Thickness(1);
            }

            var tb = new System.Windows.Controls.TextBlock
            {
                Text = text,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Foreground = isUser || isError ? System.Windows.Media.Brushes.White : System.Windows.Media.Brushes.Black
            };
            
            border.Child = tb;
            ChatHistoryPanel.Children.Add(border);
            // Scrolling after each add keeps the newest message in view.
            ScrollHistory.ScrollToBottom();
        }
    }
}
