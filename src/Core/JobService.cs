using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Captain_EPM_Addin.Core.Models;

namespace Captain_EPM_Addin.Core
{
    /// <summary>
    /// EPM jobs of one application through EpmClient, with job ids as strings: list the job
    /// definitions, launch a job, wait for it (0 = success) and read its status.
    /// </summary>
    public class JobService
    {
        private readonly EpmClient _client;

        public JobService(EpmClient client)
        {
            _client = client;
        }

        /// <summary>
        /// Every job definition of the application. JobId is the definition's own link from the
        /// feed, which GetJobDefinitionDetailsAsync reads.
        /// </summary>
        public async Task<List<JobDefinition>> GetJobDefinitionsAsync(string appName)
        {
            var json = JObject.Parse(await _client.GetAsync($"/HyperionPlanning/rest/v3/applications/{appName}/jobdefinitions"));
            return (json["items"] as JArray ?? new JArray()).Select(item => new JobDefinition
            {
                JobName = item["jobName"]?.ToString(),
                JobType = item["jobType"]?.ToString(),
                JobId = item["links"]?.FirstOrDefault()?["href"]?.ToString()
            }).ToList();
        }

        /// <summary>
        /// The definition behind a JobId from GetJobDefinitionsAsync, including its "parameters"
        /// (runtime prompts); null when it cannot be read.
        /// </summary>
        public Task<JObject> GetJobDefinitionDetailsAsync(string appName, string jobId)
        {
            return _client.GetJobDefinitionByUrlAsync(jobId);
        }

        /// <summary>
        /// Starts the job by type and name (jobId, the definition's id, is not needed for that) and
        /// returns the execution id, or null when EPM gave none. Throws when EPM refuses the job.
        /// </summary>
        public async Task<string> LaunchJobAndReturnIdAsync(string appName, string jobType, string jobName, Dictionary<string, string> parameters = null, string jobId = null)
        {
            var result = await _client.ExecuteJobAsync(appName, jobType, jobName, parameters);
            return result["jobId"]?.ToString();
        }

        /// <summary>
        /// Waits until the job ends and returns its EPM status code: 0 for success, otherwise the
        /// error code (1 when EpmClient reports a failure); GetJobDetailsAsync gives the reason.
        /// </summary>
        public async Task<int> WaitForJobCompletionAsync(string appName, string jobId)
        {
            try
            {
                var status = await _client.WaitForJobCompletionAsync(int.Parse(jobId), appName);
                return int.TryParse(status["status"]?.ToString(), out int code) ? code : 0;
            }
            catch (TimeoutException) { throw; }
            catch (Exception ex) when (ex.Message.StartsWith($"Job {jobId} failed")) { return 1; }
        }

        public async Task<JobStatus> GetJobDetailsAsync(string appName, string jobId)
        {
            var status = await _client.GetJobStatusAsync(int.Parse(jobId), appName);
            return new JobStatus
            {
                JobId = jobId,
                JobName = status["jobName"]?.ToString(),
                Status = status["status"]?.ToString(),
                Details = status["details"]?.ToString(),
                DescriptiveStatus = status["descriptiveStatus"]?.ToString()
            };
        }
    }
}
