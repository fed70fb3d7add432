/*
 * Backs a WPF chat panel: it holds the bound message list, input text, attached image, session
 * list and model choice, and hands the work to a ChatService built from saved settings. Sending
 * copies and clears the input, adds the user's bubble, runs the service request on a thread-pool
 * thread, then appends the reply or an error and rebuilds the session list. Status text from the
 * service is sent to the captured dispatcher and shown as one temporary bubble, which is removed
 * when the reply arrives. Choosing a session switches the service's session, and choosing a model
 * saves and reapplies the provider; SimpleCommand wraps the lambdas the view binds to.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.Properties;

namespace Captain_EPM_Addin.UI.Controls.Wpf
{
    public class AgentChatViewModel : INotifyPropertyChanged
    {
        private ChatService _chatService;
        private string _userInput;
        private bool _isBusy;
        private string _attachedImageBase64;
        /// <summary>
        /// Assigning this field directly, as RefreshSessions does, updates the bound selection
        /// without calling ChangeSession; only the property setter switches the service session.
        /// </summary>
        private ChatService.SessionInfo _selectedSession;
        private string _selectedModel;
        /// <summary>
        /// Taken from the thread that runs the constructor, so the view model must be created on
        /// the UI thread for the Invoke calls below to change ChatHistory on the thread that owns
        /// it.
        /// </summary>
        private Dispatcher _dispatcher;
        /// <summary>
        /// Holds the one live status bubble, or null when none is shown; UpdateStatusIndicator
        /// reuses it instead of adding a bubble per status, and the send path removes it before
        /// adding the reply.
        /// </summary>
        private ChatMessageDisplay _statusMessage; // Track current status indicator

        public ObservableCollection<ChatMessageDisplay> ChatHistory { get; set; }
        
        public string UserInput
        {
            get { return _userInput; }
            set { _userInput = value; OnPropertyChanged(); }
        }

        public bool IsBusy
        {
            get { return _isBusy; }
            // Also raises IsNotBusy, because that getter reads the same field and has no setter of
            // its own.
            set { _isBusy = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsNotBusy)); }
        }

        public bool IsNotBusy => !_isBusy;

        public string AttachedImageBase64
        {
            get { return _attachedImageBase64; }
            // Also raises HasAttachedImage, which is derived from this field.
            set { _attachedImageBase64 = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasAttachedImage)); }
        }

        public bool HasAttachedImage => !string.IsNullOrEmpty(_attachedImageBase64);
        
        public ObservableCollection<ChatService.SessionInfo> AvailableSessions { get; set; }
        
        public ChatService.SessionInfo SelectedSession
        {
            get => _selectedSession;
            set 
            { 
                // The equality check stops a rebind to the same instance from switching and
                // reloading the session; a null selection is stored but switches nothing.
                if (_selectedSession != value) 
                {
                    _selectedSession = value; 
                    OnPropertyChanged(); 
                    if (value != null) ChangeSession(value.Id);
                }
            }
        }

        public ObservableCollection<string> AvailableModels { get; set; }
        
        public string SelectedModel
        {
            get => _selectedModel;
            set
            {
                if (_selectedModel != value)
                {
                    _selectedModel = value;
                    OnPropertyChanged();
                    // Each distinct choice is saved to settings and applied to the service through
                    // UpdateSelectedModel.
                    UpdateSelectedModel();
                }
            }
        }

        public ICommand NewChatCommand { get; set; }
        public ICommand SendCommand { get; set; }
        public ICommand RemoveAttachedImageCommand { get; set; }
        
        /// <summary>
        /// RenameSession, DeleteSession and AddTagToSession each write through the service and then
        /// rebuild AvailableSessions, so the list and its selected item show the change.
        /// </summary>
        public void RenameSession(string sessionId, string newName)
        {
            _chatService.RenameSession(sessionId, newName);
            RefreshSessions();
        }
        
        public void DeleteSession(string sessionId)
        {
            _chatService.DeleteSession(sessionId);
            RefreshSessions();
        }

        public void AddTagToSession(string sessionId, string tag)
        {
            _chatService.AddTagToSession(sessionId, tag);
            RefreshSessions();
        }

        // Event to notify view to scroll
        public event Action ScrollToBottomRequested;

        /// <summary>
        /// Passes the context to the service when one exists and always shows a fixed notice in the
        /// chat, even if the service failed to initialize.
        /// </summary>
        public void InjectSystemContext(string context)
        {
            _chatService?.InjectSystemContext(context);
            
            // Add a distinctive message to the UI history to indicate the AI "sees" this
            
            // Replace any existing context message
            var existing = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(ChatHistory, m => m.Sender == "System" && m.Message.StartsWith("Grid context injected")));
            // The match relies on the start of the notice added below, so a repeated injection
            // leaves a single notice; the two strings must change together.
            foreach (var item in existing) ChatHistory.Remove(item);
            
            ChatHistory.Add(new ChatMessageDisplay { Sender = "System", Message = "Grid context injected. The AI is now aware of the current security snapshot.", BackgroundColor = "#1A1A1A" });
            ScrollToBottomRequested?.Invoke();
        }

        public AgentChatViewModel()
        {
            _dispatcher = Dispatcher.CurrentDispatcher;
            ChatHistory = new ObservableCollection<ChatMessageDisplay>();
            AvailableSessions = new ObservableCollection<ChatService.SessionInfo>();
            
            NewChatCommand = new SimpleCommand(o => StartNewChat());
            // The async lambda binds to the Task-returning SimpleCommand constructor; the
            // canExecute check blocks sending while a request runs, and it is re-checked whenever
            // WPF's CommandManager requeries.
            SendCommand = new SimpleCommand(async (o) => await SendMessageAsync(), (o) => !_isBusy);
            RemoveAttachedImageCommand = new SimpleCommand(o => AttachedImageBase64 = null);

            // Setup errors are caught inside InitializeChatService and shown as a chat message, so
            // _chatService may still be null after construction.
            InitializeChatService();
        }

        private void InitializeChatService()
        {
             try
            {
                var provider = Settings.Default.AiProvider;
                var model = Settings.Default.AiModel;
                
                if (string.IsNullOrEmpty(provider)) provider = "Claude";
                if (string.IsNullOrEmpty(model)) model = "claude-sonnet-4-5-20250929";
                // Under the Claude provider, a saved claude-3 model is swapped for the default at
                // startup, so a claude-3 model chosen from the list lasts only until the next
                // launch; the swapped value is not saved here.
                if (provider == "Claude" && model.StartsWith("claude-3")) model = "claude-sonnet-4-5-20250929";
                
                _chatService = new ChatService(provider, model);
                
                // Initialize available models
                InitializeAvailableModels();
                
                // Set current model
                _selectedModel = model;
                // The field was set directly just above, so startup does not run
                // UpdateSelectedModel and save again the settings it has just read.
                OnPropertyChanged(nameof(SelectedModel));

                // Subscribe to status updates
                _chatService.OnStatusChanged += (status) =>
                {
                    // Status can be raised while the request runs inside Task.Run in
                    // SendMessageAsync, so it is passed through a blocking Invoke to the captured
                    // dispatcher before ChatHistory is touched.
                    _dispatcher.Invoke(() =>
                    {
                        UpdateStatusIndicator(status);
                    });
                };

                RefreshSessions();
                LoadCurrentHistory();
            }
            catch (Exception ex)
            {
                ChatHistory.Add(new ChatMessageDisplay { Sender = "System", Message = $"Failed to initialize: {ex.Message}", BackgroundColor = "#550000" });
            }
        }

        private void InitializeAvailableModels()
        {
            // Builds a new collection instead of filling the old one, which is why the change is
            // raised afterwards; the list mixes providers, and UpdateSelectedModel works out the
            // provider from each name.
            AvailableModels = new ObservableCollection<string>
            {
                // Claude models
                "claude-sonnet-4-5-20250929",
                "claude-3-5-haiku-20241022",
                "claude-3-opus-20240229",
                
                // OpenAI models
                "gpt-4o",
                "gpt-4o-mini",
                
                // Gemini models
                "gemini-2.5-pro",
                "gemini-1.5-pro"
            };
            
            OnPropertyChanged(nameof(AvailableModels));
        }

        private void UpdateSelectedModel()
        {
            if (string.IsNullOrEmpty(_selectedModel)) return;
            
            // Determine provider from model name
            string provider = "Claude";
            // The provider comes from the model prefix: gpt-4o-mini gives OpenAI, gemini-2.5-pro
            // gives Gemini, and anything unmatched, including every claude entry, falls back to
            // Claude.
            if (_selectedModel.StartsWith("gpt") || _selectedModel.StartsWith("o1") || _selectedModel.StartsWith("o3"))
                provider = "OpenAI";
            else if (_selectedModel.StartsWith("gemini"))
                provider = "Gemini";
            
            // Update settings
            Settings.Default.AiProvider = provider;
            Settings.Default.AiModel = _selectedModel;
            // SendMessageAsync reads this saved value back with Reload, so the choice also drives
            // the next request.
            Settings.Default.Save();
            
            // Update chat service
            _chatService?.UpdateConfiguration(provider, _selectedModel);
        }

        private void RefreshSessions()
        {
            AvailableSessions.Clear();
            // Only the 20 most recent sessions are listed; if the current session is older, the
            // lookup below yields null and no session shows as selected.
            var sessions = _chatService.GetRecentSessions(20); // Get last 20
            foreach (var s in sessions) AvailableSessions.Add(s);
            
            // Select current
            string currentId = _chatService.GetCurrentSessionId();
            // Find instance in collection to bind correctly
            _selectedSession = System.Linq.Enumerable.FirstOrDefault(AvailableSessions, s => s.Id == currentId);
            // The field is set directly, so rebuilding the list never triggers a session switch;
            // the match is by Id against the new instances.
            OnPropertyChanged(nameof(SelectedSession));
        }

        private void StartNewChat()
        {
            // Returns quietly when initialization failed.
            if (_chatService == null) return;
            _chatService.StartNewSession();
            RefreshSessions();
            LoadCurrentHistory();
        }

        private void ChangeSession(string sessionId)
        {
            // Called only from the SelectedSession setter; the visible history is rebuilt from the
            // service after the switch.
            _chatService.SwitchSession(sessionId);
            LoadCurrentHistory();
        }

        private void LoadCurrentHistory()
        {
            // Rebuilds the whole list from the service each time, so bubbles that exist only in
            // the UI, such as the context notice or a status bubble, are dropped.
            ChatHistory.Clear();
            var history = _chatService.GetHistory();
            if (history != null && history.Count > 0)
            {
                 foreach (var msg in history)
                 {
                     // User turns show Content and fall back to DisplayText; assistant turns show
                     // DisplayText and are skipped when it is empty; turns with any other role are
                     // not shown.
                     if (msg.Role == "user")
                         ChatHistory.Add(new ChatMessageDisplay { Sender = "You", Message = msg.Content ?? msg.DisplayText, BackgroundColor = "#005A9E" });
                     else if (msg.Role == "assistant")
                     {
                         string content = msg.DisplayText;
                         if (!string.IsNullOrEmpty(content))
                            ChatHistory.Add(new ChatMessageDisplay { Sender = "Captain EPM", Message = content, BackgroundColor = "#333333" });
                     }
                 }
            }
            else
            {
                 // An empty or null history shows the greeting instead, so a new session never
                 // opens blank.
                 ChatHistory.Add(new ChatMessageDisplay 
                {
                    Sender = "Captain EPM", 
                    Message = "Reporting for duty! How can I help you regarding this spreadsheet today?",
                    BackgroundColor = "#333333"
                });
            }
            ScrollToBottomRequested?.Invoke();
        }

        private void UpdateStatusIndicator(string status)
        {
            if (string.IsNullOrEmpty(status))
            {
                // Remove status indicator
                if (_statusMessage != null)
                {
                    ChatHistory.Remove(_statusMessage);
                    _statusMessage = null;
                }
            }
            else
            {
                if (_statusMessage != null)
                {
                    // Update existing status
                    _statusMessage.Message = $"⏳ {status}";
                    // Force UI refresh by removing and re-adding
                    int index = ChatHistory.IndexOf(_statusMessage);
                    // The index is -1 when the bubble is no longer in ChatHistory, for example
                    // after a history reload; then only its text changes. Otherwise it is removed
                    // and put back at the same index, keeping its place.
                    if (index >= 0)
                    {
                        ChatHistory.RemoveAt(index);
                        ChatHistory.Insert(index, _statusMessage);
                    }
                }
                else
                {
                    // Create new status indicator
                    _statusMessage = new ChatMessageDisplay
                    {
                        Sender = "Captain EPM",
                        Message = $"⏳ {status}",
                        BackgroundColor = "#2D2D2D",
                        IsStatus = true
                    };
                    // A new bubble goes at the end, below the latest message.
                    ChatHistory.Add(_statusMessage);
                }
                ScrollToBottomRequested?.Invoke();
            }
        }

        private async Task SendMessageAsync()
        {
            // Sends when there is text, an image, or both; text that is only whitespace with no
            // image does nothing.
            if (string.IsNullOrWhiteSpace(UserInput) && string.IsNullOrEmpty(AttachedImageBase64))
                return;

            // Both values are copied before the inputs are cleared, because the clearing setters
            // overwrite the fields the request needs; for an input of "  hi " the text sent is
            // "hi".
            string text = UserInput?.Trim() ?? "";
            string imageBase64 = AttachedImageBase64;

            // Clear UI
            UserInput = "";
            AttachedImageBase64 = null;
            
            // Update Busy state
            IsBusy = true;

            // Add User Message (What the user typed)
            ChatHistory.Add(new ChatMessageDisplay { Sender = "You", Message = string.IsNullOrEmpty(text) ? "[Image Attached]" : text, BackgroundColor = "#005A9E" });
            // The bubble added just above shows [Image Attached] when only an image is being sent.
            ScrollToBottomRequested?.Invoke();

            try
            {
                // Process on background thread
                string response = await Task.Run(async () => 
                {
                     // Refresh settings from App.config
                     Settings.Default.Reload();
                     // Reload picks up settings saved since startup, including those saved by
                     // UpdateSelectedModel.
                     string currentProvider = Settings.Default.AiProvider;
                     string currentModel = Settings.Default.AiModel;
                     
                     if (string.IsNullOrEmpty(currentProvider)) currentProvider = "Claude";
                     if (string.IsNullOrEmpty(currentModel)) currentModel = "claude-sonnet-4-5-20250929";
                     // Same defaults and claude-3 replacement as at startup, applied to the
                     // freshly reloaded settings before every request; a model picked here or
                     // in saved settings takes effect on the next send, and a claude-3 model is
                     // kept only when it is the one picked here.
                     if (currentProvider == "Claude" && currentModel.StartsWith("claude-3") && currentModel != _selectedModel) currentModel = "claude-sonnet-4-5-20250929";
                     
                     _chatService.UpdateConfiguration(currentProvider, currentModel);
                     // The image, when present, is always labelled image/jpeg; the call runs on
                     // the thread-pool thread.
                     return await _chatService.ProcessUserRequestAsync(text, imageBase64, "image/jpeg");
                });

                // Back on UI thread
                _dispatcher.Invoke(() =>
                {
                    // Remove status indicator
                    if (_statusMessage != null)
                    {
                        ChatHistory.Remove(_statusMessage);
                        _statusMessage = null;
                    }
                    
                    ChatHistory.Add(new ChatMessageDisplay { Sender = "Captain EPM", Message = response, BackgroundColor = "#333333" });
                    // Rebuilding the sessions after each reply lets a renamed or newly listed
                    // session appear without changing the visible history.
                    RefreshSessions(); // Title might have updated
                    ScrollToBottomRequested?.Invoke();
                });
            }
            catch (Exception ex)
            {
                 _dispatcher.Invoke(() =>
                {
                    // Remove status indicator
                    if (_statusMessage != null)
                    {
                        ChatHistory.Remove(_statusMessage);
                        _statusMessage = null;
                    }
                    
                    // Errors appear as a System bubble and leave the session list as it was.
                    ChatHistory.Add(new ChatMessageDisplay { Sender = "System", Message = $"Error: {ex.Message}", BackgroundColor = "#550000" });
                    ScrollToBottomRequested?.Invoke();
                });
            }
            finally
            {
                // Runs after both success and failure, so sending is enabled again; SendCommand's
                // canExecute reads this field.
                _dispatcher.Invoke(() => IsBusy = false);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Adapts either a synchronous or a Task-returning delegate to ICommand; the constructor that
    /// ran decides which field is set, and Execute prefers the async one.
    /// </summary>
    public class SimpleCommand : ICommand
    {
        private readonly Func<object, Task> _executeAsync;
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        public SimpleCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }
        
        public SimpleCommand(Func<object, Task> executeAsync, Func<object, bool> canExecute = null)
        {
            _executeAsync = executeAsync;
            _canExecute = canExecute;
        }

        /// <summary>
        /// With no predicate, the command can always run.
        /// </summary>
        public bool CanExecute(object parameter) => _canExecute?.Invoke(parameter) ?? true;

        /// <summary>
        /// async void is forced by ICommand's signature; exceptions from the awaited task are
        /// raised on the caller's synchronization context instead of being returned.
        /// </summary>
        public async void Execute(object parameter)
        {
            if (_executeAsync != null)
                await _executeAsync(parameter);
            else
                _execute?.Invoke(parameter);
        }

        /// <summary>
        /// The enabled state is re-checked only when WPF's CommandManager raises RequerySuggested;
        /// nothing in this class raises it directly.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
    }
}
