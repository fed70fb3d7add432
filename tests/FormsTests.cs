using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.UI.Controls;
using Captain_EPM_Addin.UI.Forms;
using Xunit;

namespace Captain_EPM_Addin.Tests
{
    public class FormsTests
    {
        /// <summary>
        /// The Performance Investigator button opens the form, which loads its data through
        /// PerformanceInvestigatorService on Shown and fills the event feed.
        /// </summary>
        [Fact]
        public void PerformanceInvestigatorLoadsItsDataIntoTheEventFeed()
        {
            var epm = Stand.Start("epm");
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            try
            {
                Ribbon.CurrentSession = new EpmClient(epm.BaseUrl, "admin", "Welcome1");
                Ribbon.CurrentAppName = "Vision";
                new Ribbon().OnPerformanceInvestigator(null);

                var form = Application.OpenForms.OfType<PerformanceInvestigatorForm>().Single();
                var feed = (RichTextBox)form.Controls.Find("rtbEvents", true).Single();
                var until = DateTime.Now.AddSeconds(60);
                while (feed.TextLength == 0 && DateTime.Now < until)
                {
                    Application.DoEvents();
                    Thread.Sleep(20);
                }
                form.Close();

                Assert.NotEqual(0, feed.TextLength);
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
                Ribbon.CurrentSession = null;
                epm.Stop();
            }
        }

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
