using System;
using System.Linq;
using System.Windows.Forms;
using Captain_EPM_Addin.UI.Controls;
using Captain_EPM_Addin.UI.Forms;
using Xunit;

namespace Captain_EPM_Addin.Tests
{
    public class FormsTests
    {
        /// <summary>
        /// The Performance Investigator button opens the form, which loads its data through
        /// PerformanceInvestigatorService on Shown and fills the event feed. The pages run no script
        /// here, so the test posts what they would: a lane filter, a swimlane click and a question
        /// (answered by the LLM stand-in); Export to Sheet then writes metrics and events.
        /// </summary>
        [Fact]
        public void PerformanceInvestigatorLoadsItsDataIntoTheEventFeed()
        {
            var epm = Stand.Start("epm");
            var llm = Stand.Start("llm");
            var excel = new ExcelStandIn.ExcelApplication();
            var env = new TestEnvironment(llm: llm, ui: true, excel: excel, epm: epm, keys: new[] { "OpenAI", "Claude" });
            try
            {
                new Ribbon().OnPerformanceInvestigator(null);

                var form = Application.OpenForms.OfType<PerformanceInvestigatorForm>().Single();
                var feed = (RichTextBox)form.Controls.Find("rtbEvents", true).Single();
                var pages = AllControls(form).OfType<Microsoft.Web.WebView2.WinForms.WebView2>().ToList();
                Stand.PumpUntil(() => feed.TextLength > 0 && pages.All(p => p.CoreWebView2?.PageHtml != null), 60);
                Assert.NotEqual(0, feed.TextLength);
                var timeline = pages.Single(p => p.CoreWebView2.PageHtml.Contains("timelineChart")).CoreWebView2;
                var chat = pages.Single(p => p.CoreWebView2 != timeline).CoreWebView2;

                timeline.PostMessageFromPage("cmd:filter_feed:loads");
                Assert.StartsWith("=== Data/Metadata Loads ===", feed.Text);
                timeline.PostMessageFromPage($"cmd:swimlane:{DateTime.Today.AddDays(-3):yyyy-MM-dd}:Data/Metadata Loads");
                Assert.Contains("Partitionkey:5", feed.Text);

                chat.PostMessageFromPage("Why did the data load fail?");
                Assert.True(Stand.PumpUntil(() => chat.ScriptsRun.Any(s => s.StartsWith("appendMessage('assistant'"))));
                Assert.DoesNotContain("❌", chat.ScriptsRun.Last());

                AllControls(form).OfType<Button>().Single(b => b.Text == "Export to Sheet").PerformClick();
                Assert.Equal(3, excel.ActiveWorkbook.Worksheets.Cast<object>().Count());
                form.Close();
            }
            finally
            {
                env.Dispose();
                epm.Stop();
                llm.Stop();
            }
        }

        private static System.Collections.Generic.IEnumerable<Control> AllControls(Control c) =>
            c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(AllControls(x)));

        /// <summary>
        /// Without WPF (Mono) the agent chat cannot be created: the control shows a message in its
        /// place instead of failing the form that embeds it, and context handed to it is dropped.
        /// </summary>
        [Fact]
        public void AgentHostShowsAMessageWhereWpfIsMissing()
        {
            if (Type.GetType("Mono.Runtime") == null) return;

            var host = new AgentHostControl();

            Assert.Contains("could not be shown", host.Controls.OfType<Label>().Single().Text);
            host.SetSystemContext("Security snapshot: 3 users, 2 groups");
        }
    }
}
