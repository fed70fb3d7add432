using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Captain_EPM_Addin.Core
{
    /// <summary>
    /// The signed-in user's unread notifications on the backend: GET /notifications lists them,
    /// POST /notifications/{id}/read and POST /notifications/read-all mark them read. The last list
    /// fetched is kept in CurrentNotifications, less the ones marked read since; CaptainSession
    /// empties it at sign-in and sign-out.
    /// </summary>
    public class NotificationService
    {
        public static List<NotificationDto> CurrentNotifications { get; set; } = new List<NotificationDto>();

        public async Task<List<NotificationDto>> FetchNotificationsAsync()
        {
            string json = await SendAsync(HttpMethod.Get, "/notifications");
            CurrentNotifications = JsonConvert.DeserializeObject<List<NotificationDto>>(json) ?? new List<NotificationDto>();
            return CurrentNotifications;
        }

        public async Task MarkAsReadAsync(int id)
        {
            await SendAsync(HttpMethod.Post, $"/notifications/{id}/read");
            CurrentNotifications.RemoveAll(n => n.Id == id);
        }

        /// <summary>
        /// Marks every notification read, so the list is empty until new ones arrive.
        /// </summary>
        public async Task ClearAllAsync()
        {
            await SendAsync(HttpMethod.Post, "/notifications/read-all");
            CurrentNotifications = new List<NotificationDto>();
        }

        private static async Task<string> SendAsync(HttpMethod method, string path)
        {
            string url = AppConfig.GetApiUrl() + path
                + "?userEmail=" + WebUtility.UrlEncode(Ribbon.GetCurrentUserIdentity() ?? "")
                + "&tenantId=" + WebUtility.UrlEncode(Ribbon.CurrentTenantId ?? "");
            using (var client = new HttpClient())
            {
                var request = new HttpRequestMessage(method, url);
                request.Headers.Add("X-License-Key", Ribbon.LicenseService?.CurrentLicenseKey ?? "");
                var response = await client.SendAsync(request);
                string body = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode) throw new Exception($"Notifications request failed ({(int)response.StatusCode}): {body}");
                return body;
            }
        }
    }
}
