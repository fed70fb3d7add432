/*
 * Records edits on data-connected worksheets as cell-level changes and sends them in batches to an
 * HTTP analytics endpoint, keeping an in-memory copy for history lookups. CapturePreEditValue runs
 * on selection and stores the selected cells' current values. RecordChange then compares each
 * edited cell against that capture, takes row and column keys from column A and row 1, and adds
 * the change to both a pending queue and a per-cell local history. A timer started by Initialize
 * calls FlushAsync, which drains the queue with one POST per dataset and puts back batches that
 * throw. GetCellHistoryAsync asks the server first and falls back to the local history.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Microsoft.Office.Interop.Excel;
using Captain_EPM_Addin.UI.Forms;

namespace Captain_EPM_Addin.Core
{
    /// <summary>
    /// All state is static and shared by every workbook and sheet in the process; the pending queue
    /// is guarded by _lock and the local history by locking the dictionary itself.
    /// </summary>
    public static class CellChangeTracker
    {
        /// <summary>
        /// One queued change waiting for upload; FlushAsync groups these by DatasetId and sends the
        /// other five fields.
        /// </summary>
        private class PendingChange
        {
            public string DatasetId { get; set; }
            public string RowKey { get; set; }
            public string ColKey { get; set; }
            public string OldValue { get; set; }
            public string NewValue { get; set; }
            public string UserEmail { get; set; }
        }

        private static readonly object _lock = new object();
        /// <summary>
        /// Filled by RecordChange from the Excel event thread and drained by FlushAsync on the
        /// timer thread, so every access takes _lock.
        /// </summary>
        private static readonly List<PendingChange> _pendingChanges = new List<PendingChange>();
        
        /// <summary>
        /// Per-cell history held in memory for the life of the process, keyed as
        /// datasetId|rowKey|colKey; entries are only added, never removed.
        /// </summary>
        private static readonly Dictionary<string, List<LocalChange>> _localHistory = new Dictionary<string, List<LocalChange>>();
        /// <summary>
        /// One local history entry; ChangedAt is local time from DateTime.Now and is used to sort
        /// newest first in GetCellHistoryAsync.
        /// </summary>
        private class LocalChange
        {
            public string OldValue { get; set; }
            public string NewValue { get; set; }
            public string UserEmail { get; set; }
            public DateTime ChangedAt { get; set; }
        }

        /// <summary>
        /// Each cell of the last selection on a data-connected sheet, by address, with its value.
        /// </summary>
        private static readonly Dictionary<string, string> _lastSelectedValues = new Dictionary<string, string>();
        /// <summary>
        /// Sheet the capture came from; RecordChange uses a captured value only when this name
        /// matches, so the same address on another sheet is not treated as captured.
        /// </summary>
        private static string _lastSelectedSheetName = null;

        /// <summary>
        /// Created once by Initialize; while it is null no automatic flush runs.
        /// </summary>
        private static System.Timers.Timer _flushTimer;

        public static void Initialize()
        {
            // Repeated calls return here, keeping a single timer.
            if (_flushTimer != null) return;

            // Flush pending changes every 5 seconds
            _flushTimer = new System.Timers.Timer(5000);
            // Elapsed fires on a thread-pool thread every 5 seconds because AutoReset is true;
            // FlushAsync takes its snapshot under _lock, so overlapping ticks each send a distinct
            // set of changes.
            _flushTimer.Elapsed += async (s, e) => await FlushAsync();
            _flushTimer.AutoReset = true;
            _flushTimer.Start();
        }

        /// <summary>
        /// Remembers the values of the selected cells on a data-connected sheet so the following
        /// edit, a paste or a clear can report what it replaced.
        /// </summary>
        public static void CapturePreEditValue(object Sh, Range Target)
        {
            try
            {
                // While an import is running nothing is captured, and the previous capture stays
                // in place.
                if (ThisAddIn.IsImporting) return;
                if (Target == null) return;
                // Selections over the 1000 cells RecordChange takes are ignored.
                if (Target.Cells.Count > 1000) return;

                var sheet = Sh as Worksheet;
                if (sheet == null) return;

                bool isDataConnected = false;
                try
                {
                    // A sheet counts as data-connected when it has a custom property named
                    // CaptainDatasetId, and that property's value is not read here. If the
                    // properties can't be read, the method returns before clearing, so the earlier
                    // capture survives.
                    foreach (CustomProperty cp in sheet.CustomProperties)
                    {
                        if (cp.Name == "CaptainDatasetId")
                        {
                            isDataConnected = true;
                            break;
                        }
                    }
                }
                catch { return; }
                if (!isDataConnected) return;

                _lastSelectedSheetName = sheet.Name;
                // Only the latest selection is kept: the dictionary is cleared and refilled with
                // each cell's address and Value2 as text, with empty cells stored as an empty
                // string. Example: selecting B2:B3 holding 10 and an empty cell stores $B$2 as
                // "10" and $B$3 as "".
                _lastSelectedValues.Clear();
                foreach (Range cell in Target.Cells) _lastSelectedValues[cell.get_Address()] = cell.Value2?.ToString() ?? "";
            }
            catch { }
        }

        /// <summary>
        /// Turns an edited range into pending changes for the given dataset. Each cell whose text
        /// differs from its old value yields one PendingChange and one LocalChange with the same
        /// values and user.
        /// </summary>
        public static void RecordChange(Worksheet sheet, Range target, string datasetId)
        {
            try
            {
                if (ThisAddIn.IsImporting) return;
                if (target == null || sheet == null || string.IsNullOrEmpty(datasetId)) return;
                if (target.Cells.Count > 1000) return; // Performance limit

                // Resolved once per call, so every change from one edit carries the same user.
                string userEmail = Ribbon.GetCurrentUserIdentity();

                foreach (Range cell in target.Cells)
                {
                    string addr = cell.get_Address();
                    string newVal = cell.Value2?.ToString() ?? "";
                    string oldVal = "";

                    // Cells captured on selection get their real old value; others in the range
                    // are compared against an empty string.
                    if (_lastSelectedSheetName == sheet.Name && _lastSelectedValues.TryGetValue(addr, out var captured))
                    {
                        oldVal = captured;
                    }

                    // Cells whose text is unchanged are skipped. Example: a captured cell going
                    // from "10" to "12" records 10 to 12; an uncaptured cell now holding "5"
                    // records "" to "5"; an uncaptured cell that is still empty matches "" and is
                    // skipped.
                    if (oldVal != newVal)
                    {
                        int row = cell.Row;
                        int col = cell.Column;

                        string rowKey = ResolveRowKey(sheet, row);
                        string colKey = ResolveColKey(sheet, col);

                        // The resolvers fall back to RowN or ColN for empty or unreadable cells,
                        // so this skips only cells whose key cell holds empty text.
                        if (string.IsNullOrEmpty(rowKey) || string.IsNullOrEmpty(colKey))
                            continue;

                        var change = new PendingChange
                        {
                            DatasetId = datasetId,
                            RowKey = rowKey,
                            ColKey = colKey,
                            OldValue = oldVal,
                            NewValue = newVal,
                            UserEmail = userEmail
                        };

                        lock (_lock)
                        {
                            _pendingChanges.Add(change);
                        }

                        // Same composite key that GetCellHistoryAsync builds for its local
                        // fallback; for example, dataset ds1, row key Sales and column Jan give
                        // ds1|Sales|Jan.
                        var localKey = datasetId + "|" + rowKey + "|" + colKey;
                        lock (_localHistory)
                        {
                            if (!_localHistory.ContainsKey(localKey))
                                _localHistory[localKey] = new List<LocalChange>();

                            _localHistory[localKey].Add(new LocalChange
                            {
                                OldValue = oldVal,
                                NewValue = newVal,
                                UserEmail = userEmail,
                                ChangedAt = DateTime.Now
                            });
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Swallow UI event hook errors
            }
        }

        /// <summary>
        /// The row key is the text in column A of the same row, or RowN when that cell is empty or
        /// reading it throws. Example: row 7 with A7 empty gives Row7.
        /// </summary>
        internal static string ResolveRowKey(Worksheet sheet, int row)
        {
            try
            {
                return (sheet.Cells[row, 1] as Range)?.Value2?.ToString() ?? $"Row{row}";
            }
            catch { return $"Row{row}"; }
        }

        /// <summary>
        /// The column key is the header text in row 1 of the same column, or ColN when that cell is
        /// empty or unreadable. Example: column 3 with C1 holding Jan gives Jan; with C1 empty it
        /// gives Col3.
        /// </summary>
        internal static string ResolveColKey(Worksheet sheet, int col)
        {
            try
            {
                return (sheet.Cells[1, col] as Range)?.Value2?.ToString() ?? $"Col{col}";
            }
            catch { return $"Col{col}"; }
        }

        /// <summary>
        /// Sends every queued change and returns at once when the queue is empty. The queue is
        /// copied and cleared inside the lock, so changes recorded while requests are in flight go
        /// into the fresh queue for the next run.
        /// </summary>
        public static async Task FlushAsync()
        {
            List<PendingChange> toSend;
            lock (_lock)
            {
                if (_pendingChanges.Count == 0) return;
                toSend = new List<PendingChange>(_pendingChanges);
                _pendingChanges.Clear();
            }

            // Groups changes by dataset id, because each dataset has its own endpoint path.
            var byDataset = new Dictionary<string, List<PendingChange>>();
            foreach (var c in toSend)
            {
                if (!byDataset.ContainsKey(c.DatasetId))
                    byDataset[c.DatasetId] = new List<PendingChange>();
                byDataset[c.DatasetId].Add(c);
            }

            string apiUrl = AppConfig.GetAnalyticsUrl();
            // The tenant id is URL-encoded for the query string, and a null tenant is sent as
            // empty.
            string tenantId = System.Net.WebUtility.UrlEncode(Ribbon.CurrentTenantId ?? "");

            // One POST per dataset; a request that fails to send is put back at the front of the
            // queue for the next run.
            foreach (var kvp in byDataset)
            {
                try
                {
                    var body = new
                    {
                        changes = kvp.Value.ConvertAll(c => new
                        {
                            rowKey   = c.RowKey,
                            colKey   = c.ColKey,
                            oldValue = c.OldValue,
                            newValue = c.NewValue,
                            userEmail = c.UserEmail
                        })
                    };

                    // Each batch gets its own client with a 10-second timeout. A timeout surfaces
                    // as an exception and sends the batch back. A request that completes counts as
                    // sent, whatever its status.
                    using (var client = new HttpClient())
                    {
                        client.Timeout = TimeSpan.FromSeconds(10);
                        var json = JsonConvert.SerializeObject(body);
                        var content = new StringContent(json, Encoding.UTF8, "application/json");
                        
                        string url = apiUrl + "/" + kvp.Key + "/cellchanges?tenantId=" + tenantId;
                        var request = new HttpRequestMessage(HttpMethod.Post, url);
                        request.Headers.Add("X-License-Key", Ribbon.LicenseService.CurrentLicenseKey ?? "");
                        request.Content = content;
                        
                        await client.SendAsync(request);
                    }
                }
                catch (Exception)
                {
                    lock (_lock)
                    {
                        // Inserting at index 0 keeps these older changes ahead of any recorded
                        // since the snapshot.
                        _pendingChanges.InsertRange(0, kvp.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Shape of one item in the server's cellhistory JSON array; Newtonsoft maps the JSON
        /// fields onto these properties by name.
        /// </summary>
        private class CellChangeResponse
        {
            public long Id { get; set; }
            public string RowKey { get; set; }
            public string ColKey { get; set; }
            public string OldValue { get; set; }
            public string NewValue { get; set; }
            public string UserEmail { get; set; }
            public DateTime ChangedAt { get; set; }
        }

        /// <summary>
        /// Returns up to 50 server entries for one cell in the order received. If the request
        /// throws, returns a non-success status or yields no items, it falls back to the local
        /// history sorted newest first. If neither source has entries, the list comes back empty.
        /// </summary>
        public static async Task<List<HistoryItem>> GetCellHistoryAsync(string datasetId, string rowKey, string colKey)
        {
            var result = new List<HistoryItem>();
            try
            {
                string apiUrl = AppConfig.GetAnalyticsUrl();
                string tenantId = System.Net.WebUtility.UrlEncode(Ribbon.CurrentTenantId ?? "");
                // Row and column keys are URL-encoded because they come from cell text and may
                // hold spaces or ampersands.
                string rowK     = System.Net.WebUtility.UrlEncode(rowKey);
                string colK     = System.Net.WebUtility.UrlEncode(colKey);

                using (var client = new HttpClient())
                {
                    // A 5-second timeout keeps the lookup short; a timeout throws and falls
                    // through to the local history.
                    client.Timeout = TimeSpan.FromSeconds(5);
                    string url = apiUrl + "/" + datasetId + "/cellhistory?rowKey=" + rowK + "&colKey=" + colK + "&tenantId=" + tenantId + "&limit=50";
                    var request = new HttpRequestMessage(HttpMethod.Get, url);
                    request.Headers.Add("X-License-Key", Ribbon.LicenseService.CurrentLicenseKey ?? "");

                    var resp = await client.SendAsync(request);
                    
                    if (resp.IsSuccessStatusCode)
                    {
                        var json = await resp.Content.ReadAsStringAsync();
                        var items = JsonConvert.DeserializeObject<List<CellChangeResponse>>(json);
                        if (items != null && items.Count > 0)
                        {
                            foreach (var i in items)
                            {
                                // Change reads "Initial Value" when there is no old value, and old
                                // → new otherwise; IsChange is true only for a non-empty old value
                                // that differs. Example: old 10 and new 12 give "10 → 12" and
                                // true; an empty old value with new 5 gives "Initial Value" and
                                // false.
                                result.Add(new HistoryItem
                                {
                                    Date  = i.ChangedAt,
                                    User  = i.UserEmail,
                                    Value = i.NewValue,
                                    Change = string.IsNullOrEmpty(i.OldValue) ? "Initial Value" : (i.OldValue + " → " + i.NewValue),
                                    IsChange = !string.IsNullOrEmpty(i.OldValue) && i.OldValue != i.NewValue
                                });
                            }
                            return result;
                        }
                    }
                }
            }
            catch (Exception) { }

            // Fallback to local memory if server unreachable or no records found
            var localKey = datasetId + "|" + rowKey + "|" + colKey;
            lock (_localHistory)
            {
                if (_localHistory.ContainsKey(localKey))
                {
                    // Sorted newest first by local ChangedAt; entries are built with the same
                    // Change and IsChange rules as server items.
                    var localItems = _localHistory[localKey].OrderByDescending(x => x.ChangedAt).ToList();
                    foreach (var i in localItems)
                    {
                        result.Add(new HistoryItem
                        {
                            Date = i.ChangedAt,
                            User = i.UserEmail,
                            Value = i.NewValue,
                            Change = string.IsNullOrEmpty(i.OldValue) ? "Initial Value" : (i.OldValue + " → " + i.NewValue),
                            IsChange = !string.IsNullOrEmpty(i.OldValue) && i.OldValue != i.NewValue
                        });
                    }
                }
            }

            return result;
        }
    }
}
