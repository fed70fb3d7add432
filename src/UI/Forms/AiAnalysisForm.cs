using System.Drawing;
using System.Windows.Forms;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.UI.Controls;

namespace Captain_EPM_Addin.UI.Forms
{
    /// <summary>
    /// Analyze With AI for a data set grid fetched by the dashboard list: the assistant's chat panel
    /// with the grid staged under the data set's title, so the user picks a model, may filter a
    /// column and clicks Analyze Data.
    /// </summary>
    public class AiAnalysisForm : CaptainForm
    {
        private readonly ChatControl _chat = new ChatControl();

        public AiAnalysisForm(string title, DashboardService.GridData grid)
        {
            this.Text = "AI Analysis";
            this.Size = new Size(760, 800);
            this.StartPosition = FormStartPosition.CenterParent;

            _chat.Dock = DockStyle.Fill;
            AddBodyControl(_chat);

            // Staged once the chat has its handle, since it drops UI updates made before that.
            this.Load += (s, e) => _chat.StageStructuredData(title, grid);
        }
    }
}
