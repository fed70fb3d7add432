/*
 * Wraps a remote licensing REST API: sign-in, password reset and change, tenant group create, list
 * and delete, group membership, and user management. Each method makes one HTTP call, with JSON
 * bodies written and read by Newtonsoft.Json. All calls go through one shared HttpClient, against
 * a base URL read from AppConfig when the client is built. Most calls send the license key, read
 * from the session at call time, plus the admin key when one was given; LoginAsync and
 * ForgotPasswordAsync send neither, and UpdatePasswordAsync sends only the license key. LoginAsync
 * reports failure in a LoginResult, while the other methods throw a plain Exception on a
 * non-success status, except that a 404 from the member listing gives an empty list.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Captain_EPM_Addin.Core
{
    /// <summary>
    /// Holds no session state of its own beyond the admin key; each license-keyed method reads
    /// CaptainSession.LicenseKey when it runs, so a key set after construction is still used.
    /// </summary>
    public class LicensingClient
    {
        private readonly string _baseUrl;
        /// <summary>
        /// Optional: when null or empty, AddAuthHeader adds nothing and requests carry only
        /// whatever license key header the method adds itself.
        /// </summary>
        private string _adminKey;
        private readonly HttpClient _client;

        public LicensingClient(string adminKey)
        {
            _baseUrl = AppConfig.GetApiUrl();
            _adminKey = adminKey;
            // Each instance owns its own HttpClient, and the 30-second timeout covers every call;
            // a timeout surfaces as an exception that only LoginAsync catches.
            _client = new HttpClient();
            _client.Timeout = TimeSpan.FromSeconds(30);
        }

        /// <summary>
        /// Adds the X-Admin-Key header when an admin key was supplied; every group, member and user
        /// method calls this before sending.
        /// </summary>
        private void AddAuthHeader(HttpRequestMessage request)
        {
            if (!string.IsNullOrEmpty(_adminKey))
            {
                request.Headers.Add("X-Admin-Key", _adminKey);
            }
        }

        /// <summary>
        /// On success User holds the deserialized response and ErrorMessage stays null; on failure
        /// User stays null and ErrorMessage carries text fit to show the user.
        /// </summary>
        public class LoginResult
        {
            public bool Success { get; set; }
            public string ErrorMessage { get; set; }
            public LoginResponseDto User { get; set; }
        }

        // Auth methods
        public async Task<LoginResult> LoginAsync(string email, string password)
        {
            // The password argument is sent as given under the passwordHash field; this method
            // does no hashing of its own.
            var payload = new { email = email, passwordHash = password };
            var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
            
            // Everything inside, including reading and deserializing the success body, is covered
            // by the catch below, so LoginAsync itself never throws.
            try
            {
                var response = await _client.PostAsync($"{_baseUrl}/Users/auth", content);
                
                if (!response.IsSuccessStatusCode)
                {
                    // Handle specific incorrect password error (Unauthorized) vs others
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        // For a 401 the body is read for a server message; if it is not JSON or
                        // has no message field, the default text stays. Example:
                        // {"message":"Account locked"} yields ErrorMessage "Account locked".
                        var errContent = await response.Content.ReadAsStringAsync();
                        string message = "Invalid credentials.";
                        try {
                            dynamic errObj = JsonConvert.DeserializeObject(errContent);
                            message = errObj?.message ?? message;
                        } catch { }
                        
                        return new LoginResult { Success = false, ErrorMessage = message };
                    }

                    // Any other failure status reports only the reason phrase, e.g. a 500 gives
                    // "Login failed: Internal Server Error".
                    return new LoginResult { Success = false, ErrorMessage = $"Login failed: {response.ReasonPhrase}" };
                }

                string respContent = await response.Content.ReadAsStringAsync();
                var loginResp = JsonConvert.DeserializeObject<LoginResponseDto>(respContent);
                return new LoginResult { Success = true, User = loginResp };
            }
            catch (Exception ex)
            {
                // Connection failures, timeouts and malformed success bodies all end here as a
                // failed result prefixed "Network/Client Error:".
                return new LoginResult { Success = false, ErrorMessage = $"Network/Client Error: {ex.Message}" };
            }
        }

        // Multi-Tenant Methods
        public async Task<List<TenantGroupDto>> GetGroupsAsync(string tenantId)
        {
            // Sends only the admin key header, not a license key; tenantId is placed into the path
            // as given.
            var request = new HttpRequestMessage(HttpMethod.Get, $"{_baseUrl}/TenantGroups/{tenantId}");
            AddAuthHeader(request);
            var response = await _client.SendAsync(request);
            
            if (!response.IsSuccessStatusCode)
            {
                // The response body is discarded here; only the reason phrase reaches the caller.
                throw new Exception($"Error fetching groups: {response.ReasonPhrase}");
            }

            var content = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<List<TenantGroupDto>>(content);
        }

        public async Task<TenantGroupDto> CreateGroupAsync(string tenantId, string name, string description)
        {
            var payload = new { tenantId = tenantId, name = name, description = description };
            var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");

            // Like GetGroupsAsync this relies on the admin key alone, and the tenant comes from
            // the payload rather than a header.
            var request = new HttpRequestMessage(HttpMethod.Post, $"{_baseUrl}/TenantGroups/create");
            AddAuthHeader(request);
            request.Content = content;

            var response = await _client.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                var err = await response.Content.ReadAsStringAsync();
                // Unlike the fetch methods, the error text is the raw response body, so server
                // validation messages pass through.
                throw new Exception($"Error creating group: {err}");
            }

            var respContent = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<TenantGroupDto>(respContent);
        }

        /// <summary>
        /// Create a group using the session's license key.
        /// </summary>
        public async Task<TenantGroupDto> CreateGroupByKeyAsync(string name, string description)
        {
            // The tenant is implied by the license key header rather than passed in the payload,
            // in contrast to CreateGroupAsync.
            var licenseKey = CaptainSession.LicenseKey;
            var payload = new { name = name, description = description };
            var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");

            var request = new HttpRequestMessage(HttpMethod.Post, $"{_baseUrl}/TenantGroups/create-by-key");
            request.Headers.Add("X-License-Key", licenseKey);
            // When an admin key is set, both the license key and admin key headers go out
            // together.
            AddAuthHeader(request);
            request.Content = content;

            var response = await _client.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                var err = await response.Content.ReadAsStringAsync();
                throw new Exception($"Error creating group: {err}");
            }

            var respContent = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<TenantGroupDto>(respContent);
        }

        public async Task DeleteGroupAsync(int groupId)
        {
            // Succeeds silently on any 2xx status; the response body is not read.
            var request = new HttpRequestMessage(HttpMethod.Delete, $"{_baseUrl}/TenantGroups/{groupId}");
            request.Headers.Add("X-License-Key", CaptainSession.LicenseKey);
            AddAuthHeader(request);
            var response = await _client.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"Error deleting group: {response.ReasonPhrase}");
            }
        }

        // Member Management

        public async Task<List<GroupMemberDto>> GetGroupMembersAsync(int groupId)
        {
            var licenseKey = CaptainSession.LicenseKey;
            var request = new HttpRequestMessage(HttpMethod.Get, $"{_baseUrl}/TenantGroups/members/{groupId}");
            request.Headers.Add("X-License-Key", licenseKey);
            AddAuthHeader(request);
            var response = await _client.SendAsync(request);
            
            if (!response.IsSuccessStatusCode)
            {
                // If 404 (group not found), return empty list gracefully
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    return new List<GroupMemberDto>();
                throw new Exception($"Error fetching members: {response.ReasonPhrase}");
            }

            var content = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<List<GroupMemberDto>>(content);
        }

        public async Task AddMemberAsync(int groupId, string email, string role)
        {
            var licenseKey = CaptainSession.LicenseKey;
            var payload = new { groupId = groupId, email = email, role = role };
            var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
            var request = new HttpRequestMessage(HttpMethod.Post, $"{_baseUrl}/TenantGroups/members");
            request.Headers.Add("X-License-Key", licenseKey);
            AddAuthHeader(request);
            request.Content = content;

            var response = await _client.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                var err = await response.Content.ReadAsStringAsync();
                // The message includes the status enum name and body, e.g. "Error adding member
                // (Status: Conflict): ..." for a 409.
                throw new Exception($"Error adding member (Status: {response.StatusCode}): {err}");
            }
        }

        public async Task RemoveMemberAsync(int groupId, int userId)
        {
            var licenseKey = CaptainSession.LicenseKey;
            // Both ids go into the path; no body is sent.
            var request = new HttpRequestMessage(HttpMethod.Delete, $"{_baseUrl}/TenantGroups/members/{groupId}/{userId}");
            request.Headers.Add("X-License-Key", licenseKey);
            AddAuthHeader(request);
            var response = await _client.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"Error removing member: {response.ReasonPhrase}");
            }
        }

        // User Management

        public async Task<List<UserDto>> GetUsersAsync()
        {
            var licenseKey = CaptainSession.LicenseKey;
            // The user list is scoped by the license key header; the method takes no tenant
            // argument.
            var request = new HttpRequestMessage(HttpMethod.Get, $"{_baseUrl}/Users/list");
            request.Headers.Add("X-License-Key", licenseKey);
            AddAuthHeader(request);
            var response = await _client.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"Error fetching users: {response.ReasonPhrase}");
            }

            var content = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<List<UserDto>>(content);
        }

        public async Task CreateUserAsync(string email, string role)
        {
            var licenseKey = CaptainSession.LicenseKey;
            var payload = new { email = email, role = role };
            var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
            var request = new HttpRequestMessage(HttpMethod.Post, $"{_baseUrl}/Users/create");
            request.Headers.Add("X-License-Key", licenseKey);
            AddAuthHeader(request);
            request.Content = content;

            var response = await _client.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                var err = await response.Content.ReadAsStringAsync();
                throw new Exception($"Error creating user: {err}");
            }
        }

        public async Task DeleteUserAsync(int userId)
        {
            var licenseKey = CaptainSession.LicenseKey;
            var request = new HttpRequestMessage(HttpMethod.Delete, $"{_baseUrl}/Users/{userId}");
            request.Headers.Add("X-License-Key", licenseKey);
            AddAuthHeader(request);
            var response = await _client.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"Error deleting user: {response.ReasonPhrase}");
            }
        }

        public async Task<List<TenantGroupDto>> GetGroupsByLicenseAsync()
        {
            var licenseKey = CaptainSession.LicenseKey;
            // Groups are chosen by the license key, unlike GetGroupsAsync, which takes an explicit
            // tenantId.
            var request = new HttpRequestMessage(HttpMethod.Get, $"{_baseUrl}/TenantGroups/my-groups");
            request.Headers.Add("X-License-Key", licenseKey);
            AddAuthHeader(request);
            var response = await _client.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"Error fetching groups: {response.ReasonPhrase}");
            }

            var content = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<List<TenantGroupDto>>(content);
        }

        public async Task<string> ForgotPasswordAsync(string email)
        {
            var payload = new { email = email };
            var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");

            // No license key or admin key header is sent, so this works before sign-in.
            var request = new HttpRequestMessage(HttpMethod.Post, $"{_baseUrl}/Users/forgot-password");
            request.Content = content;

            var response = await _client.SendAsync(request);
            // The body is read before the status is checked, because the same message text is used
            // for both the success return and the thrown error.
            var body = await response.Content.ReadAsStringAsync();
            string msg = response.ReasonPhrase;
            try
            {
                dynamic obj = JsonConvert.DeserializeObject(body);
                // Prefers "Message", then "message", then the reason phrase; an empty or non-JSON
                // body throws inside the try and leaves the reason phrase. Example: a 400 with
                // {"message":"Unknown email"} throws Exception("Unknown email").
                msg = (string)(obj.Message ?? obj.message ?? msg);
            }
            catch { }

            if (!response.IsSuccessStatusCode)
            {
                throw new Exception(msg);
            }
            return msg;
        }

        public async Task UpdatePasswordAsync(string email, string oldPassword, string newPassword, string overrideLicenseKey = null)
        {
            // A non-null override takes precedence over the session key; passing null falls back
            // to the session.
            var licenseKey = overrideLicenseKey ?? CaptainSession.LicenseKey;
            var payload = new
            {
                email = email,
                oldPasswordHash = oldPassword,
                newPasswordHash = newPassword
            };
            var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");

            // Only the license key header is added here; AddAuthHeader is not called, so no admin
            // key is sent.
            var request = new HttpRequestMessage(HttpMethod.Post, $"{_baseUrl}/Users/update-password-force");
            request.Headers.Add("X-License-Key", licenseKey);
            request.Content = content;

            var response = await _client.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                var err = await response.Content.ReadAsStringAsync();
                throw new Exception($"Error updating password: {err}");
            }
        }
    }

    // DTOs
    public class TenantGroupDto
    {
        /// <summary>
        /// Filled by Newtonsoft from the API's JSON, matching property names case-insensitively;
        /// fields absent from the JSON keep their defaults (0, null, DateTime.MinValue).
        /// </summary>
        public int Id { get; set; }
        public string TenantId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int MemberCount { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public class GroupMemberDto
    {
        public int UserId { get; set; }
        public string Email { get; set; }
        public string Role { get; set; }
        public DateTime JoinedAt { get; set; }
    }

    public class UserDto
    {
        public int Id { get; set; }
        public string Email { get; set; }
        public string Role { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public class LoginResponseDto
    {
        public int Id { get; set; }
        public string Email { get; set; }
        public string Role { get; set; }
        public string TenantId { get; set; }
        public string LicenseKey { get; set; }
        public string TenantName { get; set; }
        public string Plan { get; set; }
        public string Features { get; set; }
        public string LicenseType { get; set; }
        /// <summary>
        /// Read from the login response; it stays false when the server omits the field.
        /// </summary>
        public bool RequirePasswordChange { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }
    internal static class JwtHelper
    {
        /// <summary>
        /// Reads the payload segment of a compact JWT, the second dot-separated part, and returns
        /// the "sub" claim text, or null when there are fewer than two parts or no "sub" key. Only
        /// the payload is read; the header and signature are not examined.
        /// </summary>
        internal static string ExtractSub(string jwt)
        {
            string[] parts = jwt.Split('.');
            if (parts.Length < 2) return null;

            // Converts base64url to standard base64 and pads it to a multiple of 4. Example:
            // length 10 gives mod 2, so "==" is appended; length 11 gives mod 3, so one "=" is
            // appended. A remainder of 1 is never valid and FromBase64String throws
            // FormatException.
            string padded = parts[1].Replace('-', '+').Replace('_', '/');
            int mod = padded.Length % 4;
            if (mod > 0) padded += new string('=', 4 - mod);

            byte[] bytes = Convert.FromBase64String(padded);
            string json = Encoding.UTF8.GetString(bytes);

            // Finds the first occurrence of the quoted key, ignoring case, by plain text search
            // rather than by parsing the JSON.
            int subIdx = json.IndexOf("\"sub\"", StringComparison.OrdinalIgnoreCase);
            if (subIdx < 0) return null;
            // Takes the text between the first two double quotes after the colon, so it expects a
            // string value: "sub":"42" yields 42.
            int colon = json.IndexOf(':', subIdx);
            int q1 = json.IndexOf('"', colon);
            int q2 = json.IndexOf('"', q1 + 1);
            return json.Substring(q1 + 1, q2 - q1 - 1);
        }
    }
}
