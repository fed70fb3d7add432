/*
 * Hosts a WPF chat view inside a Windows Forms window and binds it to a view model that the form
 * creates once, in its constructor. Because a user close only hides the window, the same view and
 * view model are kept between openings. TriggerAnalysis sends a fixed prompt through that view
 * model's send command.
 */
namespace Captain_EPM_Addin.UI.Forms
{
    using System.Drawing;
    using System.Windows.Forms;
    using System.Windows.Forms.Integration;
    using Captain_EPM_Addin.UI.Controls;
    using Captain_EPM_Addin.UI.Controls.Wpf;

    public class AgentChatForm : Form
    {
        private ElementHost _elementHost;
        private AgentChatView _chatView;
        private AgentChatViewModel _viewModel;

        public AgentChatForm()
        {
            InitializeComponent();
            SetupForm();
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            
            this.ClientSize = new System.Drawing.Size(1100, 750);
            this.Name = "AgentChatForm";
            this.Text = "Captain EPM - AI Agent Session";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Icon = SystemIcons.Application;
            
            this.ResumeLayout(false);
        }

        private void SetupForm()
        {
            // Apply Dark Theme Base
            ThemeManager.ApplyDarkTheme(this);
            
            // Host WPF control
            _elementHost = new ElementHost();
            _elementHost.Dock = DockStyle.Fill;
            
            _chatView = new AgentChatView();
            _viewModel = new AgentChatViewModel();
            _chatView.DataContext = _viewModel;
            
            _elementHost.Child = _chatView;
            this.Controls.Add(_elementHost);
            
            this.MinimumSize = new Size(800, 600);
            this.FormBorderStyle = FormBorderStyle.Sizable;
            
            // A close started by the user is cancelled and the form is hidden, so this instance
            // stays usable for later Show calls. Other close reasons, such as application exit, go
            // ahead normally.
            this.FormClosing += (s, e) => 
            {
                if (e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true; 
                    this.Hide();
                }
            };
        }

        public void FocusInput()
        {
            _chatView.Focus();
        }

        public void TriggerAnalysis()
        {
            if (_viewModel != null)
            {
                // The prompt is put in UserInput before CanExecute is checked, so the command is
                // judged against the new text; if CanExecute returns false, nothing is sent.
                _viewModel.UserInput = "Analyze the current selection in the grid.";
                if (_viewModel.SendCommand.CanExecute(null))
                {
                    _viewModel.SendCommand.Execute(null);
                }
            }
        }
    }
}
