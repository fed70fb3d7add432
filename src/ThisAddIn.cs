using System;
using System.Threading.Tasks;
using Captain_EPM_Addin.Core;
using Excel = Microsoft.Office.Interop.Excel;

namespace Captain_EPM_Addin
{
    /// <summary>
    /// The add-in as Excel hosts it. The host sets Application, puts the instance in
    /// Globals.ThisAddIn, calls Startup once Excel's UI thread is running, and Shutdown on close.
    /// </summary>
    public partial class ThisAddIn
    {
        /// <summary>
        /// True while the add-in itself writes a dataset into a sheet, so those writes are not
        /// recorded as user edits.
        /// </summary>
        public static bool IsImporting { get; set; }

        public Excel.Application Application { get; set; }

        /// <summary>
        /// The connected EPM session, or null before Connect.
        /// </summary>
        public EpmClient GetEpmClient()
        {
            return Ribbon.CurrentSession;
        }

        public void Startup()
        {
            GlobalsHelper.CaptureUIContext();

            // Edits on sheets that carry a dataset id are recorded and sent every 5 seconds; the
            // value a cell held is taken when it is selected.
            Application.SheetSelectionChange += CellChangeTracker.CapturePreEditValue;
            Application.SheetChange += Application_SheetChange;
            CellChangeTracker.Initialize();

            // Old cache files are removed in the background.
            _ = CacheCleanupService.RunSilentlyAsync();
        }

        /// <summary>
        /// Sends the edits still waiting, for at most 10 seconds.
        /// </summary>
        public void Shutdown()
        {
            Task.Run(() => CellChangeTracker.FlushAsync()).Wait(TimeSpan.FromSeconds(10));
        }

        private void Application_SheetChange(object Sh, Excel.Range Target)
        {
            var sheet = Sh as Excel.Worksheet;
            CellChangeTracker.RecordChange(sheet, Target, DrillStateManager.ReadState(sheet)?.DatasetId);
        }
    }

    public static class Globals
    {
        /// <summary>
        /// Public, because DiagnosticChatControl finds it by reflection.
        /// </summary>
        public static ThisAddIn ThisAddIn { get; set; }
    }
}
