/*
 * Lists or opens EPM data forms through the logged-in client held in Ribbon.CurrentSession.
 * ExecuteAsync resolves the application name and then takes one of two paths. For listing, it
 * walks a chain of three calls and stops at the first that succeeds. For opening, it returns one
 * named form's data as text. Failures become message strings, and a listing reply keeps the
 * messages from earlier failed attempts.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Captain_EPM_Addin.Tools
{
    public class EpmFormTool : IToolExecutor
    {
        public string Name => "epm_forms";
        /// <summary>
        /// The description is read by the tool's caller and steers it to ask for a form path rather
        /// than treat a listing failure as a lost session.
        /// </summary>
        public string Description => "List available data forms or open a specific form to retrieve its data grid from Oracle EPM. Note: Listing forms often fails on EPM Cloud due to API limitations. If it fails, DO NOT ASSUME the user is logged out. The session is valid. Ask the user for the exact Form Path (e.g. 'Library/Planning/Revenue/Time & Materials').";
        public string Schema => @"{
  ""type"": ""object"",
  ""properties"": {
    ""action"": { ""type"": ""string"", ""enum"": [""list"", ""open""], ""description"": ""Action to perform: list available forms or open a specific form."" },
    ""form_name"": { ""type"": ""string"", ""description"": ""Name or Path of the form to open (required for 'open' action)."" },
    ""app_name"": { ""type"": ""string"", ""description"": ""Application Name. If omitted, attempts to auto-detect."" }
  },
  ""required"": [""action""]
}";

        public async Task<string> ExecuteAsync(string argsJson)
        {
            var args = JObject.Parse(argsJson);
            string action = args["action"]?.ToString().ToLower();
            string formName = args["form_name"]?.ToString();
            string appName = args["app_name"]?.ToString();

            var client = Ribbon.CurrentSession;
            if (client == null)
            {
                return "Error: User is not logged in to Oracle EPM. Please ask user to click 'Login' in the Ribbon.";
            }

            // Auto-detect App
            if (string.IsNullOrEmpty(appName))
            {
                // An explicit app_name wins; otherwise the ribbon's current application is used,
                // and only if that is empty is the first entry from GetApplicationsAsync taken.
                appName = Ribbon.CurrentAppName;
                if (string.IsNullOrEmpty(appName))
                {
                    var apps = await client.GetApplicationsAsync();
                    if (apps.Count > 0) appName = apps[0];
                    else return "Error: Could not detect application name.";
                }
            }

            if (action == "list")
            {
                // One builder collects text across the fallbacks below, so each later return also
                // carries the warning lines added by earlier failed attempts.
                var responseBuilder = new System.Text.StringBuilder();
                
                // 1. Try Standard Forms List
                try
                {
                    // Success here returns at once with only the forms line. Because the reply
                    // goes through JObject.Parse, a reply that is not a JSON object counts as a
                    // failure and moves on to the next attempt.
                    var formsJson = await client.GetFormsAsync(appName);
                    var jsonFormsObj = JObject.Parse(formsJson);
                    responseBuilder.AppendLine("Available Forms (Root): " + jsonFormsObj.ToString(Newtonsoft.Json.Formatting.None));
                    return responseBuilder.ToString();
                }
                catch (Exception ex1)
                {
                    responseBuilder.AppendLine("[Warning] Standard Forms List failed: " + ex1.Message);
                }

                // 2. Try Library Documents
                try
                {
                    responseBuilder.AppendLine("[Info] Attempting to list Library Documents as fallback...");
                    // Reached only after the forms call failed, so its output starts with the
                    // forms warning and this info line before the documents list.
                    var docsJson = await client.GetDocumentsAsync(appName);
                    var jsonDocsObj = JObject.Parse(docsJson);
                    responseBuilder.AppendLine("Library Documents: " + jsonDocsObj.ToString(Newtonsoft.Json.Formatting.None));
                    
                    return responseBuilder.ToString();
                }
                catch (Exception ex2)
                {
                    responseBuilder.AppendLine("[Warning] Documents List failed: " + ex2.Message);
                }

                // 3. Fallback: Check if App exists (Plan Types)
                try
                {
                    // Plan types are fetched only to show that the application answers. Even when
                    // this succeeds the reply holds no form names and asks for an explicit path.
                    var ptJson = await client.GetPlanTypesAsync(appName);
                    var ptObj = JObject.Parse(ptJson);
                    responseBuilder.AppendLine($"App '{appName}' is accessible. Plan Types: {ptObj.ToString(Newtonsoft.Json.Formatting.None)}");
                    responseBuilder.AppendLine("Note: The EPM application is connected and the user is logged in. However, the EPM REST API does not support listing forms on this version. Ask the user to provide the exact Form Path to use 'open' (e.g. 'Library/Planning/...').");
                    return responseBuilder.ToString();
                }
                catch (Exception ex3)
                {
                    // All three attempts failed, so the returned text holds both warnings and this
                    // error line.
                    responseBuilder.AppendLine($"[Error] Failed to access Application '{appName}': " + ex3.Message);
                    return responseBuilder.ToString();
                }
            }
            else if (action == "open")
            {
                if (string.IsNullOrEmpty(formName)) return "Error: 'form_name' is required for open action.";
                
                try
                {
                    // The form name goes to OpenFormAsync unchanged, so a library path like the
                    // one in the description is passed as given.
                    string data = await client.OpenFormAsync(appName, formName);
                    return $"Form '{formName}' Data:\n{data}";
                }
                catch (Exception ex)
                {
                    return $"Error opening form '{formName}': {ex.Message}";
                }
            }

            return "Error: Unknown action. Use 'list' or 'open'.";
        }
    }
}
