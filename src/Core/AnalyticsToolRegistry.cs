/*
 * Publishes a fixed set of named tools, each pairing a name, description and parameter list with
 * an async delegate that runs it. GetToolDefinitionsForPrompt serializes the descriptive parts to
 * JSON for a prompt. ExecuteToolAsync looks a tool up by name, runs its delegate with the argument
 * dictionary and wraps the outcome in a ToolExecutionResult. The fetch_epm_data tool goes through
 * AIQueryTranslator and returns the translated grid definition, not EPM data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Captain_EPM_Addin.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Captain_EPM_Addin.Core
{
    public class AnalyticsToolRegistry
    {
        private readonly EpmClient _epmClient;
        private readonly MetadataService _metadataService;
        private readonly DashboardService _dashboardService;
        private readonly AIQueryTranslator _queryTranslator;

        /// <summary>
        /// The translator's history store is built from the client's HostName. InitializeTools runs
        /// last, so Tools is set before the instance is returned to any caller.
        /// </summary>
        public AnalyticsToolRegistry(EpmClient client)
        {
            _epmClient = client;
            _metadataService = new MetadataService(client);
            _dashboardService = new DashboardService();
            
            // Create dependencies for AIQueryTranslator
            var n8nService = new N8nService();
            var contextManager = new LocalContextManager(_epmClient.HostName);
            _queryTranslator = new AIQueryTranslator(_metadataService, n8nService, contextManager);
            
            InitializeTools();
        }

        /// <summary>
        /// Only InitializeTools assigns this list, once, during construction.
        /// </summary>
        public List<AnalyticsTool> Tools { get; private set; }

        private void InitializeTools()
        {
            Tools = new List<AnalyticsTool>
            {
                new AnalyticsTool
                {
                    Name = "fetch_epm_data",
                    Description = "Fetch data from EPM Cloud based on natural language query. Returns grid data that can be written to Excel.",
                    Parameters = new List<ToolParameter>
                    {
                        new ToolParameter { Name = "query", Type = "string", Description = "Natural language query like 'Show Q1 revenue by product'" }
                    },
                    Execute = async (args) => await FetchEPMDataAsync(args)
                },
                new AnalyticsTool
                {
                    Name = "analyze_variance",
                    Description = "Compare actual vs budget/forecast and highlight variances greater than a threshold.",
                    Parameters = new List<ToolParameter>
                    {
                        new ToolParameter { Name = "threshold_percent", Type = "number", Description = "Variance threshold percentage (e.g., 10 for 10%)" }
                    },
                    Execute = async (args) => await AnalyzeVarianceAsync(args)
                },
                new AnalyticsTool
                {
                    Name = "create_excel_sheet",
                    Description = "Create a new Excel worksheet and write data to it.",
                    Parameters = new List<ToolParameter>
                    {
                        new ToolParameter { Name = "sheet_name", Type = "string", Description = "Name for the new sheet" },
                        new ToolParameter { Name = "data", Type = "object", Description = "Grid data to write" }
                    },
                    Execute = async (args) => await CreateExcelSheetAsync(args)
                }
            };
        }

        /// <summary>
        /// The anonymous objects leave out Execute, so only name, description and the ToolParameter
        /// objects reach the JSON; a new property on ToolParameter shows up here too.
        /// </summary>
        public string GetToolDefinitionsForPrompt()
        {
            var toolDefs = new List<object>();
            foreach (var tool in Tools)
            {
                toolDefs.Add(new
                {
                    name = tool.Name,
                    description = tool.Description,
                    parameters = tool.Parameters
                });
            }
            return JsonConvert.SerializeObject(toolDefs, Formatting.Indented);
        }

        public async Task<ToolExecutionResult> ExecuteToolAsync(string toolName, Dictionary<string, object> arguments)
        {
            // The lookup ignores case, so 'FETCH_EPM_DATA' finds fetch_epm_data; ToolName in the
            // result echoes the caller's spelling.
            var tool = Tools.Find(t => t.Name.Equals(toolName, StringComparison.OrdinalIgnoreCase));
            if (tool == null)
            {
                return new ToolExecutionResult
                {
                    Success = false,
                    Error = $"Tool '{toolName}' not found"
                };
            }

            // A tool that throws, for example with the ArgumentException for a missing query,
            // yields Success = false with its message. A tool that returns an error object instead
            // is still reported as Success = true, so callers must look inside Result for an Error
            // property.
            try
            {
                var result = await tool.Execute(arguments);
                return new ToolExecutionResult
                {
                    Success = true,
                    Result = result,
                    ToolName = toolName
                };
            }
            catch (Exception ex)
            {
                return new ToolExecutionResult
                {
                    Success = false,
                    Error = ex.Message,
                    ToolName = toolName
                };
            }
        }

        // Tool 1: AI-Powered EPM Data Fetch
        private async Task<object> FetchEPMDataAsync(Dictionary<string, object> args)
        {
            // A key that is present but holds a null value passes this check and then throws at
            // ToString, which ExecuteToolAsync also turns into a failed result.
            if (!args.ContainsKey("query"))
            {
                throw new ArgumentException("Missing 'query' parameter");
            }

            // Any argument type is accepted in its string form. The translator is then called with
            // zero for both the tenant and the user id.
            string query = args["query"].ToString();

            // Use AIQueryTranslator to convert query to grid
            var translationResult = await _queryTranslator.TranslateQueryAsync(query, 0, 0);

            if (!translationResult.Success)
            {
                return new { Error = translationResult.Error };
            }

            return new
            {
                Status = "translated",
                GridDefinition = translationResult.GridDefinition,
                Source = translationResult.Source,
                Explanation = translationResult.AIExplanation,
                Message = "Grid definition created. Execute via EPM API to fetch data."
            };
        }

        // Tool 2: Variance Analysis
        private async Task<object> AnalyzeVarianceAsync(Dictionary<string, object> args)
        {
            await Task.Delay(100);

            double threshold = args.ContainsKey("threshold_percent") ? Convert.ToDouble(args["threshold_percent"]) : 10;

            return new
            {
                Status = "analyzed",
                Threshold = threshold,
                Message = $"Variance analysis placeholder - integrate with actual data"
            };
        }

        // Tool 3: Create Excel Sheet
        private async Task<object> CreateExcelSheetAsync(Dictionary<string, object> args)
        {
            await Task.Delay(100);

            string sheetName = args.ContainsKey("sheet_name") ? args["sheet_name"].ToString() : "AI Query Results";

            return new
            {
                Status = "created",
                SheetName = sheetName,
                Message = $"Excel sheet creation placeholder"
            };
        }
    }

    /// <summary>
    /// Each tool reads its own keys from the raw argument dictionary; Parameters is descriptive
    /// only and is never checked against the arguments passed.
    /// </summary>
    public class AnalyticsTool
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public List<ToolParameter> Parameters { get; set; }
        public Func<Dictionary<string, object>, Task<object>> Execute { get; set; }
    }

    public class ToolParameter
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// ToolName stays null when no tool matched, since that branch sets only Success and Error.
    /// </summary>
    public class ToolExecutionResult
    {
        public bool Success { get; set; }
        public string ToolName { get; set; }
        public object Result { get; set; }
        public string Error { get; set; }
    }
}
