using System;
using System.Linq;
using Microsoft.Office.Interop.Excel;

namespace Captain_EPM_Addin.Core
{
    /// <summary>
    /// Refuses writes over cells that hold data unless forced, and keeps what the last allowed write
    /// replaced so that it can be put back.
    /// </summary>
    public class OverwriteProtectionService : IOverwriteProtectionService
    {
        private string _lastSheet;
        private string _lastAddress;
        private object _lastValues;

        /// <summary>
        /// Throws when a cell of the range is not empty and forceOverwrite is false. Runs on the UI
        /// thread, like the write that follows it.
        /// </summary>
        public void PrepareAccess(Range range, bool forceOverwrite)
        {
            object values = range.Value2;
            bool hasData = values is object[,] grid
                ? grid.Cast<object>().Any(v => !string.IsNullOrEmpty(v?.ToString()))
                : !string.IsNullOrEmpty(values?.ToString());
            string address = range.Address[Type.Missing, Type.Missing];

            if (hasData && !forceOverwrite)
                throw new InvalidOperationException($"Range {address} already contains data. Set force_overwrite to true to replace it.");

            // Sheet and address are kept rather than the Range, which callers release after use.
            _lastSheet = range.Worksheet.Name;
            _lastAddress = address;
            _lastValues = values;
        }

        /// <summary>
        /// Puts back the values the last prepared write replaced; does nothing when there is none.
        /// </summary>
        public void UndoLastAction()
        {
            if (_lastAddress == null) return;
            GlobalsHelper.RunOnUIThread(() =>
            {
                var sheet = (Worksheet)Globals.ThisAddIn.Application.ActiveWorkbook.Worksheets[_lastSheet];
                sheet.Range[_lastAddress].Value2 = _lastValues;
            });
            _lastAddress = null;
        }
    }
}
