/*
 * Routes a cache_cleanup tool call to CacheCleanupService. The summary action returns the
 * service's cache summary text directly, while dry_run and cleanup both call RunAsync with the
 * optional policy filter, differ only in the dryRun flag and return the report's ToSummary text.
 * Nothing here catches exceptions, so malformed JSON or a service failure surfaces as a faulted
 * task.
 */
using System;
using System.Threading.Tasks;
using Captain_EPM_Addin.Core;
using Newtonsoft.Json.Linq;

namespace Captain_EPM_Addin.Tools
{
    public class CacheCleanupTool : IToolExecutor
    {
        public string Name => "cache_cleanup";

        public string Description => "Manages local CaptainEPM cache and temp files. Actions: 'summary' (show what is on disk), 'dry_run' (preview what would be deleted without deleting), 'cleanup' (apply all retention policies and free disk space).";

        public string Schema => @"{
  ""type"": ""object"",
  ""properties"": {
    ""action"": {
      ""type"": ""string"",
      ""enum"": [""summary"", ""dry_run"", ""cleanup""],
      ""description"": ""'summary' = show cache sizes. 'dry_run' = preview deletions. 'cleanup' = apply retention policies.""
    },
    ""policy_filter"": {
      ""type"": ""string"",
      ""description"": ""Optional: name (or partial name) of a specific policy to run. Omit to run all policies.""
    }
  },
  ""required"": [""action""]
}";

        public async Task<string> ExecuteAsync(string argsJson)
        {
            var args   = JObject.Parse(argsJson);
            // A missing action defaults to summary; an unrecognised one reaches the default
            // branch, which echoes the lowercased value back.
            var action = args["action"]?.ToString()?.ToLower() ?? "summary";
            // Null when omitted and passed to RunAsync unchanged in both the dry-run and cleanup
            // paths.
            var filter = args["policy_filter"]?.ToString();

            switch (action)
            {
                case "summary":
                    return await CacheCleanupService.GetCacheSummaryAsync();

                case "dry_run":
                {
                    var report = await CacheCleanupService.RunAsync(dryRun: true, policyFilter: filter);
                    return report.ToSummary();
                }

                case "cleanup":
                {
                    var report = await CacheCleanupService.RunAsync(dryRun: false, policyFilter: filter);
                    return report.ToSummary();
                }

                default:
                    return $"Unknown action '{action}'. Use: summary | dry_run | cleanup";
            }
        }
    }
}
