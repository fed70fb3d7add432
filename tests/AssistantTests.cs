using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.UI.Controls;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace Captain_EPM_Addin.Tests
{
    /// <summary>
    /// The AI assistant pane and Captain's Log, opened from their ribbon buttons against the EPM and
    /// LLM stand-ins (MCP on the LLM port), over the Excel stand-in. Each test gets its own data folder.
    /// The log's page runs no script here, so the test posts what the page would.
    /// </summary>
    public class AssistantTests : IDisposable
    {
        private readonly Servers.StubServer _llm = Stand.Start("llm"), _epm = Stand.Start("epm");
        private readonly ExcelStandIn.ExcelApplication _excel = new ExcelStandIn.ExcelApplication();
        private readonly TestEnvironment _env;

        public AssistantTests() =>
            _env = new TestEnvironment("assistant", _llm, true, ui: true, excel: _excel, epm: _epm, keys: "Claude");

        public void Dispose()
        {
            _env.Dispose();
            _llm.Stop();
            _epm.Stop();
        }

        private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

        private static T Find<T>(Func<T, bool> match = null) where T : Control =>
            Application.OpenForms.Cast<Form>().SelectMany(All).OfType<T>().First(c => match == null || match(c));

        /// <summary>
        /// Analyze refuses an empty range, stages the selection and, clicked again, analyses it once however often data was
        /// staged; Sync Brain writes the metadata the analysis prompt reads back;
        /// a chat question runs an MCP code whose JSON holds an array; a staged grid is analysed too.
        /// </summary>
        [Fact]
        public void AssistantAnalysesSelectionSyncsMetadataAndChats()
        {
            _excel.get_Range("P20:Q22").Select();
            Assert.Equal("No cells selected.", ExcelHelper.GetSelectionAsText()); // Analyze refuses an empty range
            _excel.get_Range("A1:C3").Value2 = new object[,] { { "Account", "Jan", "Feb" }, { "Sales", 100.0, 120.0 }, { "COGS", 60.0, 70.0 } };
            _excel.get_Range("A1:C3").Select();
            new Ribbon().OnAiAssistant(null);
            var chat = Find<ChatControl>();
            var history = Find<RichTextBox>(r => r.ReadOnly);
            Button Button(string text) => Find<Button>(b => b.Text.Contains(text));

            Button("Analyze").PerformClick();
            Assert.True(Stand.PumpUntil(() => history.Text.Contains("Context Loaded")));
            _ = chat.AnalyzeCurrentSelection();
            Button("Analyze Data").PerformClick();
            Assert.True(Stand.PumpUntil(() => history.Text.Contains("Claude:")));
            Stand.PumpUntil(() => false, 1);
            Assert.Single(history.Text.Split(new[] { "[Analyzing 'Excel Selection'" }, StringSplitOptions.None).Skip(1));
            Assert.DoesNotContain("Error", history.Text);

            Button("Sync Brain").PerformClick();
            Assert.True(Stand.PumpUntil(() => history.Text.Contains("Metadata Synced for app 'Vision'")));
            string context = (string)typeof(ChatControl).GetMethod("GetMetadataContext", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(chat, null);
            Assert.Contains("Account", context);

            _ = chat.ForcePrompt("ascii_chart {\"title\":\"Q1\",\"data\":[{\"label\":\"Jan\",\"value\":100},{\"label\":\"Feb\",\"value\":120}]}");
            Assert.True(Stand.PumpUntil(() => history.Text.Contains("CaptainEPM:")));
            Assert.Contains("#####", history.Text);

            dynamic grid = new ExpandoObject();
            grid.Headers = new List<object> { "Account", "Entity", "Jan" };
            grid.Rows = new List<object> { new List<object> { "Sales", "E01", 54383 }, new List<object> { "Sales", "E02", 31100 } };
            chat.StageStructuredData("Plan1 slice", grid);
            Button("Analyze Data").PerformClick();
            Assert.True(Stand.PumpUntil(() => history.Text.Contains("[Analyzing 'Plan1 slice'")));
        }

        /// <summary>
        /// Captain's Log lists the logged activities, answers a question about them through the LLM
        /// and exports them into a new workbook (found through Globals.ThisAddIn, G5).
        /// </summary>
        [Fact]
        public void CaptainsLogListsAnswersAndExports()
        {
            ToolActivityTracker.LogActivity("Security Agent", "Analyzed identity permissions for jdoe.");
            ToolActivityTracker.LogActivity("Essbase Block Analysis", "Executed full Block Analysis diagnostic pipeline.");
            new Ribbon().OnCaptainsLog(null);
            var web = Find<WebView2>();
            Assert.True(Stand.PumpUntil(() => web.CoreWebView2?.PageHtml?.Contains("Essbase Block Analysis") == true));

            web.CoreWebView2.PostMessageFromPage("{\"text\":\"Which tool did I run last?\"}");
            Assert.True(Stand.PumpUntil(() => web.CoreWebView2.ScriptsRun.Any(s => s.StartsWith("addAiMessage"))));

            Find<Button>(b => b.Text == "Export Logs").PerformClick();
            var sheet = (Microsoft.Office.Interop.Excel.Worksheet)_excel.ActiveWorkbook.Worksheets["Diagnostic Activity Logs"];
            Assert.Equal(2, _excel.Workbooks.Count);
            Assert.Equal("Essbase Block Analysis", (string)sheet.get_Range("B2").Value2);
            Assert.Equal("Security Agent", (string)sheet.get_Range("B3").Value2);
        }
    }
}
