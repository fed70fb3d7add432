/*
 * Obtains and keeps OAuth access tokens through the device authorization flow.
 * RequestDeviceCodeAsync gets a device code and user code, PollForTokenAsync waits at the token
 * endpoint until the user approves, and RefreshAccessTokenAsync later swaps the refresh token for
 * a new access token without user input. The access token, refresh token and expiry are instance
 * state written by polling, refreshing, loading and clearing, and each successful token response
 * is saved to a file encrypted for the current Windows user. A new instance calls LoadSavedTokens
 * to restore that state, then EnsureValidTokenAsync returns a usable token or null when a full
 * login is needed. DetectIdcsUrlAsync is a separate static probe for the identity server address.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Captain_EPM_Addin.Core
{
    /// <summary>
    /// OAuth 2.0 Device Flow token manager.
    /// 
    /// Lifecycle:
    ///   1. On first login → device code flow (user approves in browser, once)
    ///   2. Refresh token:  saved to DPAPI-encrypted file
    ///   3. Access token:   saved with its expiry, silently refreshed
    ///   4. On app restart: reload tokens from file, silently get new access token
    /// </summary>
    public class OAuthTokenManager
    {
        // ─── Configuration ───
        private readonly HttpClient _http;
        /// <summary>
        /// Stored without a trailing slash, so endpoint paths can be appended with a single slash
        /// and the saved value compares equal in LoadSavedTokens.
        /// </summary>
        private readonly string _idcsUrl;
        private readonly string _clientId;

        // ─── Token state ───
        private string _accessToken;
        /// <summary>
        /// Outlives each access token; while it is null or empty, only a full device login can
        /// restore access.
        /// </summary>
        private string _refreshToken;
        /// <summary>
        /// Set 60 seconds before the server's reported expiry; MinValue means there is no usable
        /// token.
        /// </summary>
        private DateTime _accessTokenExpiry = DateTime.MinValue;

        // ─── Persistent token file ───
        private static readonly string TokenDir = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CaptainEPM");
        /// <summary>
        /// A single file per Windows user profile holding the token JSON after DPAPI encryption, so
        /// saving for another identity URL or client id overwrites it.
        /// </summary>
        private static readonly string TokenFile = System.IO.Path.Combine(TokenDir, "oauth_tokens.dat");

        public string AccessToken => _accessToken;
        /// <summary>
        /// Requires both a token and an unexpired expiry, compared in UTC.
        /// </summary>
        public bool HasValidToken => !string.IsNullOrEmpty(_accessToken) && DateTime.UtcNow < _accessTokenExpiry;
        public bool HasRefreshToken => !string.IsNullOrEmpty(_refreshToken);
        public string IdcsUrl => _idcsUrl;
        public string ClientId => _clientId;

        /// <summary>
        /// The HttpClient built here, with a 30-second timeout, serves every token request of this
        /// instance; DetectIdcsUrlAsync builds its own.
        /// </summary>
        public OAuthTokenManager(string idcsUrl, string clientId)
        {
            _idcsUrl = idcsUrl.TrimEnd('/');
            _clientId = clientId;
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        }

        // ═════════════════════════════════════════════════
        // STEP 1: Request device code (shown to user once)
        // ═════════════════════════════════════════════════

        public async Task<DeviceCodeResponse> RequestDeviceCodeAsync()
        {
            // Posts the client id and scope as a form to the device endpoint. A non-success status
            // throws OAuthException carrying the status and response body. Missing string fields
            // become null, and a missing expires_in or interval falls back to 300 and 5 seconds.
            string deviceUrl = $"{_idcsUrl}/oauth2/v1/device";

            var body = new Dictionary<string, string>
            {
                ["response_type"] = "device_code",
                ["client_id"] = _clientId,
                ["scope"] = "urn:opc:resource:consumer::all"
            };

            using (var content = new FormUrlEncodedContent(body))
            using (var response = await _http.PostAsync(deviceUrl, content))
            {
                string json = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                    throw new OAuthException($"Device code request failed ({response.StatusCode}): {json}");


                JObject obj = JObject.Parse(json);
                return new DeviceCodeResponse
                {
                    DeviceCode = obj["device_code"]?.ToString(),
                    UserCode = obj["user_code"]?.ToString(),
                    VerificationUri = obj["verification_uri"]?.ToString(),
                    ExpiresIn = obj["expires_in"]?.Value<int>() ?? 300,
                    Interval = obj["interval"]?.Value<int>() ?? 5
                };
            }
        }

        // ═════════════════════════════════════════════════
        // STEP 2: Poll for token (user approved in browser)
        // ═════════════════════════════════════════════════

        public async Task<bool> PollForTokenAsync(string deviceCode, int interval, int expiresIn, Action<int> onPoll = null)
        {
            // Polls until approval, denial or timeout, and stores and saves tokens on success.
            // Elapsed counts only the waits, not request time. Example: interval 5 and expiresIn
            // 300 allow at most 60 attempts, and fewer after slow_down raises the interval.
            string url = $"{_idcsUrl}/oauth2/v1/token";
            int elapsed = 0;

            while (elapsed < expiresIn)
            {
                // The wait comes before each request, so the first poll happens one interval after
                // the call.
                await Task.Delay(interval * 1000);
                elapsed += interval;
                onPoll?.Invoke(elapsed);

                var body = new Dictionary<string, string>
                {
                    ["grant_type"] = "urn:ietf:params:oauth:grant-type:device_code",
                    ["device_code"] = deviceCode,
                    ["client_id"] = _clientId
                };

                try
                {
                    using (var content = new FormUrlEncodedContent(body))
                    using (var response = await _http.PostAsync(url, content))
                    {
                        string json = await response.Content.ReadAsStringAsync();

                        if (response.IsSuccessStatusCode)
                        {
                            JObject obj = JObject.Parse(json);
                            _accessToken = obj["access_token"]?.ToString();
                            _refreshToken = obj["refresh_token"]?.ToString();
                            int expSec = obj["expires_in"]?.Value<int>() ?? 3600;
                            // Subtracting 60 seconds makes HasValidToken turn false a minute
                            // early. Example: expires_in 3600 gives an expiry 3540 seconds from
                            // now, and a missing expires_in is treated as 3600.
                            _accessTokenExpiry = DateTime.UtcNow.AddSeconds(expSec - 60);

                            SaveTokens();
                            return true;
                        }

                        // Error codes are matched as substrings of the body. Pending keeps
                        // waiting, slow_down adds 2 seconds to every later wait, expired_token or
                        // access_denied end with false, and any other error body keeps polling.
                        if (json.Contains("authorization_pending"))
                            continue;
                        if (json.Contains("slow_down"))
                        {
                            interval += 2;
                            continue;
                        }
                        if (json.Contains("expired_token") || json.Contains("access_denied"))
                            return false;
                    }
                }
                catch (TaskCanceledException) { /* timeout, keep trying until total timeout */ }
                catch (Exception) { /* transient network error, keep trying */ }
            }

            return false; // Overall timeout
        }

        // ═════════════════════════════════════════════════
        // STEP 3: Silent refresh (no user interaction)
        // ═════════════════════════════════════════════════

        public async Task<bool> RefreshAccessTokenAsync()
        {
            // Without a refresh token there is nothing to exchange, so no request is made.
            if (string.IsNullOrEmpty(_refreshToken))
                return false;

            string url = $"{_idcsUrl}/oauth2/v1/token";

            var body = new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = _refreshToken,
                ["client_id"] = _clientId
            };

            try
            {
                using (var content = new FormUrlEncodedContent(body))
                using (var response = await _http.PostAsync(url, content))
                {
                    string json = await response.Content.ReadAsStringAsync();

                    // Only an error body mentioning invalid_grant or expired clears the tokens and
                    // deletes the file; other failures keep the refresh token for a later retry.
                    if (!response.IsSuccessStatusCode)
                    {
                        // Refresh token expired or revoked → need to re-login
                        if (json.Contains("invalid_grant") || json.Contains("expired"))
                            ClearTokens();
                        return false;
                    }

                    JObject obj = JObject.Parse(json);
                    _accessToken = obj["access_token"]?.ToString();

                    // IDCS may issue a new refresh token (rotation)
                    string newRefresh = obj["refresh_token"]?.ToString();
                    // A response without a refresh token keeps the current one.
                    if (!string.IsNullOrEmpty(newRefresh))
                        _refreshToken = newRefresh;

                    int expSec = obj["expires_in"]?.Value<int>() ?? 3600;
                    _accessTokenExpiry = DateTime.UtcNow.AddSeconds(expSec - 60);

                    SaveTokens();
                    return true;
                }
            }
            catch (Exception)
            {
                // Network errors, timeouts and unparsable bodies return false without clearing
                // tokens.
                return false;
            }
        }

        /// <summary>
        /// Ensures a valid access token is available.
        /// Refreshes silently if expired, returns null if refresh token is dead.
        /// </summary>
        public async Task<string> EnsureValidTokenAsync()
        {
            // Order matters: a still-valid token returns with no request, a refresh is tried only
            // after expiry, and null tells the caller to start the device flow.
            if (HasValidToken)
                return _accessToken;

            if (HasRefreshToken)
            {
                if (await RefreshAccessTokenAsync())
                    return _accessToken;
            }

            return null; // No valid token — needs full login
        }

        // ═════════════════════════════════════════════════
        // PERSISTENCE: Save/load tokens (DPAPI encrypted)
        // ═════════════════════════════════════════════════

        private void SaveTokens()
        {
            // Writes the whole token state together with the identity URL and client id, so
            // LoadSavedTokens can refuse a file from another configuration. The expiry uses the
            // round-trip format to keep its UTC kind.
            try
            {
                System.IO.Directory.CreateDirectory(TokenDir);

                JObject data = new JObject
                {
                    ["idcsUrl"] = _idcsUrl,
                    ["clientId"] = _clientId,
                    ["refreshToken"] = _refreshToken,
                    ["accessToken"] = _accessToken,
                    ["accessTokenExpiry"] = _accessTokenExpiry.ToString("o")
                };

                string plain = data.ToString();
                byte[] plainBytes = Encoding.UTF8.GetBytes(plain);
                // Encrypt for the current Windows user
                byte[] encrypted = ProtectedData.Protect(plainBytes, null, DataProtectionScope.CurrentUser);

                // Replaces any earlier file; if the save fails, the in-memory tokens still work
                // for this session.
                System.IO.File.WriteAllBytes(TokenFile, encrypted);
            }
            catch (Exception)
            {
                /* Failing to save is not fatal — user re-logs in next time */
            }
        }

        /// <summary>
        /// Restores tokens when the file decrypts for this user and matches this instance's URL
        /// (case-insensitive) and client id (exact). Returns true whenever a refresh token was
        /// restored, even if the access token has expired, so callers follow with
        /// EnsureValidTokenAsync.
        /// </summary>
        public bool LoadSavedTokens()
        {
            try
            {
                if (!System.IO.File.Exists(TokenFile))
                    return false;

                byte[] encrypted = System.IO.File.ReadAllBytes(TokenFile);
                byte[] plainBytes;
                try
                {
                    // Decrypt using the current Windows user
                    plainBytes = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
                }
                catch
                {
                    // Corrupted or of different user
                    return false;
                }

                string plain = Encoding.UTF8.GetString(plainBytes);

                JObject data = JObject.Parse(plain);
                string savedIdcs = data["idcsUrl"]?.ToString();
                string savedClient = data["clientId"]?.ToString();

                // Don't load tokens if IDCS/client changed (different env or tenant)
                if (!string.Equals(savedIdcs, _idcsUrl, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(savedClient, _clientId, StringComparison.Ordinal))
                    return false;

                _refreshToken = data["refreshToken"]?.ToString();
                _accessToken = data["accessToken"]?.ToString();
                string expiryStr = data["accessTokenExpiry"]?.ToString();
                // RoundtripKind keeps the saved UTC kind, so the value compares directly with
                // UtcNow. A missing or unparsable expiry leaves the current value, MinValue on a
                // fresh instance, so the access token counts as expired.
                if (!string.IsNullOrEmpty(expiryStr) && DateTime.TryParse(expiryStr, null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out DateTime expiry))
                {
                    _accessTokenExpiry = expiry;
                }

                return HasRefreshToken;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Memory is reset before the file is touched, so a failed delete still leaves this
        /// instance logged out, while a later LoadSavedTokens could reload the remaining file.
        /// </summary>
        public void ClearTokens()
        {
            _accessToken = null;
            _refreshToken = null;
            _accessTokenExpiry = DateTime.MinValue;
            try
            {
                if (System.IO.File.Exists(TokenFile))
                    System.IO.File.Delete(TokenFile);
            }
            catch { }
        }

        // ═════════════════════════════════════════════════
        // AUTO-DETECT IDCS URL from EPM Cloud
        // ═════════════════════════════════════════════════

        /// <summary>
        /// Probes EPM Cloud to find its IDCS identity provider URL.
        /// Tries: 1) redirect from a protected endpoint, 2) WWW-Authenticate header.
        /// Returns null if not detectable (user must enter manually).
        /// </summary>
        public static async Task<string> DetectIdcsUrlAsync(string epmUrl)
        {
            // Makes two checks on one unauthenticated GET: a 3xx Location whose host matches one
            // of the identity host patterns, or a 401 WWW-Authenticate header carrying an
            // authorization_uri. Only scheme, host and port are returned. Any exception, including
            // a relative Location that the Uri constructor rejects, yields null.
            try
            {
                // Try: follow a protected endpoint; it redirects to IDCS login
                var handler = new HttpClientHandler { AllowAutoRedirect = false };
                using (var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) })
                {
                    string probeUrl = epmUrl.TrimEnd('/') + "/HyperionPlanning/rest/v3/applications";
                    var resp = await http.GetAsync(probeUrl);

                    // If it returns a redirect (3xx), the Location header usually points to IDCS login
                    if ((int)resp.StatusCode >= 300 &&
                        (int)resp.StatusCode < 400)
                    {
                        string location = resp.Headers.Location?.ToString();
                        if (!string.IsNullOrEmpty(location))
                        {
                            Uri locUri = new Uri(location);
                            string authority = locUri.GetLeftPart(UriPartial.Authority);
                            // Matching is by substring on the authority, so any host containing
                            // one of these fragments is accepted.
                            if (authority.Contains("identity.oraclecloud.com") || 
                                authority.Contains("identity.") || 
                                authority.Contains("idcs-"))
                            {
                                return authority;
                            }
                        }
                    }

                    // Some EPM Cloud instances return 401 with WWW-Authenticate
                    if (resp.StatusCode == HttpStatusCode.Unauthorized && resp.Headers.Contains("WWW-Authenticate"))
                    {
                        foreach (var authHeader in resp.Headers.GetValues("WWW-Authenticate"))
                        {
                            // Parse "authorization_uri" from header
                            int idx = authHeader.IndexOf("authorization_uri=\"", StringComparison.OrdinalIgnoreCase);
                            if (idx >= 0)
                            {
                                int start = idx + "authorization_uri=\"".Length;
                                int end = authHeader.IndexOf('"', start);
                                if (end > start)
                                {
                                    Uri authUri = new Uri(authHeader.Substring(start, end - start));
                                    return authUri.GetLeftPart(UriPartial.Authority);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Detection failed — not critical, user can enter manually
            }

            return null;
        }

        /// <summary>
        /// Returns JwtHelper.ExtractSub's result for the current access token, or null when no
        /// token is held or that call throws; the token's expiry is not checked.
        /// </summary>
        public string ExtractUsername()
        {
            if (string.IsNullOrEmpty(_accessToken))
                return null;
            try
            {
                return Captain_EPM_Addin.Core.JwtHelper.ExtractSub(_accessToken);
            }
            catch { return null; }
        }
    }

    // ─── Supporting classes ───

    public class DeviceCodeResponse
    {
        /// <summary>
        /// Filled from the device endpoint response; ExpiresIn and Interval are in seconds, the
        /// units PollForTokenAsync takes.
        /// </summary>
        public string DeviceCode { get; set; }
        public string UserCode { get; set; }
        public string VerificationUri { get; set; }
        public int ExpiresIn { get; set; }
        public int Interval { get; set; }
    }

    /// <summary>
    /// Thrown by RequestDeviceCodeAsync when the device endpoint returns a non-success status.
    /// </summary>
    public class OAuthException : Exception
    {
        public OAuthException(string message) : base(message) { }
        public OAuthException(string message, Exception inner) : base(message, inner) { }
    }
}
