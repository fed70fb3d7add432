/*
 * Renders the loaded dataset as an HTML timeline in a web view, and runs the report and chat
 * exports. BuildTimelineMapAsync waits for the web view, then reads the date range from pickers
 * found by name. If the dataset is missing or has no dates, it shows a placeholder page instead.
 * Otherwise it turns selected metrics, high-impact audit events and critical or warning anomalies
 * into JSON, with positions given as indexes into the dataset's date list, and passes them to
 * BuildTimelineHtml. The chat export puts the initial investigation report ahead of the chat
 * history before writing the PDF.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.UI.Controls;

namespace Captain_EPM_Addin.UI.Forms
{
    public partial class PerformanceInvestigatorForm : CaptainForm
    {
        private async Task BuildTimelineMapAsync()
        {
            // The web view has to be ready before NavigateToString is called on either path below.
            await EnsureWebViewInitialized();

            // The search runs through nested controls. If a picker is not found, the range falls
            // back to the last seven days ending now.
            var dtStart = this.Controls.Find("dtStart", true).FirstOrDefault() as DateTimePicker;
            var dtEnd = this.Controls.Find("dtEnd", true).FirstOrDefault() as DateTimePicker;
            string startStr = (dtStart?.Value ?? DateTime.Now.AddDays(-7)).ToString("yyyy-MM-dd");
            string endStr = (dtEnd?.Value ?? DateTime.Now).ToString("yyyy-MM-dd");

            if (_dataset == null || _dataset.Dates.Count == 0) {
                _webViewTimeline.NavigateToString("<html><body style='background:#020C15;color:white;display:flex;justify-content:center;align-items:center;height:100vh;margin:0;font-family:Segoe UI'><h2 style='opacity:0.5'>No activity report data available</h2></body></html>");
                return;
            }

            // Each metric takes the color at the same position in the colors array.
            string[] metrics = { "Size: Customer Data on Disk in GB", "Size: Essbase Data on Disk in GB", "Size: Last Backup Size in GB", "Max Essbase Number of Existing Blocks" };
            string[] colors = { "#19C5A3", "#FFB347", "#B388FF", "#3498DB" };

            var metricSeries = new List<object>();
            int mi = 0;
            foreach (var metric in metrics)
            {
                // Metrics missing from the dataset are skipped, and mi only advances for series
                // that are added. So if the second metric is absent, the third metric takes the
                // second color.
                if (!_dataset.MetricsData.ContainsKey(metric)) continue;
                string color = colors[mi % colors.Length];
                // For example, "Max Essbase Number of Existing Blocks" becomes "Number of Existing
                // Blocks".
                string label = metric.Replace("Size: ", "").Replace("Max Essbase ", "");
                // Adding "55" to a six-digit hex color gives an eight-digit color with an alpha
                // byte.
                metricSeries.Add(new { name = label, data = _dataset.MetricsData[metric], color = color, fillColor = color + "55", fillOpacity = 0.4, fillOrigin = "origin", fillUpperOffset = 0, fillLowerOffset = 2 });
                mi++;
            }

            string datesJson = Newtonsoft.Json.JsonConvert.SerializeObject(_dataset.Dates);
            string seriesJson = Newtonsoft.Json.JsonConvert.SerializeObject(metricSeries);

            var auditMarkers = new List<object>();
            foreach (var evt in _dataset.ClassifiedEvents.Where(e => e.ImpactScore >= 5))
            {
                string evtDate = evt.Date.ToString("yyyy-MM-dd");
                // An exact string match on the date is tried first. Otherwise the event goes to
                // the date nearest by absolute day difference, and dates that fail to parse sort
                // last because they are treated as DateTime.MaxValue.
                int dateIdx = _dataset.Dates.IndexOf(evtDate);
                if (dateIdx < 0)
                {
                    var nearest = _dataset.Dates.Select((d, i) => new { D = d, I = i })
                        .OrderBy(x => { DateTime dt; return Math.Abs((DateTime.TryParse(x.D, out dt) ? dt : DateTime.MaxValue).Subtract(evt.Date).TotalDays); })
                        .FirstOrDefault();
                    dateIdx = nearest?.I ?? -1;
                }
                // Events that still have no index are dropped.
                if (dateIdx < 0) continue;
                // For example, impact 9 is red, 7 is amber and 5 is teal.
                string markerColor = evt.ImpactScore >= 8 ? "#FF6B6B" : evt.ImpactScore >= 6 ? "#FFB347" : "#5EEAD4";
                auditMarkers.Add(new { dateIndex = dateIdx, color = markerColor, label = TruncateText(evt.Summary, 40), impact = evt.ImpactScore, category = evt.ImpactCategory, user = evt.User });
            }

            string markersJson = Newtonsoft.Json.JsonConvert.SerializeObject(auditMarkers);

            var anomalyMarkers = new List<object>();
            // Anomalies need an exact date-string match and have no nearest-date fallback.
            foreach (var anomaly in _dataset.Anomalies.Where(a => a.Severity == "Critical" || a.Severity == "Warning"))
            {
                int dateIdx = _dataset.Dates.IndexOf(anomaly.Date);
                if (dateIdx < 0) continue;
                anomalyMarkers.Add(new { dateIndex = dateIdx, metric = TruncateText(anomaly.MetricName.Replace("Size: ", "").Replace("Max Essbase ", ""), 30), change = anomaly.ChangePercent, severity = anomaly.Severity });
            }

            string anomalyJson = Newtonsoft.Json.JsonConvert.SerializeObject(anomalyMarkers);
            string html = BuildTimelineHtml(datesJson, seriesJson, markersJson, anomalyJson, startStr, endStr);

            _webViewTimeline.NavigateToString(html);
        }
        private async void BtnExportPdf_Click(object sender, EventArgs e)
        {
            await GenerateFullReportAsync();
        }

        private async void BtnExportFolderCATDS_Click(object sender, EventArgs e)
        {
            await ExportReportToSheetAsync();
        }

        private async void BtnExportAgentChat_Click(object sender, EventArgs e)
        {
            // Cancelling the dialog returns before any button state is changed.
            using (var sfd = new SaveFileDialog { Filter = "PDF Files|*.pdf", FileName = "PerformanceInvestigator_AI_Chat.pdf" })
            {
                if (sfd.ShowDialog() != DialogResult.OK) return;
                try
                {
                    // The PDF button is disabled during the export, and the finally block
                    // re-enables it after success or failure.
                    btnExportPdf.Enabled = false;
                    btnExportPdf.Text = "Generating PDF...";
                    string reportTitle = "Performance Investigator Analysis";
                    var messagesToExport = new List<ChatMessage>();
                    
                    if (!string.IsNullOrEmpty(_initialInvestigationReport)) {
                        // The initial report is added as an assistant message so that it comes
                        // first in the exported PDF.
                        messagesToExport.Add(new ChatMessage { Role = "assistant", Content = "<strong>Proactive Insights Summary:</strong><br><br>" + _initialInvestigationReport });
                    }
                    messagesToExport.AddRange(_chatHistory);

                    await PdfExportHelperForm.ExportChatAsync(sfd.FileName, reportTitle, messagesToExport);
                    // Message boxes and button updates go through UpdateUI after the await.
                    UpdateUI(() => MessageBox.Show("Full Report exported to PDF successfully!", "Export Complete"));
                }
                catch (Exception ex) { UpdateUI(() => MessageBox.Show($"PDF export failed: {ex.Message}", "Error")); }
                finally { UpdateUI(() => { btnExportPdf.Enabled = true; btnExportPdf.Text = "Export Agent Chat to PDF"; }); }
            }
        }
    }
}
