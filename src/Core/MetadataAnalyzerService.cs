/*
 * Builds Markdown analysis reports for an application from three sources: the metadata cache held
 * by MetadataService, files under a locally extracted snapshot folder located through
 * SnapshotManager, and local activity-report data from ActivityReportService. The metadata,
 * configuration and trend reports turn their source into a text payload and send it to LlmClient
 * with a fixed system prompt, using the provider and model from application settings; the model's
 * reply is returned as the report. Navigation flows and task lists are never sent to the model:
 * their XML is walked recursively and written out directly as Markdown outlines.
 * AnalyzeConsolidatedAsync runs four of these in sequence and joins their output, turning each
 * failure into an inline note.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Captain_EPM_Addin.Properties;

namespace Captain_EPM_Addin.Core
{
    public class MetadataAnalyzerService
    {
        /// <summary>
        /// Used only by the three methods that send a payload to the model; the outline-rendering
        /// methods never touch it.
        /// </summary>
        private readonly LlmClient _llmClient;
        /// <summary>
        /// Supplies both the cached outline metadata and, through Client?.HostName, the host name
        /// that selects which extracted snapshot folder is read. A null Client passes null as the
        /// host.
        /// </summary>
        private readonly MetadataService _metadataService;

        public MetadataAnalyzerService(LlmClient llmClient, MetadataService metadataService)
        {
            _llmClient = llmClient;
            _metadataService = metadataService;
        }

        /// <summary>
        /// Reads only the cache, so metadata must have been refreshed earlier; with no cache it
        /// throws before any model call. Provider and model are read from settings on each call, so
        /// changing them applies to the next report without rebuilding the service.
        /// </summary>
        public async Task<string> AnalyzeMetadataAsync(string appName)
        {
            var metadata = _metadataService.GetCachedMetadata();
            if (metadata == null)
            {
                throw new Exception("No metadata cached. Please refresh metadata first using the main Captain EPM panel.");
            }

            var payload = ConstructPayload(metadata);
            var systemPrompt = GetSystemPrompt();

            var provider = Settings.Default.AiProvider;
            var model = Settings.Default.AiModel;

            var report = await _llmClient.SendMessageAsync(provider, model, payload, systemPrompt);
            
            return report;
        }

        /// <summary>
        /// Flattens the outline into a header line per dimension and one line per member, adding
        /// each attribute only when it is set. For example, member Sales with parent Total, storage
        /// Store and two-pass on becomes " - Name: Sales, Parent: Total, Storage: Store, TwoPass:
        /// Yes". A formula is reported only as "Formula: Yes" and its text is never included. No
        /// size cap is applied here, unlike the configuration and trend payloads.
        /// </summary>
        private string ConstructPayload(ApplicationMetadata metadata)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Application: {metadata.AppName}");
            // This is the local time of the machine running the add-in.
            sb.AppendLine($"Analyzed On: {DateTime.Now}");
            sb.AppendLine();

            foreach (var dim in metadata.Dimensions)
            {
                sb.AppendLine($"Dimension: {dim.Name}");
                foreach (var member in dim.Members)
                {
                    var memberInfo = $"Name: {member.Name}";
                    if (!string.IsNullOrEmpty(member.Parent)) memberInfo += $", Parent: {member.Parent}";
                    if (!string.IsNullOrEmpty(member.DataStorage)) memberInfo += $", Storage: {member.DataStorage}";
                    if (member.TwoPassCalculation) memberInfo += $", TwoPass: Yes";
                    if (!string.IsNullOrEmpty(member.DataType)) memberInfo += $", DataType: {member.DataType}";
                    if (!string.IsNullOrEmpty(member.Formula)) memberInfo += $", Formula: Yes";
                    
                    sb.AppendLine($" - {memberInfo}");
                }
                sb.AppendLine();
            }

            return sb.ToString();
        }

        /// <summary>
        /// Fixed instructions sent as the system message. The reply it asks for is returned by
        /// AnalyzeMetadataAsync as-is, with no check on its format.
        /// </summary>
        private string GetSystemPrompt()
        {
            return @"You are an Expert shaolin in Oracle EPM Essbase member formulas, Essbase dimension design, best practices, and performance. Your task is to analyze the provided application metadata and generate a comprehensive, highly analytical report with findings and recommendations based on Oracle EPM Database Design Best Practices.

Focus your analysis on the following key areas and rules:
1. Data Storage Optimization: Evaluate the appropriate use of 'Store', 'Dynamic Calc', and 'Shared' based on member hierarchy levels. EXPLICITLY explain the performance benefits of your recommendations (e.g., how tagging a member 'Dynamic Calc' saves data block size on disk versus calculation overhead upon querying, or why 'Store' prevents runtime bloat).
2. Two-Pass Calculations: Verify that ratios, percentages, and complex calculated members (like Margin %) have Two-Pass Calculation enabled.
3. Hour-Glass Dimension Ordering: Evaluate dimension order using the hour-glass methodology (Dense to Sparse or vice versa). CRITICAL RULE: In Oracle Essbase BSO cubes, 'Account' and 'Period' dimensions are virtually always Dense, while custom dimensions (Product, Entity) are usually Sparse. Ensure your analysis correctly classes these accurately without hallucinating them as Sparse.
4. Outline Warnings (CRITICAL):
    - Identify 'Level 0 Members Tagged as Dynamic Calc but without a Formula'.
    - Identify 'Dynamic Calc Members with Formula AND Aggregating Children' (double calculation overhead).
5. Formula Syntax Errors vs Member Formulas: Make a clear distinction. Missing parents in IF/ENDIF statements apply to Calculation Manager Business Rules, NOT Member Formulas. Do not criticize Member Formulas for lacking structural parent assignments that belong to scripts.
6. Consolidation Operators / Data Types: Members with Data Type SmartList, Date, Text, and Percentage should use 'Never' consolidation.

Your output MUST be a well-structured, professional Markdown document containing:
- Executive Summary
- Outline Warnings (Highlighting critical misconfigurations)
- Dimension-by-Dimension Analysis
- Specific Best Practice Recommendations

Do not output anything besides the Markdown report. Make sure you are processing and analyzing the metadata correctly.";
        }

        /// <summary>
        /// File scanning and reading are synchronous, so the whole body runs inside Task.Run; the
        /// async lambda lets the model call be awaited inside it. A missing snapshot for the
        /// current host throws, but a snapshot without the properties folder returns a Markdown
        /// note instead of throwing.
        /// </summary>
        public async Task<string> AnalyzeConfigurationsAsync()
        {
            return await Task.Run(async () =>
            {
                var snapshotFolder = SnapshotManager.GetExtractedPath(_metadataService.Client?.HostName, "CaptainEPM");
                if (snapshotFolder == null) throw new Exception("No snapshot synced. Please sync metadata first.");

                string configsPath = null;
                // Every directory named resource at any depth is a candidate. The first one found
                // that holds Configuration/Properties is used, so if several qualify only one is
                // read.
                foreach (var dir in System.IO.Directory.GetDirectories(snapshotFolder, "resource", System.IO.SearchOption.AllDirectories))
                {
                    var candidate = System.IO.Path.Combine(dir, "Configuration", "Properties");
                    if (System.IO.Directory.Exists(candidate)) 
                    {
                        configsPath = candidate;
                        break;
                    }
                }

                if (configsPath == null) return "### Configuration Properties\n\nNo `Configuration/Properties` folder found in the snapshot. This snapshot may not contain Application Properties.";

                var sb = new System.Text.StringBuilder();
                sb.AppendLine("## Application Configuration Properties");

                // Keeps .xml and .xpad files from all subfolders; the extension test ignores case,
                // so FILE.XML also counts.
                var files = System.IO.Directory.GetFiles(configsPath, "*.*", System.IO.SearchOption.AllDirectories)
                    .Where(f => f.EndsWith(".xml", System.StringComparison.OrdinalIgnoreCase) || f.EndsWith(".xpad", System.StringComparison.OrdinalIgnoreCase)).ToList();

                foreach (var file in files)
                {
                    sb.AppendLine($"### {System.IO.Path.GetFileName(file)}");
                    // A failed read becomes a note under that file's heading and the loop carries
                    // on, so one unreadable file does not lose the others.
                    try
                    {
                        var txt = System.IO.File.ReadAllText(file);
                        sb.AppendLine($"```xml\n{txt}\n```\n");
                    }
                    catch { sb.AppendLine("*(Could not read file)*\n"); }
                }

                var payload = sb.ToString();
                // Keeps the prompt bounded. A 30,000-character payload is cut to its first 25,000
                // characters plus a truncation marker, so files near the end may be cut
                // mid-content or dropped entirely.
                if (payload.Length > 25000) payload = payload.Substring(0, 25000) + "\n\n...(truncated)";

                var sysPrompt = "You are an EPM Architect. Analyze these application configuration properties and output a clean Markdown summary highlighting key features, Governor Limits, Application types, or custom active configurations.";
                
                string provider = Captain_EPM_Addin.Properties.Settings.Default.AiProvider;
                string model = Captain_EPM_Addin.Properties.Settings.Default.AiModel;
                
                return await _llmClient.SendMessageAsync(provider, model, payload, sysPrompt);
            });
        }

        /// <summary>
        /// Does no analysis: it returns a fixed marker string at once, without reading metadata,
        /// the snapshot or the model.
        /// </summary>
        public async Task<string> AnalyzeObjectsAsync()
        {
            return await Task.FromResult("OBJECT_EXPORT_TRIGGERED");
        }

        /// <summary>
        /// Builds its Markdown locally from the snapshot; nothing is sent to the model and no size
        /// cap applies. It throws when no snapshot is synced and returns a note when the flows
        /// folder is absent.
        /// </summary>
        public async Task<string> AnalyzeNavigationFlowsAsync()
        {
            return await Task.Run(() =>
            {
                var snapshotFolder = SnapshotManager.GetExtractedPath(_metadataService.Client?.HostName, "CaptainEPM");
                if (snapshotFolder == null) throw new Exception("No snapshot synced.");

                string flowsPath = null;
                // Uses the same first-match search as the configuration report, here looking for
                // Global Artifacts/Navigation Flows.
                foreach (var dir in System.IO.Directory.GetDirectories(snapshotFolder, "resource", System.IO.SearchOption.AllDirectories))
                {
                    var candidate = System.IO.Path.Combine(dir, "Global Artifacts", "Navigation Flows");
                    if (System.IO.Directory.Exists(candidate)) 
                    {
                        flowsPath = candidate; break;
                    }
                }

                if (flowsPath == null) return "### Navigation Flows\n\nNo `Navigation Flows` folder found in the snapshot.";

                var sb = new System.Text.StringBuilder();
                sb.AppendLine("## Navigation Flows Taxonomy");

                var files = System.IO.Directory.GetFiles(flowsPath, "*.xml", System.IO.SearchOption.AllDirectories);
                foreach (var file in files)
                {
                    sb.AppendLine($"\n### Flow: {System.IO.Path.GetFileNameWithoutExtension(file)}");
                    try
                    {
                        var doc = System.Xml.Linq.XDocument.Load(file);
                        // The flow structure is stored as text inside the first usageXML element,
                        // matched by local name so any namespace works. That text is itself XML
                        // and is parsed a second time below.
                        var usageXmlElem = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "usageXML");
                        string xmlStr = usageXmlElem?.Value;
                        if (!string.IsNullOrEmpty(xmlStr))
                        {
                            // Malformed inner text throws here; the catch below turns that into an
                            // error line for this file only, and the remaining files are still
                            // processed.
                            var innerDoc = System.Xml.Linq.XDocument.Parse(xmlStr);
                            var cats = innerDoc.Descendants().Where(e => e.Name.LocalName == "category" && !e.Ancestors().Any(a => a.Name.LocalName == "category"));
                            // Only categories with no category ancestor are taken here, so a
                            // category inside another category is written once, under its parent.
                            foreach (var cat in cats) BuildNavigationFlowTree(cat, sb, 0);
                        }
                        else sb.AppendLine("  - *(No usageXML data found)*");
                    }
                    catch (Exception ex) { sb.AppendLine($"  - *(Error parsing XML flow structure: {ex.Message})*"); }
                }
                return sb.ToString();
            });
        }

        /// <summary>
        /// Like the navigation report, this renders locally without the model. Each file
        /// contributes at most one list: the first TaskList element, named by its name attribute or
        /// else by the file name. A file with no TaskList element adds nothing, not even a heading.
        /// </summary>
        public async Task<string> AnalyzeTaskListsAsync()
        {
            return await Task.Run(() =>
            {
                var snapshotFolder = SnapshotManager.GetExtractedPath(_metadataService.Client?.HostName, "CaptainEPM");
                if (snapshotFolder == null) throw new Exception("No snapshot synced.");

                string tasksPath = null;
                foreach (var dir in System.IO.Directory.GetDirectories(snapshotFolder, "resource", System.IO.SearchOption.AllDirectories))
                {
                    var candidate = System.IO.Path.Combine(dir, "Global Artifacts", "Task Lists");
                    if (System.IO.Directory.Exists(candidate)) 
                    {
                        tasksPath = candidate; break;
                    }
                }

                if (tasksPath == null) return "### Task Lists\n\nNo `Task Lists` folder found in the snapshot.";

                var sb = new System.Text.StringBuilder();
                sb.AppendLine("### Task Lists Taxonomy");

                var files = System.IO.Directory.GetFiles(tasksPath, "*.xml", System.IO.SearchOption.AllDirectories);
                foreach (var file in files)
                {
                    try
                    {
                        var doc = System.Xml.Linq.XDocument.Load(file);
                        var taskList = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "TaskList");
                        if (taskList != null)
                        {
                            var name = taskList.Attribute("name")?.Value ?? System.IO.Path.GetFileNameWithoutExtension(file);
                            sb.AppendLine($"\n**List**: {name}");
                            // Only direct TaskItem children start trees here; deeper items are
                            // reached through the recursion in BuildTaskListTree.
                            var items = taskList.Elements().Where(e => e.Name.LocalName == "TaskItem");
                            foreach (var item in items) BuildTaskListTree(item, sb, 0);
                        }
                    }
                    catch (Exception ex) { sb.AppendLine($"  - *(Error parsing XML task layout: {ex.Message})*"); }
                }
                return sb.ToString();
            });
        }

        /// <summary>
        /// The four sections run one after another, so the two model calls happen in series. Each
        /// section has its own try/catch: a failure such as an empty metadata cache becomes an
        /// italic error line under that section's heading, and the later sections still run.
        /// </summary>
        public async Task<string> AnalyzeConsolidatedAsync(string appName)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("## 1. Executive Metadata Summary\n");
            try { sb.AppendLine(await AnalyzeMetadataAsync(appName)); }
            catch (Exception ex) { sb.AppendLine($"*(Error gathering metadata: {ex.Message})*\n"); }

            sb.AppendLine("\n## 2. Configuration Analysis\n");
            try { sb.AppendLine(await AnalyzeConfigurationsAsync()); }
            catch (Exception ex) { sb.AppendLine($"*(Error gathering configurations: {ex.Message})*\n"); }

            sb.AppendLine("\n## 3. Navigation Flows Taxonomy\n");
            try { sb.AppendLine(await AnalyzeNavigationFlowsAsync()); }
            catch (Exception ex) { sb.AppendLine($"*(Error gathering flows: {ex.Message})*\n"); }

            sb.AppendLine("\n## 4. Task Lists Taxonomy\n");
            try { sb.AppendLine(await AnalyzeTaskListsAsync()); }
            catch (Exception ex) { sb.AppendLine($"*(Error gathering task lists: {ex.Message})*\n"); }

            return sb.ToString();
        }

        /// <summary>
        /// Turns locally stored activity-report history into a text payload for the model. When
        /// there is no data or no dates, it returns a fixed note without calling the model. Every
        /// metric line joins that metric's values with " | ", the same separator used for the dates
        /// line.
        /// </summary>
        public async Task<string> AnalyzeTrendsAsync(EpmClient client, string appName)
        {
            var service = new ActivityReportService(client, appName);
            var dashData = await service.GetLocalDashboardDataAsync();
            
            if (dashData == null || dashData.Dates == null || dashData.Dates.Count == 0)
            {
                return "### Trends Analysis\n\nNo local Activity Reports found or parsed for this application. Please ensure you have downloaded activity reports recently.";
            }

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("## Application Trends Report for " + appName);
            // First and Last follow the stored order of Dates, so the range reads oldest to newest
            // only if the list is stored that way.
            sb.AppendLine($"Analyzing {dashData.Dates.Count} daily snapshots from {dashData.Dates.First()} to {dashData.Dates.Last()}.");
            sb.AppendLine("\nDates: " + string.Join(" | ", dashData.Dates));
            sb.AppendLine();

            // These KPIs are written in this fixed order, and only when present; a missing key is
            // skipped without any note.
            string[] staticMetrics = { "Active Users", "Total Requests", "Avg Calc Time (sec)", "Max Calc Time (sec)", "Error Count" };
            sb.AppendLine("### Key Performance Indicators:");
            foreach (var m in staticMetrics)
            {
                if (dashData.MetricsData.ContainsKey(m))
                {
                    sb.AppendLine($"- {m}: " + string.Join(" | ", dashData.MetricsData[m]));
                }
            }

            sb.AppendLine("\n### Application Size & Blocks Evolution:");
            // A key counts as a size metric when it starts with "Size:" or contains either of the
            // other two substrings. This means a per-cube key such as "Plan1: Blocks" appears in
            // this section, not under its cube.
            var sizeMetrics = dashData.MetricsData.Keys.Where(k => k.StartsWith("Size:") || k.Contains("Blocks") || k.Contains("Max Essbase")).ToList();
            foreach (var m in sizeMetrics)
            {
                sb.AppendLine($"- {m}: " + string.Join(" | ", dashData.MetricsData[m]));
            }

            sb.AppendLine("\n### Cube Statistics by Plan Type:");
            // The remaining keys that contain ": " are read as plan and metric. Except removes the
            // size metrics already printed, so no key is listed twice.
            var cubeMetrics = dashData.MetricsData.Keys.Where(k => k.Contains(": ")).Except(sizeMetrics).ToList();
            // A split count of 2 keeps only the text before the first ": " as the plan, and
            // Distinct gives one heading per plan; "Plan1: Avg Calc Time" yields "Plan1".
            foreach (var plan in cubeMetrics.Select(k => k.Split(new[] { ": " }, 2, StringSplitOptions.None)[0]).Distinct())
            {
                sb.AppendLine($"\n#### Plan Type / Cube: {plan}");
                var planMetrics = cubeMetrics.Where(k => k.StartsWith(plan + ": "));
                foreach (var m in planMetrics)
                {
                    // Skips the plan name plus the two-character separator: for "Plan1: Avg Calc
                    // Time" with a plan length of 5, the substring starts at 7 and gives "Avg Calc
                    // Time".
                    var metricName = m.Substring(plan.Length + 2);
                    sb.AppendLine($"- {metricName}: " + string.Join(" | ", dashData.MetricsData[m]));
                }
            }

            var payload = sb.ToString();
            
            // Same 25,000-character cap as the configuration payload. It is applied after every
            // section is built, so the cube sections at the end are the first to be cut.
            if (payload.Length > 25000) payload = payload.Substring(0, 25000) + "\n\n...(truncated)";

            var systemPrompt = @"You are a Senior Oracle EPM Data Analyst specializing in Essbase Performance and Activity Reports.
Your task is to analyze the following historical metrics gathered from daily Activity Reports over time.

Focus on:
1. Application Size Development: Has the application or index size grown abnormally?
2. Data Block Evolution: Are the number of blocks increasing steadily? Is the block density decreasing?
3. Performance by Plan Type (Cube): Analyze Average/Max Calc Times segmenting strictly by each Plan Type/Cube. You MUST explicitly specify the exact Plan Type for any observation.
4. User Activity: Correlate user load (Active Users, Requests) to error counts or performance metrics.

Your output MUST be a well-structured, professional Markdown document containing:
- Executive Trend Summary
- Deep Dive Analysis by Plan Type & Application Size. Focus heavily on providing the exact Plan Type / Cube affected.
- Key Anomalies or Warnings
- Actionable Recommendations: Categorized into 'Quick Wins', 'Short-term Solutions', and 'Long-term Solutions'.
  - You MUST include direct URLs to the official Oracle EPM documentation whenever you detect deviations from design best practices or provide targeted recommendations.

VALID ORACLE DOCUMENTATION REFERENCES (Use these exact URLs if applicable, DO NOT hallucinate links):
- BSO Defragmentation: https://docs.oracle.com/en/cloud/saas/enterprise-performance-management-common/tsepm/op_procs_bso_defrg_plan_type.html
- ASO Retrieval Optimization: https://docs.oracle.com/en/cloud/saas/enterprise-performance-management-common/tsepm/op_procs_optimize_aso_retieval_6.html
- Troubleshooting Slow Business Processes (Best Practices):
  * General: https://docs.oracle.com/en/cloud/saas/enterprise-performance-management-common/tsepm/op_procs_troubleshoot_slow_business_process_best_practices_2.html
  * Rule Design: https://docs.oracle.com/en/cloud/saas/enterprise-performance-management-common/tsepm/op_procs_troubleshoot_slow_business_process_best_practices_3.html
  * Hardware/Infrastructure: https://docs.oracle.com/en/cloud/saas/enterprise-performance-management-common/tsepm/op_procs_troubleshoot_slow_business_process_best_practices_4.html
  * BSO Restructuring: https://docs.oracle.com/en/cloud/saas/enterprise-performance-management-common/tsepm/op_procs_troubleshoot_slow_business_process_best_practices_5.html
  * Smart View: https://docs.oracle.com/en/cloud/saas/enterprise-performance-management-common/tsepm/op_procs_troubleshoot_slow_business_process_best_practices_8.html
  * Activity Report Reviews: https://docs.oracle.com/en/cloud/saas/enterprise-performance-management-common/tsepm/op_procs_troubleshoot_slow_business_process_1_rev_ar.html
  * Optimization ID: https://docs.oracle.com/en/cloud/saas/enterprise-performance-management-common/tsepm/op_procs_troubleshoot_slow_business_process_2_id_optimization.html
  * Optimization Example: https://docs.oracle.com/en/cloud/saas/enterprise-performance-management-common/tsepm/op_procs_troubleshoot_slow_business_process_3_optimization_example.html
  * Hybrid Cubes: https://docs.oracle.com/en/cloud/saas/enterprise-performance-management-common/tsepm/op_procs_troubleshoot_slow_business_rules_hybrid_cubes.html

Be highly analytical, provide as much context as possible on why certain metrics matter, and only output the Markdown report.";

            string provider = Captain_EPM_Addin.Properties.Settings.Default.AiProvider;
            string model = Captain_EPM_Addin.Properties.Settings.Default.AiModel;

            return await _llmClient.SendMessageAsync(provider, model, payload, systemPrompt);
        }


        /// <summary>
        /// Writes one XML element and its whole subtree as a Markdown outline. The five wrapper
        /// names listed print nothing themselves, and their children are written at the same depth.
        /// Any other element writes one line: a "### label" heading at depth 0, or deeper, a bullet
        /// indented two spaces per level with the upper-cased element name as a bold prefix. For
        /// example, a category labelled Finance gives "### Finance", and its child item labelled
        /// Reports gives "  - **ITEM**: Reports".
        /// </summary>
        private void BuildNavigationFlowTree(System.Xml.Linq.XElement element, System.Text.StringBuilder sb, int depth)
        {
            string name = element.Name.LocalName;
            if (name == "categories" || name == "fuseStructureUsage" || name == "tfParameters" || name == "tfParameter" || name == "usageXML")
            {
                foreach (var child in element.Elements()) BuildNavigationFlowTree(child, sb, depth);
                return;
            }

            // The label falls back from the label attribute to id, then name, then the element's
            // own name, so every line has some text.
            string label = element.Attribute("label")?.Value ?? element.Attribute("id")?.Value ?? element.Attribute("name")?.Value ?? name;
            // Only the exact value "Y" marks a node as hidden; any other value, or no attribute,
            // adds nothing.
            string hidden = element.Attribute("isHidden")?.Value == "Y" ? " *(Hidden)*" : "";
            string indent = new string(' ', depth * 2);
            string bullet = depth == 0 ? "### " : "- ";
            string prefix = depth == 0 ? "" : $"**{name.ToUpper()}**: ";

            sb.AppendLine($"{indent}{bullet}{prefix}{label}{hidden}");

            foreach (var child in element.Elements()) BuildNavigationFlowTree(child, sb, depth + 1);
        }

        /// <summary>
        /// Writes one unchecked Markdown task box per TaskItem, indented two spaces per depth
        /// level, then recurses into its TaskItem children only.
        /// </summary>
        private void BuildTaskListTree(System.Xml.Linq.XElement item, System.Text.StringBuilder sb, int depth)
        {
            string name = item.Attribute("name")?.Value ?? "Unnamed Task";
            // The owner is looked up in a fixed order: assignee attribute, assignee child element
            // in the item's namespace, owner attribute, then owner element. The first one present
            // wins, and an empty value produces no owner suffix.
            string assignee = item.Attribute("assignee")?.Value 
                            ?? item.Element(item.Name.Namespace + "assignee")?.Value 
                            ?? item.Attribute("owner")?.Value 
                            ?? item.Element(item.Name.Namespace + "owner")?.Value;

            string assigneeDisplay = string.IsNullOrEmpty(assignee) ? "" : $" *(Owner: {assignee})*";
            
            string indent = new string(' ', depth * 2);
            sb.AppendLine($"{indent}- [ ] {name}{assigneeDisplay}");
            
            var children = item.Elements().Where(e => e.Name.LocalName == "TaskItem");
            foreach (var child in children) BuildTaskListTree(child, sb, depth + 1);
        }
    }
}
