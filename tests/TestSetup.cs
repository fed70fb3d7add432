using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Captain_EPM_Addin.Core;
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

    /// <summary>
    /// Sets what a test gives (a data folder of its own for XDG_DATA_HOME/XDG_CONFIG_HOME, stand-in
    /// URLs, test API keys, the UI context, the Excel host, an EPM session on Vision) and on Dispose
    /// closes open forms, clears the Ribbon, Globals and Captain sign-in state and restores the rest.
    /// </summary>
    public sealed class TestEnvironment : IDisposable
    {
        private static readonly string[] Vars = { "XDG_DATA_HOME", "XDG_CONFIG_HOME", "CAPTAIN_LLM_URL", "CAPTAIN_MCP_URL" };
        private readonly string[] _vars = Vars.Select(Environment.GetEnvironmentVariable).ToArray();
        private readonly SynchronizationContext _context = SynchronizationContext.Current;
        private readonly string _serverUrl = AppConfig.ServerUrl;
        private readonly string _data;

        public TestEnvironment(string data = null, Servers.StubServer llm = null, bool mcp = false, Servers.StubServer backend = null,
            bool ui = false, Microsoft.Office.Interop.Excel.Application excel = null, Servers.StubServer epm = null, params string[] keys)
        {
            if (data != null)
            {
                _data = Path.Combine(Path.GetTempPath(), data + "_" + Guid.NewGuid().ToString("N"));
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_data, "data"));
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_data, "config"));
            }
            if (llm != null) Environment.SetEnvironmentVariable("CAPTAIN_LLM_URL", llm.BaseUrl);
            if (mcp) Environment.SetEnvironmentVariable("CAPTAIN_MCP_URL", llm.BaseUrl + "/mcp");
            if (backend != null) AppConfig.ServerUrl = backend.BaseUrl;
            foreach (var provider in keys) SecurityHelper.SaveApiKey(provider, "sk-test");
            if (ui) SynchronizationContext.SetSynchronizationContext(Stand.UiContext());
            Globals.ThisAddIn = excel == null ? null : new ThisAddIn { Application = excel };
            Ribbon.CurrentSession = epm == null ? null : new EpmClient(epm.BaseUrl, "admin", "Welcome1");
            Ribbon.CurrentAppName = epm == null ? null : "Vision";
        }

        public void Dispose()
        {
            foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Close();
            Ribbon.CurrentSession = null;
            Ribbon.CurrentAppName = null;
            Ribbon.CurrentTenantId = null;
            Globals.ThisAddIn = null;
            CaptainSession.Logout();
            AppConfig.ServerUrl = _serverUrl;
            SynchronizationContext.SetSynchronizationContext(_context);
            for (int i = 0; i < Vars.Length; i++) Environment.SetEnvironmentVariable(Vars[i], _vars[i]);
            if (_data != null) try { Directory.Delete(_data, true); } catch { }
        }
    }
}
