/*
 * Declares contracts for preparing an Excel range for writing, optionally forcing overwrite,
 * undoing the last action, and logging and reading recent actions.
 */
using System;
using System.Collections.Concurrent;
using Microsoft.Office.Interop.Excel;

namespace Captain_EPM_Addin.Core
{
    public interface IOverwriteProtectionService
    {
        void PrepareAccess(Range range, bool forceOverwrite);
        void UndoLastAction();
    }

    public interface ILocalLogService
    {
        void LogAction(string action, string details);
        string GetRecentLogs(int limit = 50);
    }
}
