/*
 * Builds an inventory of forms, smart lists, reports and dashboards from a snapshot already
 * extracted to disk, found through SnapshotManager.GetExtractedPath. The work runs on a
 * thread-pool task, and files are chosen by substrings of their full paths, so folder names decide
 * a file's category. Each category is gathered in its own try block, so an exception in one leaves
 * that list empty or partial while the others still fill. The parsers return null or skip a file
 * on a parse error, so the only error the caller sees is a missing snapshot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Text.RegularExpressions;

namespace Captain_EPM_Addin.Core
{
    public class ObjectAnalyzer
    {
        /// <summary>
        /// Throws when no extraction folder exists for the host and snapshot name;
        /// SnapshotManager.SyncAsync must have run first.
        /// </summary>
        public async Task<SnapshotAnalysisResult> AnalyzeSnapshotAsync(string hostName, string snapshotName = "CaptainEPM")
        {
            return await Task.Run(() =>
            {
                var result = new SnapshotAnalysisResult
                {
                    Forms = new List<FormAnalysisResult>(),
                    SmartLists = new List<SmartListAnalysisResult>(),
                    Reports = new List<ReportAnalysisResult>(),
                    Dashboards = new List<DashboardAnalysisResult>()
                };

                string extractedPath = SnapshotManager.GetExtractedPath(hostName, snapshotName);
                if (extractedPath == null)
                {
                    throw new Exception("Snapshot not found. Please sync metadata first.");
                }

                // 1. Analyze Forms (supports both "Data Forms" and standard "Forms" folders)
                try
                {
                    // Any path containing "Forms" anywhere, in a folder or file name, qualifies,
                    // and files ending in Listing.xml are dropped. A file that fails to load is
                    // skipped because ParseForm returns null.
                    var formFiles = Directory.GetFiles(extractedPath, "*.xml", SearchOption.AllDirectories)
                        .Where(f => f.IndexOf("Data Forms", StringComparison.OrdinalIgnoreCase) >= 0 || 
                                    f.IndexOf("Forms", StringComparison.OrdinalIgnoreCase) >= 0)
                        .Where(f => !f.EndsWith("Listing.xml", StringComparison.OrdinalIgnoreCase)); // Exclude listing files
                    
                    foreach (var file in formFiles)
                    {
                        var formObj = ParseForm(file, extractedPath);
                        if (formObj != null) result.Forms.Add(formObj);
                    }
                }
                catch (Exception) { }

                // 2. Analyze SmartLists (CSV exports)
                try
                {
                    // Only CSV files under a path containing "Smart Lists" are read, and each file
                    // yields at most one smart list.
                    var csvFiles = Directory.GetFiles(extractedPath, "*.csv", SearchOption.AllDirectories)
                        .Where(f => f.IndexOf("Smart Lists", StringComparison.OrdinalIgnoreCase) >= 0);
                    
                    foreach (var file in csvFiles)
                    {
                        var sl = ParseSmartListCsv(file);
                        if (sl != null) result.SmartLists.Add(sl);
                    }
                }
                catch (Exception) { }

                // 3. Analyze Reports
                try
                {
                    var reportFiles = Directory.GetFiles(extractedPath, "*.xml", SearchOption.AllDirectories)
                        .Where(f => f.IndexOf("Reports", StringComparison.OrdinalIgnoreCase) >= 0 && 
                                    f.IndexOf("Smart Lists", StringComparison.OrdinalIgnoreCase) != f.IndexOf("Reports", StringComparison.OrdinalIgnoreCase));
                    
                    foreach (var file in reportFiles)
                    {
                        // Reports are recorded by location only, without parsing. The path is made
                        // relative by cutting the root prefix and trimming separators: a file at
                        // root\Reports\A.xml gives Path "Reports\A.xml" and Name "A".
                        result.Reports.Add(new ReportAnalysisResult
                        {
                            Path = file.Substring(extractedPath.Length).Trim('\\', '/'),
                            Name = Path.GetFileNameWithoutExtension(file)
                        });
                    }
                }
                catch (Exception) { }

                // 4. Analyze Dashboards
                try
                {
                    // AnalyzeDashboards lists files outside its per-file try, so a directory error
                    // there lands in this catch and leaves Dashboards empty.
                    result.Dashboards.AddRange(AnalyzeDashboards(extractedPath));
                }
                catch (Exception) { }

                return result;
            });
        }

        /// <summary>
        /// Returns null when the XML cannot be loaded, has no root, or any later step throws. The
        /// file is read twice: once as an XDocument for element queries, and once as raw text for
        /// the setup-variable patterns.
        /// </summary>
        private FormAnalysisResult ParseForm(string filePath, string rootPath)
        {
            try
            {
                var doc = XDocument.Load(filePath);
                string relPath = filePath.Substring(rootPath.Length).Trim('\\', '/');
                var rootNode = doc.Root;
                if (rootNode == null) return null;

                // The root's name attribute wins; without it, the file name minus its extension is
                // used.
                string name = rootNode.Attribute("name")?.Value ?? Path.GetFileNameWithoutExtension(filePath);
                var form = new FormAnalysisResult { Path = relPath, Name = name };

                // Read the raw XML text
                string rawXml = File.ReadAllText(filePath);

                // Use Regex parsing to capture Setup Variables (&variable)
                var rxAmp = new Regex(@"&amp;([a-zA-Z_][a-zA-Z0-9_]*)");
                // The raw text is scanned rather than the parsed tree, because attribute values
                // decode &amp;x to &x. In the file an ampersand appears as "&amp;Var", and this
                // match records it as "&Var".
                foreach (Match m in rxAmp.Matches(rawXml))
                {
                    string val = "&" + m.Groups[1].Value;
                    // Duplicates are dropped by case-sensitive comparison, so &Var and &VAR are
                    // both kept, in order of first appearance.
                    if (!form.SetupVariables.Contains(val)) form.SetupVariables.Add(val);
                }

                // Alternative: catch unencoded raw setup variables
                var rxRaw = new Regex(@"(?<![a-zA-Z])&([a-zA-Z_][a-zA-Z0-9_]*)");
                // This pattern also hits the "&amp" inside an encoded "&amp;Var". That hit is
                // dropped by the entity check below, so the variable is recorded only once. The
                // lookbehind skips an ampersand that directly follows a letter.
                foreach (Match m in rxRaw.Matches(rawXml))
                {
                    string val = "&" + m.Groups[1].Value;
                    string fullMatch = m.Value;
                    // exclude entities
                    if (!fullMatch.Equals("&amp", StringComparison.OrdinalIgnoreCase) && 
                        !fullMatch.Equals("&lt", StringComparison.OrdinalIgnoreCase) && 
                        !fullMatch.Equals("&gt", StringComparison.OrdinalIgnoreCase) && 
                        !fullMatch.Equals("&quot", StringComparison.OrdinalIgnoreCase) && 
                        !fullMatch.Equals("&apos", StringComparison.OrdinalIgnoreCase) && 
                        !form.SetupVariables.Contains(val))
                    {
                        form.SetupVariables.Add(val);
                    }
                }

                // Parse ContextMenus (ActionMenus)
                foreach (var cm in doc.Descendants().Where(e => e.Name.LocalName.Equals("contextMenu", StringComparison.OrdinalIgnoreCase)))
                {
                    // Only the direct menu children of a contextMenu element are read, using their
                    // trimmed text content.
                    foreach (var menu in cm.Elements().Where(e => e.Name.LocalName.Equals("menu", StringComparison.OrdinalIgnoreCase)))
                    {
                        string menuVal = menu.Value?.Trim();
                        if (!string.IsNullOrEmpty(menuVal) && !form.ActionMenus.Contains(menuVal))
                        {
                            form.ActionMenus.Add(menuVal);
                        }
                    }
                }

                // Parse standard standalone ActionMenus
                foreach (var am in doc.Descendants().Where(e => e.Name.LocalName.IndexOf("actionmenu", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    // Any element whose local name contains "actionmenu", in any case, adds its
                    // name attribute. These share the ActionMenus list and its duplicate check
                    // with the context-menu entries.
                    string actionVal = am.Attribute("name")?.Value;
                    if (!string.IsNullOrEmpty(actionVal) && !form.ActionMenus.Contains(actionVal))
                    {
                        form.ActionMenus.Add(actionVal);
                    }
                }

                // Parse Business Rules
                foreach (var br in doc.Descendants().Where(e => e.Name.LocalName.IndexOf("businessrule", StringComparison.OrdinalIgnoreCase) >= 0 || 
                                                               e.Name.LocalName.IndexOf("rule", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    // The element filter accepts any local name containing "rule", so every such
                    // element with a name attribute counts. The names CURRENCY and DEFAULT are
                    // left out, ignoring case.
                    string ruleVal = br.Attribute("name")?.Value;
                    if (!string.IsNullOrEmpty(ruleVal) && !ruleVal.Equals("CURRENCY", StringComparison.OrdinalIgnoreCase) && 
                        !ruleVal.Equals("DEFAULT", StringComparison.OrdinalIgnoreCase) && !form.BusinessRules.Contains(ruleVal))
                    {
                        form.BusinessRules.Add(ruleVal);
                    }
                }

                return form;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns null when the file has fewer than two lines, has no header containing "SmartList
        /// Name", or a read fails. Headers are matched by substring, so surrounding spaces or
        /// longer header text still match.
        /// </summary>
        private SmartListAnalysisResult ParseSmartListCsv(string filePath)
        {
            try
            {
                string[] lines = File.ReadAllLines(filePath);
                if (lines.Length < 2) return null;

                // Read headers
                var headers = lines[0].Split(',');
                int smartListIdx = Array.FindIndex(headers, h => h.IndexOf("SmartList Name", StringComparison.OrdinalIgnoreCase) >= 0);
                int entryNameIdx = Array.FindIndex(headers, h => h.IndexOf("Entry Name", StringComparison.OrdinalIgnoreCase) >= 0);
                int entryLabelIdx = Array.FindIndex(headers, h => h.IndexOf("Entry Label", StringComparison.OrdinalIgnoreCase) >= 0);
                int memberSelectionIdx = Array.FindIndex(headers, h => h.IndexOf("Member Selection", StringComparison.OrdinalIgnoreCase) >= 0);

                if (smartListIdx < 0) return null;

                var sl = new SmartListAnalysisResult();
                // The smart list name comes from the first data row; if that row has too few
                // columns, the file name is used instead.
                var line2 = ParseCsvLine(lines[1]);
                if (line2.Count > smartListIdx)
                {
                    sl.Name = line2[smartListIdx];
                }
                else
                {
                    sl.Name = Path.GetFileNameWithoutExtension(filePath);
                }

                // Parse lines
                for (int i = 1; i < lines.Length; i++)
                {
                    // Each data row, including the first, yields at most one member: Entry Label
                    // if it is not blank, else Entry Name, else Member Selection. With headers
                    // "SmartList Name,Entry Name,Entry Label", the row "Risk,LOW,Low Risk" adds
                    // "Low Risk" and the row "Risk,LOW," adds "LOW".
                    var cols = ParseCsvLine(lines[i]);
                    string entryVal = null;

                    if (entryLabelIdx >= 0 && cols.Count > entryLabelIdx && !string.IsNullOrWhiteSpace(cols[entryLabelIdx]))
                    {
                        entryVal = cols[entryLabelIdx];
                    }
                    else if (entryNameIdx >= 0 && cols.Count > entryNameIdx && !string.IsNullOrWhiteSpace(cols[entryNameIdx]))
                    {
                        entryVal = cols[entryNameIdx];
                    }

                    // Fall back to the member selection when no entry label or name is present
                    if (string.IsNullOrEmpty(entryVal) && memberSelectionIdx >= 0 && cols.Count > memberSelectionIdx && !string.IsNullOrWhiteSpace(cols[memberSelectionIdx]))
                    {
                        string ms = cols[memberSelectionIdx];
                        entryVal = ms;
                    }

                    // Rows that yield no value are skipped, and repeats are kept once, in file
                    // order.
                    if (!string.IsNullOrEmpty(entryVal) && !sl.Members.Contains(entryVal))
                    {
                        sl.Members.Add(entryVal);
                    }
                }

                return sl;
            }
            catch { return null; }
        }

        /// <summary>
        /// Splits on every comma and trims each field, so "A, B ,C" gives A, B and C.
        /// </summary>
        private List<string> ParseCsvLine(string line)
        {
            // A simple, fast split that handles basic commas
            return line.Split(',').Select(s => s.Trim()).ToList();
        }

        private List<SmartListAnalysisResult> AnalyzeSmartListsXml(string rootPath)
        {
            return new List<SmartListAnalysisResult>();
        }

        private List<ReportAnalysisResult> AnalyzeReports(string rootPath)
        {
            return new List<ReportAnalysisResult>();
        }

        /// <summary>
        /// Scans XML files under any path containing "Dashboards", keeps those whose root marks
        /// them as a dashboard, and lists the forms each one references. A file that fails to load
        /// or parse is skipped.
        /// </summary>
        private List<DashboardAnalysisResult> AnalyzeDashboards(string rootPath)
        {
            var list = new List<DashboardAnalysisResult>();
            var dashboardFiles = Directory.GetFiles(rootPath, "*.xml", SearchOption.AllDirectories)
                                 .Where(f => f.IndexOf("Dashboards", StringComparison.OrdinalIgnoreCase) >= 0);
            
            foreach (var file in dashboardFiles)
            {
                try
                {
                    var doc = XDocument.Load(file);
                    var root = doc.Root;
                    
                    bool isDashboard = false;
                    if (root != null)
                    {
                        // A root whose local name contains "Dashboard" or "Page" counts, as does a
                        // root named form that carries dashboard="true".
                        if (root.Name.LocalName.IndexOf("Dashboard", StringComparison.OrdinalIgnoreCase) >= 0 || 
                            root.Name.LocalName.IndexOf("Page", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            isDashboard = true;
                        }
                        else if (root.Name.LocalName.Equals("form", StringComparison.OrdinalIgnoreCase))
                        {
                            var dbAttr = root.Attribute("dashboard");
                            if (dbAttr != null && "true".Equals(dbAttr.Value, StringComparison.OrdinalIgnoreCase))
                            {
                                isDashboard = true;
                            }
                        }
                    }

                    if (isDashboard)
                    {
                        var dash = new DashboardAnalysisResult
                        {
                            Path = file.Substring(rootPath.Length).Trim('\\', '/'),
                            Name = root.Attribute("name")?.Value ?? Path.GetFileNameWithoutExtension(file)
                        };
                        
                        // Forms come from two sources: elements whose name contains "Artifact"
                        // with type Form or Data Form, and elements named exactly Form.
                        // Descendants leaves out the root, so a form root does not list itself.
                        var artifacts = doc.Descendants().Where(e => e.Name.LocalName.IndexOf("Artifact", StringComparison.OrdinalIgnoreCase) >= 0);
                        foreach (var artifact in artifacts)
                        {
                            var type = artifact.Attribute("type")?.Value;
                            var fname = artifact.Attribute("name")?.Value;
                            if ("Form".Equals(type, StringComparison.OrdinalIgnoreCase) || "Data Form".Equals(type, StringComparison.OrdinalIgnoreCase))
                            {
                                if (!string.IsNullOrEmpty(fname) && !dash.FormsUsed.Contains(fname))
                                {
                                    dash.FormsUsed.Add(fname);
                                }
                            }
                        }

                        var forms = doc.Descendants().Where(e => e.Name.LocalName.Equals("Form", StringComparison.OrdinalIgnoreCase));
                        foreach (var f in forms)
                        {
                            var fname = f.Attribute("name")?.Value;
                            // Both sources share one case-sensitive duplicate check, so a form
                            // referenced both ways appears once.
                            if (!string.IsNullOrEmpty(fname) && !dash.FormsUsed.Contains(fname))
                            {
                                dash.FormsUsed.Add(fname);
                            }
                        }

                        list.Add(dash);
                    }
                }
                catch { }
            }
            return list;
        }
    }
}
