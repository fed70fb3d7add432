using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.UI.Controls;
using CaptainEPM.Licensing;
using Microsoft.Office.Core;

namespace Captain_EPM_Addin
{
    /// <summary>
    /// The add-in's ribbon. Its static state is the connection the rest of the add-in reads: the
    /// EPM session and application chosen at Connect, the Captain tenant and the licence service.
    /// Each job's button is a callback marked with RibbonButton in a Ribbon.*.cs file under
    /// RibbonJobs; the Ribbon XML lists the callbacks that are in the build.
    /// </summary>
    [ComVisible(true)]
    public partial class Ribbon : IRibbonExtensibility
    {
        private static IRibbonUI _ribbonUI;

        public static EpmClient CurrentSession { get; set; }
        public static string CurrentAppName { get; set; }
        public static string CurrentTenantId { get; set; }
        public static ILicenseService LicenseService { get; set; } = new LicenseService();

        public static void InvalidateRibbon()
        {
            _ribbonUI?.Invalidate();
        }

        /// <summary>
        /// The signed-in Captain email first, then the EPM session's user name, otherwise an empty
        /// string (the order DashboardService.GetMyDashboardsAsync documents).
        /// </summary>
        public static string GetCurrentUserIdentity()
        {
            if (CaptainSession.IsLoggedIn && !string.IsNullOrEmpty(CaptainSession.Email))
                return CaptainSession.Email;
            return CurrentSession?.Username ?? "";
        }

        // Ribbon groups in tab order: id and label.
        private static readonly string[,] Groups =
        {
            { "Account", "Account" },
            { "AI", "AI" },
            { "Data", "Data Sets" },
            { "Admin", "Administration" },
            { "Jobs", "Jobs" },
            { "Analysis", "Analysis" },
        };

        /// <summary>Marks a callback as a ribbon button of a group; Order places it in the group.</summary>
        [AttributeUsage(AttributeTargets.Method)]
        public sealed class RibbonButtonAttribute : Attribute
        {
            public string Group { get; }
            public int Order { get; }
            public string Label { get; }

            public RibbonButtonAttribute(string group, int order, string label)
            {
                Group = group;
                Order = order;
                Label = label;
            }
        }

        public string GetCustomUI(string ribbonID)
        {
            XNamespace ns = "http://schemas.microsoft.com/office/2009/07/customui";
            var buttons = GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Select(m => new { Method = m, Button = m.GetCustomAttribute<RibbonButtonAttribute>() })
                .Where(b => b.Button != null)
                .ToList();

            var tab = new XElement(ns + "tab", new XAttribute("id", "tabCaptainEPM"), new XAttribute("label", "Captain EPM"));
            for (int g = 0; g < Groups.GetLength(0); g++)
            {
                string group = Groups[g, 0];
                var items = buttons.Where(b => b.Button.Group == group).OrderBy(b => b.Button.Order)
                    .Select(b => new XElement(ns + "button",
                        new XAttribute("id", "btn" + b.Method.Name.Substring(2)),
                        new XAttribute("label", b.Button.Label),
                        new XAttribute("size", "large"),
                        new XAttribute("onAction", b.Method.Name)))
                    .ToList();
                if (items.Count > 0)
                    tab.Add(new XElement(ns + "group", new XAttribute("id", "grp" + group), new XAttribute("label", Groups[g, 1]), items));
            }

            var customUI = new XElement(ns + "customUI", new XAttribute("onLoad", nameof(Ribbon_Load)),
                new XElement(ns + "ribbon", new XElement(ns + "tabs", tab)));
            return customUI.ToString();
        }

        public void Ribbon_Load(IRibbonUI ribbonUI)
        {
            _ribbonUI = ribbonUI;
        }

        /// <summary>Runs a callback's work; an error is shown, never swallowed.</summary>
        private static void Run(string job, Action action)
        {
            try { action(); }
            catch (Exception ex) { ShowError(job, ex); }
        }

        private static async void RunAsync(string job, Func<Task> action)
        {
            try { await action(); }
            catch (Exception ex) { ShowError(job, ex); }
        }

        private static void ShowError(string job, Exception ex)
        {
            MessageBox.Show(ex.Message, "Captain EPM - " + job, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>The connected EPM session; jobs that talk to EPM need Connect first.</summary>
        private static EpmClient RequireSession()
        {
            if (CurrentSession == null)
                throw new InvalidOperationException("Not connected to EPM. Use Captain EPM > Connect first.");
            return CurrentSession;
        }

        /// <summary>Shows a pane (a UserControl) inside a CaptainForm.</summary>
        private static void ShowPane(Control pane, string title, Size size)
        {
            var form = new CaptainForm { Text = title, Size = size, StartPosition = FormStartPosition.CenterScreen };
            pane.Dock = DockStyle.Fill;
            form.AddBodyControl(pane);
            form.Show();
        }
    }
}
