/*
 * Runs MDX queries against the logged-in session from Ribbon.CurrentSession. ExecuteAsync parses
 * the JSON arguments and fills in the application and plan type when they are absent. It then
 * sends the script to the client and passes the text result to AppPathManager.ProtectPayload.
 * Failures of the MDX call come back as message strings. Argument parsing and the detection calls
 * run outside any try block, so their exceptions reach the caller.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Captain_EPM_Addin.Core;

namespace Captain_EPM_Addin.Tools
{
    public class EpmDataTool : IToolExecutor
    {
        public string Name => "epm_data";
        public string Description => "Retrieve data from Oracle EPM cubes using MDX queries.";
        public string Schema => @"{
  ""type"": ""object"",
  ""properties"": {
    ""action"": { ""type"": ""string"", ""enum"": [""mdx"", ""get_data""], ""description"": ""Action: 'mdx' to execute an MDX query, 'get_data' for simplified data retrieval."" },
    ""script"": { ""type"": ""string"", ""description"": ""MDX Script to execute (required for 'mdx' action)."" },
    ""plan_type"": { ""type"": ""string"", ""description"": ""Plan Type (Cube) name. Defaults to 'Plan1' if not specified."" }
  },
  ""required"": [""action""]
}";

        public async Task<string> ExecuteAsync(string argsJson)
        {
            var args = JObject.Parse(argsJson);
            // The null-conditional chain leaves action null when the key is missing, and lowering
            // it makes "MDX" match the same as "mdx".
            string action = args["action"]?.ToString().ToLower();
            string script = args["script"]?.ToString();
            string planType = args["plan_type"]?.ToString();

            var client = Ribbon.CurrentSession;
            if (client == null) return "Error: User is not logged in to Oracle EPM.";

            // The application is the ribbon's current selection, else the first name
            // GetApplicationsAsync returns. Detection runs before the action is checked, so even
            // an unknown action triggers these calls.
            string appName = Ribbon.CurrentAppName;
            if (string.IsNullOrEmpty(appName))
            {
                var apps = await client.GetApplicationsAsync();
                if (apps.Count > 0) appName = apps[0];
                else return "Error: Could not detect application name.";
            }

            if (string.IsNullOrEmpty(planType))
            {
                // With no plan_type, the first cube of the chosen application is used.
                var cubes = await client.GetCubesAsync(appName);
                if (cubes.Count > 0) planType = cubes[0];
                else return "Error: Could not automatically detect a Plan Type / Cube for MDX execution. You must specify it.";
            }

            if (action == "mdx")
            {
                if (string.IsNullOrEmpty(script)) return "Error: 'script' is required for MDX execution.";
                try
                {
                    string result = await client.ExecuteMdxAsync(appName, planType, script);
                    
                    return AppPathManager.ProtectPayload($"MDX Result:\n{result}", "MdxExport", "json", 15000);
                }
                catch (Exception ex)
                {
                    return $"MDX Execution Failed: {ex.Message}";
                }
            }
            
            return "Error: Unknown action or missing script.";
        }
    }
}
