/*
 * Posts dataset scheduling requests as JSON to the configured API's n8n scheduler endpoint, either
 * to turn on a cron-driven schedule or to turn it off. Both methods share one HttpClient and
 * attach the session license key as a header when one is set. Each reports success only as a
 * boolean, turning any exception or non-success status into false.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;

namespace Captain_EPM_Addin.Core
{
    public class N8nIntegrationService
    {
        private readonly HttpClient _client;

        public N8nIntegrationService()
        {
            // One client per service instance; its default headers persist across calls, so the
            // license header is replaced rather than added each time.
            _client = new HttpClient();
        }

        public async Task<bool> ScheduleDatasetAsync(DashboardDto dataset, string cron, string email)
        {
            try
            {

                // The email argument lands only in Schedule.Email, while UserEmail comes from the
                // dataset's creator. DimensionList entries are split on commas and trimmed, so
                // ["Year, Period", "Entity"] becomes Year, Period, Entity, and a null list
                // serializes as an empty array.
                var payload = new
                {
                    DatasetId     = dataset.Id,
                    DatasetTitle  = dataset.Title,
                    UserEmail     = dataset.CreatorEmail,
                    Tenant        = Ribbon.CurrentTenantId,
                    Owner         = dataset.Owner,
                    Connection    = new
                    {
                        DataType    = dataset.DataType,
                        StorageType = dataset.StorageType,
                        DimensionList = dataset.DimensionList?
                            .SelectMany(d => d.Split(new[]{','}, StringSplitOptions.RemoveEmptyEntries))
                            .Select(s => s.Trim())
                            .ToList() ?? new List<string>()
                    },
                    Schedule = new
                    {
                        CronExpression = cron,
                        Email          = email
                    },
                    Action = "ENABLE_SCHEDULE"
                };

                var json = JsonConvert.SerializeObject(payload);
                var content = new StringContent(json, Encoding.UTF8, "application/json");


                if (!string.IsNullOrEmpty(CaptainSession.LicenseKey))
                {
                    // Adding without removing first would append a second value to the header on
                    // the shared client.
                    _client.DefaultRequestHeaders.Remove("X-License-Key");
                    _client.DefaultRequestHeaders.Add("X-License-Key", CaptainSession.LicenseKey);
                }

                var apiBase = AppConfig.GetApiUrl();
                // Both methods post to this same URL; the Action field tells the server whether to
                // turn the schedule on or off.
                var url = apiBase + "/scheduler/n8n/dataset";

                var response = await _client.PostAsync(url, content);
                
                if (!response.IsSuccessStatusCode)
                {
                    var errorDetails = await response.Content.ReadAsStringAsync();
                    return false;
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public async Task<bool> DisableScheduleAsync(DashboardDto dataset)
        {
            try
            {
                // Turning a schedule off needs only the dataset id.
                var payload = new { DatasetId = dataset.Id, Action = "DISABLE_SCHEDULE" };
                var json    = JsonConvert.SerializeObject(payload);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                if (!string.IsNullOrEmpty(CaptainSession.LicenseKey))
                {
                    _client.DefaultRequestHeaders.Remove("X-License-Key");
                    _client.DefaultRequestHeaders.Add("X-License-Key", CaptainSession.LicenseKey);
                }

                var apiBase = AppConfig.GetApiUrl();
                var url = apiBase + "/scheduler/n8n/dataset";
                var response = await _client.PostAsync(url, content);
                return response.IsSuccessStatusCode;
            }
            catch { return false; }
        }
    }
}
