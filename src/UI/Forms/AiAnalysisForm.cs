using System;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.Properties;
using Captain_EPM_Addin.UI.Controls;

namespace Captain_EPM_Addin.UI.Forms
{
    /// <summary>
    /// Shows the AI's analysis of a data set grid fetched by the dashboard list. The request is
    /// sent when the form loads, with the provider and model from the saved settings.
    /// </summary>
    public class AiAnalysisForm : CaptainForm
    {
        private const int MaxRows = 500;
        private readonly DashboardService.GridData _grid;
        private RichTextBox rtbAnalysis;

        public AiAnalysisForm(DashboardService.GridData grid)
        {
            _grid = grid;
            this.Text = "AI Analysis";
            this.Size = new Size(800, 600);
            this.StartPosition = FormStartPosition.CenterParent;

            rtbAnalysis = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = ThemeManager.Dark.Surface,
                ForeColor = ThemeManager.Dark.TextPrimary,
                Font = ThemeManager.BodyRegular,
                Text = "🤖 Analyzing data set..."
            };
            AddBodyControl(rtbAnalysis);

            this.Load += async (s, e) => await RunAnalysisAsync();
        }

        private async Task RunAnalysisAsync()
        {
            string provider = Settings.Default.AiProvider;
            string model = Settings.Default.AiModel;
            if (string.IsNullOrEmpty(provider)) provider = "Claude";
            if (string.IsNullOrEmpty(model)) model = "claude-sonnet-4-5-20250929";

            // Pipe-separated lines, headers first; only the first MaxRows rows are sent.
            var sb = new StringBuilder();
            sb.AppendLine(string.Join(" | ", _grid.Headers));
            foreach (var row in _grid.Rows.Take(MaxRows))
                sb.AppendLine(string.Join(" | ", row.Select(v => v?.ToString() ?? "")));
            if (_grid.Rows.Count > MaxRows)
                sb.AppendLine($"... [{_grid.Rows.Count - MaxRows} more rows not shown]");

            string prompt = "Analyze this EPM data set. Summarize the key figures, trends, outliers and anything that needs attention. Use short bullet points.\n\nData:\n" + sb;

            try
            {
                rtbAnalysis.Text = await new LlmClient().SendMessageAsync(provider, model, prompt, Prompts.SystemPersona);
            }
            catch (Exception ex)
            {
                rtbAnalysis.Text = "Analysis Failed: " + ex.Message;
            }
        }
    }
}
