/*
 * Exposes recent logged AI actions as a tool that takes no arguments. ExecuteAsync ignores its
 * input and asks the injected log service, or a new LocalLogService, for 20 entries on a pool
 * thread.
 */
using System.Threading.Tasks;
using Newtonsoft.Json;
using Captain_EPM_Addin.Core;

namespace Captain_EPM_Addin.Tools
{
    public class AuditLogViewerTool : IToolExecutor
    {
        private readonly ILocalLogService _logService;

        public AuditLogViewerTool(ILocalLogService logService = null)
        {
            _logService = logService ?? new LocalLogService();
        }

        public string Name => "audit_log_viewer";
        public string Description => "Retrieves the recent history of AI actions performed on this workbook.";
        public string Schema => @"{
            ""type"": ""object"",
            ""properties"": {},
            ""required"": []
        }";

        public Task<string> ExecuteAsync(string arguments)
        {
            // The arguments string is never parsed, so any payload, including null, gives the same
            // result.
            return Task.Run(() => _logService.GetRecentLogs(20));
        }
    }
}
