namespace Captain_EPM_Addin.UI.Controls
{
    using System;
    using System.Drawing;
    using System.Runtime.CompilerServices;
    using System.Windows.Forms;
    using System.Windows.Forms.Integration;
    using Captain_EPM_Addin.UI.Controls.Wpf;

    /// <summary>
    /// The agent chat of AgentChatForm as an embeddable control: the WPF AgentChatView with its
    /// AgentChatViewModel, hosted in an ElementHost. Where WPF cannot be created the control shows
    /// a message instead, so the form that embeds it still opens.
    /// </summary>
    public class AgentHostControl : UserControl
    {
        private AgentChatViewModel _viewModel;

        public AgentHostControl()
        {
            this.BackColor = ThemeManager.Dark.Background;
            try
            {
                HostChatView();
            }
            catch (Exception ex)
            {
                this.Controls.Add(new Label
                {
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleCenter,
                    ForeColor = ThemeManager.Dark.TextSecondary,
                    Text = "The AI agent chat could not be shown: " + ex.Message
                });
            }
        }

        // Kept in its own method so a missing WPF assembly fails here, inside the caller's try.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HostChatView()
        {
            var chatView = new AgentChatView();
            _viewModel = new AgentChatViewModel();
            chatView.DataContext = _viewModel;
            this.Controls.Add(new ElementHost { Dock = DockStyle.Fill, Child = chatView });
        }

        /// <summary>
        /// Hands the context (for example the current security snapshot) to the agent, which
        /// sees it with the next request.
        /// </summary>
        public void SetSystemContext(string context)
        {
            _viewModel?.InjectSystemContext(context);
        }
    }
}
