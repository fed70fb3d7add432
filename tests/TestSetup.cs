using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The add-in keeps its session in static state (Ribbon, Globals), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Captain_EPM_Addin.Tests
{
    /// <summary>Starts the servers stand-in in-process on free loopback ports, and pumps the UI thread.</summary>
    public static class Stand
    {
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static Servers.StubServer Start(string name)
        {
            var server = Servers.Program.Create(name);
            server.Start(FreePort());
            return server;
        }

        /// <summary>
        /// A WindowsFormsSynchronizationContext that posts to this thread, for a test that pumps it.
        /// Mono's posts through one static control, made on the first thread that used one (its
        /// controls auto-install it); xunit may run a later test on another pool thread, whose pumping
        /// would never see the posts, so a control made on this thread takes its place.
        /// </summary>
        public static SynchronizationContext UiContext()
        {
            var context = new WindowsFormsSynchronizationContext();
            var field = typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static);
            if (field != null && ((Control)field.GetValue(null)).InvokeRequired)
            {
                var control = new Control();
                control.CreateControl();
                field.SetValue(null, control);
            }
            return context;
        }

        /// <summary>Processes UI messages until the condition holds or the time runs out; returns the condition.</summary>
        public static bool PumpUntil(Func<bool> done, int seconds = 30)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < until)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return done();
        }
    }
}
