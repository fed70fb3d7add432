using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Captain_EPM_Addin.Core;
using Newtonsoft.Json;

namespace CaptainEPM.Licensing
{
    /// <summary>
    /// Licence state from the backend's licence routes (POST {api}/License/activate and
    /// {api}/License/validate). Only a key the server accepted is kept, with the details it
    /// returned, in %LOCALAPPDATA%\CaptainEPM\license.json, so a new instance (the ribbon's, after
    /// a restart) sees it. The licence holds until the expiry date the server gave.
    /// </summary>
    public class LicenseService : ILicenseService
    {
        /// <summary>
        /// The server's answer to both routes, and what is kept on disk with the key.
        /// </summary>
        private class LicenseInfo
        {
            public string LicenseKey { get; set; }
            public bool Valid { get; set; }
            public string Message { get; set; }
            public DateTime ExpirationDate { get; set; }
            public string Features { get; set; }
            public string TenantName { get; set; }
            public string TenantId { get; set; }
        }

        private static readonly string StorePath = AppPathManager.AppDataPath("license.json");
        private LicenseInfo _info;

        public LicenseService()
        {
            try { _info = File.Exists(StorePath) ? JsonConvert.DeserializeObject<LicenseInfo>(File.ReadAllText(StorePath)) : null; }
            catch { _info = null; }
            _info = _info ?? new LicenseInfo();
        }

        public bool IsLicensed => !string.IsNullOrEmpty(_info.LicenseKey) && _info.ExpirationDate > DateTime.Now;
        public string CurrentLicenseKey => IsLicensed ? _info.LicenseKey : null;
        public DateTime ExpirationDate => _info.ExpirationDate;
        public string Features => _info.Features;
        public string TenantName => _info.TenantName;
        public string TenantId => _info.TenantId;

        /// <summary>
        /// Asks the server about the kept key. A refusal removes the key; a network failure keeps
        /// it and returns false.
        /// </summary>
        public async Task<bool> ValidateLicenseAsync()
        {
            if (string.IsNullOrEmpty(_info.LicenseKey)) return false;
            try
            {
                var (info, _) = await PostAsync("validate", _info.LicenseKey);
                if (info == null) { DeactivateLicense(); return false; }
                Keep(info);
                return IsLicensed;
            }
            catch (Exception) { return false; }
        }

        public async Task<bool> ActivateLicenseAsync(string key)
        {
            return (await ActivateLicenseWithDetailsAsync(key)).Success;
        }

        public async Task<(bool Success, string Message)> ActivateLicenseWithDetailsAsync(string key)
        {
            try
            {
                var (info, message) = await PostAsync("activate", key);
                if (info == null) return (false, message);
                Keep(info);
                return (true, info.Message ?? "License activated.");
            }
            catch (Exception ex)
            {
                return (false, "Could not reach the licensing server: " + ex.Message);
            }
        }

        public void DeactivateLicense()
        {
            _info = new LicenseInfo();
            try { File.Delete(StorePath); } catch { }
        }

        /// <summary>
        /// Sends {"licenseKey": key}. Returns the server's details when it accepted the key (2xx
        /// with "valid": true), otherwise null and the server's "message" (or the status).
        /// </summary>
        private static async Task<(LicenseInfo Info, string Message)> PostAsync(string action, string key)
        {
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
            {
                var content = new StringContent(JsonConvert.SerializeObject(new { licenseKey = key }), Encoding.UTF8, "application/json");
                var response = await client.PostAsync($"{AppConfig.GetApiUrl()}/License/{action}", content);
                string body = await response.Content.ReadAsStringAsync();
                LicenseInfo info = null;
                try { info = JsonConvert.DeserializeObject<LicenseInfo>(body); } catch { }

                if (response.IsSuccessStatusCode && info != null && info.Valid)
                {
                    info.LicenseKey = key;
                    return (info, info.Message);
                }
                return (null, info?.Message ?? $"License was not accepted ({(int)response.StatusCode} {response.ReasonPhrase}).");
            }
        }

        private void Keep(LicenseInfo info)
        {
            _info = info;
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath));
            File.WriteAllText(StorePath, JsonConvert.SerializeObject(info, Formatting.Indented));
        }
    }
}
