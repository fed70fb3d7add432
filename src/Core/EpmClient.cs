/*
 * Talks to a planning service's REST API and its /interop security, snapshot and file endpoints
 * through one HttpClient. That client's default Authorization header holds Basic, Bearer or no
 * credentials, depending on which constructor or factory built it. Many methods build a path under
 * _baseUrl and pass it to GetAsync, PostAsync or PutAsync, which retry once after a 401 when an
 * OAuthTokenManager is attached. GetAsync instead runs a fetch script inside a WebView2 when one
 * is set. Metadata lookups often try the API versions v3, v2 and 11.1.2.3.600 in turn. Snapshot
 * downloads and deletes can use hand-written HTTP/1.1 over a TcpClient that reuses the same
 * Authorization header.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO;
using System.Linq;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;


namespace Captain_EPM_Addin.Core
{
    /// <summary>
    /// Every instance owns one HttpClient and keeps its credentials in that client's default
    /// Authorization header. The HttpWebRequest and raw socket paths read that header when they
    /// run, so a token refreshed by GetAsync, PostAsync, PutAsync or DeleteAsync is also used by
    /// later file downloads, uploads and deletes. Only calls made through those four wrappers get
    /// the refresh-and-retry behaviour; methods that call _client directly send whatever header is
    /// current.
    /// </summary>
    public class EpmClient
    {
        /// <summary>
        /// Created per EpmClient and never replaced. Its ten-minute timeout applies to each request
        /// separately, including a retry after a 401. Its DefaultRequestHeaders carry Accept:
        /// application/json and the Authorization value that the token-refresh code overwrites in
        /// place. Concurrent requests on the same client therefore share whichever header is
        /// current when each one is sent.
        /// </summary>
        private readonly HttpClient _client;
        /// <summary>
        /// Root address with one trailing /HyperionPlanning or /interop segment and all trailing
        /// slashes removed by the constructor, so endpoint paths that begin with those segments can
        /// be appended directly. For example, an input ending in /interop/ is first trimmed to end
        /// in /interop and then loses that segment. The upload, delete and raw download code cut it
        /// again at the first case-sensitive occurrence of either segment.
        /// </summary>
        private readonly string _baseUrl;
        /// <summary>
        /// Filled only by ListActivityReportsAsync, which builds a new array on every call and then
        /// replaces it with the sorted copy it returns.
        /// </summary>
        private JArray _cachedReportFiles;
        public string HostName
        {
            get
            {
                // new Uri throws for a relative or malformed base address, and that case is
                // reported as the fixed text UnknownEnv instead of an exception. For a normal
                // absolute address the result is the host alone, without scheme, port or path.
                try { return new Uri(_baseUrl).Host; }
                catch { return "UnknownEnv"; }
            }
        }
        public string BaseUrl => _baseUrl;
        public string Username { get; private set; }
        public CookieContainer SessionCookies { get; private set; }
        
        // WebView SSO Session support
        private WebView2 _webView;
        /// <summary>
        /// True only for clients built by CreateWithWebView. In that case GetAsync hands every GET
        /// to the browser control and skips both HttpClient and the OAuth retry.
        /// </summary>
        public bool IsWebViewSession => _webView != null;

        // OAuth Token Manager for Device Code flow
        private OAuthTokenManager _tokenManager;
        /// <summary>
        /// True only when CreateWithOAuth attached a token manager. That is what turns on the
        /// refresh-and-retry after a 401 in GetAsync, PostAsync, PutAsync and DeleteAsync.
        /// </summary>
        public bool IsOAuthSession => _tokenManager != null;
        /// <summary>
        /// Optional token handed to CreateWithWebView. When it is non-empty, WebViewGetAsync adds
        /// it as a Bearer header inside the fetch script, and it is also set as the HttpClient
        /// default, so calls that do not go through the browser carry it too.
        /// </summary>
        private string _ssoBearerToken;

        /// <summary>
        /// Returns the header object currently set on the shared client, or null when none is set.
        /// After an OAuth refresh the same call returns the new Bearer value, because the refresh
        /// replaces the default header itself.
        /// </summary>
        public AuthenticationHeaderValue GetAuthHeader()
        {
            return _client?.DefaultRequestHeaders?.Authorization;
        }

        /// <summary>
        /// Basic-auth constructor. The credentials are joined as username:password, encoded as
        /// UTF-8 and then as Base64; for example, username a and password b give the header value
        /// Basic YTpi. The header stays fixed for the life of the client because no token manager
        /// is attached, so a 401 is reported and not retried.
        /// </summary>
        public EpmClient(string url, string username, string password)
        {
            Username = username;
            // ServicePointManager.SecurityProtocol is a static, process-wide setting. Building any
            // client therefore limits every later HttpWebRequest and HttpClient connection in the
            // process to TLS 1.2 or 1.3, not just this instance's.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls13 | System.Net.SecurityProtocolType.Tls12;
            // Runs before any request is made. This keeps the %2F sequences that DownloadFileAsync
            // puts into snapshot paths escaped when HttpClient builds a Uri from them.
            EnableUriSlashEncoding();

            // Ensure Base URL does not contain the context path suffix
            string cleanUrl = url.TrimEnd('/');
            // Only one suffix is removed, and it is checked case-insensitively after trailing
            // slashes are dropped. A url ending in /HyperionPlanning/ becomes the bare root and
            // one ending in /interop loses that segment, but a url ending in
            // /HyperionPlanning/interop keeps /HyperionPlanning.
            if (cleanUrl.EndsWith("/HyperionPlanning", StringComparison.OrdinalIgnoreCase))
            {
                cleanUrl = cleanUrl.Substring(0, cleanUrl.Length - "/HyperionPlanning".Length);
            }
            else if (cleanUrl.EndsWith("/interop", StringComparison.OrdinalIgnoreCase))
            {
                cleanUrl = cleanUrl.Substring(0, cleanUrl.Length - "/interop".Length);
            }
            // The final TrimEnd removes a slash left in front of the stripped segment; for
            // example, a double slash before /interop still ends with no trailing slash. Every
            // endpoint can then be appended with its own leading slash.
            _baseUrl = cleanUrl.TrimEnd('/');

            _client = new HttpClient();
            _client.Timeout = TimeSpan.FromMinutes(10); // Large grid exports can be slow
            
            var byteArray = Encoding.UTF8.GetBytes($"{username}:{password}");
            _client.DefaultRequestHeaders.Authorization = 
                new AuthenticationHeaderValue("Basic", Convert.ToBase64String(byteArray));
                
            // Every request sent through _client asks for JSON. The HttpWebRequest and raw socket
            // paths set their own Accept values and do not use this collection.
            _client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        /// <summary>
        /// Creates an EpmClient that uses OAuth2 Bearer token instead of Basic Auth.
        /// </summary>
        public static EpmClient CreateWithBearerToken(string url, string bearerToken, string usernameOrSub = null)
        {
            // Wraps a fixed Bearer token with no token manager. IsOAuthSession stays false, so a
            // 401 from the server is passed to the caller instead of triggering a refresh. A null
            // usernameOrSub becomes SSO_User.
            return new EpmClient(url, bearerToken, usernameOrSub, isBearerToken: true);
        }

        /// <summary>
        /// Creates an EpmClient that uses a WebView2 session for cookie-based auth (Browser SSO).
        /// </summary>
        public static EpmClient CreateWithWebView(string url, WebView2 webView, string usernameOrSub = null, string ssoBearerToken = null)
        {
            // The private WebView constructor leaves the HttpClient without credentials, and only
            // a non-empty ssoBearerToken adds a Bearer default header here. GET requests go
            // through the browser session either way. POST, PUT, DELETE and the direct HttpClient
            // or socket calls depend entirely on that optional header.
            var client = new EpmClient(url, webView, usernameOrSub);
            client._ssoBearerToken = ssoBearerToken;
            if (!string.IsNullOrEmpty(ssoBearerToken))
            {
                client._client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", ssoBearerToken);
            }
            return client;
        }

        /// <summary>
        /// Creates an EpmClient that uses OAuthTokenManager for Device Code flow.
        /// Gets bearer token from OAuthTokenManager and automatically refreshes on 401.
        /// </summary>
        public static EpmClient CreateWithOAuth(string url, OAuthTokenManager tokenManager, string usernameOrSub = null)
        {
            // The token is read once to seed the default header and must already exist, so the
            // device code flow has to finish before this factory is called. Later refreshes in the
            // request wrappers overwrite the header with tokenManager.AccessToken.
            var bearerToken = tokenManager.AccessToken;
            if (string.IsNullOrEmpty(bearerToken))
                throw new InvalidOperationException("OAuthTokenManager has no access token. Complete the Device Code flow first.");

            var client = new EpmClient(url, bearerToken, usernameOrSub, isBearerToken: true);
            // Assigned after construction because the bearer constructor has no token-manager
            // parameter. From here on IsOAuthSession is true and 401 responses are retried once.
            client._tokenManager = tokenManager;
            return client;
        }

        // WebView2 constructor for SSO (uses the WebView cookie session)
        private EpmClient(string url, WebView2 webView, string usernameOrSub)
        {
            // Username is only a label here: no credential is derived from it, and a null argument
            // is stored as SSO_User.
            Username = usernameOrSub ?? "SSO_User";
            _webView = webView;

            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls13 | System.Net.SecurityProtocolType.Tls12;
            EnableUriSlashEncoding();

            string cleanUrl = url.TrimEnd('/');
            if (cleanUrl.EndsWith("/HyperionPlanning", StringComparison.OrdinalIgnoreCase))
            {
                cleanUrl = cleanUrl.Substring(0, cleanUrl.Length - "/HyperionPlanning".Length);
            }
            else if (cleanUrl.EndsWith("/interop", StringComparison.OrdinalIgnoreCase))
            {
                cleanUrl = cleanUrl.Substring(0, cleanUrl.Length - "/interop".Length);
            }
            _baseUrl = cleanUrl.TrimEnd('/');

            // This HttpClient has no cookie container tied to the WebView and no Authorization
            // header of its own. Unless CreateWithWebView supplies a bearer token, requests that
            // bypass the browser carry no credentials.
            _client = new HttpClient();
            _client.Timeout = TimeSpan.FromMinutes(10);

            _client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        /// <summary>
        /// The trailing bool separates this signature from the public three-string Basic-auth
        /// constructor. Calls with three strings and a bool therefore bind here, and both bearer
        /// factories pass true.
        /// </summary>
        private EpmClient(string url, string bearerToken, string usernameOrSub, bool isBearerToken)
        {
            // Same SSO_User default as the WebView constructor; with a bearer token the name is
            // not sent to the server.
            Username = usernameOrSub ?? "SSO_User";

            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls13 | System.Net.SecurityProtocolType.Tls12;
            EnableUriSlashEncoding();

            // Ensure Base URL does not contain the context path suffix
            string cleanUrl = url.TrimEnd('/');
            if (cleanUrl.EndsWith("/HyperionPlanning", StringComparison.OrdinalIgnoreCase))
            {
                cleanUrl = cleanUrl.Substring(0, cleanUrl.Length - "/HyperionPlanning".Length);
            }
            else if (cleanUrl.EndsWith("/interop", StringComparison.OrdinalIgnoreCase))
            {
                cleanUrl = cleanUrl.Substring(0, cleanUrl.Length - "/interop".Length);
            }
            _baseUrl = cleanUrl.TrimEnd('/');

            _client = new HttpClient();
            _client.Timeout = TimeSpan.FromMinutes(10); // Large grid exports can be slow

            _client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // Use Bearer token auth
            _client.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", bearerToken);
        }

        /// <summary>
        /// Uses reflection on two non-public UriParser members to clear one bit in the flags of the
        /// registered http and https parsers. GetSyntax returns the shared parser for each scheme,
        /// so the change outlives this client. Every constructor repeats it, and clearing an
        /// already clear bit changes nothing. If either member cannot be found, or anything throws,
        /// the method returns without changing anything.
        /// </summary>
        private static void EnableUriSlashEncoding()
        {
            try
            {
                var getSyntaxMethod = typeof(UriParser).GetMethod("GetSyntax",
                    BindingFlags.Static | BindingFlags.NonPublic);
                var flagsField = typeof(UriParser).GetField("m_Flags", 
                    BindingFlags.NonPublic | BindingFlags.Instance);

                // Both reflected members must exist before any parser is touched. On a runtime
                // where either lookup returns null, the loop is skipped and escaped slashes behave
                // as that runtime's Uri handles them.
                if (getSyntaxMethod != null && flagsField != null)
                {
                    foreach (var scheme in new[] { "http", "https" })
                    {
                        var parser = (UriParser)getSyntaxMethod.Invoke(null, new object[] { scheme });
                        if (parser != null)
                        {
                            // Read, clear and write back as an int, so only the one bit changes
                            // and every other flag of the parser keeps its value.
                            int flags = (int)flagsField.GetValue(parser);
                            // Clear parser flag 0x01000000 so escaped slashes in paths are kept
                            flags &= ~(0x01000000);
                            flagsField.SetValue(parser, flags);
                        }
                    }
                }
            }
            catch
            {
                // Fallback silently if reflection fails
            }
        }

        /// <summary>
        /// Turns a status code and raw body into one message line, checked in this order. An empty
        /// body gives just Error and the code; a 401 HTML page gives a fixed credentials message; a
        /// JSON object gives its details, message or error.message text; other HTML gives its title
        /// or a generic note; anything else is appended verbatim. For example, 500 with body
        /// {"message":"Bad member"} yields Error 500: Bad member.
        /// </summary>
        private string FormatApiError(int statusCode, string rawContent)
        {
            // Whitespace-only bodies count as empty, so a bare 502 becomes Error 502 with nothing
            // after it.
            if (string.IsNullOrWhiteSpace(rawContent))
            {
                return $"Error {statusCode}";
            }

            try
            {
                // Specific check for HTML login redirect pages returned with 401
                if (statusCode == 401 && (rawContent.TrimStart().StartsWith("<html", StringComparison.OrdinalIgnoreCase) || rawContent.TrimStart().StartsWith("<!DOCTYPE html", StringComparison.OrdinalIgnoreCase)))
                {
                    // Only 401 responses whose body starts with an html tag or doctype, after
                    // leading whitespace, reach this message. A 401 with a JSON body falls through
                    // to the JSON branch and shows the server's own text.
                    return "Error 401: Invalid credentials or unauthorized access. Please check your EPM username, password, or OAuth Client ID.\n\n(The server rejected the authentication token and returned a login page.)";
                }

                // Try to parse Oracle JSON error structure
                if (rawContent.TrimStart().StartsWith("{"))
                {
                    try
                    {
                        // A body that starts with { but does not parse, or parses without any of
                        // the three keys, drops through to the HTML and verbatim checks below
                        // instead of failing.
                        var obj = JObject.Parse(rawContent);
                        // Check top-level 'details', then 'message', then 'error.message'
                        string details = obj["details"]?.ToString() 
                            ?? obj["message"]?.ToString() 
                            ?? obj["error"]?["message"]?.ToString();
                            
                        if (!string.IsNullOrEmpty(details))
                        {
                            return $"Error {statusCode}: {details}";
                        }
                    }
                    catch { }
                }

                // Check for HTML error documents
                if (rawContent.TrimStart().StartsWith("<html", StringComparison.OrdinalIgnoreCase) || rawContent.TrimStart().StartsWith("<!DOCTYPE html", StringComparison.OrdinalIgnoreCase))
                {
                    // Try to extract the <title> for cleaner user feedback
                    var titleMatch = System.Text.RegularExpressions.Regex.Match(rawContent, @"<title>(.*?)</title>", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    // The pattern has no Singleline option, so a title that spans lines is not
                    // matched and the generic HTML message is returned. A matched title is
                    // returned as written, without decoding entities.
                    if (titleMatch.Success && !string.IsNullOrWhiteSpace(titleMatch.Groups[1].Value))
                    {
                        return $"Error {statusCode}: {titleMatch.Groups[1].Value}";
                    }
                    return $"Error {statusCode}: The server returned an HTML error page. Please check your network context or proxy settings.";
                }

                // Plain text, XML or a JSON array reach here and are shown in full, so long bodies
                // produce long exception messages.
                return $"Error {statusCode}: {rawContent}";
            }
            catch
            {
                // The outer catch returns the same verbatim form if anything above throws, so a
                // formatting problem never replaces the caller's error.
                return $"Error {statusCode}: {rawContent}";
            }
        }

        /// <summary>
        /// Resolves the endpoint, performs the GET and returns the body as a string, throwing an
        /// Exception whose message comes from FormatApiError for any non-2xx status. An endpoint
        /// that starts with http, in any case, is used as-is; otherwise a missing leading slash is
        /// added and _baseUrl is prefixed, so rest/x and /rest/x give the same url. Callers such as
        /// GetMemberAsync look for 404 in that message text to tell a missing item from other
        /// errors.
        /// </summary>
        public async Task<string> GetAsync(string endpoint)
        {
            var url = endpoint;
            if (!endpoint.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                if (!endpoint.StartsWith("/")) endpoint = "/" + endpoint;
                url = _baseUrl + endpoint;
            }

            // WebView sessions are answered by the browser fetch, which has its own 30-second
            // limit and does not reach the OAuth refresh below.
            if (_webView != null)
            {
                return await WebViewGetAsync(url);
            }

            using (var response = await _client.GetAsync(url))
            {
                // Handle 401 - try refreshing the token and retry once (OAuthTokenManager flow)
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && _tokenManager != null)
                {
                    var refreshed = await _tokenManager.RefreshAccessTokenAsync();
                    if (refreshed)
                    {
                        // Replacing the default header changes the credentials for every later
                        // request from this client, including the raw socket and HttpWebRequest
                        // paths that copy the header when they run.
                        _client.DefaultRequestHeaders.Authorization =
                            new AuthenticationHeaderValue("Bearer", _tokenManager.AccessToken);
                        using (var retryResponse = await _client.GetAsync(url))
                        {
                            if (!retryResponse.IsSuccessStatusCode)
                            {
                                string retryContent = await retryResponse.Content.ReadAsStringAsync();
                                throw new Exception(FormatApiError((int)retryResponse.StatusCode, retryContent));
                            }
                            return await retryResponse.Content.ReadAsStringAsync();
                        }
                    }
                }

                if (!response.IsSuccessStatusCode)
                {
                    string content = await response.Content.ReadAsStringAsync();
                    throw new Exception(FormatApiError((int)response.StatusCode, content));
                }
                return await response.Content.ReadAsStringAsync();
            }
        }

        // WebView SSO GET via JavaScript fetch
        private async Task<string> WebViewGetAsync(string url)
        {
            // The url goes into a single-quoted JavaScript string, so backslashes are doubled
            // before quotes are escaped. Doing it the other way round would double the backslash
            // just added in front of each quote and end the string early.
            var escapedUrl = url.Replace("\\", "\\\\").Replace("'", "\\'");
            // RunContinuationsAsynchronously keeps the awaiting code below from running inline
            // inside the WebMessageReceived handler on the UI thread when TrySetResult is called.
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Runs a fetch inside the page so the browser's cookies go with the request, then
            // waits for the page to post the result back as a web message holding id, status and
            // body. A 2xx status returns the body; anything else throws with FormatApiError's
            // message. This 32-character hex id is embedded in the script and checked in the
            // handler, so several calls can be in flight on one WebView without taking each
            // other's replies.
            var requestId = Guid.NewGuid().ToString("N");
            
            string authHeaderInjection = string.IsNullOrEmpty(_ssoBearerToken) ? "" : $", 'Authorization': 'Bearer {_ssoBearerToken.Replace("'", "\\'")}'";

            // credentials: 'include' sends the WebView's cookies with the request. Both outcomes
            // post a JSON string with the same id: the HTTP status and text body for any response,
            // including 4xx and 5xx, or status 0 and a fetch_error message when the network call
            // itself fails.
            string script = $@"(function() {{
  fetch('{escapedUrl}', {{
    method: 'GET',
    credentials: 'include',
    headers: {{ 'Accept': 'application/json'{authHeaderInjection} }}
  }}).then(function(r) {{
    return r.text().then(function(body) {{
      window.chrome.webview.postMessage(JSON.stringify({{ id: '{requestId}', status: r.status, body: body }}));
    }});
  }}).catch(function(e) {{
    window.chrome.webview.postMessage(JSON.stringify({{ id: '{requestId}', status: 0, body: 'fetch_error: ' + e.message }}));
  }});
}})()";

            // Declared as null first so that the lambda below can refer to itself when it
            // unsubscribes.
            System.EventHandler<Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs> handler = null;
            // The handler unsubscribes itself on the first message carrying its request id and
            // completes the task with that message.
            handler = (s, e) => 
            {
                string json = null;
                try
                {
                    json = e.TryGetWebMessageAsString();
                    // The check looks for the exact text "id":"<requestId>", which JSON.stringify
                    // writes without spaces. A null message is not filtered out; it completes the
                    // call, which then throws WebView fetch returned null.
                    if (json != null && !json.Contains("\"id\":\"" + requestId + "\"")) return;
                }
                catch (Exception ex)
                {
                    // If the message string cannot be read, its id cannot be checked, so this
                    // handler takes the message anyway and completes with a synthetic status 0
                    // result. Double quotes in the exception text become single quotes so the
                    // synthetic JSON still parses. The final error then reads Error 0: COM
                    // Intercept Error followed by that text.
                    json = "{\"status\": 0, \"body\": \"COM Intercept Error: Payload string may be too massive. " + ex.Message.Replace("\"", "'") + "\"}";
                }
                _webView.CoreWebView2.WebMessageReceived -= handler;
                tcs.TrySetResult(json);
            };

            // CoreWebView2 has to be used on the UI thread, so off that thread both steps are
            // marshalled with a blocking Invoke. The handler is subscribed before the script
            // starts, so a fast reply cannot arrive before anything is listening.
            if (_webView.InvokeRequired)
            {
                _webView.Invoke((Action)(() => 
                {
                    _webView.CoreWebView2.WebMessageReceived += handler;
                    // The returned task is not awaited; the result arrives through the web
                    // message, not through the script's return value.
                    _webView.CoreWebView2.ExecuteScriptAsync(script);
                }));
            }
            else
            {
                _webView.CoreWebView2.WebMessageReceived += handler;
                _webView.CoreWebView2.ExecuteScriptAsync(script);
            }

            // Thirty seconds, independent of the HttpClient's ten-minute timeout. The limit covers
            // the whole fetch, including reading the body.
            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(30));
            var completed = await Task.WhenAny(tcs.Task, timeoutTask);
            if (completed != tcs.Task)
                throw new System.TimeoutException("WebView fetch timed out after 30s");

            string responseJson = await tcs.Task;
            if (string.IsNullOrEmpty(responseJson))
                throw new Exception("WebView fetch returned null");

            var result = JObject.Parse(responseJson);
            // A missing status counts as 0, so the range check below treats it as an error.
            int status = result["status"]?.Value<int>() ?? 0;
            string body = result["body"]?.ToString() ?? "";

            // Only 200 to 299 succeed. A fetch failure with status 0 is reported as Error 0:
            // fetch_error followed by the browser's message.
            if (status < 200 || status >= 300)
                throw new Exception(FormatApiError(status, body));

            return body;
        }

        /// <summary>
        /// Sends a POST and returns the response without checking its status, so callers must test
        /// IsSuccessStatusCode and dispose it. Url resolution matches GetAsync. There is no WebView
        /// branch: in WebView sessions the request goes through HttpClient with whatever default
        /// Authorization header the factory set.
        /// </summary>
        public async Task<HttpResponseMessage> PostAsync(string endpoint, HttpContent content)
        {
            var url = endpoint;
            if (!endpoint.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                if (!endpoint.StartsWith("/")) endpoint = "/" + endpoint;
                url = _baseUrl + endpoint;
            }

            // Under OAuth the body is buffered first, so a retry after a 401 can send a fresh copy.
            var retryBody = _tokenManager != null && content != null ? await content.ReadAsByteArrayAsync() : null;
            // Content headers, such as Content-Type with its charset, are copied as a list so the
            // retry body carries the same headers as the first attempt.
            var retryHeaders = retryBody != null ? content.Headers.ToList() : null;
            // The content instance is sent only once; the retry below sends a copy rebuilt from
            // retryBody instead.
            var response = await _client.PostAsync(url, content);
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && _tokenManager != null)
            {
                response.Dispose();
                var refreshed = await _tokenManager.RefreshAccessTokenAsync();
                if (refreshed)
                {
                    _client.DefaultRequestHeaders.Authorization =
                        new AuthenticationHeaderValue("Bearer", _tokenManager.AccessToken);
                    // When content was null, CopyRetryContent returns null and the retry is an
                    // empty POST, matching the first attempt.
                    response = await _client.PostAsync(url, CopyRetryContent(retryBody, retryHeaders));
                }
            }
            return response;
        }

        /// <summary>
        /// Rebuilds a ByteArrayContent from buffered bytes and copies every saved header without
        /// validation, so values like application/json; charset=utf-8 are kept exactly. A null body
        /// returns null before the header list is touched, which matters because that list is also
        /// null when nothing was buffered.
        /// </summary>
        private static HttpContent CopyRetryContent(byte[] body, List<KeyValuePair<string, IEnumerable<string>>> headers)
        {
            if (body == null) return null;
            var copy = new ByteArrayContent(body);
            foreach (var h in headers) copy.Headers.TryAddWithoutValidation(h.Key, h.Value);
            return copy;
        }

        /// <summary>
        /// Same flow as PostAsync, using PUT. The body is buffered only under OAuth, a 401 leads to
        /// one refresh and retry, and the response is returned undisposed whatever its status.
        /// </summary>
        public async Task<HttpResponseMessage> PutAsync(string endpoint, HttpContent content)
        {
            var url = endpoint;
            if (!endpoint.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                if (!endpoint.StartsWith("/")) endpoint = "/" + endpoint;
                url = _baseUrl + endpoint;
            }
            var retryBody = _tokenManager != null && content != null ? await content.ReadAsByteArrayAsync() : null;
            var retryHeaders = retryBody != null ? content.Headers.ToList() : null;
            var response = await _client.PutAsync(url, content);
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && _tokenManager != null)
            {
                response.Dispose();
                var refreshed = await _tokenManager.RefreshAccessTokenAsync();
                if (refreshed)
                {
                    _client.DefaultRequestHeaders.Authorization =
                        new AuthenticationHeaderValue("Bearer", _tokenManager.AccessToken);
                    response = await _client.PutAsync(url, CopyRetryContent(retryBody, retryHeaders));
                }
            }
            return response;
        }

        /// <summary>
        /// Returns whether the DELETE, or its single retry after a refreshed token, got a 2xx
        /// status. HTTP errors give false rather than an exception, though network failures still
        /// throw. WebView sessions are not routed through the browser here.
        /// </summary>
        public async Task<bool> DeleteAsync(string endpoint)
        {
            var url = endpoint;
            if (!endpoint.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                if (!endpoint.StartsWith("/")) endpoint = "/" + endpoint;
                url = _baseUrl + endpoint;
            }
            using (var response = await _client.DeleteAsync(url))
            {
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && _tokenManager != null)
                {
                    var refreshed = await _tokenManager.RefreshAccessTokenAsync();
                    if (refreshed)
                    {
                        _client.DefaultRequestHeaders.Authorization =
                            new AuthenticationHeaderValue("Bearer", _tokenManager.AccessToken);
                        using (var retryResponse = await _client.DeleteAsync(url))
                        {
                            return retryResponse.IsSuccessStatusCode;
                        }
                    }
                }
                return response.IsSuccessStatusCode;
            }
        }

        /// <summary>
        /// Probes the v3 applications list and returns true when it succeeds. On failure it appends
        /// the full exception, with a local timestamp, to SSO_Debug.txt in a CaptainEPM folder
        /// under local application data, creating the folder if needed, and then rethrows. The
        /// method therefore returns true or throws, and never returns false.
        /// </summary>
        public async Task<bool> TestConnection()
        {
            try
            {
                await GetAsync("/HyperionPlanning/rest/v3/applications");
                return true;
            }
            catch (Exception ex)
            {
                try
                {
                    var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CaptainEPM");
                    Directory.CreateDirectory(folder);
                    var debugFile = Path.Combine(folder, "SSO_Debug.txt");
                    File.AppendAllText(debugFile, $"\n[{DateTime.Now}] TestConnection Error: {ex.ToString()}");
                }
                catch { }

                // A bare throw keeps the original exception and its stack trace. Errors while
                // writing the log are swallowed so they cannot replace it.
                throw;
            }
        }

        /// <summary>
        /// Walks the API versions newest first and returns the first non-empty list of application
        /// names. A version that fails, returns unparsable JSON or yields zero names is skipped. An
        /// empty result therefore means every version failed or was empty, and the cause is not
        /// reported.
        /// </summary>
        public async Task<List<string>> GetApplicationsAsync()
        {
            var versions = new[] { "v3", "v2", "11.1.2.3.600" };
            foreach (var version in versions)
            {
                try
                {
                    var content = await GetAsync($"/HyperionPlanning/rest/{version}/applications");
                    var json = JObject.Parse(content);
                    var items = json["items"] as JArray;
                    var result = new List<string>();
                    
                    if (items != null)
                    {
                        foreach (var item in items)
                        {
                            var name = item["name"]?.ToString();
                            if (!string.IsNullOrEmpty(name))
                            {
                                result.Add(name);
                            }
                        }
                    }
                    if (result.Count > 0) return result;
                }
                catch (Exception) { }
            }
            return new List<string>(); // Return empty list instead of rethrowing
        }

        /// <summary>
        /// Works in stages and returns at the first non-empty result. First it reads the
        /// application-level dimension list for each version. If that finds nothing, it gets the
        /// cubes from GetCubesAsync and, for each version, reads every cube's dimensions from both
        /// the cubes and the plantypes path and merges them. With two cubes the last stage makes up
        /// to four requests per version, twelve in all.
        /// </summary>
        public async Task<List<string>> GetDimensionsAsync(string appName)
        {
            var versions = new[] { "v3", "v2", "11.1.2.3.600" };
            foreach (var version in versions)
            {
                try
                {
                    var content = await GetAsync($"/HyperionPlanning/rest/{version}/applications/{appName}/dimensions");
                    var json = JObject.Parse(content);
                    var items = json["items"] as JArray;
                    var result = new List<string>();
                    
                    if (items != null)
                    {
                        foreach (var item in items)
                        {
                            var name = item["name"]?.ToString();
                            if (!string.IsNullOrEmpty(name))
                            {
                                result.Add(name);
                            }
                        }
                    }
                    if (result.Count > 0) return result;
                }
                catch (Exception) { }
            }

            // Capture all unique dimensions from available plan types/cubes
            var cubes = await GetCubesAsync(appName);
            if (cubes.Count > 0)
            {
                // HashSet uses ordinal, case-sensitive comparison, so a name reported by both
                // paths collapses to one entry while differently cased spellings stay separate.
                // The returned list is not sorted.
                var allDims = new HashSet<string>();
                foreach (var version in versions)
                {
                    foreach (var cube in cubes)
                    {
                        try
                        {
                            var content = await GetAsync($"/HyperionPlanning/rest/{version}/applications/{appName}/cubes/{cube}/dimensions");
                            var json = JObject.Parse(content);
                            if (json["items"] is JArray items)
                            {
                                foreach (var item in items)
                                {
                                    var name = item["name"]?.ToString();
                                    if (!string.IsNullOrEmpty(name)) allDims.Add(name);
                                }
                            }
                        }
                        catch { }

                        try
                        {
                            var content = await GetAsync($"/HyperionPlanning/rest/{version}/applications/{appName}/plantypes/{cube}/dimensions");
                            var json = JObject.Parse(content);
                            if (json["items"] is JArray items)
                            {
                                foreach (var item in items)
                                {
                                    var name = item["name"]?.ToString();
                                    if (!string.IsNullOrEmpty(name)) allDims.Add(name);
                                }
                            }
                        }
                        catch { }
                    }
                    // Checked only after every cube for a version has been tried, so that version
                    // contributes everything it found before the method returns.
                    if (allDims.Count > 0) return allDims.ToList();
                }
            }

            return new List<string>();
        }

        /// <summary>
        /// For each version, asks the cubes endpoint and, only if that produced no names, the
        /// plantypes endpoint, returning as soon as either yields a name. At most six requests are
        /// made. When all of them are empty or fail, the result is an empty list and the errors are
        /// swallowed.
        /// </summary>
        public async Task<List<string>> GetCubesAsync(string appName)
        {
            var versions = new[] { "v3", "v2", "11.1.2.3.600" };
            // One list is shared across attempts. Because any name triggers an immediate return,
            // the list is still empty whenever a later attempt begins.
            var cubes = new List<string>();

            foreach (var version in versions)
            {
                try
                {
                    var content = await GetAsync($"/HyperionPlanning/rest/{version}/applications/{appName}/cubes");
                    var json = JObject.Parse(content);
                    var items = json["items"] as JArray;
                    if (items != null)
                    {
                        foreach (var item in items)
                        {
                            var name = item["name"]?.ToString();
                            if (!string.IsNullOrEmpty(name)) cubes.Add(name);
                        }
                    }
                    if (cubes.Count > 0) return cubes;
                }
                catch (Exception) { }

                // Fallback to plantypes if cubes endpoint is empty or unavailable
                try
                {
                    var content = await GetAsync($"/HyperionPlanning/rest/{version}/applications/{appName}/plantypes");
                    var json = JObject.Parse(content);
                    var items = json["items"] as JArray;
                    if (items != null)
                    {
                        foreach (var item in items)
                        {
                            var name = item["name"]?.ToString();
                            if (!string.IsNullOrEmpty(name)) cubes.Add(name);
                        }
                    }
                    if (cubes.Count > 0) return cubes;
                }
                catch (Exception) { }
            }
            return cubes;
        }

        /// <summary>
        /// Returns the raw JSON of the v3 cubes dimensions endpoint. On any failure, not only 404,
        /// it calls the v3 plantypes endpoint instead, and an error from that second call
        /// propagates to the caller.
        /// </summary>
        public async Task<string> GetDimensionsForPlanTypeAsync(string appName, string planType)
        {
            try
            {
                // Try cubes endpoint first
                return await GetAsync($"/HyperionPlanning/rest/v3/applications/{appName}/cubes/{planType}/dimensions");
            }
            catch
            {
                // Fallback to plantypes endpoint
                return await GetAsync($"/HyperionPlanning/rest/v3/applications/{appName}/plantypes/{planType}/dimensions");
            }
        }

        /// <summary>
        /// Same cubes-then-plantypes fallback as GetDimensionsForPlanTypeAsync, for a single
        /// dimension. The names are inserted into the path without escaping, so they must already
        /// be url-safe.
        /// </summary>
        public async Task<string> GetDimensionDetailsAsync(string appName, string planType, string dimension)
        {
            try
            {
                return await GetAsync($"/HyperionPlanning/rest/v3/applications/{appName}/cubes/{planType}/dimensions/{dimension}");
            }
            catch
            {
                return await GetAsync($"/HyperionPlanning/rest/v3/applications/{appName}/plantypes/{planType}/dimensions/{dimension}");
            }
        }

        /// <summary>
        /// Returns the v3 application resource as raw JSON; GetAsync throws on any non-2xx status.
        /// </summary>
        public async Task<string> GetApplicationSummaryAsync(string appName)
        {
            var endpoint = $"/HyperionPlanning/rest/v3/applications/{appName}";
            return await GetAsync(endpoint);
        }

        /// <summary>
        /// Posts payloadJson unchanged to the application's jobs endpoint and returns the raw
        /// response body, throwing with the formatted error on a non-2xx status. A null or empty
        /// payload sends nothing and returns the text {}.
        /// </summary>
        public async Task<string> ExportDataAsync(string appName, string payloadJson)
        {
            var endpoint = $"/HyperionPlanning/rest/v3/applications/{appName}/jobs";
            string jsonPayload;
            if (!string.IsNullOrEmpty(payloadJson))
            {
                var content = new StringContent(payloadJson, Encoding.UTF8, "application/json");
                using (var response = await PostAsync(endpoint, content))
                {
                    string result = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new Exception(FormatApiError((int)response.StatusCode, result));
                    }
                    return result;
                }
            }
            else
            {
                jsonPayload = "{}";
            }
            return jsonPayload;
        }

        /// <summary>
        /// Delegates unchanged, so form exports use the same jobs endpoint and payload rules as
        /// ExportDataAsync.
        /// </summary>
        public async Task<string> ExportFormDataAsync(string appName, string payloadJson)
        {
            return await ExportDataAsync(appName, payloadJson);
        }
        public async Task<string> GetSubstitutionVariablesAsync(string appName)
        {
            var endpoint = $"/HyperionPlanning/rest/v3/applications/{appName}/substitutionvariables";
            return await GetAsync(endpoint);
        }

        /// <summary>
        /// Expects a top-level JSON array; JArray.Parse throws on an object. Items whose planType
        /// is exactly ALL, case-sensitive, are kept and the rest dropped; if none are left it
        /// throws before sending. For example, two items with planType ALL and Plan1 post an items
        /// wrapper holding only the first. The POST goes straight to _client, so a 401 is not
        /// refreshed. Success returns true and any failure throws.
        /// </summary>
        public async Task<bool> UpdateSubstitutionVariablesAsync(string appName, string jsonPayload)
        {
            // Parse payload and filter out plan-type-specific variables (not supported by v3 REST API)
            var itemsArray = JArray.Parse(jsonPayload);
            var applicationLevelVars = new JArray();

            foreach (var item in itemsArray)
            {
                var planType = item["planType"]?.ToString();
                if (planType == "ALL")
                {
                    applicationLevelVars.Add(item);
                }
            }

            if (applicationLevelVars.Count == 0)
            {
                throw new Exception("No application-level (ALL) variables to update. Plan-type specific variables cannot be updated via this endpoint.");
            }

            var filteredPayload = new JObject { ["items"] = applicationLevelVars }.ToString();
            var endpoint = $"/HyperionPlanning/rest/v3/applications/{appName}/substitutionvariables";
            var content = new StringContent(filteredPayload, Encoding.UTF8, "application/json");
            if (!endpoint.StartsWith("/")) endpoint = "/" + endpoint;
            using (var response = await _client.PostAsync(_baseUrl + endpoint, content))
            {
                string jsonResponse = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception(FormatApiError((int)response.StatusCode, jsonResponse));
                }
                return response.IsSuccessStatusCode;
            }
        }

        /// <summary>
        /// Posts the listing flags, requires a top-level status of 0, and maps each entry in
        /// details to an object. That object has userName, email, firstName, lastName, an active
        /// flag that is always true, and string arrays of roles and groups. Missing text fields
        /// become empty strings, and a response without details gives an empty array.
        /// </summary>
        public async Task<JArray> GetUsersAsync()
        {
            var endpoint = "/interop/rest/security/v1/users/list";
            
            var payload = new JObject
            {
                ["memberof"] = true,
                ["roles"] = true,
                ["includeMemberOf"] = true,
                ["includeRoles"] = true
            };
            
            var content = new StringContent(payload.ToString(), Encoding.UTF8, "application/json");
            
            string responseData;
            using (var response = await PostAsync(endpoint, content))
            {
                if (!response.IsSuccessStatusCode)
                {
                    string err = await response.Content.ReadAsStringAsync();
                    throw new Exception(FormatApiError((int)response.StatusCode, err));
                }
                responseData = await response.Content.ReadAsStringAsync();
            }
            
            var json = JObject.Parse(responseData);
            
            var statusToken = json["status"];
            // A missing status is read as 1, so a body without that field is treated as an API
            // error and reported with error.errormessage or Unknown error.
            int status = statusToken != null ? statusToken.Value<int>() : 1;
            
            if (status != 0)
            {
                var errorMsg = json["error"]?["errormessage"]?.ToString() ?? "Unknown error";
                throw new Exception("API Error: " + errorMsg);
            }
            
            var users = new JArray();
            var details = json["details"] as JArray;
            if (details != null)
            {
                foreach (var detail in details)
                {
                    var userObj = new JObject();
                    userObj["userName"] = detail["userlogin"]?.ToString() ?? "";
                    userObj["email"] = detail["email"]?.ToString() ?? "";
                    userObj["firstName"] = detail["firstname"]?.ToString() ?? "";
                    userObj["lastName"] = detail["lastname"]?.ToString() ?? "";
                    userObj["active"] = true;
                    
                    // Extract roles
                    var rolesArray = new JArray();
                    // Roles come from a top-level roles array or, failing that, from
                    // memberof.roles. Entries may be plain strings or objects carrying rolename,
                    // roleName or name, checked in that order, and entries with none of those are
                    // skipped.
                    var rolesToken = detail["roles"] as JArray;
                    if (rolesToken == null && detail["memberof"] != null)
                    {
                        rolesToken = detail["memberof"]["roles"] as JArray;
                    }
                    if (rolesToken != null)
                    {
                        foreach (var role in rolesToken)
                        {
                            string roleName = null;
                            if (role.Type == JTokenType.String)
                            {
                                // Roles given as plain strings
                                roleName = role.ToString();
                            }
                            else
                            {
                                // Roles given as objects with rolename/roleName/name
                                roleName = role["rolename"]?.ToString() ?? role["roleName"]?.ToString() ?? role["name"]?.ToString();
                            }
                            if (!string.IsNullOrEmpty(roleName))
                            {
                                rolesArray.Add(roleName);
                            }
                        }
                    }
                    userObj["roles"] = rolesArray;
                    
                    // Extract groups
                    var groupsArray = new JArray();
                    // Groups come only from memberof.groups, keyed by groupname, so a user without
                    // memberof gets an empty groups array.
                    var memberOfToken = detail["memberof"];
                    if (memberOfToken != null)
                    {
                        var groupsToken = memberOfToken["groups"] as JArray;
                        if (groupsToken != null)
                        {
                            foreach (var group in groupsToken)
                            {
                                var groupName = group["groupname"]?.ToString();
                                if (!string.IsNullOrEmpty(groupName))
                                {
                                    groupsArray.Add(groupName);
                                }
                            }
                        }
                    }
                    userObj["groups"] = groupsArray;
                    
                    users.Add(userObj);
                }
            }
            
            return users;
        }


        // ==================== Security Provisioning APIs ====================

        public async Task<string> BulkCreateGroupsAsync(string jsonPayload)
        {
            // Sends jsonPayload unchanged and returns the raw response text, throwing with
            // FormatApiError's message on a non-2xx status. The payload shape is left to the
            // caller. The group methods that follow use the same pattern with a different endpoint
            // and, in two cases, PUT.
            var endpoint = "/interop/rest/security/v2/groups/add";
            var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
            using (var response = await PostAsync(endpoint, content))
            {
                string data = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception(FormatApiError((int)response.StatusCode, data));
                }
                return data;
            }
        }

        public async Task<string> BulkAddUsersToGroupAsync(string jsonPayload)
        {
            // PUT rather than POST, so under OAuth the body is buffered and resent through
            // PutAsync after a refreshed token.
            var endpoint = "/interop/rest/security/v2/groups/adduserstogroup";
            var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
            using (var response = await PutAsync(endpoint, content))
            {
                string data = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception(FormatApiError((int)response.StatusCode, data));
                }
                return data;
            }
        }

        public async Task<string> BulkRemoveUsersFromGroupAsync(string jsonPayload)
        {
            // Also PUT, with the same raw-body return and formatted error as adding users.
            var endpoint = "/interop/rest/security/v2/groups/removeusersfromgroup";
            var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
            using (var response = await PutAsync(endpoint, content))
            {
                string data = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception(FormatApiError((int)response.StatusCode, data));
                }
                return data;
            }
        }

        /// <summary>
        /// Whole groups are removed by POST, unlike the member add and remove calls above.
        /// </summary>
        public async Task<string> BulkRemoveGroupsAsync(string jsonPayload)
        {
            var endpoint = "/interop/rest/security/v2/groups/remove";
            var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
            using (var response = await PostAsync(endpoint, content))
            {
                string data = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception(FormatApiError((int)response.StatusCode, data));
                }
                return data;
            }
        }

        /// <summary>
        /// Builds the body itself, and a null description is sent as an empty string rather than
        /// left out.
        /// </summary>
        public async Task<string> UpdateGroupDescriptionAsync(string groupName, string description)
        {
            var endpoint = "/interop/rest/security/v1/groups/update";
            var payload = new JObject
            {
                ["groupname"] = groupName,
                ["description"] = description ?? ""
            };
            var content = new StringContent(payload.ToString(), Encoding.UTF8, "application/json");
            using (var response = await PostAsync(endpoint, content))
            {
                string data = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception(FormatApiError((int)response.StatusCode, data));
                }
                return data;
            }
        }

        /// <summary>
        /// Posts an empty object unless members are requested. It returns the items array, or
        /// details when items is absent, or an empty array when neither is an array.
        /// </summary>
        public async Task<JArray> GetGroupListAsync(bool includeMembers = false)
        {
            var endpoint = "/interop/rest/security/v1/groups/list";
            var payload = new JObject();
            if (includeMembers)
            {
                payload["members"] = true;
            }
            var content = new StringContent(payload.ToString(), Encoding.UTF8, "application/json");
            using (var response = await PostAsync(endpoint, content))
            {
                string data = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception(FormatApiError((int)response.StatusCode, data));
                }
                var json = JObject.Parse(data);
                var items = json["items"] as JArray;
                if (items == null)
                {
                    items = json["details"] as JArray;
                }
                return items ?? new JArray();
            }
        }

        /// <summary>
        /// Builds a map from login to roles out of the role assignment report. The body is read as
        /// JSON when it starts with { and as comma-separated text otherwise. Login keys ignore
        /// case, while duplicate role names are removed with case-sensitive matching. Every
        /// exception is swallowed, so a failure anywhere returns whatever was collected up to that
        /// point, possibly an empty map.
        /// </summary>
        public async Task<Dictionary<string, List<string>>> GetUserRolesMapAsync()
        {
            var endpoint = "/interop/rest/security/v2/report/roleassignmentreport/user";
            var roleMap = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            try
            {
                var content = await GetAsync(endpoint);
                
                if (content.TrimStart().StartsWith("{"))
                {
                    var json = JObject.Parse(content);
                    var details = json["items"] as JArray;
                    if (details == null)
                    {
                        details = json["details"] as JArray;
                    }
                    
                    if (details != null)
                    {
                        foreach (var row in details)
                        {
                            // JSON rows may use camelCase or underscore field names, and rows
                            // missing either value are skipped.
                            var userLogin = row["userLogin"]?.ToString() ?? row["User_Login"]?.ToString();
                            var roleName = row["roleName"]?.ToString() ?? row["Role_Name"]?.ToString();
                            
                            if (!string.IsNullOrEmpty(userLogin) && !string.IsNullOrEmpty(roleName))
                            {
                                if (!roleMap.ContainsKey(userLogin))
                                {
                                    roleMap[userLogin] = new List<string>();
                                }
                                if (!roleMap[userLogin].Contains(roleName))
                                {
                                    roleMap[userLogin].Add(roleName);
                                }
                            }
                        }
                    }
                }
                else
                {
                    using (var reader = new StringReader(content))
                    {
                        string line;
                        string[] headers = null;
                        int userLoginIndex = -1;
                        int roleNameIndex = -1;

                        while ((line = reader.ReadLine()) != null)
                        {
                            if (string.IsNullOrWhiteSpace(line)) continue;
                            var parts = ParseCsvLine(line);
                            // The first non-blank line is taken as the header row and is not added
                            // as data.
                            if (headers == null)
                            {
                                // Trim whitespace from header names
                                headers = parts.Select(h => h.Trim()).ToArray();
                                // Spaces are removed and case is ignored, so User Login, userlogin
                                // and USER LOGIN all match. Other punctuation is kept, so
                                // User_Login does not. If either column is missing, every data row
                                // is skipped.
                                userLoginIndex = Array.FindIndex(headers, h => h.Replace(" ", "").Equals("UserLogin", StringComparison.OrdinalIgnoreCase));
                                roleNameIndex = Array.FindIndex(headers, h => h.Replace(" ", "").Equals("RoleName", StringComparison.OrdinalIgnoreCase));
                                continue;
                            }

                            // Rows with fewer fields than the higher of the two column indexes
                            // need are skipped. Values are used untrimmed, unlike the headers.
                            if (userLoginIndex >= 0 && roleNameIndex >= 0 && parts.Length > Math.Max(userLoginIndex, roleNameIndex))
                            {
                                var userLogin = parts[userLoginIndex];
                                var roleName = parts[roleNameIndex];

                                if (!string.IsNullOrEmpty(userLogin) && !string.IsNullOrEmpty(roleName))
                                {
                                    if (!roleMap.ContainsKey(userLogin))
                                    {
                                        roleMap[userLogin] = new List<string>();
                                    }
                                    if (!roleMap[userLogin].Contains(roleName))
                                    {
                                        roleMap[userLogin].Add(roleName);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
            return roleMap;
        }

        /// <summary>
        /// Splits on every comma and treats quote characters as ordinary text.
        /// </summary>
        private string[] ParseCsvLine(string line)
        {
            return line.Split(',');
        }

        /// <summary>
        /// Returns the raw body of the invalid login report; the path, including its trailing
        /// slash, is sent as written.
        /// </summary>
        public async Task<string> GetInvalidLoginReportAsync()
        {
            var endpoint = "/interop/rest/security/v1/invalidloginreport/";
            return await GetAsync(endpoint);
        }

        /// <summary>
        /// Returns the latest login time per user within a window that ends now, in UTC. A days
        /// value above 120 is cut to 120. For example, the default of 90 asks for a from_date 90
        /// days before today's UTC date and a to_date of today, both as yyyy-MM-dd. A non-zero or
        /// missing status, or any exception, yields an empty or partial map.
        /// </summary>
        public async Task<Dictionary<string, DateTime?>> GetUserLoginReportAsync(int days = 90)
        {
            var loginDates = new Dictionary<string, DateTime?>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (days > 120) days = 120; // Hard limit to prevent API error
                
                var endDate = DateTime.UtcNow;
                var startDate = endDate.AddDays(-days);
                var endpoint = $"/interop/rest/security/v1/report/userloginreport?from_date={startDate:yyyy-MM-dd}&to_date={endDate:yyyy-MM-dd}";
                
                var content = await GetAsync(endpoint);
                var json = JObject.Parse(content);
                var status = json["status"]?.Value<int>() ?? 1;
                
                if (status == 0)
                {
                    var details = json["details"] as JArray;
                    if (details != null)
                    {
                        foreach (var entry in details)
                        {
                            var userLogin = entry["userlogin"]?.ToString() ?? "";
                            var accessStr = entry["accessdateandtime"]?.ToString();
                            if (!string.IsNullOrEmpty(userLogin) && !string.IsNullOrEmpty(accessStr))
                            {
                                // Parse e.g. "2026-06-04 04:42:22 UTC"
                                if (DateTime.TryParse(accessStr.Replace(" UTC", ""), out var dt))
                                {
                                    // Times are parsed in the current culture after the UTC suffix
                                    // is removed, so the values have Kind Unspecified, and
                                    // unparsable times are skipped. When a user logged in more
                                    // than once, the latest time wins.
                                    if (loginDates.ContainsKey(userLogin))
                                    {
                                        if (loginDates[userLogin] < dt)
                                        {
                                            loginDates[userLogin] = dt;
                                        }
                                    }
                                    else
                                    {
                                        loginDates[userLogin] = dt;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
            return loginDates;
        }

        /// <summary>
        /// Returns the raw JSON of the snapshot listing, the same source that
        /// ListActivityReportsAsync and the pattern overload of ListFilesAsync parse.
        /// </summary>
        public async Task<string> GetRawFileListAsync()
        {
            var endpoint = "/interop/rest/11.1.2.3.600/applicationsnapshots";
            var content = await GetAsync(endpoint);

            return content;
        }

        /// <summary>
        /// Lists snapshot entries under apr/, keeping .html files and names ending in
        /// activityreport.json, compared in lower case. Only when none exist are .zip entries under
        /// apr/ offered, as objects holding just a name. The result is sorted by name in descending
        /// order, stored in _cachedReportFiles and returned. Any failure is rethrown as a new
        /// Exception carrying only the original message.
        /// </summary>
        public async Task<JArray> ListActivityReportsAsync()
        {
            var endpoint = "/interop/rest/11.1.2.3.600/applicationsnapshots";

            try
            {
                var content = await GetAsync(endpoint);
                var json = JObject.Parse(content);
                var itemsArray = json["items"] as JArray;

                if (itemsArray == null) itemsArray = new JArray();

                _cachedReportFiles = new JArray();
                var archives = new List<string>();

                foreach (var item in itemsArray)
                {
                    var name = item["name"]?.ToString() ?? "";
                    var nameLower = name.ToLower();
                    if (nameLower.StartsWith("apr/"))
                    {
                        if (nameLower.EndsWith(".html") || nameLower.EndsWith("activityreport.json"))
                        {
                            _cachedReportFiles.Add(item);
                        }
                        else
                        {
                            archives.Add(name);
                        }
                    }
                }

                // Archive Enumeration: If no direct HTML files found, catalog compressed .zip archives
                if (_cachedReportFiles.Count == 0)
                {
                    foreach (var archive in archives.Where(f => f.ToLower().EndsWith(".zip")))
                    {
                        var suggestionItem = new JObject();
                        suggestionItem["name"] = archive;
                        _cachedReportFiles.Add(suggestionItem);
                    }
                }

                // Sorting uses the default culture-aware string comparison on the name, and a
                // missing name sorts as empty.
                var sortedFiles = _cachedReportFiles.OrderByDescending(f => f["name"]?.ToString() ?? "").ToList();
                _cachedReportFiles = new JArray(sortedFiles);

                return _cachedReportFiles;
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to list activity reports: {ex.Message}");
            }
        }

        /// <summary>
        /// Turns backslashes into forward slashes and delegates to DownloadFileAsync, which escapes
        /// the whole relative path. So apr\x.html and apr/x.html fetch the same file.
        /// </summary>
        public async Task<byte[]> DownloadActivityReportAsync(string fileName)
        {
            // Ensure path is relative to snapshot root using forward slashes (e.g., "apr/Planning_Activity_Report.csv")
            fileName = fileName.Replace("\\", "/");
            var data = await DownloadFileAsync(fileName);
            return data;
        }



        /// <summary>
        /// Plain HttpWebRequest GET that copies the current Authorization value and returns the
        /// body only for a 200 status. Any other outcome returns null so a caller can move on to
        /// another method. That includes a WebException, whose error body is read and discarded.
        /// </summary>
        private async Task<byte[]> TryDownloadWithWebRequest(string url)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                request.Accept = "*/*";

                // Add authentication header
                var authHeader = _client.DefaultRequestHeaders.Authorization?.ToString();
                if (!string.IsNullOrEmpty(authHeader))
                {
                    request.Headers["Authorization"] = authHeader;
                }

                // Get response
                using (var response = (HttpWebResponse)await request.GetResponseAsync())
                {
                    // A 2xx status other than 200 falls out of the using block and also returns
                    // null.
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        using (var stream = response.GetResponseStream())
                        using (var ms = new MemoryStream())
                        {
                            await stream.CopyToAsync(ms);
                            return ms.ToArray();
                        }
                    }
                }
            }
            catch (WebException webEx)
            {
                if (webEx.Response != null)
                {
                    using (var reader = new StreamReader(webEx.Response.GetResponseStream()))
                    {
                        reader.ReadToEnd();
                    }
                }
            }
            catch (Exception)
            {
                // Don't throw - let caller handle fallback
            }

            return null;
        }

        /// <summary>
        /// Returns the raw JSON of the v2 files listing, the endpoint that ListFilesV2Async and
        /// ListFilesWithMetadataV2Async also parse.
        /// </summary>
        public async Task<string> ListFilesAsync()
        {
            return await GetAsync("/interop/rest/v2/files/list");
        }

        /// <summary>
        /// Gets a list of file names, optionally filtering by a pattern.
        /// </summary>
        public async Task<List<string>> ListFilesAsync(string pattern)
        {
            // Unlike the parameterless overload, this one reads the snapshot listing and filters
            // names by case-insensitive substring; a null or empty pattern keeps every name. Any
            // failure yields an empty list, whereas ListFilesV2Async matches case-sensitively and
            // rethrows.
            try
            {
                var content = await GetAsync("/interop/rest/11.1.2.3.600/applicationsnapshots");
                var json = JObject.Parse(content);
                var items = json["items"] as JArray;
                var fileNames = new List<string>();

                if (items != null)
                {
                    foreach (var item in items)
                    {
                        var name = item["name"]?.ToString();
                        if (!string.IsNullOrEmpty(name))
                        {
                            if (string.IsNullOrEmpty(pattern) || name.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                fileNames.Add(name);
                            }
                        }
                    }
                }
                return fileNames;
            }
            catch (Exception)
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Posts one variable with the given planType in an items array, with no ALL filter, unlike
        /// UpdateSubstitutionVariablesAsync. Success returns true. A non-2xx status throws with the
        /// status name and raw body rather than FormatApiError's text.
        /// </summary>
        public async Task<bool> SetSubstitutionVariableAsync(string appName, string planType, string varName, string value)
        {
            var endpoint = $"/HyperionPlanning/rest/v3/applications/{appName}/substitutionvariables";
            
            var payload = new JObject
            {
                ["items"] = new JArray(
                    new JObject
                    {
                        ["name"] = varName,
                        ["value"] = value,
                        ["planType"] = planType
                    }
                )
            };

            var content = new StringContent(payload.ToString(), Encoding.UTF8, "application/json");
            using (var response = await PostAsync(endpoint, content))
            {
                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    throw new Exception($"Failed to update variable: {response.StatusCode} - {errorContent}");
                }
                return true;
            }
        }

        /// <summary>
        /// Downloads one snapshot file. The whole relative path is escaped, so apr/a b.csv becomes
        /// apr%2Fa%20b.csv in the contents url. HttpClient is tried first. A non-2xx status or any
        /// exception there falls through silently to the raw TLS request, and only that request's
        /// failure is reported.
        /// </summary>
        public async Task<byte[]> DownloadFileAsync(string fileName)
        {
            // Ensure file path uses forward slashes
            fileName = fileName.Replace("\\", "/");

            // EscapeDataString escapes the slashes too, which keeps the nested path inside one url
            // segment. EnableUriSlashEncoding is what lets the HttpClient attempt keep the %2F.
            string escapedFileName = Uri.EscapeDataString(fileName);
            var expectedPath = $"/interop/rest/11.1.2.3.600/applicationsnapshots/{escapedFileName}/contents";
            
            // FIRST ATTEMPT: Try standard HttpClient
            try
            {
                var standardUrl = _baseUrl + expectedPath;
                var response = await _client.GetAsync(standardUrl);
                if (response.IsSuccessStatusCode)
                {
                    return await response.Content.ReadAsByteArrayAsync();
                }
            }
            catch (Exception)
            {
            }

            // SECOND ATTEMPT: Fall back to raw HTTPS connection
            string urlBase = _baseUrl;

            // Detect if baseUrl already contains /HyperionPlanning or /Interop context
            if (urlBase.Contains("/HyperionPlanning"))
            {
                // Cuts at the first case-sensitive occurrence of the segment anywhere in the
                // string, unlike the constructor's case-insensitive suffix check. With a normal
                // base address neither segment is present, so nothing changes.
                urlBase = urlBase.Substring(0, urlBase.IndexOf("/HyperionPlanning"));
            }
            if (urlBase.Contains("/interop"))
            {
                urlBase = urlBase.Substring(0, urlBase.IndexOf("/interop"));
            }

            // Only the host and port are taken from the base address, so any path prefix left on
            // it is not sent. When no port is written, Uri.Port returns the scheme default, 443
            // for https and 80 for http. Only port 443 gets TLS in RawHttpGetAsync.
            var uri = new Uri(urlBase);
            var host = uri.Host;
            var port = uri.Port > 0 ? uri.Port : 443;
            
            // Get the authorization header from the shared HTTP client
            var authHeader = _client.DefaultRequestHeaders.Authorization?.ToString() ?? "";
            
            // Use raw socket connection
            try
            {
                // Errors from the raw path are rewrapped with only their message under a Proxy
                // prefix, after all of RawHttpGetAsync's retries have failed.
                return await RawHttpGetAsync(host, port, expectedPath, authHeader);
            }
            catch (Exception rawEx)
            {
                throw new Exception($"Download failed (Proxy: {rawEx.Message})");
            }
        }

        /// <summary>
        /// Sends one GET over a fresh TcpClient per attempt, reads the whole response into memory,
        /// checks the status line for 200 and returns the body. It decodes chunked transfer
        /// encoding when the headers say so. Up to three attempts are made. Any exception,
        /// including an HTTP error or a small JSON error body, leads to another try after 1 s and
        /// then 2 s, and the third failure propagates.
        /// </summary>
        private async Task<byte[]> RawHttpGetAsync(string host, int port, string path, string authHeader)
        {
            int maxRetries = 3;
            int delay = 1000;

            for (int attempt = 0; attempt < maxRetries; attempt++)
            {
                try
                {
                    using (var client = new System.Net.Sockets.TcpClient())
                    {
                        var connectTask = client.ConnectAsync(host, port);
                        // The connect gets 20 seconds. If the delay wins, the attempt throws and
                        // the using block disposes the client, abandoning the pending connect.
                        if (await Task.WhenAny(connectTask, Task.Delay(20000)) != connectTask)
                            throw new Exception("Connection timeout");
                        await connectTask;

                        System.IO.Stream stream = client.GetStream();

                        // Using SslStream to secure the raw connection
                        if (port == 443)
                        {
                            // TLS is applied only on port 443, limited to TLS 1.2, with the
                            // default certificate validation and no revocation check. Any other
                            // port gets plain HTTP on the socket.
                            var sslStream = new System.Net.Security.SslStream(stream, false);
                            await sslStream.AuthenticateAsClientAsync(host, null, System.Security.Authentication.SslProtocols.Tls12, false);
                            stream = sslStream;
                        }

                        // HTTP/1.1 request with Connection: close
                        var request = new StringBuilder();
                        // AppendLine ends each line with Environment.NewLine, which is CRLF on
                        // Windows as HTTP requires. The final empty AppendLine writes the blank
                        // line that ends the headers.
                        request.AppendLine($"GET {path} HTTP/1.1");
                        request.AppendLine($"Host: {host}");
                        request.AppendLine($"Authorization: {authHeader}");
                        request.AppendLine($"Accept: */*");
                        // Connection: close makes the server close the socket after the response.
                        // That is what ends the read loop below, when ReadAsync returns 0.
                        request.AppendLine($"Connection: close");
                        request.AppendLine();

                        // ASCII is enough for the escaped path. Any non-ASCII character in the
                        // request would be written as a question mark.
                        var requestBytes = Encoding.ASCII.GetBytes(request.ToString());
                        await stream.WriteAsync(requestBytes, 0, requestBytes.Length);
                        await stream.FlushAsync();

                        // Read ALL response bytes
                        using (var ms = new MemoryStream())
                        {
                            byte[] buffer = new byte[8192];
                            int bytesRead;
                            while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                            {
                                ms.Write(buffer, 0, bytesRead);
                            }
                            // The whole reply is held in memory as bytes and again as decoded text
                            // below, so a large file needs room for both.
                            byte[] responseBytes = ms.ToArray();

                            // Find the end of HTTP headers (double CRLF)
                            var responseText = Encoding.UTF8.GetString(responseBytes);
                            int headerEndIndex = responseText.IndexOf("\r\n\r\n");
                            if (headerEndIndex < 0)
                            {
                                throw new Exception("Invalid HTTP response");
                            }

                            // Parse headers
                            var headers = responseText.Substring(0, headerEndIndex);
                            // The first header line is the status line, for example HTTP/1.1 200
                            // OK, and the check is a substring match on 200.
                            var statusLine = headers.Split('\n')[0];

                            // Check that the status line contains 200
                            if (!statusLine.Contains("200"))
                            {
                                int bodyStart = headerEndIndex + 4;
                                // For a non-200 reply the body text is put into the exception, and
                                // the retry loop tries that reply again as well.
                                string bodyStr = responseText.Length > bodyStart ? responseText.Substring(bodyStart) : "";
                                throw new Exception($"HTTP Error: {statusLine.Trim()} - {bodyStr}");
                            }

                            // Check if response is chunked transfer encoding
                            bool isChunked = headers.ToLower().Contains("transfer-encoding: chunked");

                            if (isChunked)
                            {
                                // Decode chunked response from bytes
                                return DecodeChunkedResponse(responseBytes, headerEndIndex + 4);
                            }
                            else
                            {
                                // Response is not chunked, return body directly
                                int bodyStart = headerEndIndex + 4;
                                var bodyBytes = new byte[responseBytes.Length - bodyStart];
                                Array.Copy(responseBytes, bodyStart, bodyBytes, 0, bodyBytes.Length);
                                
                                // Check if body is a small error response from EPM
                                if (bodyBytes.Length < 1000)
                                {
                                    var errorText = Encoding.UTF8.GetString(bodyBytes);
                                    if (errorText.Contains("\"details\"") && errorText.Contains("\"status\"") && !errorText.Contains("html"))
                                    {
                                        throw new Exception($"EPM returned error: {errorText}");
                                    }
                                }
                                
                                return bodyBytes;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Every attempt's failure lands here; only the third is rethrown, with its
                    // original stack.
                    if (attempt == maxRetries - 1)
                        throw; // Rethrow on last attempt
                    
                    await Task.Delay(delay * (attempt + 1));
                }
            }

            return null;
        }

        /// <summary>
        /// Walks the chunked body from bodyStart: read a hex size line, copy that many bytes, skip
        /// the trailing CRLF, and repeat until a size of zero. For the bytes 5 CRLF hello CRLF 0
        /// CRLF CRLF, it reads size 5, copies hello, moves past the CRLF, reads 0 and returns
        /// hello. A malformed size, a missing CRLF or a truncated chunk ends the walk and returns
        /// what was decoded so far. Trailers are ignored.
        /// </summary>
        private byte[] DecodeChunkedResponse(byte[] responseBytes, int bodyStart)
        {
            using (var resultMs = new MemoryStream())
            {
                int pos = bodyStart;
                
                while (pos < responseBytes.Length)
                {
                    // Find the chunk size line (ends with CRLF)
                    int crlfPos = -1;
                    // Scans byte by byte for CR followed by LF, stopping one byte early so that i
                    // + 1 stays in range.
                    for (int i = pos; i < responseBytes.Length - 1; i++)
                    {
                        if (responseBytes[i] == 13 && responseBytes[i + 1] == 10) // CRLF
                        {
                            crlfPos = i;
                            break;
                        }
                    }
                    
                    if (crlfPos < 0)
                        break; // No more CRLF found
                    
                    // Extract chunk size (hex string)
                    int chunkSizeLen = crlfPos - pos;
                    // Trim allows spaces around the size. A chunk extension after a semicolon
                    // stays in the text and makes the hex conversion fail.
                    string chunkSizeStr = Encoding.ASCII.GetString(responseBytes, pos, chunkSizeLen).Trim();
                    
                    // Skip empty lines
                    if (string.IsNullOrEmpty(chunkSizeStr))
                    {
                        pos = crlfPos + 2; // Skip CRLF and continue
                        continue;
                    }
                    
                    int chunkSize;
                    try
                    {
                        // Convert.ToInt32 with base 16 reads, for example, 1A as 26. It throws on
                        // non-hex text, which ends decoding.
                        chunkSize = Convert.ToInt32(chunkSizeStr, 16);
                    }
                    catch
                    {
                        break; // Invalid chunk size
                    }
                    
                    if (chunkSize == 0)
                        break; // End of chunked data
                    
                    // Skip past CRLF after chunk size
                    int dataStart = crlfPos + 2;
                    
                    // Extract chunk data
                    if (dataStart + chunkSize <= responseBytes.Length)
                    {
                        resultMs.Write(responseBytes, dataStart, chunkSize);
                    }
                    else
                    {
                        // Shouldn't happen, but be safe
                        int remainingBytes = responseBytes.Length - dataStart;
                        // A chunk that claims more bytes than remain contributes the bytes that
                        // are there, and decoding stops.
                        resultMs.Write(responseBytes, dataStart, remainingBytes);
                        break;
                    }
                    
                    // Move to next chunk (skip past the data and trailing CRLF)
                    pos = dataStart + chunkSize + 2;
                }
                
                return resultMs.ToArray();
            }
        }

        /// <summary>
        /// Uploads a snapshot file as an octet stream with an HttpWebRequest POST. A name with
        /// slashes is split at the last one: inbox/sub/a.csv posts to
        /// applicationsnapshots/a.csv/contents with extDirPath=inbox%2Fsub, while a bare name has
        /// no query. Backslashes are not converted here. Returns true for 200 or 201 and false for
        /// other success codes. A WebException is rethrown with its status and error body, and
        /// other exceptions propagate unchanged.
        /// </summary>
        public async Task<bool> UploadFileAsync(string fileName, byte[] fileContent)
        {
            // Base it off base _baseUrl — but extract only the base host without any /HyperionPlanning or /interop context path
            // so that we can build the full absolute path /interop/rest/11.1.2.3.600/applicationsnapshots
            string urlBase = _baseUrl;

            // Detect if baseUrl already contains /HyperionPlanning or /Interop context
            if (urlBase.Contains("/HyperionPlanning"))
            {
                urlBase = urlBase.Substring(0, urlBase.IndexOf("/HyperionPlanning"));
            }
            if (urlBase.Contains("/interop"))
            {
                urlBase = urlBase.Substring(0, urlBase.IndexOf("/interop"));
            }

            string dirPath = "";
            string shortFileName = fileName;

            if (fileName.Contains("/"))
            {
                int lastSlash = fileName.LastIndexOf('/');
                dirPath = fileName.Substring(0, lastSlash);
                shortFileName = fileName.Substring(lastSlash + 1);
            }

            string escapedFileName = Uri.EscapeDataString(shortFileName);

            string url;
            if (string.IsNullOrEmpty(dirPath))
            {
                url = $"{urlBase}/interop/rest/11.1.2.3.600/applicationsnapshots/{escapedFileName}/contents";
            }
            else
            {
                url = $"{urlBase}/interop/rest/11.1.2.3.600/applicationsnapshots/{escapedFileName}/contents?extDirPath={Uri.EscapeDataString(dirPath)}";
            }

            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/octet-stream";
                // ContentLength is set before the request stream is opened, so the body is sent
                // with that length and must be written in full.
                request.ContentLength = fileContent.Length;
                request.Accept = "application/json";
                
                var authHeader = _client.DefaultRequestHeaders.Authorization?.ToString();
                if (!string.IsNullOrEmpty(authHeader))
                {
                    request.Headers["Authorization"] = authHeader;
                }

                using (var requestStream = await request.GetRequestStreamAsync())
                {
                    await requestStream.WriteAsync(fileContent, 0, fileContent.Length);
                }

                using (var response = (HttpWebResponse)await request.GetResponseAsync())
                {
                    return response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.Created;
                }
            }
            catch (WebException webEx)
            {
                var errorContent = "";
                if (webEx.Response != null)
                {
                    using (var reader = new StreamReader(webEx.Response.GetResponseStream()))
                    {
                        errorContent = await reader.ReadToEndAsync();
                    }
                }
                throw new Exception($"Upload failed: {webEx.Status} - {errorContent}");
            }
        }

        /// <summary>
        /// Deletes a snapshot entry by sending a raw DELETE over the socket. Backslashes become
        /// forward slashes and the whole path is escaped into one segment, so apr/x.html is sent as
        /// applicationsnapshots/apr%2Fx.html. Returns true when RawHttpDeleteAsync accepts the
        /// reply, and any failure propagates.
        /// </summary>
        public async Task<bool> DeleteFileAsync(string fileName)
        {
            // Base it off base _baseUrl — but extract only the base host without any /HyperionPlanning or /interop context path
            // so that we can build the full absolute path /interop/rest/11.1.2.3.600/applicationsnapshots
            // using the fully escaped filename containing slashes as %2F.
            string urlBase = _baseUrl;

            // Detect if baseUrl already contains /HyperionPlanning or /Interop context
            if (urlBase.Contains("/HyperionPlanning"))
            {
                urlBase = urlBase.Substring(0, urlBase.IndexOf("/HyperionPlanning"));
            }
            if (urlBase.Contains("/interop"))
            {
                urlBase = urlBase.Substring(0, urlBase.IndexOf("/interop"));
            }

            // Ensure file path uses forward slashes
            fileName = fileName.Replace("\\", "/");

            string escapedFileName = Uri.EscapeDataString(fileName);

            string path = $"/interop/rest/11.1.2.3.600/applicationsnapshots/{escapedFileName}";
            
            var uri = new Uri(urlBase);
            var host = uri.Host;
            var port = uri.Port > 0 ? uri.Port : 443;
            
            var authHeader = _client.DefaultRequestHeaders.Authorization?.ToString() ?? "";
            
            try
            {
                await RawHttpDeleteAsync(host, port, path, authHeader);
                return true;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Makes one attempt, with no connect timeout or retry, unlike RawHttpGetAsync. The reply
        /// counts as success when the status line contains 200 or 204, or when the body text
        /// contains a status of 0, written with or without a space after the colon. Otherwise it
        /// throws with the status line and body. For a chunked reply, only the first chunk is kept
        /// as the body.
        /// </summary>
        private async Task<string> RawHttpDeleteAsync(string host, int port, string path, string authHeader)
        {
            using (var client = new System.Net.Sockets.TcpClient())
            {
                await client.ConnectAsync(host, port);
                System.IO.Stream stream = client.GetStream();

                if (port == 443)
                {
                    var sslStream = new System.Net.Security.SslStream(stream, false);
                    await sslStream.AuthenticateAsClientAsync(host, null, System.Security.Authentication.SslProtocols.Tls12, false);
                    stream = sslStream;
                }

                var request = new StringBuilder();
                request.AppendLine($"DELETE {path} HTTP/1.1");
                request.AppendLine($"Host: {host}");
                request.AppendLine($"Authorization: {authHeader}");
                request.AppendLine($"Accept: application/json");
                request.AppendLine($"Connection: close");
                request.AppendLine();
                string requestStr = request.ToString();

                byte[] requestBytes = Encoding.ASCII.GetBytes(requestStr);
                await stream.WriteAsync(requestBytes, 0, requestBytes.Length);
                await stream.FlushAsync();

                using (var ms = new System.IO.MemoryStream())
                {
                    byte[] buffer = new byte[8192];
                    int bytesRead;
                    while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        ms.Write(buffer, 0, bytesRead);
                    }

                    byte[] responseBytes = ms.ToArray();
                    string responseText = Encoding.UTF8.GetString(responseBytes);

                    int headerEndIndex = responseText.IndexOf("\r\n\r\n");
                    if (headerEndIndex < 0)
                    {
                        throw new Exception("Invalid HTTP response - no header terminator");
                    }

                    string headers = responseText.Substring(0, headerEndIndex);
                    string statusLine = headers.Split('\n')[0];

                    int bodyStart = headerEndIndex + 4;
                    string body = "";
                    if (bodyStart < responseText.Length)
                    {
                        body = responseText.Substring(bodyStart);
                        if (headers.ToLower().Contains("transfer-encoding: chunked"))
                        {
                            int firstCrlf = body.IndexOf("\r\n");
                            if (firstCrlf > 0)
                            {
                                // The first line of a chunked body is its hex length, and the
                                // substring is clamped so a short read cannot run past the end.
                                // Non-hex text here throws a FormatException out of the method.
                                int chunkLen = Convert.ToInt32(body.Substring(0, firstCrlf), 16);
                                if (chunkLen > 0)
                                {
                                    body = body.Substring(firstCrlf + 2, Math.Min(chunkLen, body.Length - firstCrlf - 2));
                                }
                            }
                        }
                    }

                    if (statusLine.Contains("200") || statusLine.Contains("204"))
                    {
                        return body;
                    }

                    // Accept a success status reported in the response body
                    if (body.Contains("\"status\":0") || body.Contains("\"status\": 0"))
                    {
                        return body;
                    }

                    throw new Exception($"Delete failed: {statusLine.Trim()} - {body}");
                }
            }
        }

        // ==================== CDP / Simulation-Only Endpoints ====================

        public async Task<string> GetDynamicDataSlice(string cube, Dictionary<string, string> dimensionsMap)
        {
            // For template/sandbox purposes, generate a mock aggregation result
            var rng = new Random();
            // Returns a DataPoints object holding Simulated_Result = n, where n comes from a new
            // Random and lies between 1000 and 49999, since the upper bound of Next is exclusive.
            // No request is made.
            var mockResult = new JObject();
            mockResult["Simulated_Result"] = rng.Next(1000, 50000);
            
            var jsonResponse = new JObject { ["DataPoints"] = mockResult };
            return jsonResponse.ToString();
        }

        // ==================== Migration Capabilities ====================

        public async Task<int> ExportSecurityAsync()
        {
            // Builds an absolute url from _baseUrl and sends it with _client directly, so no 401
            // refresh applies. The reply's jobId is returned, or -1 when the field is missing. A
            // non-2xx status throws with the status name and body.
            var endpoint = $"{_baseUrl}/HyperionPlanning/rest/v3/jobs";
            var payload = new JObject { ["jobType"] = "Export Security" };
            
            var response = await _client.PostAsync(endpoint, new StringContent(payload.ToString(), Encoding.UTF8, "application/json"));
            if (!response.IsSuccessStatusCode)
            {
                var errContent = await response.Content.ReadAsStringAsync();
                throw new Exception($"Export Security failed ({response.StatusCode}): {errContent}");
            }
            var data = await response.Content.ReadAsStringAsync();
            var json = JObject.Parse(data);
            return json["jobId"]?.Value<int>() ?? -1;
        }

        /// <summary>
        /// Uses the global v3 jobs path when there is no appName and the application-scoped path
        /// otherwise. The raw status object is returned, and GetAsync's errors propagate.
        /// </summary>
        public async Task<JObject> GetJobStatusAsync(int jobId, string appName = null)
        {
            var endpoint = string.IsNullOrEmpty(appName) 
                ? $"/HyperionPlanning/rest/v3/jobs/{jobId}"
                : $"/HyperionPlanning/rest/v3/applications/{appName}/jobs/{jobId}";
            
            var content = await GetAsync(endpoint);
            return JObject.Parse(content);
        }

        /// <summary>
        /// Looks up the job on the global jobs path, reads outputFile and downloads it as text from
        /// the application's downloadfile endpoint. A job with no outputFile throws before any
        /// download. On failure, EnsureSuccessStatusCode throws HttpRequestException without the
        /// response body.
        /// </summary>
        public async Task<string> DownloadJobOutputAsync(int jobId, string appName)
        {
            var statusJson = await GetJobStatusAsync(jobId);
            var outputFile = statusJson["outputFile"]?.ToString();
            if (string.IsNullOrEmpty(outputFile)) throw new Exception("Job has no output file");

            // The doubled braces leave a literal "{appName}" in the string, which is then replaced
            // with the job's application.
            var endpoint = $"{_baseUrl}/HyperionPlanning/rest/v3/applications/{{appName}}/downloadfile/{Uri.EscapeDataString(outputFile)}";
            endpoint = endpoint.Replace("{appName}", appName);

            var response = await _client.GetAsync(endpoint);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// Polls every 2 s. Numeric status 0 returns, 1 or above 2 throws, and any other value keeps
        /// polling. A non-numeric status is matched on descriptiveStatus text. elapsed counts only
        /// the delays, so the wall time exceeds maxWaitSeconds by the request time. With 300 s
        /// there are at most 150 polls.
        /// </summary>
        public async Task<JObject> WaitForJobCompletionAsync(int jobId, string appName = null, int maxWaitSeconds = 300)
        {
            var elapsed = 0;
            while (elapsed < maxWaitSeconds)
            {
                var statusObj = await GetJobStatusAsync(jobId, appName);
                var statusCode = statusObj["status"]?.ToString();
                var descriptiveStatus = statusObj["descriptiveStatus"]?.ToString() ?? "";

                // status is read as text, so a JSON number 0 becomes "0" and parses. A missing
                // status is null, fails TryParse and goes to the descriptiveStatus branch.
                if (int.TryParse(statusCode, out int codeNum))
                {
                    if (codeNum == 0)
                        return statusObj; // Success
                    
                    if (codeNum == 1 || codeNum > 2)
                    {
                        // The error text prefers details, then descriptiveStatus, then a fixed
                        // message.
                        var errMsg = statusObj["details"]?.ToString() 
                                  ?? statusObj["descriptiveStatus"]?.ToString() 
                                  ?? "Completed with errors";
                        throw new Exception($"Job {jobId} failed: {errMsg}");
                    }
                }
                else
                {
                    // Fallback to case-insensitive string matching
                    var status = descriptiveStatus.ToLower();
                    // Matching is by substring of the lower-cased text. Text that matches none of
                    // the four words, including an empty string, keeps polling until the time
                    // limit.
                    if (status.Contains("completed") || status.Contains("success"))
                        return statusObj;

                    if (status.Contains("error") || status.Contains("failed"))
                    {
                        var errMsg = statusObj["details"]?.ToString() ?? descriptiveStatus;
                        throw new Exception($"Job {jobId} failed: {errMsg}");
                    }
                }

                await Task.Delay(2000);
                elapsed += 2;
            }
            throw new TimeoutException($"Job {jobId} did not complete within {maxWaitSeconds} seconds");
        }

        // ==================== Seeding / Data Generation APIs ====================

        public async Task<JObject> GetMemberAsync(string appName, string dimension, string memberName)
        {
            // Tries each API version for one member and returns the parsed JSON from the first
            // that answers. A failure whose message mentions 404 or Not Found moves on, and on the
            // last version returns null to mean the member does not exist. Any other error also
            // moves on but is rethrown on the last version.
            var versions = new[] { "v3", "v2", "11.1.2.3.600" };
            // Only the member name is escaped; appName and dimension go into the path as given.
            string encodedMember = Uri.EscapeDataString(memberName);
            
            foreach (var version in versions)
            {
                try
                {
                    var endpoint = $"/HyperionPlanning/rest/{version}/applications/{appName}/dimensions/{dimension}/members/{encodedMember}";
                    var content = await GetAsync(endpoint);
                    return JObject.Parse(content);
                }
                catch (Exception ex)
                {
                    // The 404 text comes from FormatApiError's Error 404 prefix or from a server
                    // message. Any other error on the final version is rethrown with its stack.
                    if (ex.Message.Contains("404") || ex.Message.Contains("Not Found"))
                    {
                        if (version == versions.Last())
                            return null; // Member truly does not exist
                    }
                    else
                    {
                        if (version == versions.Last())
                            throw; // Real error on final attempt
                    }
                }
            }
            return null;
        }

        public async Task<JObject> GetDimensionMembersAsync(string appName, string dimension)
        {
            // Returns the member listing from the first version that loads and parses. Earlier
            // failures are ignored and the last version's error is rethrown.
            var versions = new[] { "v3", "v2", "11.1.2.3.600" };
            foreach (var version in versions)
            {
                try
                {
                    var endpoint = $"/HyperionPlanning/rest/{version}/applications/{appName}/dimensions/{dimension}/members";
                    var content = await GetAsync(endpoint);
                    return JObject.Parse(content);
                }
                catch (Exception)
                {
                    if (version == versions.Last()) throw;
                }
            }
            return null;
        }

        public async Task<JObject> ExportDataSliceAsync(string appName, string planType, object gridDefinition)
        {
            // Serialises gridDefinition with JObject.FromObject, which throws if the object does
            // not serialise to a JSON object, and posts it as gridDefinition to the plan type's
            // exportdataslice path. A non-2xx status throws with the status name and body; success
            // returns the parsed reply.
            var endpoint = $"/HyperionPlanning/rest/v3/applications/{appName}/plantypes/{planType}/exportdataslice";
            var payload = new JObject
            {
                ["gridDefinition"] = JObject.FromObject(gridDefinition)
            };
            
            var content = new StringContent(payload.ToString(), Encoding.UTF8, "application/json");
            var response = await PostAsync(endpoint, content);
            if (!response.IsSuccessStatusCode)
            {
                var err = await response.Content.ReadAsStringAsync();
                throw new Exception($"Export Data Slice failed: {response.StatusCode} - {err}");
            }
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Get job definition/template details to discover parameter names for RULES execution
        /// </summary>
        public async Task<JObject> GetJobDefinitionAsync(string appName, string jobType, string jobName)
        {
            // The job name is escaped, so a name with spaces or slashes stays one segment; appName
            // and jobType are inserted as given. Errors from GetAsync are rethrown unchanged.
            var encodedJobName = Uri.EscapeDataString(jobName);
            var endpoint = $"/HyperionPlanning/rest/v3/applications/{appName}/jobdefinitions/{jobType}/{encodedJobName}";
            try
            {
                var content = await GetAsync(endpoint);
                return JObject.Parse(content);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Get job definition details via direct URL from Atom feed
        /// </summary>
        public async Task<JObject> GetJobDefinitionByUrlAsync(string url)
        {
            // Accepts an absolute url, which GetAsync uses as-is because it starts with http. Any
            // failure, including a non-JSON body, returns null.
            try
            {
                var content = await GetAsync(url);
                return JObject.Parse(content);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Posts a job request to the application's jobs endpoint and returns the parsed reply,
        /// after mapping upper-case aliases to the job type names written in the map.
        /// </summary>
        public async Task<JObject> ExecuteJobAsync(string appName, string jobType, string jobName, Dictionary<string, string> parameters = null)
        {
            // Map common job type aliases to official EPM names
            var jobTypeMap = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                { "RULES", "Rules" },
                { "RULESET", "Ruleset" },
                { "CUBE_REFRESH", "Cube Refresh" },
                { "IMPORT_DATA", "Import Data" },
                { "EXPORT_DATA", "Export Data" },
                { "SMART_PUSH", "Smart Push" },
                { "PLAN_TYPE_MAP", "Plan Type Map" },
                { "EXPORT_METADATA", "Export Metadata" },
                { "IMPORT_METADATA", "Import Metadata" }
            };

            // The lookup ignores case, so rules and RULES both become Rules. A type not in the
            // map, such as one already written in the mapped form, is sent unchanged.
            var officialJobType = jobTypeMap.ContainsKey(jobType) ? jobTypeMap[jobType] : jobType;

            var endpoint = $"/HyperionPlanning/rest/v3/applications/{appName}/jobs";
            var payload = new JObject
            {
                ["jobType"] = officialJobType,
                ["jobName"] = jobName
            };

            // Parameters are added, as string values, only when at least one is given; otherwise
            // the payload has just jobType and jobName.
            if (parameters != null && parameters.Count > 0)
            {
                var paramsObj = new JObject();
                foreach (var kvp in parameters)
                {
                    paramsObj[kvp.Key] = kvp.Value;
                }
                payload["parameters"] = paramsObj;
            }

            var content = new StringContent(payload.ToString(), Encoding.UTF8, "application/json");
            // The body is read before the status check so the failure message can include it;
            // success returns the parsed job object.
            var response = await PostAsync(endpoint, content);
            var respData = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"ExecuteJob failed ({response.StatusCode}): {respData}");
            }
            return JObject.Parse(respData);
        }

        // ==================== Runtime Prompts / Forms / Documents APIs ====================

        public async Task<string> GetFormsAsync(string appName)
        {
            // Returns raw JSON from the first version that answers. Failures on v3 and v2 are
            // ignored and the 11.1.2.3.600 error is rethrown. GetDocumentsAsync and
            // GetPlanTypesAsync below follow the same loop.
            var versions = new[] { "v3", "v2", "11.1.2.3.600" };
            foreach (var version in versions)
            {
                try
                {
                    var endpoint = $"/HyperionPlanning/rest/{version}/applications/{appName}/forms";
                    return await GetAsync(endpoint);
                }
                catch (Exception)
                {
                    if (version == versions.Last()) throw;
                }
            }
            return "{}";
        }

        public async Task<string> GetDocumentsAsync(string appName)
        {
            var versions = new[] { "v3", "v2", "11.1.2.3.600" };
            foreach (var version in versions)
            {
                try
                {
                    var endpoint = $"/HyperionPlanning/rest/{version}/applications/{appName}/documents";
                    return await GetAsync(endpoint);
                }
                catch (Exception)
                {
                    if (version == versions.Last()) throw;
                }
            }
            return "{}";
        }

        public async Task<string> GetPlanTypesAsync(string appName)
        {
            var versions = new[] { "v3", "v2", "11.1.2.3.600" };
            foreach (var version in versions)
            {
                try
                {
                    var endpoint = $"/HyperionPlanning/rest/{version}/applications/{appName}/plantypes";
                    return await GetAsync(endpoint);
                }
                catch (Exception)
                {
                    if (version == versions.Last()) throw;
                }
            }
            return "{}";
        }

        /// <summary>
        /// Tries each version in turn. A 404 before the last version moves on. Any other error
        /// status throws, but on v3 and v2 the outer catch swallows that throw, so every failure
        /// except one on the last version leads to the next version. The form path is escaped into
        /// one segment.
        /// </summary>
        public async Task<string> OpenFormAsync(string appName, string formPath)
        {
            var versions = new[] { "v3", "v2", "11.1.2.3.600" };
            var encodedForm = Uri.EscapeDataString(formPath);
            foreach (var version in versions)
            {
                try
                {
                    // A fresh empty-object body is built for each attempt, because a sent content
                    // instance is not reused.
                    var content = new StringContent("{}", Encoding.UTF8, "application/json");
                    var endpoint = $"/HyperionPlanning/rest/{version}/applications/{appName}/forms/{encodedForm}/open";
                    using (var response = await PostAsync(endpoint, content))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            return await response.Content.ReadAsStringAsync();
                        }
                        if (response.StatusCode == System.Net.HttpStatusCode.NotFound && version != versions.Last())
                        {
                            continue;
                        }
                        string errorContent = await response.Content.ReadAsStringAsync();
                        throw new Exception(FormatApiError((int)response.StatusCode, errorContent));
                    }
                }
                catch (Exception)
                {
                    if (version == versions.Last()) throw;
                }
            }
            throw new Exception("Open Form failed on all API versions.");
        }

        /// <summary>
        /// For each version, posts the script to the cubes mdx path and, if that answers 404, to
        /// the plantypes mdx path, returning the first 2xx body. A non-404 error on the cubes path
        /// throws an MDX Error message, which the filter rethrows because it lacks Error 404. For
        /// example, a 500 on the v3 cubes path throws MDX Error InternalServerError, the outer
        /// catch ignores it and v2 is tried. Only the last version's error reaches the caller.
        /// </summary>
        public async Task<string> ExecuteMdxAsync(string appName, string planType, string script)
        {
            var versions = new[] { "v3", "v2", "11.1.2.3.600" };
            var payload = new JObject { ["script"] = script };

            foreach (var version in versions)
            {
                try
                {
                    var content = new StringContent(payload.ToString(), Encoding.UTF8, "application/json");
                    var endpoint = $"/HyperionPlanning/rest/{version}/applications/{appName}/cubes/{planType}/mdx";
                    var endpointPt = $"/HyperionPlanning/rest/{version}/applications/{appName}/plantypes/{planType}/mdx";

                    try
                    {
                        using (var response = await PostAsync(endpoint, content))
                        {
                            string result = await response.Content.ReadAsStringAsync();
                            if (response.IsSuccessStatusCode)
                            {
                                return result;
                            }
                            if (response.StatusCode != System.Net.HttpStatusCode.NotFound)
                            {
                                throw new Exception($"MDX Error {response.StatusCode}: {result}");
                            }
                        }
                    }
                    catch (Exception ex) when (!ex.Message.Contains("Error 404"))
                    {
                        throw;
                    }

                    // A second StringContent is built because the cubes attempt already used the
                    // first one.
                    var contentPt = new StringContent(payload.ToString(), Encoding.UTF8, "application/json");
                    using (var response = await PostAsync(endpointPt, contentPt))
                    {
                        string result = await response.Content.ReadAsStringAsync();
                        if (response.IsSuccessStatusCode)
                        {
                            return result;
                        }
                        if (response.StatusCode == System.Net.HttpStatusCode.NotFound && version != versions.Last())
                        {
                            continue;
                        }
                        throw new Exception($"MDX Error {response.StatusCode}: {result}");
                    }
                }
                catch (Exception)
                {
                    if (version == versions.Last()) throw;
                }
            }
            throw new Exception("MDX Execution failed on all API versions.");
        }

        // ==================== OCI Backup Management APIs ====================

        public async Task<System.Collections.Generic.List<string>> ListOciBackupsAsync()
        {
            // Reads the v2 backups list and returns each item as text: a string item gives its raw
            // value and an object item its JSON. A status other than 0, or a missing status,
            // returns an empty list. Request and parse errors propagate.
            var endpoint = "/interop/rest/v2/backups/list";
            var backups = new System.Collections.Generic.List<string>();

            try
            {
                var content = await GetAsync(endpoint);
                var json = JObject.Parse(content);

                var status = json["status"]?.Value<int>() ?? 1;
                if (status == 0)
                {
                    var items = json["items"] as JArray;
                    if (items != null)
                    {
                        foreach (var item in items)
                        {
                            var backupName = item.ToString();
                            if (!string.IsNullOrEmpty(backupName))
                            {
                                backups.Add(backupName);
                            }
                        }
                    }
                    return backups;
                }
            }
            catch (Exception)
            {
                throw;
            }

            return backups;
        }

        /// <summary>
        /// Posts the restore request and parses the reply without checking the HTTP status. A Job
        /// Status link whose href contains /jobs/ followed by digits gives the job id; for example,
        /// a path ending in jobs/123 gives 123. Otherwise a status of -1 returns -1 and 0 returns
        /// 0, and anything else throws with details. A non-JSON reply throws from the parser.
        /// </summary>
        public async Task<long> RestoreOciBackupAsync(string backupName, string targetName)
        {
            var endpoint = "/interop/rest/v2/backups/restore";
            var payload = new JObject
            {
                ["backupName"] = backupName,
                ["parameters"] = new JObject
                {
                    ["targetName"] = targetName
                }
            };

            var content = new StringContent(payload.ToString(), Encoding.UTF8, "application/json");
            try
            {
                using (var response = await PostAsync(endpoint, content))
                {
                    var result = await response.Content.ReadAsStringAsync();
                    var json = JObject.Parse(result);

                    // Extract jobId from the "Job Status" link
                    var links = json["links"] as JArray;
                    if (links != null)
                    {
                        // Only the first link whose rel is exactly Job Status, case included, is
                        // used.
                        var statusLink = links.FirstOrDefault(l => l["rel"]?.ToString() == "Job Status");
                        if (statusLink != null)
                        {
                            var href = statusLink["href"]?.ToString();
                            if (!string.IsNullOrEmpty(href))
                            {
                                var match = System.Text.RegularExpressions.Regex.Match(href, @"/jobs/(\d+)");
                                if (match.Success && long.TryParse(match.Groups[1].Value, out long jobId))
                                {
                                    return jobId;
                                }
                            }
                        }
                    }
                    
                    // Fallback: no jobId found, use the status in the result
                    var statusInResult = json["status"]?.Value<int>();
                    if (statusInResult == -1)
                    {
                        return -1; // Indicate async non-tracked but success
                    }
                    else if (statusInResult == 0)
                    {
                        return 0; // Synchronous success
                    }

                    var errMsg = json["details"]?.ToString() ?? "Unknown error restoring backup";
                    throw new Exception($"Restore failed: {errMsg}");
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Escapes the file name into the q query parameter and sends the request through
        /// _client.SendAsync with the current header, so a 401 is not refreshed. The body is
        /// returned as bytes, and a non-2xx status throws with the status name and body.
        /// </summary>
        public async Task<byte[]> DownloadPlanningFileAsync(string appName, string fileName)
        {
            var endpoint = $"{_baseUrl}/HyperionPlanning/rest/v3/applications/{appName}/files/download?q={Uri.EscapeDataString(fileName)}";
            using (var request = new HttpRequestMessage(HttpMethod.Get, endpoint))
            {
                request.Headers.Authorization = _client.DefaultRequestHeaders.Authorization;
                using (var response = await _client.SendAsync(request))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        var err = await response.Content.ReadAsStringAsync();
                        throw new Exception($"DownloadPlanningFile failed {response.StatusCode}: {err}");
                    }
                    return await response.Content.ReadAsByteArrayAsync();
                }
            }
        }

        /// <summary>
        /// Any exception is swallowed and DeleteAsync's result is not passed on, so the method
        /// completes the same way whether or not the file was removed.
        /// </summary>
        public async Task DeletePlanningFileAsync(string appName, string fileName)
        {
            try
            {
                await DeleteAsync($"/HyperionPlanning/rest/v3/applications/{appName}/files?q={Uri.EscapeDataString(fileName)}");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Filters names by case-sensitive substring, and a null or empty pattern keeps them all.
        /// Errors propagate, unlike in the pattern overload of ListFilesAsync.
        /// </summary>
        public async Task<List<string>> ListFilesV2Async(string pattern = null)
        {
            try
            {
                var content = await GetAsync("/interop/rest/v2/files/list");
                var json = JObject.Parse(content);
                var items = json["items"] as JArray;
                var fileNames = new List<string>();

                if (items != null)
                {
                    foreach (var item in items)
                    {
                        var name = item["name"]?.ToString();
                        if (!string.IsNullOrEmpty(name))
                        {
                            if (string.IsNullOrEmpty(pattern) || name.Contains(pattern))
                            {
                                fileNames.Add(name);
                            }
                        }
                    }
                }
                return fileNames;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Lists the v2 files with an optional case-sensitive name filter and returns each name
        /// with its parsed modification time. Errors from parsing or from the GetAsync fallback are
        /// rethrown.
        /// </summary>
        public async Task<List<EpmFileMeta>> ListFilesWithMetadataV2Async(string pattern = null)
        {
            try
            {
                string content = null;
                string endpoint = "/interop/rest/v2/files/list";

                // Try to utilize lightweight HttpClient first to bypass COM wrapper payload limits
                var urlFull = _baseUrl + endpoint;
                try
                {
                    // The direct HttpClient request skips the WebView message channel. A failure
                    // or non-2xx status leaves content null, and the GetAsync call below is used
                    // instead; for WebView sessions that call goes through the browser and throws
                    // on error.
                    using (var response = await _client.GetAsync(urlFull))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            content = await response.Content.ReadAsStringAsync();
                        }
                    }
                }
                catch { }

                // Fall back to the standard GetAsync wrapper if HttpClient failed
                if (string.IsNullOrEmpty(content) || content.Contains("COM Intercept Error"))
                {
                    content = await GetAsync(endpoint);
                }

                // Checked again after the fallback, so an oversized reply carried in the content
                // is reported with a readable message rather than as a parse error.
                if (content.Contains("COM Intercept Error"))
                {
                    throw new Exception("The EPM Cloud Outbox directory contains too many files. The API payload exceeds system IPC extraction limits.");
                }

                var json = JObject.Parse(content);
                var items = json["items"] as JArray;
                var fileList = new List<EpmFileMeta>();

                if (items != null)
                {
                    foreach (var item in items)
                    {
                        var name = item["name"]?.ToString();
                        if (!string.IsNullOrEmpty(name))
                        {
                            // Filter by pattern if given
                            if (string.IsNullOrEmpty(pattern) || name.Contains(pattern))
                            {
                                DateTime? dt = null;
                                // The time comes from lastModifiedTime, or from timestamp when
                                // that is absent. TryParse returns false for null or unreadable
                                // text, which leaves LastModifiedTime null, and parsing follows
                                // the current culture.
                                var dtRaw = item["lastModifiedTime"]?.ToString() ?? item["timestamp"]?.ToString();
                                if (DateTime.TryParse(dtRaw, out DateTime dateVal))
                                {
                                    dt = dateVal;
                                }

                                fileList.Add(new EpmFileMeta
                                {
                                    Name = name,
                                    LastModifiedTime = dt
                                });
                            }
                        }
                    }
                }

                return fileList;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Passes the file name in a fileName request header rather than in the url and sends the
        /// request through _client, without the 401 retry. The body is returned as bytes, and a
        /// non-2xx status throws with the status name and body.
        /// </summary>
        public async Task<byte[]> DownloadFileV2Async(string fileName)
        {
            var url = _baseUrl + "/interop/rest/v2/files/download";
            
            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                // Headers.Add validates the value and throws FormatException for one it rejects,
                // such as text with a line break, before anything is sent.
                request.Headers.Add("fileName", fileName);
                request.Headers.Authorization = _client.DefaultRequestHeaders.Authorization;

                using (var response = await _client.SendAsync(request))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        var err = await response.Content.ReadAsStringAsync();
                        throw new Exception($"DownloadV2 failed {response.StatusCode}: {err}");
                    }
                    return await response.Content.ReadAsByteArrayAsync();
                }
            }
        }
    }
}
