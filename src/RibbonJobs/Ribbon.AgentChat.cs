using Captain_EPM_Addin.UI.Forms;
using Microsoft.Office.Core;

namespace Captain_EPM_Addin
{
    public partial class Ribbon
    {
        // Closing the chat only hides it, so the one window keeps its conversation.
        private static AgentChatForm _agentChatForm;

        [RibbonButton("AI", 1, "Agent Chat")]
        public void OnAgentChat(IRibbonControl control) => Run("Agent Chat", () =>
        {
            if (_agentChatForm == null || _agentChatForm.IsDisposed) _agentChatForm = new AgentChatForm();
            _agentChatForm.Show();
            _agentChatForm.Activate();
            _agentChatForm.FocusInput();
        });
    }
}
