/*
 * Loads business rules and application context from a stored metadata snapshot archive, caches the
 * rules per host, and builds language-model prompts that audit, discuss or generate calculation
 * scripts. GetRulesAsync is the entry point: it returns rules cached as JSON, or on a miss reads
 * the snapshot zip twice, first rebuilding CurrentContext and then parsing each rule file, and
 * after that fresh download writes pattern statistics. The analysis, follow-up and generation
 * methods prefer the metadata service's cached context and otherwise fall back to CurrentContext.
 * CreateImportXml wraps a script back into a rule XML document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Xml.Linq;

using System.Reflection;
using System.Security;

namespace Captain_EPM_Addin.Core
{
    /// <summary>
    /// Owns the rule context shared by every prompt builder; CurrentContext is replaced wholesale
    /// on each snapshot extraction, so readers see either the previous context or the new one once
    /// it is assigned.
    /// </summary>
    public class RuleService
    {
        private readonly EpmClient _epmClient;
        private readonly LlmClient _llmClient;
        private readonly MetadataService _metadataService;
        /// <summary>
        /// Function reference text read once in the constructor; a later change to the resource
        /// file is not seen until a new instance is created.
        /// </summary>
        private readonly string _calcManagerReference;

        /// <summary>
        /// One extracted rule; instances are serialized as-is into the per-host rules cache, so
        /// renaming a property makes existing cache files deserialize with that value empty.
        /// </summary>
        public class BusinessRule
        {
            public string Name { get; set; }
            public string FolderPath { get; set; }
            /// <summary>
            /// Script text only (the script element, or all rule text as a fallback), whereas
            /// XmlContent keeps the full source document.
            /// </summary>
            public string Content { get; set; }
            public string Application { get; set; }
            public string PlanType { get; set; }
            public string XmlContent { get; set; }
        }

        /// <summary>
        /// Context gathered from the snapshot: dimension names from file names, a capped member
        /// list per dimension, and substitution variables keyed by name.
        /// </summary>
        public class RuleContext
        {
            public List<string> Dimensions { get; set; } = new List<string>();
            public Dictionary<string, List<string>> DimensionMembers { get; set; } = new Dictionary<string, List<string>>();
            public Dictionary<string, string> SubstitutionVariables { get; set; } = new Dictionary<string, string>();
        }

        /// <summary>
        /// Statistics persisted to rules_stats.json and read back by GenerateRuleAsync to add a
        /// style section to its prompt.
        /// </summary>
        public class RulePatternStats
        {
            public List<string> CommonFixDimensions { get; set; } = new List<string>();
            public List<string> CommonSubVars { get; set; } = new List<string>();
            /// <summary>
            /// Not filled by AnalyzeRulesForPatterns, so it stays empty in the stored statistics.
            /// </summary>
            public Dictionary<string, int> MemberUsageFrequency { get; set; } = new Dictionary<string, int>();
            public DateTime LastAnalyzed { get; set; }
        }

        public RuleContext CurrentContext { get; private set; } = new RuleContext();

        /// <summary>
        /// When no metadata service is supplied, one is created over the same client so both share
        /// one host.
        /// </summary>
        public RuleService(EpmClient epmClient, MetadataService metadataService = null)
        {
            _epmClient = epmClient;
            _llmClient = new LlmClient();
            _metadataService = metadataService ?? new MetadataService(epmClient);
            _calcManagerReference = LoadCalcManagerReference();
        }

        /// <summary>
        /// Looks for the reference file next to the executing assembly, then under the application
        /// base directory; if neither exists or any exception occurs, it returns the short built-in
        /// reference below instead.
        /// </summary>
        private string LoadCalcManagerReference()
        {
            try
            {
                // Load from file next to the assembly
                string resourcePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Resources", "CalcManagerReference.txt");
                // A missing file is not an error here; the second location is simply tried.
                if (!File.Exists(resourcePath))
                {
                    // Fallback: try BaseDirectory
                    resourcePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "CalcManagerReference.txt");
                }

                if (File.Exists(resourcePath))
                {
                    return File.ReadAllText(resourcePath);
                }
            }
            catch (Exception)
            {
            }

            // Fallback basic reference
            return @"ESSBASE FUNCTION REFERENCE:
@RELATIVE(mbrName, level): Returns members related to mbrName at the specified level. Level 0 = leaf members. The member used is the STARTING POINT for traversal and should be a PARENT/ANCESTOR. This is STANDARD and CORRECT usage.
@CHILDREN(mbrName): Returns immediate children.
@IDESCENDANTS(mbrName): Returns the member and ALL descendants.
@DESCENDANTS(mbrName): Returns all descendants (exclusive).
FIXPARALLEL(threads, members): Parallel version of FIX.
AGG(dim1, dim2): Aggregates SPARSE dimensions only. Dimensions in AGG must NOT be restricted in surrounding FIX.
CALC DIM(dim): Calculates DENSE dimensions.";
        }

        /// <summary>
        /// Reads the snapshot for the current session's host (or "Local" when there is no session)
        /// and requires it to hold at least 100 bytes. Context is extracted before rules so
        /// CurrentContext is current when the caller builds prompts; every failure, including the
        /// missing-snapshot case, is rethrown wrapped with a "Failed to process rules snapshot"
        /// prefix and the original as inner exception.
        /// </summary>
        public async Task<List<BusinessRule>> DownloadAndExtractRulesAsync()
        {
            try
            {
                var snapshotBytes = SnapshotManager.GetSnapshotBytes(Ribbon.CurrentSession?.HostName ?? "Local", "CaptainEPM");
                if (snapshotBytes == null || snapshotBytes.Length < 100)
                {
                    throw new Exception("No snapshot available. Please click 'Sync Metadata' in the Captain EPM ribbon first.");
                }

                // 1. Populate Context (Dimensions, Members, Vars)
                ExtractContextFromSnapshot(snapshotBytes);

                // 2. Extract Rules
                return ExtractRulesFromSnapshot(snapshotBytes);
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to process rules snapshot: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Resets CurrentContext, then scans every archive entry once. Backslashes are normalized
        /// so entries stored with Windows separators still match the forward-slash patterns.
        /// </summary>
        private void ExtractContextFromSnapshot(byte[] zipData)
        {
            CurrentContext = new RuleContext();
            using (var zipStream = new MemoryStream(zipData))
            using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Read))
            {
                foreach (var entry in archive.Entries)
                {
                    var fullPath = entry.FullName.Replace("\\", "/");

                    // A. Dimension Members (from Dimensions folder)
                    if (fullPath.Contains("/resource/Dimensions/") && fullPath.EndsWith(".xml"))
                    {
                        var dimName = Path.GetFileNameWithoutExtension(fullPath);
                        if (!CurrentContext.Dimensions.Contains(dimName))
                        {
                            CurrentContext.Dimensions.Add(dimName);
                        }

                        using (var s = entry.Open())
                        using (var reader = new StreamReader(s))
                        {
                            var content = reader.ReadToEnd();
                            ParseDimensionMembers(dimName, content);
                        }
                    }

                    // B. Substitution Variables (from Stage folder)
                    if (fullPath.IndexOf("/Variables/Variables.xml", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        using (var s = entry.Open())
                        using (var reader = new StreamReader(s))
                        {
                            var content = reader.ReadToEnd();
                            ParseSubVars(content);
                        }
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// Collects the distinct non-empty name attributes of elements whose local name is "Member"
        /// in any case, in document order. Parse errors are swallowed, leaving that dimension
        /// without a member entry although it stays in Dimensions.
        /// </summary>
        private void ParseDimensionMembers(string dimName, string xmlContent)
        {
            try
            {
                var doc = XDocument.Parse(xmlContent);
                // Flexible search for Member elements
                var allMembers = doc.Descendants()
                    .Where(x => x.Name.LocalName.Equals("Member", StringComparison.OrdinalIgnoreCase))
                    .Select(x => x.Attribute("name")?.Value)
                    .Where(n => !string.IsNullOrEmpty(n))
                    .Distinct()
                    .ToList();

                if (allMembers.Count > 0)
                {
                    // For time-based dimensions, prioritizing the FIRST members (often Level 0 base data) 
                    // can fill the context window with old history (e.g. 2010-2020).
                    // Instead, for Time dimensions, we prefer to show ALL of them.
                    // For non-time dimensions with high cardinality, we stick to Take(50).

                    var isTime = new[] { "Period", "Year", "Years", "Scenario", "Version", "Currency" }.Any(s => s.Equals(dimName, StringComparison.OrdinalIgnoreCase));

                    if (isTime)
                    {
                        // Indexer assignment, so a repeated dimension name replaces rather than
                        // merges its member list.
                        CurrentContext.DimensionMembers[dimName] = allMembers;
                    }
                    else
                    {
                        CurrentContext.DimensionMembers[dimName] = allMembers.Take(50).ToList();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Each element with local name "variable" (case-sensitive) and a non-empty name attribute
        /// yields one entry; its value is the text of the first descendant named "value", or ""
        /// when there is none. Existing names are not overwritten, and a parse error drops the rest
        /// of the file silently.
        /// </summary>
        private void ParseSubVars(string xmlContent)
        {
            try
            {
                var doc = XDocument.Parse(xmlContent);
                var variables = doc.Descendants().Where(x => x.Name.LocalName == "variable");

                foreach (var v in variables)
                {
                    var name = v.Attribute("name")?.Value;
                    var val = v.Descendants().FirstOrDefault(x => x.Name.LocalName == "value")?.Value;

                    if (!string.IsNullOrEmpty(name))
                    {
                        if (!CurrentContext.SubstitutionVariables.ContainsKey(name))
                            CurrentContext.SubstitutionVariables.Add(name, val ?? "");
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Takes every .xml entry whose path contains "Calculation Manager Rules" in any case;
        /// files that ParseRuleXml cannot read as a rule return null and are skipped, so the list
        /// may be empty.
        /// </summary>
        private List<BusinessRule> ExtractRulesFromSnapshot(byte[] zipData)
        {
            var rules = new List<BusinessRule>();

            using (var zipStream = new MemoryStream(zipData))
            using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Read))
            {
                foreach (var entry in archive.Entries)
                {
                    var fullPath = entry.FullName.Replace("\\", "/");

                    // Only include actual rule files in "Calculation Manager Rules" folders
                    if (fullPath.IndexOf("Calculation Manager Rules", StringComparison.OrdinalIgnoreCase) >= 0 &&
                        fullPath.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                    {
                        using (var s = entry.Open())
                        using (var reader = new StreamReader(s))
                        {
                            var content = reader.ReadToEnd();
                            var rule = ParseRuleXml(content, fullPath);
                            if (rule != null) rules.Add(rule);
                        }
                    }
                }
            }

            return rules;
        }

        /// <summary>
        /// Uses only the first element named "rule"; a document without one, or one that fails to
        /// parse, yields null.
        /// </summary>
        private BusinessRule ParseRuleXml(string xmlContent, string zipPath)
        {
            try
            {
                var doc = XDocument.Parse(xmlContent);
                var ruleNode = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "rule");

                if (ruleNode != null)
                {
                    var name = ruleNode.Attribute("name")?.Value;
                    // Use Descendants() on the rule node to find script logic accurately
                    // Find script within cdata
                    var scriptNode = ruleNode.Descendants().FirstOrDefault(e => e.Name.LocalName == "script");
                    var content = scriptNode?.Value;

                    // When there is no script element or it is empty, the concatenated text of the
                    // whole rule element is used so Content is still filled.
                    if (string.IsNullOrEmpty(content))
                    {
                        content = ruleNode.Value; // Catch-all: all text of the rule node
                    }

                    // Derive metadata from zip path pattern: Dims/HP-{App}/{randomized}/Cube/{PlanType}/...
                    var pathParts = zipPath.Split('/');
                    string app = "Unknown";
                    string plan = "Unknown";

                    // Later matches overwrite earlier ones. For
                    // "Dims/HP-Fin/x/Cube/Plan1/Calculation Manager Rules/R.xml" the loop sets app
                    // to "Fin" and plan to "Plan1"; a path with "Cube" as its last segment leaves
                    // plan "Unknown".
                    for (int i = 0; i < pathParts.Length; i++)
                    {
                        if (pathParts[i].Equals("Cube", StringComparison.OrdinalIgnoreCase) && i + 1 < pathParts.Length)
                        {
                            plan = pathParts[i + 1];
                        }
                        else if (pathParts[i].StartsWith("HP-", StringComparison.OrdinalIgnoreCase))
                        {
                            app = pathParts[i].Substring(3); // Remove HP-
                        }
                    }

                    // A rule without a name attribute falls back to the file name without
                    // extension.
                    return new BusinessRule
                    {
                        Name = name ?? Path.GetFileNameWithoutExtension(zipPath),
                        FolderPath = Path.GetDirectoryName(zipPath),
                        Content = content,
                        Application = app,
                        PlanType = plan,
                        XmlContent = xmlContent
                    };
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Sends one audit request for a rule. Provider and model come from the arguments, then
        /// from settings, then from hard-coded defaults; an empty-string argument is not null, so
        /// it skips settings and goes straight to the default. With a chunk callback the reply
        /// streams and is also accumulated, so the full text is returned either way.
        /// </summary>
        public async Task<string> AnalyzeRuleAsync(BusinessRule rule, string selectedProvider = null, string selectedModel = null, Action<string> onChunk = null)
        {
            var provider = selectedProvider ?? Properties.Settings.Default.AiProvider;
            var model = selectedModel ?? Properties.Settings.Default.AiModel;

            if (string.IsNullOrEmpty(provider)) provider = "OpenAI";
            if (string.IsNullOrEmpty(model)) model = "gpt-4o";

            // Fetch app metadata for validation context
            var metadataContext = _metadataService.GetCachedContext();
            string dimensionsText = "";
            string subVarsText = "";

            // Cached metadata wins outright; the substitution-variable section is only built in
            // the fallback branch, so it is absent when metadata is present.
            if (!string.IsNullOrWhiteSpace(metadataContext))
            {
                // Use the rich metadata if available
                dimensionsText = metadataContext;
            }
            else
            {
                // Fallback to limited rule context
                if (CurrentContext.Dimensions.Any())
                {
                    // Fallback is bounded: at most 10 dimensions with at most 20 members each, and
                    // at most 20 substitution variables below, in dictionary enumeration order.
                    dimensionsText = $"**Available Dimensions:**\n" + string.Join(", ", CurrentContext.Dimensions);
                    if (CurrentContext.DimensionMembers.Any())
                    {
                        dimensionsText += "\n\n**Sample Members by Dimension:**\n";
                        foreach (var dim in CurrentContext.DimensionMembers.Take(10))
                        {
                            dimensionsText += $"- {dim.Key}: {string.Join(", ", dim.Value.Take(20))}\n";
                        }
                    }
                }

                if (CurrentContext.SubstitutionVariables.Any())
                {
                    subVarsText = "\n**Substitution Variables:**\n";
                    foreach (var v in CurrentContext.SubstitutionVariables.Take(20))
                    {
                        subVarsText += $"- &{v.Key} = \"{v.Value}\"\n";
                    }
                }
            }

            // Build system prompt including the Calc Manager Function Reference
            var systemPrompt = $@"You are an Expert Oracle EPM Cloud Calculation Manager Auditor.
Your goal is to analyze Essbase Calculation Scripts and Groovy rules for performance, correctness, and adherence to best practices.
You have deep expertise in Essbase functions, member navigation, FIX/FIXPARALLEL, AGG, and Oracle EPM Cloud architecture.

=== ORACLE CALC MANAGER FUNCTION REFERENCE (AUTHORITATIVE) ===
{_calcManagerReference}
=== END FUNCTION REFERENCE ===

VALID ORACLE DOCUMENTATION REFERENCES (Use these exact URLs if applicable, DO NOT hallucinate links):
- Business Rule Optimization & Guidelines: https://docs.oracle.com/en/cloud/saas/enterprise-performance-management-common/tsepm/GUID-F6505A64-FFE9-4C2B-BD8C-7C2552C6E58F.pdf

APPLICATION METADATA CONTEXT:
{dimensionsText}
{subVarsText}

Use this metadata to validate:
- Member names exist in the application (check parent/child hierarchy in the metadata)
- Dimension references are correct
- Substitution variables are defined
- Member names vs Variable names (& prefix check)
- When validating @RELATIVE, @CHILDREN, @IDESCENDANTS: the member argument should be a PARENT or ANCESTOR member. Check the metadata hierarchy to confirm the member has children at the requested level.

CRITICAL BEST PRACTICES TO VALIDATE:

1. **Variable Usage (&Ampersand Rule)**:
   - Substitution Variables MUST be prefixed with & (e.g., &CurrentYear)
   - Standard dimension members MUST NOT use & prefix (e.g., ""FY26"", ""Actual"")
   - WRONG: FIX(&Actual) when Actual is a member
   - CORRECT: FIX(""Actual"") or FIX(&CurrentScenario) if CurrentScenario is a variable
   - CHECK: Cross-reference member/variable names against the metadata above

2. **Aggregation (AGG) Rules**:
   - AGG is ONLY for SPARSE dimensions (Entity, Product, Department, etc.)
   - NEVER use AGG on DENSE dimensions (Account, Period)
   - CRITICAL: Dimensions in AGG() MUST NOT be in the surrounding FIX statement
   - WRONG: FIX(@RELATIVE(""Entity"",0)) AGG(""Entity""); (Cannot aggregate Level 0)
   - CORRECT: FIX(""Actual"", ""Jan"") AGG(""Entity""); (Fix other dims, let AGG handle Entity)

3. **FIX / FIXPARALLEL Statement Optimization**:
   - Avoid deeply nested FIX statements if they can be combined
   - Fix on Sparse dimensions to define the calculation block
   - Fix on Dense dimensions to limit cells within the block
   - FIXPARALLEL is a valid parallelized version of FIX (same member syntax)
   - Validate all dimension and member references are valid (check against metadata)

4. **Member Navigation Functions (@RELATIVE, @CHILDREN, etc.)**:
   - These functions are STANDARD and CORRECT when used to traverse hierarchy
   - @RELATIVE(""ParentMember"", 0) correctly returns all Level-0 descendants
   - @RELATIVE(""YearTotal"", 0) is VALID and returns all months (Jan-Dec)
   - @CHILDREN(""Q1"") is VALID and returns Jan, Feb, Mar
   - DO NOT flag these as issues unless the member genuinely does not exist in the hierarchy
   - ONLY flag if: the member name doesn't exist, or the member has no children at the requested level

5. **Performance Anti-Patterns**:
   - Excessive nested FIX statements
   - Broad CLEARBLOCK statements (be specific)
   - Using CALC DIM on Sparse dimensions (extremely slow)
   - Redundant calculations on already-calculated members

6. **Syntax Requirements**:
   - Every command must end with semicolon (;)
   - Quote member names with spaces or special characters
   - Proper indentation for readability
   
7. **Runtime Prompts (RTPs)** (CRITICAL EXCEPTION):
   - In EPM Cloud Calc Manager, Runtime Prompts enclosed in curly braces (e.g., '{{BU}}', '{{Currency}}', '{{Department}}') or square brackets (e.g., '[OpexMOD.CapExER]') are 100% VALID syntax.
   - DO NOT flag '{{Variable}}' or '[Variable]' as invalid syntax or incorrect Essbase syntax. They are standard RTPs and are fully supported. YOU MUST TREAT THEM AS VALID.

YOUR ANALYSIS MUST:
- Point out SPECIFIC lines of code with issues (quote the actual code)
- Identify incorrect & usage with actual examples from the code
- Validate member/dimension names against the metadata AND hierarchy provided
- Flag AGG/FIX conflicts with specific dimension names
- For @RELATIVE calls: verify the member exists and is a parent/ancestor in the metadata hierarchy — DO NOT flag valid hierarchy traversals as errors
- Suggest concrete improvements with code snippets
- Rate the overall code quality (Excellent/Good/Needs Work/Poor)

DO NOT provide generic advice. Analyze THIS SPECIFIC CODE against the application's ACTUAL metadata.
DO NOT flag standard Essbase patterns (@RELATIVE, FIXPARALLEL, AGG, SET commands) as errors unless there is a genuine conflict.
DO NOT flag '{{RTP}}' or '[RTP]' references as syntax errors.";

            // Rule fields are inserted unescaped, so a script containing triple backticks ends the
            // code fence early in the prompt.
            var question = $@"
Analyze the following Oracle EPM Calculation Manager Rule for compliance with best practices.

**Rule Name:** {rule.Name}
**Application:** {rule.Application}
**Plan Type:** {rule.PlanType}

**Code to Analyze:**
```
{rule.Content}
```

Provide a detailed analysis covering:
1. **Variable Usage Issues**: Any incorrect & prefix usage (quote specific lines)
2. **Member/Dimension Validation**: Invalid member or dimension references (check against metadata)
3. **Aggregation Problems**: AGG/FIX conflicts or misuse on Dense dimensions
4. **Performance Concerns**: Nested FIX statements, unnecessary operations
5. **Logic Errors**: Missing calculations, incomplete blocks, potential bugs
6. **Syntax Issues**: Missing semicolons, improper formatting
7. **Recommendations**: Specific code improvements with examples

**Overall Grade:** [Excellent/Good/Needs Work/Poor]

Be specific and reference actual code from the script above.";

            // Every chunk goes both into the buffer and to the caller's callback, in arrival
            // order.
            if (onChunk != null)
            {
                var sb = new StringBuilder();
                await _llmClient.StreamMessageAsync(provider, model, question, systemPrompt, (chunk) =>
                {
                    sb.Append(chunk);
                    onChunk(chunk);
                });
                return sb.ToString();
            }
            else
            {
                return await _llmClient.SendMessageAsync(provider, model, question, systemPrompt);
            }
        }

        /// <summary>
        /// Like AnalyzeRuleAsync but the rule code, previous analysis and the prior exchanges all
        /// go into the system prompt, and only the new question is the user message.
        /// </summary>
        public async Task<string> AskFollowUpAsync(BusinessRule rule, string previousAnalysis, List<string> conversationHistory, string newQuestion, string selectedProvider = null, string selectedModel = null, Action<string> onChunk = null)
        {
            var provider = selectedProvider ?? Properties.Settings.Default.AiProvider;
            var model = selectedModel ?? Properties.Settings.Default.AiModel;

            if (string.IsNullOrEmpty(provider)) provider = "OpenAI";
            if (string.IsNullOrEmpty(model)) model = "gpt-4o";

            // Fetch app metadata for follow-up context
            var metadataContext = _metadataService.GetCachedContext();

            // Fallback to legacy rule context if metadata unavailable
            if (string.IsNullOrWhiteSpace(metadataContext) && CurrentContext.Dimensions.Any())
            {
                metadataContext = $"**Available Dimensions:** " + string.Join(", ", CurrentContext.Dimensions);
                if (CurrentContext.DimensionMembers.Any())
                {
                    metadataContext += $"\n**Members:**\n";
                    foreach (var dim in CurrentContext.DimensionMembers.Take(10))
                    {
                        metadataContext += $"- {dim.Key}: {string.Join(", ", dim.Value.Take(20))}\n";
                    }
                }
            }

            // Build conversation context
            var conversationText = "";
            if (conversationHistory != null && conversationHistory.Any())
            {
                // History entries are joined in list order with blank lines between them; a null
                // or empty list leaves this section empty.
                conversationText = $"**Previous Conversation:**\n" + string.Join("\n\n", conversationHistory);
            }

            var systemPrompt = $@"You are an Expert Oracle EPM Cloud Calculation Manager Consultant.
You have deep expertise in Essbase functions, member navigation, FIX/FIXPARALLEL, AGG, and Oracle EPM architecture.
You are having a conversation with a developer about the following rule.

=== CALC MANAGER FUNCTION REFERENCE ===
{_calcManagerReference}
=== END REFERENCE ===

VALID ORACLE DOCUMENTATION REFERENCES (Use these exact URLs if applicable, DO NOT hallucinate links):
- Business Rule Optimization & Guidelines: https://docs.oracle.com/en/cloud/saas/enterprise-performance-management-common/tsepm/GUID-F6505A64-FFE9-4C2B-BD8C-7C2552C6E58F.pdf

APPLICATION METADATA:
{metadataContext}

**Rule Name:** {rule.Name}
**Application:** {rule.Application}
**Plan Type:** {rule.PlanType}

**Rule Code:**
```
{rule.Content}
```

**Previous Analysis:**
{previousAnalysis}

{conversationText}

Provide helpful, specific answers to the developer's questions about this rule.
Reference actual code lines when relevant. Use the function reference and metadata to give accurate answers.
Be concise but thorough.";

            var userMessage = $"**Question:** {newQuestion}";

            if (onChunk != null)
            {
                var sb = new StringBuilder();
                await _llmClient.StreamMessageAsync(provider, model, userMessage, systemPrompt, (chunk) =>
                {
                    sb.Append(chunk);
                    onChunk(chunk);
                });
                return sb.ToString();
            }
            else
            {
                return await _llmClient.SendMessageAsync(provider, model, userMessage, systemPrompt);
            }
        }

        /// <summary>
        /// Recomputed on each access from the client's host name, so each host has its own rules
        /// and statistics files under its AgentContext directory.
        /// </summary>
        private string _rulesCachePath => Path.Combine(Captain_EPM_Addin.Core.AppPathManager.GetEnvironmentDir(_epmClient.HostName, "AgentContext"), "rules_cache.json");
        private string _statsCachePath => Path.Combine(Captain_EPM_Addin.Core.AppPathManager.GetEnvironmentDir(_epmClient.HostName, "AgentContext"), "rules_stats.json");

        /// <summary>
        /// A cached list is returned only when it deserializes to at least one rule; an empty list
        /// or an unreadable file falls through to a fresh download. On a cache hit CurrentContext
        /// is not rebuilt, so prompt fallbacks use whatever context was last extracted.
        /// </summary>
        public async Task<List<BusinessRule>> GetRulesAsync(bool forceRefresh = false)
        {
            if (!forceRefresh && File.Exists(_rulesCachePath))
            {
                try
                {
                    var json = File.ReadAllText(_rulesCachePath);
                    var cached = Newtonsoft.Json.JsonConvert.DeserializeObject<List<BusinessRule>>(json);
                    if (cached != null && cached.Count > 0) return cached;
                }
                catch { }
            }

            // Download errors propagate to the caller; only the cache write and pattern analysis
            // below are allowed to fail silently.
            var rules = await DownloadAndExtractRulesAsync();

            try
            {
                var dir = Path.GetDirectoryName(_rulesCachePath);
                // Creating the directory here also covers the statistics file, which shares the
                // same directory and is written by the next call.
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(_rulesCachePath, Newtonsoft.Json.JsonConvert.SerializeObject(rules));

                // Run pattern analysis
                await AnalyzeRulesForPatterns(rules);
            }
            catch { }

            return rules;
        }

        /// <summary>
        /// Counts, per dimension and per substitution variable in CurrentContext, how many rules
        /// mention it, then stores the top names. Runs on a pool thread; an exception surfaces
        /// through the awaited task into GetRulesAsync's catch.
        /// </summary>
        private async Task AnalyzeRulesForPatterns(List<BusinessRule> rules)
        {
            await Task.Run(() =>
            {
                var stats = new RulePatternStats { LastAnalyzed = DateTime.Now };
                var dimFreq = new Dictionary<string, int>();
                var varFreq = new Dictionary<string, int>();

                foreach (var rule in rules)
                {
                    var content = rule.Content ?? "";

                    // Simple extraction: count rules mentioning each dimension name
                    foreach (var dim in CurrentContext.Dimensions)
                    {
                        // Case-insensitive substring test, so a rule containing "Years" also
                        // counts for a dimension named "Year"; each rule adds at most one per
                        // dimension.
                        if (content.IndexOf(dim, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            if (!dimFreq.ContainsKey(dim)) dimFreq[dim] = 0;
                            dimFreq[dim]++;
                        }
                    }

                    foreach (var v in CurrentContext.SubstitutionVariables)
                    {
                        // Case-sensitive and not bounded, so "&CurYearNext" in a script also
                        // counts for a variable named "CurYear".
                        if (content.Contains("&" + v.Key))
                        {
                            if (!varFreq.ContainsKey(v.Key)) varFreq[v.Key] = 0;
                            varFreq[v.Key]++;
                        }
                    }
                }

                // Sorted by count with ties kept in insertion order; keeps the top 5 dimensions
                // and top 10 variables.
                stats.CommonFixDimensions = dimFreq.OrderByDescending(k => k.Value).Take(5).Select(k => k.Key).ToList();
                stats.CommonSubVars = varFreq.OrderByDescending(k => k.Value).Take(10).Select(k => k.Key).ToList();

                File.WriteAllText(_statsCachePath, Newtonsoft.Json.JsonConvert.SerializeObject(stats));
            });
        }

        /// <summary>
        /// Builds a single non-streaming generation request. Metadata context replaces the
        /// dimension list with a pointer; otherwise every captured member list is included in full,
        /// while all substitution variables are listed in both cases. Stored statistics and
        /// matching example rules are added when available.
        /// </summary>
        public async Task<string> GenerateRuleAsync(string naturalLanguageDescription, string planType, string ruleType, List<BusinessRule> existingRules = null, string selectedProvider = null, string selectedModel = null)
        {
            // 1. Prepare Context
            var metadataContext = _metadataService.GetCachedContext();
            var dims = string.Join(", ", CurrentContext.Dimensions);
            string extendedContext = "";

            if (!string.IsNullOrWhiteSpace(metadataContext))
            {
                extendedContext = metadataContext;
                dims = "See 'EPM APPLICATION CONTEXT' below";
            }
            else
            {
                var members = string.Join("\n", CurrentContext.DimensionMembers.Select(kv => $"- {kv.Key} Members: {string.Join(", ", kv.Value)}"));
                extendedContext = members;
            }

            var subVars = string.Join("\n", CurrentContext.SubstitutionVariables.Select(kv => $"- {kv.Key}: {kv.Value}"));

            // 2. Prepare Learned Patterns (Memory)
            var patternContext = "";
            // Statistics exist only after GetRulesAsync has done a fresh download; a missing or
            // unreadable file just leaves the style section empty.
            if (File.Exists(_statsCachePath))
            {
                try
                {
                    var stats = Newtonsoft.Json.JsonConvert.DeserializeObject<RulePatternStats>(File.ReadAllText(_statsCachePath));
                    if (stats != null)
                    {
                        patternContext = $@"
STYLE GUIDE (Learned from {stats.CommonFixDimensions.Count} cached rules):
- Commonly used Dimensions in FIX: {string.Join(", ", stats.CommonFixDimensions)}
- Frequent Substitution Variables: {string.Join(", ", stats.CommonSubVars.Select(v => "&" + v))}
";
                    }
                }
                catch { }
            }

            // 3. Prepare few-shot examples if available (Manual Reference Override)
            var examples = "";
            if (existingRules != null && existingRules.Any())
            {
                // Keeps the two longest rules of the requested plan type by script length; each is
                // cut to its first 1500 characters and always followed by "...", even when
                // shorter.
                var matchingRules = existingRules
                    .Where(r => r.PlanType.Equals(planType, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(r => r.Content.Length)
                    .Take(2)
                    .ToList();

                if (matchingRules.Any())
                {
                    examples = "REFERENCE RULES (Patterns used in this application):\n";
                    foreach (var rule in matchingRules)
                    {
                        examples += $"--- Rule: {rule.Name} ---\n{rule.Content.Substring(0, Math.Min(rule.Content.Length, 1500))}\n...\n";
                    }
                }
            }

            // 4. System Prompt
            var systemPrompt = $@"You are an Expert Oracle EPM Cloud Business Rule Developer.
Your goal is to write highly optimized, accurate Essbase Calculation Scripts or Groovy rules.

VALID ORACLE DOCUMENTATION REFERENCES (Use these exact URLs if applicable, DO NOT hallucinate links):
- Business Rule Optimization & Guidelines: https://docs.oracle.com/en/cloud/saas/enterprise-performance-management-common/tsepm/GUID-F6505A64-FFE9-4C2B-BD8C-7C2552C6E58F.pdf

CONTEXT:
Target Plan: {planType}
Dimensions: {dims}
Substitution Variables:
{subVars}

{patternContext}

KEY DIMENSION MEMBERS (Use these actual names):
{extendedContext}

{examples}

CRITICAL INSTRUCTIONS:

1. **LEARN FROM REFERENCE**:
   - Use the ""REFERENCE RULES"" above to understand the naming conventions, standard FIX headers, and coding style of this application.
   - If you see they use specific prefixes or member logic, mimic it.

2. **SEMANTIC VARIABLE MAPPING** (High Priority):
   - You MUST map user's natural language to the specific Substitution Variables provided in the CONTEXT.
   - Do NOT use hardcoded members (like FY24, Jan) if a variable exists.
   - EXAMPLES:
     * User: ""Current Year"" -> Code: ""&CurrentYear"" (or &CurYear, &Yr depending on context list)
     * User: ""Next Month"" -> Code: ""&NextMonth""
     * User: ""Current Version"" -> Code: ""&CurrentVersion""
   - If exact match isn't found, look for the closest logical match in the variables list.

3. **MEMBER VALIDATION & ""The Ampersand (&) Rule"" (ROOKIE ERROR CHECK)**:
   - **CRITICAL**: The ""&"" prefix is **EXCLUSIVE** to Substitution Variables defined in the ""Substitution Variables"" list above.
   - **NEVER** prefix a standard member name with ""&"".
   - **EXAMPLE FAILURE**:
     - User asks for ""FY26"".
     - Variable List: {{ ""CurrentYear"": ""FY25"", ""NextYear"": ""FY26"" }}
     - WRONG Code: `FIX(&FY26)` (Assuming the member name itself is a variable).
     - CORRECT Code: `FIX(""FY26"")` (Literal Member) -OR- `FIX(&NextYear)` (Mapped Variable).
   - **RULE**: If the user asks for a specific member key (like ""2026"", ""Actual"", ""USD""):
     1. Check if a Variable holds that value. If yes, use the `&Variable`.
     2. If NO Variable matches, use the Literal Member ` ""MemberName"" `.
     3. Do NOT invent `&MemberName`. `&Actual` is INVALID unless explicitly defined.

4. **INTERACTIVE AMBIGUITY CHECK (Proactive Suggestion)**:
   - If the user asks for a member (e.g., ""FY26"") and you see that a Substitution Variable matches that EXACT value (e.g., &NextYear = ""FY26""):
   - **DO NOT GENERATE CODE**.
   - **OUTPUT ONLY**: ""Did you mean to use **&NextYear** instead of **FY26**? It currently holds the value 'FY26'.""
   - Wait for user confirmation.

5. **AGGREGATION (AGG) LOGIC & SCOPE (CRITICAL VALIDATION)**:
   - The `AGG` function is for aggregating SPARSE dimensions.
   - **MUTUAL EXCLUSION RULE**: If you `AGG(""DimA"")`, ""DimA"" **MUST NOT** be in the surrounding `FIX` statement.
     - *Reason*: usage of `@RELATIVE(""DimA"",0)` in FIX restricts scope to Level 0, making AGG impossible.
     - *WRONG*: `FIX(@RELATIVE(""Entity"",0)) ... AGG(""Entity""); ENDFIX;`
     - *CORRECT*: `FIX(""Actual"", ""Jan"") ... AGG(""Entity""); ENDFIX;` (Fix everything ELSE, leave Entity open).
   - Typically, 'Account' and 'Period' are DENSE. Do NOT use `AGG` on them.
   - Dimensions like 'Entity', 'Product', 'Department' are typically SPARSE. Use `AGG(""Entity"", ""Product"")`.
   - If you don't know the density, assume Account/Period are Dense and others are Sparse.

5. **FIX STATEMENTS**:
   - Always FIX on relevant Sparse dimensions to limit the scope.
   - Use @RELATIVE(""Member"", 0) for level 0 exports/calculations.

6. **GROOVY RULES**:
   - If Rule Type is 'Groovy', use the EPM Groovy API (e.g., `operation.application.getCube(planType)`).
   - Use `rtps` for runtime prompts if user asks for inputs.

7. **SYNTAX & FORMATTING**:
   - **Essbase commands MUST end with a semicolon (;).**
     * Correct: `AGG(""Product"");`
     * Incorrect: `AGG(""Product"")`
   - **MANDATORY**: You MUST wrap the code in a Markdown block:
     ```essbase
     FIX(...)
        ...
     ENDFIX;
     ```
   - **DO NOT** output conversational text outside the block. If you have questions, put them in comments inside the code block or as a separate section, BUT THE CODE COMPONENT MUST BE ISOLATED.

8. **CLARIFICATION**:
   - If the user request is ambiguous (e.g. ""Calculate it"" without specifying what), ASK A QUESTION.
";

            var question = $@"
User Request: {naturalLanguageDescription}
Target Plan Type: {planType}
Requested Rule Type: {ruleType}

Generate the Business Rule code.
";

            // Same provider and model resolution as the analysis methods, including the
            // empty-string case going to the defaults.
            var provider = selectedProvider ?? Properties.Settings.Default.AiProvider;
            var model = selectedModel ?? Properties.Settings.Default.AiModel;

            if (string.IsNullOrEmpty(provider)) provider = "OpenAI";
            if (string.IsNullOrEmpty(model)) model = "gpt-4o";

            return await _llmClient.SendMessageAsync(provider, model, question, systemPrompt);
        }

        /// <summary>
        /// Builds the rule import document as a string. The same random id is used for the rule and
        /// its deploy object, drawn from 1000 to 99998 since the upper bound of Next is exclusive.
        /// </summary>
        public string CreateImportXml(string ruleName, string appName, string planName, string scriptContent, string ruleType = "Essbase")
        {
            // Random ID
            int id = new Random().Next(1000, 99999);

            // Metadata defaults
            if (string.IsNullOrEmpty(appName) || appName == "Unknown") appName = "Console";
            if (string.IsNullOrEmpty(planName)) planName = "Plan1";

            string ruleTypeProp = "calcscript";
            // Case-insensitive containment: "Groovy Script" selects "groovy"; null or any other
            // value selects "calcscript".
            if (ruleType != null && ruleType.ToLower().Contains("groovy"))
            {
                ruleTypeProp = "groovy";
            }

            // Names go into attributes and element text, so XML special characters are escaped;
            // the name variants are upper- or lower-cased before escaping.
            string xRuleName = SecurityElement.Escape(ruleName);
            string xRuleNameUpper = SecurityElement.Escape(ruleName.ToUpper());
            string xAppName = SecurityElement.Escape(appName);
            string xAppNameLower = SecurityElement.Escape(appName.ToLower());
            string xPlanName = SecurityElement.Escape(planName);
            string xPlanNameLower = SecurityElement.Escape(planName.ToLower());
            // The script sits in a CDATA section, which cannot contain its own terminator; each
            // "]]>" is split across two sections, so "a]]>b" becomes "a]]]]><![CDATA[>b" and still
            // reads back as "a]]>b". A null script becomes an empty one.
            string xScript = (scriptContent ?? "").Replace("]]>", "]]]]><![CDATA[>");

            // Basic HBR XML for Calc Manager
            return $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<HBRRepo version=""11.1.2.4"">
  <variables />
  <rulesets />
  <rules>
    <rule id=""{id}"" name=""{xRuleName}"" product=""Planning"">
      <property name=""application"">{xAppName}</property>
      <property name=""plantype"">{xPlanName}</property>
      <variable_references />
      <script type=""{ruleTypeProp}""><![CDATA[{xScript}]]></script>
    </rule>
  </rules>
  <components />
  <deployobjects>
    <deployobject product=""2"" application=""{xAppNameLower}"" plantype=""{xPlanNameLower}"" obj_id=""{id}"" obj_type=""1"" name=""{xRuleNameUpper}""/>
  </deployobjects>
</HBRRepo>";
        }
    }
}
