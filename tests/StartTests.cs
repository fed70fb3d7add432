using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Captain_EPM_Addin.UI.Forms;
using Xunit;

namespace Captain_EPM_Addin.Tests
{
    public class StartTests
    {
        /// <summary>
        /// The Connect button's callback opens ConnectForm; typed in like a user, it connects with
        /// Basic auth to the EPM stand-in, lists its application and OK makes both current.
        /// </summary>
        [Fact]
        public void ConnectFromTheRibbonSetsSessionAndApplication()
        {
            var epm = Stand.Start("epm");
            var previous = SynchronizationContext.Current;
            // Lets posts made while connecting be processed by this thread's message loop. The
            // previous context is restored in finally.
            SynchronizationContext.SetSynchronizationContext(Stand.UiContext());
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            try
            {
                // Cleared so that the NotNull assertion proves this connect set the session.
                Ribbon.CurrentSession = null;
                int ticks = 0;
                timer.Tick += (s, e) =>
                {
                    var form = Application.OpenForms.OfType<ConnectForm>().FirstOrDefault();
                    if (form == null) return;
                    Control Find(string name) => form.Controls.Find(name, true).Single();
                    // Counting starts only once the form exists, so the credentials are typed
                    // exactly once.
                    if (ticks++ == 0)
                    {
                        Find("txtUrl").Text = epm.BaseUrl;
                        Find("txtUser").Text = "admin";
                        Find("txtPassword").Text = "Welcome1";
                        ((Button)Find("btnConnect")).PerformClick();
                    }
                    else if (Find("btnOk").Enabled || ticks > 300)
                    {
                        // Stopping first keeps later ticks off a closed form. 300 ticks at 100 ms
                        // caps the wait near 30 seconds, after which the form closes without OK
                        // and the assertions fail.
                        timer.Stop();
                        if (Find("btnOk").Enabled) ((Button)Find("btnOk")).PerformClick();
                        else form.Close();
                    }
                };
                timer.Start();

                new Ribbon().OnConnect(null);

                Assert.NotNull(Ribbon.CurrentSession);
                Assert.Equal("admin", Ribbon.CurrentSession.Username);
                Assert.Equal("Vision", Ribbon.CurrentAppName);
            }
            finally
            {
                timer.Dispose();
                SynchronizationContext.SetSynchronizationContext(previous);
                epm.Stop();
            }
        }
    }
}
