/*
 * Searches the files of an extracted snapshot folder for text references to a variable name
 * written with a leading ampersand. Each matching file is labelled a data form, business rule,
 * member formula, report or dashboard, based on folder names in its path. The snapshot folder is
 * found from the host name captured at construction, falling back to the snapshot named
 * "CaptainEPM". One entry point runs five sequential scans for a single variable, while another
 * makes one parallel pass over the files for many variables at once. A static helper turns the
 * variable elements of a rule XML into JSON objects.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Captain_EPM_Addin.Core
{
    /// <summary>
    /// One hit: a type label, a display name (a file name or an XML name attribute) and a context
    /// string, which is a fixed phrase except for business rules, where it is a text snippet around
    /// the match.
    /// </summary>
    public class UsageReference
    {
        public string ArtifactType { get; set; }
        public string Name { get; set; }
        public string Context { get; set; }
    }

    public class SnapshotAnalyzer
    {
        /// <summary>
        /// Passed as the host argument to every snapshot path lookup made by the instance methods;
        /// set only in the constructor.
        /// </summary>
        private string _hostName;

        public SnapshotAnalyzer(EpmClient client)
        {
            // A null client or a null host name both yield the literal "UnknownEnv", so
            // construction never throws on a missing client.
            _hostName = client?.HostName ?? "UnknownEnv";
        }

        /// <summary>
        /// Runs the five scans one after another, each walking the whole folder tree again. Because
        /// the scans test different path words, one file can be reported by more than one scan, for
        /// example a form whose path also contains "Rules". No await suspends, so all the work runs
        /// on the caller's thread before the returned task completes.
        /// </summary>
        public async Task<List<UsageReference>> AnalyzeUsageAsync(string snapshotName, string variableName)
        {
            var results = new List<UsageReference>();
            // When the named snapshot has no extracted folder, the fixed "CaptainEPM" snapshot is
            // tried next; only when both lookups return null does the method throw.
            string extractedPath = SnapshotManager.GetExtractedPath(_hostName, snapshotName);
            
            if (extractedPath == null)
            {
                extractedPath = SnapshotManager.GetExtractedPath(_hostName, "CaptainEPM");
            }
            
            if (extractedPath == null)
            {
                throw new Exception("No snapshot available. Please click 'Sync Metadata' on the Ribbon first.");
            }

            try
            {
                // Normalises the search key, so "Year" and "&Year" both become "&Year". A null
                // name throws inside the try and surfaces as an "Analysis failed" exception.
                string search = variableName.StartsWith("&") ? variableName : "&" + variableName;

                // 1. Search Forms
                results.AddRange(AnalyzeForms(extractedPath, search));

                // 2. Search Rules
                results.AddRange(AnalyzeRules(extractedPath, search));

                // 3. Search Dimensions (Metadata)
                results.AddRange(AnalyzeDimensions(extractedPath, search));

                // 4. Search Reports
                results.AddRange(AnalyzeReports(extractedPath, search));

                // 5. Search Dashboards
                results.AddRange(AnalyzeDashboards(extractedPath, search));
            }
            catch (Exception ex)
            {
                // Only the message is kept; the original exception type, stack and inner exception
                // are not attached to the new exception.
                throw new Exception("Analysis failed: " + ex.Message);
            }

            return await Task.FromResult(results);
        }

        /// <summary>
        /// Makes one pass over the files for many variables at once and returns a list for every
        /// requested name, empty when nothing matches. Both dictionaries ignore case, so names
        /// differing only in case share one entry, keeping the casing of the first occurrence.
        /// </summary>
        public async Task<Dictionary<string, List<UsageReference>>> AnalyzeAllVariablesUsageAsync(string snapshotName, List<string> variables)
        {
            var results = new Dictionary<string, List<UsageReference>>(StringComparer.OrdinalIgnoreCase);
            var searchKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var v in variables)
            {
                results[v] = new List<UsageReference>();
                // Maps each caller name to its ampersand form, so results stay keyed by the name
                // the caller passed in.
                searchKeys[v] = v.StartsWith("&") ? v : "&" + v;
            }

            // Uses the same fallback as AnalyzeUsageAsync: the named snapshot first, then
            // "CaptainEPM".
            string extractedPath = SnapshotManager.GetExtractedPath(_hostName, snapshotName) ??
                                   SnapshotManager.GetExtractedPath(_hostName, "CaptainEPM");

            if (extractedPath == null)
            {
                throw new Exception("No snapshot available. Please click 'Sync Metadata' on the Ribbon first.");
            }

            try
            {
                // Only these four extensions are read. Unlike AnalyzeReports, report files with
                // other extensions are never seen here, and CSV dimension files are matched as
                // whole text rather than row by row.
                var files = Directory.GetFiles(extractedPath, "*.*", SearchOption.AllDirectories)
                                     .Where(f => f.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) ||
                                                 f.EndsWith(".csc", StringComparison.OrdinalIgnoreCase) ||
                                                 f.EndsWith(".rul", StringComparison.OrdinalIgnoreCase) ||
                                                 f.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                                     .ToList();

                // Files are processed concurrently. searchKeys is only read, while the shared
                // results dictionary and its lists are written under a lock.
                System.Threading.Tasks.Parallel.ForEach(files, file =>
                {
                    try
                    {
                        // Any read failure in this block is swallowed by the empty catch below, so
                        // one unreadable file drops only its own hits.
                        string text = File.ReadAllText(file);
                        string fileName = Path.GetFileNameWithoutExtension(file);
                        
                        // Determine artifact type
                        string type = "Unknown";
                        // The order of these tests sets the type, and the first match wins. Any
                        // path with a Form, Forms or Data Forms folder counts as a data form, so a
                        // file under a Rules folder whose path also has such a folder is typed as
                        // a form.
                        if (System.Text.RegularExpressions.Regex.IsMatch(file, @"[\\/](Data )?Forms?[\\/]", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) type = "Data Form";
                        else if (file.IndexOf("Rules", StringComparison.OrdinalIgnoreCase) >= 0 || 
                                 file.IndexOf("Calculation Manager", StringComparison.OrdinalIgnoreCase) >= 0) type = "Business Rule";
                        else if (file.IndexOf("Dimensions", StringComparison.OrdinalIgnoreCase) >= 0) type = "Member Formula";
                        else if (file.IndexOf("Reports", StringComparison.OrdinalIgnoreCase) >= 0) type = "Report";
                        else if (file.IndexOf("Dashboards", StringComparison.OrdinalIgnoreCase) >= 0) type = "Dashboard";

                        // The file has already been read at this point; files outside every known
                        // folder simply add nothing.
                        if (type == "Unknown") return;

                        foreach (var kvp in searchKeys)
                        {
                            string v = kvp.Value;
                            // Each key is tested both raw and with the ampersand written as an XML
                            // entity, so &Year also matches &amp;Year in exported XML.
                            string vEscaped = v.Replace("&", "&amp;");
                            // Each file is tested against every key, so one file can appear under
                            // several variables but at most once per variable.
                            if (text.IndexOf(v, StringComparison.OrdinalIgnoreCase) >= 0 || 
                                text.IndexOf(vEscaped, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                // Locking on the dictionary serialises all list appends across
                                // threads; List<T> is not safe for concurrent Add.
                                lock (results)
                                {
                                    results[kvp.Key].Add(new UsageReference
                                    {
                                        ArtifactType = type,
                                        Name = fileName,
                                        Context = "Referenced in definition"
                                    });
                                }
                            }
                        }
                    }
                    catch { }
                });
            }
            catch (Exception ex)
            {
                throw new Exception("Analysis failed: " + ex.Message);
            }

            // Entries within each list follow thread completion order, not file order, so the
            // order can differ between runs.
            return await Task.FromResult(results);
        }

        /// <summary>
        /// Reports at most one entry per matching XML file under a form folder. It uses the root
        /// element's name attribute when the text parses as XML, and the file name otherwise.
        /// </summary>
        private IEnumerable<UsageReference> AnalyzeForms(string rootPath, string variable)
        {
            var result = new List<UsageReference>();
            // Folder tests in this class look at the full path, root included, so a root path that
            // itself contains a folder word makes every file pass that test.
            var allFiles = Directory.GetFiles(rootPath, "*.xml", SearchOption.AllDirectories);
            
            foreach (var file in allFiles)
            {
                // Only the *.xml files from the line above are tested, and only those inside a
                // Form, Forms or Data Forms folder.
                if (System.Text.RegularExpressions.Regex.IsMatch(file, @"[\\/](Data )?Forms?[\\/]", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                {
                    // There is no try around this read, so an unreadable form file ends the whole
                    // AnalyzeUsageAsync call through its outer catch.
                    string text = File.ReadAllText(file);
                    // EPM XML Exports sometimes escape ampersands inside the generated script bodies
                    string escapedVariable = variable.Replace("&", "&amp;");
                    if (text.IndexOf(variable, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        text.IndexOf(escapedVariable, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        string formName = Path.GetFileNameWithoutExtension(file);
                        // Try to parse name attribute cleanly from root node
                        try {
                            // A parse failure or a missing name attribute leaves formName as the
                            // file name without extension.
                            var doc = XDocument.Parse(text);
                            var rootNode = doc.Root;
                            if (rootNode.Attribute("name") != null) {
                                formName = rootNode.Attribute("name").Value;
                            }
                        } catch { }

                        result.Add(new UsageReference
                        {
                            ArtifactType = "Data Form",
                            Name = formName,
                            Context = "Referenced in definition"
                        });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Scans .xml, .csc and .rul files whose path contains "Rules" or "Calculation Manager".
        /// Each hit carries a snippet of surrounding text instead of a fixed phrase.
        /// </summary>
        private IEnumerable<UsageReference> AnalyzeRules(string rootPath, string variable)
        {
            var result = new List<UsageReference>();
            var allFiles = Directory.GetFiles(rootPath, "*.*", SearchOption.AllDirectories)
                                    .Where(f => f.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) || 
                                                f.EndsWith(".csc", StringComparison.OrdinalIgnoreCase) || 
                                                f.EndsWith(".rul", StringComparison.OrdinalIgnoreCase));

            foreach (var file in allFiles)
            {
                if (file.IndexOf("Rules", StringComparison.OrdinalIgnoreCase) >= 0 || 
                    file.IndexOf("Calculation Manager", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // As in AnalyzeForms, a read failure here is not caught locally and aborts the
                    // whole sequential analysis.
                    string text = File.ReadAllText(file);
                    // As with forms and dashboards, the raw form and the form with the ampersand
                    // written as an XML entity are searched, and only the first match in each file
                    // is reported.
                    int matchIndex = text.IndexOf(variable, StringComparison.OrdinalIgnoreCase);
                    // The escaped form is searched only when the raw form is absent, so matchIndex
                    // points at whichever form was found first.
                    if (matchIndex < 0) matchIndex = text.IndexOf(variable.Replace("&", "&amp;"), StringComparison.OrdinalIgnoreCase);
                    if (matchIndex >= 0)
                    {
                        string ruleName = Path.GetFileNameWithoutExtension(file);
                        // The window starts up to 40 characters before the match and is at most
                        // 100 characters long. For a match at 500 in a 1000-character text, start
                        // is 460 and length is 100; for a match at 10 in a 60-character text,
                        // start is 0 and length is 60.
                        int start = Math.Max(0, matchIndex - 40);
                        int length = Math.Min(text.Length - start, 100);
                        // Line breaks are removed or flattened to spaces so the snippet shows on
                        // one line.
                        string snippet = "..." + text.Substring(start, length).Replace("\r", "").Replace("\n", " ") + "...";
                        
                        result.Add(new UsageReference
                        {
                            ArtifactType = "Business Rule",
                            Name = ruleName,
                            Context = snippet
                        });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// CSV files are checked row by row, and a hit names the member in the first column. XML
        /// files are checked as whole text, and a hit names the dimension file. Only the raw
        /// ampersand form is searched here, not the escaped one.
        /// </summary>
        private IEnumerable<UsageReference> AnalyzeDimensions(string rootPath, string variable)
        {
            var result = new List<UsageReference>();
            // Keys are "member|dimension", such as "Sales|Account", so a member repeated in one
            // CSV is reported once, while the same member in another dimension file is reported
            // again.
            var processedMembers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // All CSV files come before all XML files, which sets the order of the results.
            var allFiles = Directory.GetFiles(rootPath, "*.csv", SearchOption.AllDirectories)
                                    .Concat(Directory.GetFiles(rootPath, "*.xml", SearchOption.AllDirectories));

            foreach (var file in allFiles)
            {
                if (file.IndexOf("Dimensions", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string dimName = Path.GetFileNameWithoutExtension(file);
                    if (file.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                    {
                        // Read or parse errors in a CSV are swallowed, and the file contributes
                        // only the hits added before the failure.
                        try
                        {
                            string text = File.ReadAllText(file);
                            var records = ParseCsvRecords(text);
                            // An empty file or a file with only a header row has no members to
                            // test.
                            if (records.Count < 2) continue;

                            // First record is header; skip it.
                            for (int i = 1; i < records.Count; i++)
                            {
                                var fields = records[i];
                                // Rows with fewer than two fields have no column after the member
                                // name, so they cannot match.
                                if (fields.Count < 2) continue;
                                string memberName = fields[0].Trim();
                                if (string.IsNullOrEmpty(memberName)) continue;

                                // If any field from ordinal index 1 onwards contains the variable, it's a match.
                                bool isMatch = false;
                                // The member name column itself is excluded, so a member named
                                // like the variable is not reported.
                                for (int fi = 1; fi < fields.Count; fi++)
                                {
                                    if (fields[fi].IndexOf(variable, StringComparison.OrdinalIgnoreCase) >= 0)
                                    {
                                        isMatch = true;
                                        break;
                                    }
                                }

                                if (isMatch)
                                {
                                    string key = memberName + "|" + dimName;
                                    if (!processedMembers.Contains(key))
                                    {
                                        processedMembers.Add(key);
                                        result.Add(new UsageReference
                                        {
                                            ArtifactType = "Member Formula",
                                            Name = memberName + " (" + dimName + ")",
                                            Context = "Used in member formula"
                                        });
                                    }
                                }
                            }
                        }
                        catch { }
                    }
                    else
                    {
                        // XML dimension files are read without a try, so a read failure here
                        // propagates to the caller.
                        string text = File.ReadAllText(file);
                        if (text.IndexOf(variable, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            result.Add(new UsageReference
                            {
                                ArtifactType = "Member Formula",
                                Name = dimName + " (Dimension)",
                                Context = "Used in member formula or property"
                            });
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Splits CSV text into records of fields with a quote-aware state machine. Commas and
        /// newlines inside quotes stay in the field, and a doubled quote inside quotes becomes one
        /// quote. For example, a,"b,""c""" followed by a newline gives the fields a and b,"c".
        /// </summary>
        private List<List<string>> ParseCsvRecords(string text)
        {
            var records = new List<List<string>>();
            var currentRecord = new List<string>();
            var sb = new System.Text.StringBuilder();
            bool inQuotes = false;

            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (inQuotes)
                {
                    if (c == '\"')
                    {
                        // The look-ahead consumes the second quote with i++, so it is not seen
                        // again as a closing quote.
                        if (i + 1 < text.Length && text[i + 1] == '\"')
                        {
                            sb.Append('\"');
                            i++;
                        }
                        else
                        {
                            // Quoting only stops the literal mode; characters after the closing
                            // quote and before the next comma are appended to the same field.
                            inQuotes = false;
                        }
                    }
                    else
                    {
                        sb.Append(c);
                    }
                }
                else
                {
                    if (c == '\"')
                    {
                        // A quote opens quoted mode even in the middle of a field, and an unclosed
                        // quote puts the rest of the text into one field.
                        inQuotes = true;
                    }
                    else if (c == ',')
                    {
                        currentRecord.Add(sb.ToString());
                        sb.Clear();
                    }
                    else if (c == '\r')
                    {
                        // Skip carriage returns outside of quotes
                    }
                    else if (c == '\n')
                    {
                        // A newline ends both the current field and the record, so a blank line
                        // yields a record with one empty field.
                        currentRecord.Add(sb.ToString());
                        sb.Clear();
                        if (currentRecord.Count > 0) records.Add(currentRecord);
                        currentRecord = new List<string>();
                    }
                    else
                    {
                        sb.Append(c);
                    }
                }
            }

            // Flush last record
            currentRecord.Add(sb.ToString());
            if (currentRecord.Count > 0)
            {
                // Text ending in a newline leaves a single empty field here; dropping it keeps a
                // trailing newline from adding a record, and empty text returns no records.
                if (currentRecord.Count != 1 || !string.IsNullOrEmpty(currentRecord[0]))
                {
                    records.Add(currentRecord);
                }
            }

            return records;
        }

        /// <summary>
        /// Takes files of any extension whose path contains "Reports" and reports the file name
        /// only, with no XML parsing. Unreadable files are skipped through the empty catch.
        /// </summary>
        private IEnumerable<UsageReference> AnalyzeReports(string rootPath, string variable)
        {
            var result = new List<UsageReference>();
            var allFiles = Directory.GetFiles(rootPath, "*.*", SearchOption.AllDirectories)
                                    .Where(f => f.IndexOf("Reports", StringComparison.OrdinalIgnoreCase) >= 0);

            foreach (var file in allFiles)
            {
                try
                {
                    string text = File.ReadAllText(file);
                    // As for forms and dashboards, XML report definitions hold the ampersand
                    // escaped.
                    string escapedVariable = variable.Replace("&", "&amp;");
                    if (text.IndexOf(variable, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        text.IndexOf(escapedVariable, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        result.Add(new UsageReference
                        {
                            ArtifactType = "Report",
                            Name = Path.GetFileNameWithoutExtension(file),
                            Context = "Referenced in report definition"
                        });
                    }
                }
                catch { }
            }
            return result;
        }

        /// <summary>
        /// Checks XML files whose path contains "Dashboards". The name is taken from the root name
        /// attribute when parsing succeeds, and a read error skips just that file.
        /// </summary>
        private IEnumerable<UsageReference> AnalyzeDashboards(string rootPath, string variable)
        {
            var result = new List<UsageReference>();
            var allFiles = Directory.GetFiles(rootPath, "*.xml", SearchOption.AllDirectories)
                                    .Where(f => f.IndexOf("Dashboards", StringComparison.OrdinalIgnoreCase) >= 0);

            foreach (var file in allFiles)
            {
                try
                {
                    string text = File.ReadAllText(file);
                    string escapedVariable = variable.Replace("&", "&amp;");
                    if (text.IndexOf(variable, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        text.IndexOf(escapedVariable, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        string dashName = Path.GetFileNameWithoutExtension(file);
                        try {
                            var doc = XDocument.Parse(text);
                            if (doc.Root?.Attribute("name") != null) {
                                dashName = doc.Root.Attribute("name").Value;
                            }
                        } catch { }

                        result.Add(new UsageReference
                        {
                            ArtifactType = "Dashboard",
                            Name = dashName,
                            Context = "Referenced in dashboard settings or definition"
                        });
                    }
                }
                catch { }
            }
            return result;
        }

        /// <summary>
        /// Reads the variable elements of one rule's XML into JSON objects, using the caller's host
        /// name and always the "CaptainEPM" snapshot. It returns null when there is no snapshot
        /// folder, no matching file, no named variable, or any exception.
        /// </summary>
        public static JArray ExtractRtpFromSnapshot(string hostName, string ruleName)
        {
            try
            {
                string extractedPath = SnapshotManager.GetExtractedPath(hostName, "CaptainEPM");
                if (string.IsNullOrEmpty(extractedPath) || !Directory.Exists(extractedPath)) return null;

                // The rule name is used as a file name pattern, and only files under a
                // "Calculation Manager Rules" path qualify. When several match, the first one
                // GetFiles lists is used.
                var xmlFiles = Directory.GetFiles(extractedPath, ruleName + ".xml", SearchOption.AllDirectories)
                                        .Where(f => f.IndexOf("Calculation Manager Rules", StringComparison.OrdinalIgnoreCase) >= 0)
                                        .ToList();
                
                if (xmlFiles.Count == 0) return null;

                string xmlText = File.ReadAllText(xmlFiles[0]);
                var doc = XDocument.Parse(xmlText);
                
                var rtps = new JArray();
                foreach (var v in doc.Descendants("variable"))
                {
                    string rtpName = v.Attribute("name")?.Value ?? "";
                    // The prompt text comes from a child property element whose name attribute is
                    // prompt_text, and falls back to the variable name when that element is
                    // absent.
                    string promptText = v.Elements("property").FirstOrDefault(p => p.Attribute("name")?.Value == "prompt_text")?.Value ?? rtpName;
                    string value = v.Element("value")?.Value ?? "";
                    
                    // Variable elements without a name attribute are skipped, so they cannot
                    // produce objects with an empty name.
                    if (!string.IsNullOrEmpty(rtpName))
                    {
                        var rtpObj = new JObject();
                        rtpObj["name"] = rtpName;
                        rtpObj["promptText"] = promptText;
                        rtpObj["defaultValue"] = value;
                        // Every object gets the fixed type "string" and required true, whatever
                        // the XML says.
                        rtpObj["dataType"] = "string";
                        rtpObj["required"] = true;
                        rtps.Add(rtpObj);
                    }
                }
                
                // An empty array is turned into null, so callers test only for null.
                return rtps.Count > 0 ? rtps : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// The list properties start empty, so callers can add to them without a null check.
    /// </summary>
    public class FormAnalysisResult
    {
        public string Path { get; set; }
        public string Name { get; set; }
        public List<string> SetupVariables { get; set; } = new List<string>();
        public List<string> ActionMenus { get; set; } = new List<string>();
        public List<string> BusinessRules { get; set; } = new List<string>();
    }

    public class SmartListAnalysisResult
    {
        public string Name { get; set; }
        public List<string> Members { get; set; } = new List<string>();
    }

    public class ReportAnalysisResult
    {
        public string Path { get; set; }
        public string Name { get; set; }
    }

    public class DashboardAnalysisResult
    {
        public string Path { get; set; }
        public string Name { get; set; }
        public List<string> FormsUsed { get; set; } = new List<string>();
    }

    /// <summary>
    /// Unlike the classes above, these list properties have no initialiser and stay null until
    /// assigned.
    /// </summary>
    public class SnapshotAnalysisResult
    {
        public List<FormAnalysisResult> Forms { get; set; }
        public List<SmartListAnalysisResult> SmartLists { get; set; }
        public List<ReportAnalysisResult> Reports { get; set; }
        public List<DashboardAnalysisResult> Dashboards { get; set; }
    }
}
