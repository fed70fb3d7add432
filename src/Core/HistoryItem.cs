using System;

namespace Captain_EPM_Addin.Core
{
    /// <summary>
    /// One entry of a cell's change history as the history view shows it.
    /// </summary>
    public class HistoryItem
    {
        public DateTime Date { get; set; }
        public string User { get; set; }
        public string Value { get; set; }
        public string Change { get; set; }
        public bool IsChange { get; set; }
    }
}
