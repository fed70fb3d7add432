/*
 * Serves parent, child, descendant and member-order lookups for dimension hierarchies read from
 * the CSV files of an extracted snapshot. The snapshot folder comes from SnapshotManager for the
 * given host; every public lookup first calls EnsureLoaded, which rebuilds the shared static maps
 * only when that folder differs from the one last loaded. Invalidate forgets the loaded folder, so
 * the next lookup reloads it. All dimension and member keys match ignoring case, and unknown
 * dimensions or members give empty results or null instead of errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Captain_EPM_Addin.Core {
    public static class HierarchyReader {
        /// <summary>
        /// Guards the check-and-load in EnsureLoaded, so only one thread rebuilds the maps at a
        /// time.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Folder the current maps were built from; null forces a reload on the next lookup.
        /// </summary>
        private static string _loadedSnapshotPath;
        /// <summary>
        /// Per dimension: member to its parent.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> _parentMap;
        /// <summary>
        /// Per dimension: parent to its children, in file order without duplicates.
        /// </summary>
        private static Dictionary<string, Dictionary<string, List<string>>> _childMap;
        /// <summary>
        /// Per dimension: every member in the order its row appears in the file.
        /// </summary>
        private static Dictionary<string, List<string>> _memberOrder;

        public static List<string> GetChildren(string hostName, string dimensionName, string memberName) {
            EnsureLoaded(hostName);
            Dictionary<string, List<string>> dimChildren;
            if (_childMap == null || !_childMap.TryGetValue(dimensionName, out dimChildren)) {
                return new List<string>();
            }
            List<string> list;
            if (!dimChildren.TryGetValue(memberName, out list)) {
                return new List<string>();
            }
            // Returns a copy, so callers can change the result without touching the cache.
            return new List<string>(list);
        }

        public static string GetParent(string hostName, string dimensionName, string memberName) {
            EnsureLoaded(hostName);
            Dictionary<string, string> dimMap;
            if (_parentMap == null || !_parentMap.TryGetValue(dimensionName, out dimMap)) {
                // Null means the dimension is unknown, or the member is unknown or has no parent,
                // as with a root.
                return null;
            }
            string parent;
            if (!dimMap.TryGetValue(memberName, out parent)) {
                return null;
            }
            return parent;
        }

        public static bool HasChildren(string hostName, string dimensionName, string memberName) {
            return GetChildren(hostName, dimensionName, memberName).Count > 0;
        }

        /// <summary>
        /// Walks breadth-first and leaves out the start member, e.g. A with children B and C, and B
        /// with child D, gives B, C, D.
        /// </summary>
        public static List<string> GetAllDescendants(string hostName, string dimensionName, string memberName) {
            EnsureLoaded(hostName);
            var result = new List<string>();
            var queue = new Queue<string>();
            queue.Enqueue(memberName);

            while (queue.Count > 0) {
                string current = queue.Dequeue();
                // Each step goes through GetChildren, which re-checks the snapshot path before
                // every lookup.
                var children = GetChildren(hostName, dimensionName, current);
                foreach (var child in children) {
                    result.Add(child);
                    queue.Enqueue(child);
                }
            }
            return result;
        }

        /// <summary>
        /// Dimension names are the keys of the member-order map, so only dimensions whose file had
        /// at least one member are listed.
        /// </summary>
        public static List<string> GetDimensionNames(string hostName) {
            EnsureLoaded(hostName);
            var names = _memberOrder?.Keys.ToList();
            return names ?? new List<string>();
        }

        public static List<string> GetAllMembers(string hostName, string dimensionName) {
            EnsureLoaded(hostName);
            List<string> members;
            if (_memberOrder == null || !_memberOrder.TryGetValue(dimensionName, out members)) {
                return new List<string>();
            }
            return new List<string>(members);
        }

        public static void Invalidate() {
            lock (_lock) {
                _loadedSnapshotPath = null;
            }
        }

        private static void EnsureLoaded(string hostName) {
            string snapshotPath = SnapshotManager.GetExtractedPath(hostName, "CaptainEPM");
            // With no extracted snapshot, nothing is loaded, and lookups use whatever maps were
            // loaded before, or none.
            if (snapshotPath == null) {
                return;
            }

            lock (_lock) {
                // Compared by path string only, so changed files under the same path are not
                // re-read until Invalidate is called.
                if (_loadedSnapshotPath == snapshotPath) {
                    return;
                }
                LoadFromPath(snapshotPath);
                // Recorded only after a successful load; if parsing throws, the path stays unset
                // and the next lookup tries again.
                _loadedSnapshotPath = snapshotPath;
            }
        }

        /// <summary>
        /// Builds the new maps in locals and assigns them only at the end, so a parse failure
        /// leaves the previous maps in place.
        /// </summary>
        private static void LoadFromPath(string snapshotPath) {
            var newParentMap = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            var newChildMap = new Dictionary<string, Dictionary<string, List<string>>>(StringComparer.OrdinalIgnoreCase);
            var newMemberOrder = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            // Takes every CSV under the folder and its subfolders whose full path contains
            // "Dimensions" in any case.
            var dimensionFiles = Directory.GetFiles(snapshotPath, "*.csv", SearchOption.AllDirectories)
                                          .Where(f => f.IndexOf("Dimensions", StringComparison.OrdinalIgnoreCase) >= 0);

            foreach (var file in dimensionFiles) {
                // The dimension name is the file name without its extension, so two files with the
                // same name in different folders overwrite each other, and the one read last wins.
                string dimName = Path.GetFileNameWithoutExtension(file);
                ParseDimensionCsv(file, dimName, newParentMap, newChildMap, newMemberOrder);
            }

            _parentMap = newParentMap;
            _childMap = newChildMap;
            _memberOrder = newMemberOrder;
        }

        private static void ParseDimensionCsv(
            string filePath,
            string dimName,
            Dictionary<string, Dictionary<string, string>> parentMap,
            Dictionary<string, Dictionary<string, List<string>>> childMap,
            Dictionary<string, List<string>> memberOrder) {

            string[] lines = File.ReadAllLines(filePath, Encoding.UTF8);
            // A file with only a header row, or no rows at all, adds nothing for this dimension.
            if (lines.Length < 2) {
                return;
            }

            var header = SplitCsvLine(lines[0]);
            int parentColumn = -1;

            // Look for "Parent" or "Parent Member" column
            for (int i = 0; i < header.Count; i++) {
                string colName = header[i].Trim().Trim('"');
                if (colName.Equals("Parent", StringComparison.OrdinalIgnoreCase) ||
                    colName.Equals("Parent Member", StringComparison.OrdinalIgnoreCase)) {
                    parentColumn = i;
                    break;
                }
            }

            // HFM standard: column 0 = Member, column 1 = Parent
            if (parentColumn == -1) {
                // The member itself is always read from column 0, whatever the header says.
                parentColumn = 1;
            }

            var dimParentMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var dimChildMap = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var dimOrder = new List<string>();

            for (int rowIdx = 1; rowIdx < lines.Length; rowIdx++) {
                var line = lines[rowIdx];
                if (string.IsNullOrWhiteSpace(line)) continue;

                var row = SplitCsvLine(line);
                if (row.Count < 1) continue;

                string member = row[0].Trim().Trim('"');
                if (string.IsNullOrEmpty(member)) continue;

                // Every non-empty member is kept in order, including roots with no parent.
                dimOrder.Add(member);

                // A row shorter than the parent column is treated as having no parent.
                string parent = parentColumn < row.Count ? row[parentColumn].Trim().Trim('"') : string.Empty;
                
                if (!string.IsNullOrEmpty(parent)) {
                    // If a member appears more than once, the parent on its last row wins here,
                    // while it stays listed under each parent it had.
                    dimParentMap[member] = parent;

                    if (!dimChildMap.ContainsKey(parent)) {
                        dimChildMap[parent] = new List<string>();
                    }
                    // Repeated parent-child pairs are added once, ignoring case.
                    if (!dimChildMap[parent].Contains(member, StringComparer.OrdinalIgnoreCase)) {
                        dimChildMap[parent].Add(member);
                    }
                }
            }

            // A dimension is registered only if at least one member was read.
            if (dimOrder.Count > 0) {
                parentMap[dimName] = dimParentMap;
                childMap[dimName] = dimChildMap;
                memberOrder[dimName] = dimOrder;
            }
        }

        /// <summary>
        /// Splits one CSV line and removes the quote characters, e.g. Sales,"Total, All" gives
        /// Sales and Total, All; a comma counts as a separator only outside quotes.
        /// </summary>
        internal static List<string> SplitCsvLine(string line) {
            var result = new List<string>();
            var sb = new StringBuilder();
            bool inQuotes = false;

            for (int i = 0; i < line.Length; i++) {
                char c = line[i];

                if (inQuotes) {
                    if (c == '"') {
                        // Handle escaped quotes ("")
                        if (i + 1 < line.Length && line[i + 1] == '"') {
                            sb.Append('"');
                            i++;
                        }
                        else {
                            inQuotes = false;
                        }
                    }
                    else {
                        sb.Append(c);
                    }
                }
                else {
                    if (c == '"') {
                        inQuotes = true;
                    }
                    else if (c == ',') {
                        result.Add(sb.ToString());
                        sb.Clear();
                    }
                    else {
                        sb.Append(c);
                    }
                }
            }

            // The last field is always added, so "a,b," gives three fields with the last one
            // empty, and an empty line gives one empty field.
            result.Add(sb.ToString());
            return result;
        }
    }
}
