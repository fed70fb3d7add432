/*
 * Keeps a drill-down query definition (dataset identity, ordered group-by dimensions and filter
 * conditions) and stores it in a worksheet's custom properties so it is saved with the workbook.
 * DrillState holds the filters and offers find-or-replace updates keyed by dimension name,
 * ignoring case. ToQueryFilters turns those filters into objects for the dataset query client.
 * DrillStateManager writes the state as string properties: filters as JSON and dimensions as a
 * comma-joined list. It reads them back into a new DrillState and returns null when the sheet
 * holds no dataset identity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;

namespace Captain_EPM_Addin.Core {

    // ── Data models ───────────────────────────────────────────────────────────

    public class DrillFilter {
        public string Dimension { get; set; }
        public string Operator { get; set; }
        /// <summary>
        /// Starts as an empty list rather than null, so a filter built without values still formats
        /// and serialises.
        /// </summary>
        public List<string> Values { get; set; } = new List<string>();

        public override string ToString() {
            // One value prints bare; otherwise at most three are shown in brackets with an
            // ellipsis after them, e.g. Values a,b,c,d gives "Region IN [a, b, c…]", and an empty
            // list gives "[]".
            string vals = Values.Count == 1 ? Values[0] : "[" + string.Join(", ", Values.Take(3)) + (Values.Count > 3 ? "…" : "") + "]";
            return $"{Dimension} {Operator} {vals}";
        }
    }

    public class DrillState {
        // Dataset identity
        public string DatasetId         { get; set; }
        public string DatasetName       { get; set; }
        public string DatasetType        { get; set; }
        public bool   SuppressMissing    { get; set; }
        public bool   ShowAliases        { get; set; }

        /// <summary>
        /// Ordered GROUP BY dimension names.
        /// Index 0 = primary (row-anchor) dimension.
        /// Additional entries become compound row dims or alternate column header rows.
        /// </summary>
        public List<string> DimensionList { get; set; } = new List<string>();

        /// <summary>
        /// Every WHERE condition, in the order they were applied.
        /// </summary>
        public List<DrillFilter> Filters { get; set; } = new List<DrillFilter>();

        public void AddOrUpdateFilter(string dimension, string op, List<string> values) {
            // Dimension names match ignoring case, so "region" replaces an existing "Region"
            // filter in place and keeps its original position and spelling.
            var existing = Filters.FirstOrDefault(f => string.Equals(f.Dimension, dimension, StringComparison.OrdinalIgnoreCase));
            if (existing != null) {
                existing.Operator = op;
                // The caller's list object is stored as is, so later changes the caller makes to
                // it show up in this filter.
                existing.Values   = values;
            } else {
                Filters.Add(new DrillFilter { Dimension = dimension, Operator = op, Values = values });
            }
        }

        public void RemoveFilter(string dimension) {
            // Removes every filter on the dimension, ignoring case; an unknown name leaves the
            // list unchanged.
            Filters.RemoveAll(f => string.Equals(f.Dimension, dimension, StringComparison.OrdinalIgnoreCase));
        }

        public bool HasFilter(string dimension) =>
            Filters.Any(f => string.Equals(f.Dimension, dimension, StringComparison.OrdinalIgnoreCase));

        /// <summary>Serialise filters to the list-of-anonymous-objects the DatasetQueryClient expects.</summary>
        public List<object> ToQueryFilters() {
            var result = new List<object>();
            foreach (var f in Filters) {
                // Operator matching here is exact and case-sensitive, so "in" falls to the
                // per-value branch below.
                if (f.Operator == "IN") {
                    // An IN filter becomes a single entry with its values comma-joined, e.g.
                    // ["East","West"] becomes value "East,West"; an empty IN list gives value "".
                    result.Add(new { field = f.Dimension, @operator = "IN", value = string.Join(",", f.Values) });
                } else {
                    // Any other operator emits one entry per value with the same field and
                    // operator, so a non-IN filter with no values contributes nothing.
                    foreach (var v in f.Values)
                        result.Add(new { field = f.Dimension, @operator = f.Operator, value = v });
                }
            }
            return result;
        }

        /// <summary>
        /// Converts state into a DashboardDto.
        /// </summary>
        public DashboardDto ToDashboardDto() => new DashboardDto {
            Id            = DatasetId,
            Title         = DatasetName,
            DataType      = DatasetType,
            DimensionList = DimensionList
        };
    }

    // ── State persistence ─────────────────────────────────────────────────────

    /// <summary>
    /// Stores / reads DrillState to and from Excel worksheet custom properties.
    /// Custom properties are saved inside the file and travel with it.
    /// </summary>
    public static class DrillStateManager {
        private const string PropFilters    = "CaptainFilters";
        private const string PropDimList    = "CaptainGroupBy";
        private const string PropDatasetId  = "CaptainDatasetId";
        private const string PropName       = "CaptainDatasetName";
        private const string PropType       = "CaptainDatasetType";

        /// <summary>
        /// Builds a fresh DrillState from whichever known properties exist and ignores all others;
        /// a missing property leaves that member at its default.
        /// </summary>
        public static DrillState ReadState(Worksheet sheet) {
            if (sheet == null) return null;
            var state = new DrillState();
            try {
                foreach (CustomProperty prop in sheet.CustomProperties) {
                    // A property whose value is null reads as an empty string.
                    string val = prop.Value?.ToString() ?? "";
                    switch (prop.Name) {
                        case PropDatasetId:
                            state.DatasetId = val;
                            break;
                        case PropName:
                            state.DatasetName = val;
                            break;
                        case PropType:
                            state.DatasetType = val;
                            break;
                        case PropDimList:
                            // The group-by list is split on commas, trimmed and stripped of empty
                            // entries, e.g. "Account, Entity,,Period" becomes Account, Entity,
                            // Period.
                            state.DimensionList = val
                                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                .Select(s => s.Trim()).ToList();
                            break;
                        case PropFilters:
                            // Malformed or null filter JSON yields an empty filter list instead of
                            // failing the whole read.
                            try {
                                state.Filters = JsonConvert.DeserializeObject<List<DrillFilter>>(val)
                                                ?? new List<DrillFilter>();
                            } catch {
                                state.Filters = new List<DrillFilter>();
                            }
                            break;
                    }
                }
            } catch { return null; }

            // A state counts as present if it has either a dataset id or a dataset type; a name
            // alone is not enough.
            return (string.IsNullOrEmpty(state.DatasetId) && string.IsNullOrEmpty(state.DatasetType))
                   ? null : state;
        }

        public static void WriteState(Worksheet sheet, DrillState state) {
            if (sheet == null || state == null) return;
            // Filters and dimensions are always written, even when empty, so saving a cleared
            // state overwrites older values.
            string filtersJson  = JsonConvert.SerializeObject(state.Filters ?? new List<DrillFilter>());
            // ReadState splits this back on commas, so a dimension name containing a comma would
            // come back as separate entries.
            string dimListStr   = string.Join(",", state.DimensionList ?? new List<string>());

            SetProp(sheet, PropFilters,   filtersJson);
            SetProp(sheet, PropDimList,   dimListStr);

            // Identity fields are written only when they have a value, so a blank field here
            // leaves the stored value from an earlier save untouched.
            if (!string.IsNullOrEmpty(state.DatasetId))
                SetProp(sheet, PropDatasetId, state.DatasetId);
            if (!string.IsNullOrEmpty(state.DatasetName))
                SetProp(sheet, PropName, state.DatasetName);
            if (!string.IsNullOrEmpty(state.DatasetType))
                SetProp(sheet, PropType, state.DatasetType);
        }

        /// <summary>Returns the column header string at 1-based colIndex, or empty string.</summary>
        public static string GetColumnHeader(Worksheet sheet, int colIndex) {
            try {
                // Reads row 1 of the given column; an empty cell or any COM error returns an empty
                // string.
                var c = sheet.Cells[1, colIndex] as Microsoft.Office.Interop.Excel.Range;
                return c?.Value2?.ToString() ?? string.Empty;
            } catch { return string.Empty; }
        }

        /// <summary>
        /// Updates the first property whose name matches exactly, with case mattering, or adds a
        /// new one; any error is swallowed, so a failed write has no visible effect.
        /// </summary>
        private static void SetProp(Worksheet sheet, string name, string value) {
            try {
                foreach (CustomProperty p in sheet.CustomProperties) {
                    if (p.Name == name) { p.Value = value; return; }
                }
                sheet.CustomProperties.Add(name, value);
            } catch { }
        }
    }
}
