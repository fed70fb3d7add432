// Stand-in for Oracle EPM Cloud's REST services as the add-in calls them: Planning (/HyperionPlanning/rest),
// migration, files, backups, Essbase and diagnostics (/interop/rest), security provisioning and reports
// (/interop/rest/security), and the identity server's device-code sign-in (/oauth2/v1, a plain stand-in that
// approves at once). Basic auth is checked against the model's users, Bearer against tokens it issued.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Servers
{
    public partial class EpmServer : StubServer
    {
        private class Req
        {
            public HttpListenerContext Ctx; public string[] Args; public string User; public string Body;
            public System.Collections.Specialized.NameValueCollection Query;
            public JObject Json => string.IsNullOrWhiteSpace(Body) ? new JObject() : JObject.Parse(Body);
            public string Arg(int i) => Uri.UnescapeDataString(Args[i]);
        }
        private class Res { public int Status = 200; public object Json; public byte[] Bytes; public string Type; }
        private class Job { public int Id; public string Name, Type, App, User, Details, OutputFile, Href; public int Status = -1; public DateTime Start = DateTime.UtcNow, End; }
        private class RepoFile { public string Name, Type; public DateTime Modified; public byte[] Bytes; public Func<byte[]> Build; public byte[] Content => Bytes ?? Build(); }

        public readonly EpmModel Model;
        private readonly object _lock = new object();
        private readonly List<(string method, Regex path, bool auth, Func<Req, Res> handler)> _routes = new List<(string, Regex, bool, Func<Req, Res>)>();
        private readonly ConcurrentDictionary<int, Job> _jobs = new ConcurrentDictionary<int, Job>();
        private readonly Dictionary<string, RepoFile> _files = new Dictionary<string, RepoFile>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, string> _tokens = new ConcurrentDictionary<string, string>(), _refresh = new ConcurrentDictionary<string, string>();
        private readonly ConcurrentDictionary<string, EpmModel.Event> _live = new ConcurrentDictionary<string, EpmModel.Event>(StringComparer.OrdinalIgnoreCase);
        private int _nextJob = 1000, _nextPid;

        public EpmServer() : this(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "epm-model.json")) { }

        public EpmServer(string modelPath)
        {
            Model = EpmModel.Load(modelPath);
            _nextPid = Model.dataLoads.Max(d => d.processId);
            SeedRepository();
            const string P = @"^/HyperionPlanning/rest/(?:v3|v2|11\.1\.2\.3\.600)/applications", A = P + @"/([^/]+)", I = "^/interop/rest", S = I + "/security";
            Route("GET", P + "/?$", r => Ok(new { items = new[] { AppJson() } }));
            Route("GET", A + "/?$", r => { App(r); return Ok(AppSummary()); });
            Route("GET", A + "/dimensions/?$", r => { App(r); return Ok(new { items = Model.dimensions.Select(d => new { name = d.name, type = d.type }) }); });
            Route("GET", A + "/(?:cubes|plantypes)/?$", r => { App(r); return Ok(new { items = Model.cubes.Select(c => new { name = c.name, cubeName = c.name, cubeType = c.cubeType, type = c.type }) }); });
            Route("GET", A + "/(?:cubes|plantypes)/([^/]+)/dimensions/?$", r => { var c = CubeArg(r, 1); return Ok(new { items = c.dimensions.Select(d => DimSummary(c, d)) }); });
            Route("GET", A + "/(?:cubes|plantypes)/([^/]+)/dimensions/([^/]+)$", DimDetails);
            Route("GET", A + "/dimensions/([^/]+)/members/?$", r => { App(r); var d = DimArg(r, 1); return Ok(new { name = d.name, items = d.members.Select(m => Model.MemberJson(d, m)) }); });
            Route("GET", A + "/dimensions/([^/]+)/members/([^/]+)$", GetMember);
            Route("GET", A + "/forms/?$", r => { App(r); return Ok(new { items = Model.forms.Select(FormSummary) }); });
            Route("GET", A + "/documents/?$", r => { App(r); return Ok(new { items = Documents() }); });
            Route("POST", A + "/forms/([^/]+)/open$", OpenForm);
            Route("POST", A + "/(?:cubes|plantypes)/([^/]+)/mdx$", r => { var c = CubeArg(r, 1); lock (_lock) return Ok(Model.Mdx(c, (string)r.Json["script"] ?? "")); });
            Route("POST", A + "/plantypes/([^/]+)/exportdataslice$", ExportDataSlice);
            Route("POST", A + "/jobs/?$", r => { App(r); return LaunchJob(r, r.Json); });
            Route("GET", A + "/jobs/(\\d+)$", r => JobStatus(r, 1));
            Route("POST", @"^/HyperionPlanning/rest/v3/jobs/?$", r => LaunchJob(r, r.Json));
            Route("GET", @"^/HyperionPlanning/rest/v3/jobs/(\d+)$", r => JobStatus(r, 0));
            Route("GET", A + "/downloadfile/(.+)$", r => Download(r.Arg(1), true));
            Route("GET", A + "/jobdefinitions/?$", JobDefinitions);
            Route("GET", A + "/jobdefinitions/([^/]+)/?$", r => { App(r); return Ok(JobDefinition(null, r.Arg(1))); });
            Route("GET", A + "/jobdefinitions/([^/]+)/([^/]+)$", r => { App(r); return Ok(JobDefinition(r.Arg(1), r.Arg(2))); });
            Route("GET", A + "/substitutionvariables/?$", r => { App(r); lock (_lock) return Ok(new { items = Model.substitutionVariables }); });
            Route("POST", A + "/substitutionvariables/?$", SetVariables);
            Route("GET", A + "/sessions/?$", Sessions);
            Route("GET", A + "/files/download$", r => { App(r); return Download(r.Query["q"], true); });
            Route("DELETE", A + "/files/?$", r => { App(r); return DeleteFile(r.Query["q"]); });

            Route("GET", I + @"/11\.1\.2\.3\.600/applicationsnapshots/?$", r => Ok(FileList()));
            Route("GET", I + @"/11\.1\.2\.3\.600/applicationsnapshots/(.+)/contents$", r => Download(r.Arg(0), false));
            Route("POST", I + @"/11\.1\.2\.3\.600/applicationsnapshots/(.+)/contents$", Upload);
            Route("DELETE", I + @"/11\.1\.2\.3\.600/applicationsnapshots/(.+)$", r => DeleteFile(r.Arg(0)));
            Route("GET", I + "/v2/files/list/?$", r => Ok(FileList()));
            Route("GET", I + "/v2/files/download/?$", r => Download(r.Ctx.Request.Headers["fileName"], true));
            Route("GET", I + "/v2/backups/list/?$", r => Ok(new { status = 0, items = Model.backups.Select(BackupName) }));
            Route("POST", I + "/v2/backups/restore/?$", RestoreBackup);
            Route("GET", I + @"/v2/jobs/(\d+)$", r => JobStatus(r, 0));
            Route("POST", I + "/v2/essbase/export/?$", EssbaseExport);
            Route("POST", I + "/diag/v1/services/essbaseblockanalysisreport/?$", BlockAnalysis);

            Route("POST", S + "/v1/users/list/?$", r => { lock (_lock) return Ok(new { status = 0, details = Model.users.Select(UserJson) }); });
            Route("POST", S + "/v1/groups/list/?$", GroupList);
            Route("POST", S + "/v2/groups/add/?$", r => Bulk(r.Json["groups"], g => AddGroup(g)));
            Route("PUT", S + "/v2/groups/adduserstogroup/?$", r => Bulk(r.Json["users"], u => Membership((string)r.Json["groupname"], (string)u["userlogin"], true)));
            Route("PUT", S + "/v2/groups/removeusersfromgroup/?$", r => Bulk(r.Json["users"], u => Membership((string)r.Json["groupname"], (string)u["userlogin"], false)));
            Route("POST", S + "/v2/groups/remove/?$", r => Bulk(r.Json["groups"], g => RemoveGroup((string)g["groupname"])));
            Route("POST", S + "/v1/groups/update/?$", r => Bulk(new JArray(r.Json), g => { var grp = GroupArg((string)g["groupname"]); grp.description = (string)g["description"]; }));
            Route("GET", S + "/v2/report/roleassignmentreport/user/?$", r => Ok(new { status = 0, details = RoleAssignments() }));
            Route("GET", S + "/v1/report/userloginreport/?$", UserLoginReport);
            Route("GET", S + "/v1/invalidloginreport/?$", r => Ok(new { status = 0, details = InvalidLogins(DateTime.MinValue, DateTime.MaxValue).Select(e => new { userlogin = e.user, accessdateandtime = Utc(e.At), ipaddress = e.ip, details = e.details, status = 1 }) }));
            Route("POST", S + "/v1/invalidloginreport/?$", r => SecurityReport(r, "InvalidLogin"));
            Route("POST", S + "/v1/roleassignmentauditreport/?$", r => SecurityReport(r, "RoleAssignment"));
            Route("GET", S + @"/jobs/(\d+)$", r => JobStatus(r, 0));

            Route("POST", @"^/oauth2/v1/device/?$", DeviceCode, false);
            Route("GET", @"^/oauth2/v1/device/verify", r => new Res { Bytes = Encoding.UTF8.GetBytes("<html><body><h1>Device approved</h1><p>Code " + WebUtility.HtmlEncode(r.Query["user_code"]) + " is signed in. Return to the application.</p></body></html>"), Type = "text/html" }, false);
            Route("POST", @"^/oauth2/v1/token/?$", Token, false);
        }

        private void Route(string method, string pattern, Func<Req, Res> handler, bool auth = true) =>
            _routes.Add((method, new Regex(pattern, RegexOptions.IgnoreCase), auth, handler));

        protected override Task Handle(HttpListenerContext ctx)
        {
            // RawUrl keeps "%2F" inside a segment (a file path sent as one segment); captures are unescaped by Req.Arg.
            string raw = ctx.Request.RawUrl, path = raw.Split('?')[0];
            var req = new Req { Ctx = ctx, Query = HttpUtility.ParseQueryString(raw.Contains("?") ? raw.Substring(raw.IndexOf('?')) : "") };
            Res res;
            try
            {
                var route = _routes.FirstOrDefault(x => x.method == ctx.Request.HttpMethod && x.path.IsMatch(path));
                if (route.handler == null) res = Err(404, "Resource not found: " + path);
                else if (route.auth && (req.User = Authenticate(ctx)) == null)
                {
                    ctx.Response.AddHeader("WWW-Authenticate", $"Basic realm=\"Oracle EPM Cloud\", Bearer authorization_uri=\"{BaseUrl}/oauth2/v1/authorize\"");
                    res = Err(401, "Invalid credentials");
                }
                else
                {
                    req.Args = route.path.Match(path).Groups.Cast<Group>().Skip(1).Select(g => g.Value).ToArray();
                    if (ctx.Request.HasEntityBody && ctx.Request.ContentType?.StartsWith("application/octet-stream") != true) req.Body = ReadBody(ctx);
                    res = route.handler(req);
                }
            }
            catch (KeyNotFoundException ex) { res = Err(404, ex.Message); }
            catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is JsonException || ex is InvalidOperationException) { res = Err(400, ex.Message); }
            if (res.Bytes != null) WriteBytes(ctx, res.Status, res.Bytes, res.Type ?? "application/octet-stream");
            else WriteJson(ctx, res.Status, res.Json ?? new { status = 0 });
            return Task.CompletedTask;
        }

        private static Res Ok(object json) => new Res { Json = json };
        private static Res Err(int status, string details) => new Res { Status = status, Json = new { status = status == 404 ? 8 : 1, details, error = new { errormessage = details } } };

        // ---------------- sign-in ----------------

        private string Authenticate(HttpListenerContext ctx)
        {
            string h = ctx.Request.Headers["Authorization"] ?? "", ip = ctx.Request.RemoteEndPoint?.Address.ToString();
            string login = null;
            if (h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) _tokens.TryGetValue(h.Substring(7).Trim(), out login);
            else if (h.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                string[] up; try { up = Encoding.UTF8.GetString(Convert.FromBase64String(h.Substring(6).Trim())).Split(new[] { ':' }, 2); } catch { return null; }
                var u = Model.users.FirstOrDefault(x => x.login.Equals(up[0], StringComparison.OrdinalIgnoreCase));
                if (u != null && up.Length == 2 && u.password == up[1]) login = u.login;
                else lock (_lock) Model.invalidLogins.Add(new EpmModel.Event { user = up[0], At = DateTime.UtcNow, ip = ip, details = u == null ? "User does not exist" : "Invalid credentials" });
            }
            if (login == null) return null;
            // A sign-in after 30 idle minutes starts a new session and adds a row to the login history.
            var s = _live.AddOrUpdate(login, l => NewSession(l, ip), (l, old) => (DateTime.UtcNow - old.At).TotalMinutes > 30 ? NewSession(l, ip) : old);
            s.At = DateTime.UtcNow;
            return login;
        }

        private EpmModel.Event NewSession(string login, string ip)
        {
            lock (_lock) Model.logins.Add(new EpmModel.Event { user = login, At = DateTime.UtcNow, ip = ip });
            return new EpmModel.Event { user = login, ip = ip, details = Guid.NewGuid().ToString("N").Substring(0, 12), time = DateTime.UtcNow.ToString("o"), At = DateTime.UtcNow };
        }

        private Res DeviceCode(Req r)
        {
            var f = HttpUtility.ParseQueryString(r.Body ?? "");
            if (string.IsNullOrEmpty(f["client_id"])) return new Res { Status = 400, Json = new { error = "invalid_client", error_description = "client_id is required" } };
            string code = Guid.NewGuid().ToString("N"), user = new string(code.Take(8).ToArray()).ToUpperInvariant();
            // The device code is bound to the first user in the model, so a token issued for it
            // always signs in as that user. In a real device grant, the token belongs to whoever
            // approves the code at the verification page. The code also never expires here: the
            // entry stays until a token request uses it, whereas RFC 8628 has the server answer
            // expired_token once expires_in has passed.
            _refresh["device:" + code] = Model.users[0].login;
            return Ok(new { device_code = code, user_code = user, verification_uri = BaseUrl + "/oauth2/v1/device/verify?user_code=" + user, expires_in = 300, interval = 1 });
        }

        private Res Token(Req r)
        {
            var f = HttpUtility.ParseQueryString(r.Body ?? "");
            string key = f["grant_type"] == "refresh_token" ? f["refresh_token"] : "device:" + f["device_code"];
            if (key == null || !_refresh.TryRemove(key, out string login))
                return new Res { Status = 400, Json = new { error = f["grant_type"] == "refresh_token" ? "invalid_grant" : "expired_token", error_description = "Unknown or used code" } };
            Func<object, string> b64 = o => Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(o))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The header claims RS256, but the third part is a random hex string and not a
            // signature, so unlike a token from the real identity server it cannot be verified
            // against any signing key.
            string access = b64(new { alg = "RS256", typ = "JWT" }) + "." + b64(new { sub = login, iss = BaseUrl, client_id = f["client_id"], scope = "urn:opc:resource:consumer::all", iat = now, exp = now + 3600 }) + "." + Guid.NewGuid().ToString("N");
            string refresh = Guid.NewGuid().ToString("N");
            // The exp claim is never checked: an access token stays valid in _tokens for as long
            // as this server runs, unlike a real OAuth server, which rejects it after expires_in
            // seconds.
            _tokens[access] = login; _refresh[refresh] = login;
            return Ok(new { access_token = access, refresh_token = refresh, token_type = "Bearer", expires_in = 3600 });
        }

        // ---------------- Planning: application, outline, forms ----------------

        private object AppJson() => new { name = Model.AppName, type = (string)Model.application["type"], description = (string)Model.application["description"], owner = Model.users[0].login };
        private object AppSummary() => new { name = Model.AppName, type = (string)Model.application["type"], description = (string)Model.application["description"], cubes = Model.cubes.Select(c => c.name), dimensions = Model.dimensions.Select(d => d.name), forms = Model.forms.Count, rules = Model.rules.Count };
        private void App(Req r) { if (!r.Arg(0).Equals(Model.AppName, StringComparison.OrdinalIgnoreCase)) throw new KeyNotFoundException("Application " + r.Arg(0) + " does not exist"); }
        private EpmModel.Cube CubeArg(Req r, int i) { App(r); return Model.GetCube(r.Arg(i)) ?? throw new KeyNotFoundException("Plan type " + r.Arg(i) + " does not exist"); }
        private EpmModel.Dim DimArg(Req r, int i) => Model.GetDim(r.Arg(i)) ?? throw new KeyNotFoundException("Dimension " + r.Arg(i) + " does not exist");
        private object DimSummary(EpmModel.Cube c, string d) => new { name = d, type = Model.GetDim(d).type, density = c.dense.Contains(d) ? "Dense" : "Sparse", memberCount = Model.Descendants(Model.GetDim(d), d, c).Count };

        private Res DimDetails(Req r)
        {
            var c = CubeArg(r, 1); var d = DimArg(r, 2);
            if (!c.dimensions.Contains(d.name)) throw new KeyNotFoundException("Dimension " + d.name + " is not in plan type " + c.name);
            return Ok(new { name = d.name, type = d.type, density = c.dense.Contains(d.name) ? "Dense" : "Sparse", planType = c.name, members = d.members.Where(m => Model.InCube(m, c)).Select(m => Model.MemberJson(d, m)) });
        }

        private Res GetMember(Req r)
        {
            App(r); var d = DimArg(r, 1); var m = Model.Find(r.Arg(2));
            if (m == null || Model.DimOf(m.name) != d) throw new KeyNotFoundException("Member " + r.Arg(2) + " does not exist in dimension " + d.name);
            return Ok(Model.MemberJson(d, m));
        }

        private object FormSummary(EpmModel.Form f) => new { name = f.name, path = f.folder + "/" + f.name, folder = f.folder, planType = f.planType, description = f.description, rules = f.rules };
        private IEnumerable<object> Documents() => Model.forms.Select(f => (object)new { name = f.name, type = "FORM", path = f.folder })
            .Concat(Model.reports.Select(x => new { name = x.name, type = "REPORT", path = "Library/Vision/Reports" }))
            .Concat(Model.dashboards.Select(x => new { name = x.name, type = "DASHBOARD", path = "Library/Vision/Dashboards" }));

        private Res OpenForm(Req r)
        {
            App(r);
            string name = r.Arg(1).Split('/').Last();
            var f = Model.forms.FirstOrDefault(x => x.name.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? throw new KeyNotFoundException("Form " + r.Arg(1) + " does not exist");
            var c = Model.GetCube(f.planType);
            Func<Dictionary<string, List<string>>, List<List<string>>> axis = a => EpmModel.Cartesian(a.Values.Select(v => v.Select(x => Model.Subst(x, c.name)).ToList()).ToList()).Select(t => t.ToList()).ToList();
            JObject grid;
            lock (_lock) grid = Model.Grid(c, f.pov.Values.Select(x => Model.Subst(x, c.name)).ToList(), axis(f.columns), axis(f.rows), false);
            grid["name"] = f.name; grid["planType"] = f.planType; grid["povDimensions"] = new JArray(f.pov.Keys); grid["rowDimensions"] = new JArray(f.rows.Keys);
            grid["columnDimensions"] = new JArray(f.columns.Keys); grid["businessRules"] = new JArray(f.rules);
            return Ok(grid);
        }

        private Res ExportDataSlice(Req r)
        {
            var c = CubeArg(r, 1); var body = r.Json;
            lock (_lock)
            {
                if (body["mdxQuery"] != null) return Ok(Model.Mdx(c, (string)body["mdxQuery"]));
                var g = body["gridDefinition"] as JObject ?? throw new ArgumentException("gridDefinition or mdxQuery is required");
                var pov = Model.Segment(g["pov"], c.name).FirstOrDefault() ?? new List<string>();
                return Ok(Model.Grid(c, pov, Model.Segment(g["columns"], c.name), Model.Segment(g["rows"], c.name), (bool?)g["suppressMissingRows"] ?? false));
            }
        }

        private Res SetVariables(Req r)
        {
            App(r);
            lock (_lock)
                foreach (var it in (JArray)r.Json["items"] ?? new JArray())
                {
                    string name = (string)it["name"], pt = (string)it["planType"] ?? "ALL", value = (string)it["value"];
                    if (string.IsNullOrEmpty(name)) throw new ArgumentException("Variable name is required");
                    if (pt != "ALL" && Model.GetCube(pt) == null) throw new ArgumentException("Plan type " + pt + " does not exist");
                    var v = Model.substitutionVariables.FirstOrDefault(x => x.name.Equals(name, StringComparison.OrdinalIgnoreCase) && x.planType.Equals(pt, StringComparison.OrdinalIgnoreCase));
                    if (v == null) Model.substitutionVariables.Add(v = new EpmModel.SubVar { name = name, planType = pt });
                    Audit(r.User, "Application Administration", name, "Modify", "Substitution variable updated", "Success", "Value", v.value, value);
                    v.value = value;
                }
            return Ok(new { status = 0, items = Model.substitutionVariables });
        }

        private Res Sessions(Req r)
        {
            App(r);
            var live = _live.Values.Where(s => (DateTime.UtcNow - s.At).TotalMinutes <= 30).Select(s => new { sessionId = s.details, username = s.user, loginTime = s.time, clientType = "REST API", ipAddress = s.ip });
            var seeded = Model.sessions.Select((s, i) => new { sessionId = "S" + (i + 1), username = s.user, loginTime = s.At.ToString("o"), clientType = s.client, ipAddress = s.ip });
            return Ok(new { items = seeded.Concat(live) });
        }

        private void Audit(string user, string category, string artifact, string activity, string details, string status, string property = null, string oldValue = null, string newValue = null)
        {
            lock (_lock) Model.auditEvents.Add(new EpmModel.Event { user = user, category = category, artifact = artifact, activity = activity, details = details, status = status, property = property, oldValue = oldValue, newValue = newValue, At = DateTime.UtcNow });
        }

        // ---------------- jobs ----------------

        private Res JobDefinitions(Req r)
        {
            App(r);
            string type = r.Query["jobType"];
            var items = Model.jobDefinitions.Where(j => type == null || Norm(j.jobType) == Norm(type)).Select(j => JobDefinition(j.jobType, j.jobName));
            return Ok(new { items });
        }

        private JObject JobDefinition(string type, string nameOrId)
        {
            var j = Model.jobDefinitions.FirstOrDefault(x => (type == null || Norm(x.jobType) == Norm(type)) && (x.jobName.Equals(nameOrId, StringComparison.OrdinalIgnoreCase) || DefId(x) == nameOrId))
                ?? throw new KeyNotFoundException("Job " + nameOrId + " does not exist");
            var rule = Norm(j.jobType) == "RULES" ? Model.rules.FirstOrDefault(x => x.name.Equals(j.jobName, StringComparison.OrdinalIgnoreCase)) : null;
            var prms = rule != null ? rule.prompts.Select(p => new JObject { ["name"] = p.name, ["value"] = p.defaultValue ?? "", ["defaultValue"] = p.defaultValue ?? "", ["promptText"] = p.promptText, ["dataType"] = p.dataType, ["dimension"] = p.dimension, ["required"] = p.required })
                : (j.parameters ?? new Dictionary<string, string>()).Select(kv => new JObject { ["name"] = kv.Key, ["value"] = kv.Value, ["defaultValue"] = kv.Value, ["promptText"] = kv.Key, ["dataType"] = "string", ["required"] = false });
            string href = $"{BaseUrl}/HyperionPlanning/rest/v3/applications/{Model.AppName}/jobdefinitions/{j.jobType}/{Uri.EscapeDataString(j.jobName)}";
            return new JObject { ["jobId"] = DefId(j), ["jobName"] = j.jobName, ["jobType"] = j.jobType, ["planType"] = rule?.planType, ["description"] = rule?.description, ["parameters"] = new JArray(prms),
                ["links"] = new JArray(new JObject { ["rel"] = "self", ["href"] = href, ["method"] = "GET" }) };
        }

        private string DefId(EpmModel.JobDef j) => (Model.jobDefinitions.IndexOf(j) + 1).ToString();
        private static string Norm(string t) => (t ?? "").Trim().ToUpperInvariant().Replace(' ', '_');

        /// <summary>Validates the job and its parameters, then runs it in the background; the reply shows it running (status -1).</summary>
        private Res LaunchJob(Req r, JObject body)
        {
            string type = Norm((string)body["jobType"]), name = (string)body["jobName"] ?? (string)body["jobType"];
            var prms = (body["parameters"] as JObject)?.Properties().ToDictionary(p => p.Name, p => (string)p.Value, StringComparer.OrdinalIgnoreCase) ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var def = Model.jobDefinitions.FirstOrDefault(j => Norm(j.jobType) == type && j.jobName.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (def?.parameters != null) foreach (var kv in def.parameters) if (!prms.ContainsKey(kv.Key)) prms[kv.Key] = kv.Value;
            Func<Job, string> work;
            switch (type)
            {
                case "RULES":
                    var rule = Model.rules.FirstOrDefault(x => x.name.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException("Business rule " + name + " does not exist");
                    foreach (var p in rule.prompts)
                    {
                        if (!prms.ContainsKey(p.name) && p.defaultValue != null) prms[p.name] = p.defaultValue;
                        if (p.required && string.IsNullOrEmpty(prms.TryGetValue(p.name, out var v) ? v : null))
                            throw new ArgumentException($"Rule {rule.name} requires a value for runtime prompt '{p.name}' ({p.promptText}).");
                        if (p.dataType == "member" && Model.DimOf(prms[p.name])?.name != p.dimension)
                            throw new ArgumentException($"Invalid value '{prms[p.name]}' for runtime prompt '{p.name}': not a member of {p.dimension}.");
                    }
                    work = j => { var c = Model.GetCube(rule.planType); int n; lock (_lock) n = Model.RunScript(c, rule.script, prms); return $"Rule {rule.name} completed on {c.name}: {n} cells calculated."; };
                    break;
                case "CUBE_REFRESH": work = j => "Cube refresh completed: " + string.Join(", ", Model.cubes.Select(c => $"{c.name} ({c.Data.Count} cells)")); break;
                case "EXPORT_DATA": work = j => ExportDataJob(j, Cube(prms, "cube"), prms.TryGetValue("exportFileName", out var f) ? f : name + ".zip"); break;
                case "IMPORT_DATA": work = j => ImportDataJob(j, Cube(prms, "cube"), prms.TryGetValue("importFileName", out var f) ? f : throw new ArgumentException("importFileName is required")); break;
                case "SMART_PUSH": work = j => SmartPush(Cube(prms, "source"), Cube(prms, "target"), prms.TryGetValue("account", out var a) ? a : "Sales"); break;
                case "EXPORT_METADATA": work = j => { j.OutputFile = prms.TryGetValue("exportZipFileName", out var f) ? f : "Export_AllDims.zip"; Store(j.OutputFile, Zip(MetadataEntries())); return "Exported " + Model.dimensions.Count + " dimensions to " + j.OutputFile; }; break;
                case "EXPORT_AUDIT": work = j => AuditJob(j, prms); break;
                case "EXPORT_SECURITY": work = j => { j.OutputFile = "SecurityExport.csv"; Store(j.OutputFile, Encoding.UTF8.GetBytes(SecurityCsv())); return "Exported " + Model.acls.Count + " access permissions"; }; break;
                default: throw new ArgumentException("Unsupported job type " + (string)body["jobType"]);
            }
            var job = StartJob(name, (string)body["jobType"], r.User, work, $"{BaseUrl}/HyperionPlanning/rest/v3/applications/{Model.AppName}/jobs/");
            return Ok(JobJson(job));
        }

        private EpmModel.Cube Cube(Dictionary<string, string> prms, string key) =>
            Model.GetCube(prms.TryGetValue(key, out var c) ? c : Model.cubes[0].name) ?? throw new ArgumentException("Plan type " + c + " does not exist");

        private Job StartJob(string name, string type, string user, Func<Job, string> work, string hrefBase)
        {
            var job = new Job { Id = System.Threading.Interlocked.Increment(ref _nextJob), Name = name, Type = type, User = user, App = Model.AppName };
            job.Href = hrefBase + job.Id;
            _jobs[job.Id] = job;
            Task.Run(() =>
            {
                try { job.Details = work(job); job.Status = 0; }
                catch (Exception ex) { job.Details = ex.Message; job.Status = 1; }
                job.End = DateTime.UtcNow;
                string cat = Norm(type) == "RULES" ? "Business Rules" : type.IndexOf("Security", StringComparison.OrdinalIgnoreCase) >= 0 ? "Security" : "Data";
                Audit(user, cat, name, "Launch " + type, $"{job.Details} (Duration: {(job.End - job.Start).TotalSeconds:0.0} s)", job.Status == 0 ? "Success" : "Failed");
            });
            return job;
        }

        private Res JobStatus(Req r, int idArg)
        {
            if (idArg > 0) App(r);
            return _jobs.TryGetValue(int.Parse(r.Args[idArg]), out var j) ? Ok(JobJson(j)) : throw new KeyNotFoundException("Job " + r.Args[idArg] + " does not exist");
        }

        private static JObject JobJson(Job j) => new JObject
        {
            ["jobId"] = j.Id, ["jobName"] = j.Name, ["jobType"] = j.Type, ["status"] = j.Status,
            ["descriptiveStatus"] = j.Status == -1 ? "Processing" : j.Status == 0 ? "Completed" : "Error",
            ["details"] = j.Details, ["outputFile"] = j.OutputFile, ["startTime"] = j.Start.ToString("o"), ["endTime"] = j.Status == -1 ? null : j.End.ToString("o"),
            ["links"] = new JArray(new JObject { ["rel"] = "self", ["href"] = j.Href, ["method"] = "GET" }, new JObject { ["rel"] = "Job Status", ["href"] = j.Href, ["method"] = "GET" })
        };

        private string ExportDataJob(Job j, EpmModel.Cube c, string file)
        {
            string csv; lock (_lock) csv = Model.ExportCsv(c);
            j.OutputFile = file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? file : file + ".zip";
            Store(j.OutputFile, Zip(new Dictionary<string, byte[]> { [Path.GetFileNameWithoutExtension(j.OutputFile) + ".csv"] = Encoding.UTF8.GetBytes(csv) }));
            return $"Exported {c.Data.Count} cells of {c.name} to {j.OutputFile}";
        }

        private string ImportDataJob(Job j, EpmModel.Cube c, string file)
        {
            var f = GetFile(file) ?? GetFile("inbox/" + file) ?? throw new InvalidOperationException("Invalid file : " + file);
            (int loaded, List<EpmModel.Kickout> kick, string period) res;
            lock (_lock) res = Model.ImportCsv(c, Encoding.UTF8.GetString(f.Content));
            // The run is logged as a Data Management process, so the data-load log readers see it.
            var load = new EpmModel.DataLoad { processId = System.Threading.Interlocked.Increment(ref _nextPid), location = "LOC_" + c.name, rule = j.Name, period = res.period, category = "Actual",
                target = Model.AppName, source = file, user = j.User, At = j.Start, seconds = Math.Max(1, (int)(DateTime.UtcNow - j.Start).TotalSeconds), rowsLoaded = res.loaded, kickouts = res.kick, failed = res.loaded == 0 };
            lock (_lock) Model.dataLoads.Add(load);
            StoreLoadLogs(load);
            if (load.failed) throw new InvalidOperationException($"No rows loaded from {file}; {res.kick.Count} rows rejected. See outbox/logs/{load.processId}.err");
            return $"Loaded {res.loaded} cells into {c.name} from {file}; {res.kick.Count} rows rejected (process {load.processId}).";
        }

        private string SmartPush(EpmModel.Cube src, EpmModel.Cube dst, string account)
        {
            int n = 0;
            lock (_lock)
            {
                foreach (var k in dst.Data.Keys.Where(k => k.Split('|')[dst.dimensions.IndexOf("Account")].Equals(account, StringComparison.OrdinalIgnoreCase)).ToList()) dst.Data.Remove(k);
                foreach (var kv in src.Data)
                {
                    var coord = kv.Key.Split('|');
                    if (!coord[src.dimensions.IndexOf("Account")].Equals(account, StringComparison.OrdinalIgnoreCase)) continue;
                    int vi = src.dimensions.IndexOf("Version");
                    if (vi >= 0 && !dst.dimensions.Contains("Version") && coord[vi] != "Working") continue;
                    var target = dst.dimensions.Select(d => coord[src.dimensions.IndexOf(d)]).ToArray();
                    dst.Data[EpmModel.Key(target)] = kv.Value; n++;
                }
            }
            return $"Smart Push {src.name} -> {dst.name}: {n} cells of {account} pushed.";
        }

        private string AuditJob(Job j, Dictionary<string, string> prms)
        {
            string nd = prms.TryGetValue("ndays", out var x) ? x : "7";
            DateTime from = nd.Equals("All", StringComparison.OrdinalIgnoreCase) ? DateTime.MinValue : DateTime.UtcNow.AddDays(-int.Parse(nd));
            j.OutputFile = prms.TryGetValue("fileName", out var f) ? f : j.Name + ".zip";
            var sb = new StringBuilder("Time,Category,Artifact,Activity,User,Full Name,Details,Property,Old Value,New Value,Status\n");
            lock (_lock)
                foreach (var e in Model.auditEvents.Where(e => e.At >= from).OrderBy(e => e.At))
                    sb.AppendLine(string.Join(",", new[] { e.At.ToString("yyyy-MM-dd HH:mm:ss"), e.category, e.artifact, e.activity, e.user, FullName(e.user), e.details, e.property, e.oldValue, e.newValue, e.status }.Select(EpmModel.Csv)));
            Store(j.OutputFile, Zip(new Dictionary<string, byte[]> { [Path.GetFileNameWithoutExtension(j.OutputFile) + ".csv"] = Encoding.UTF8.GetBytes(sb.ToString()) }));
            return "Audit records for " + nd + " days exported to " + j.OutputFile;
        }

        private string FullName(string login) { var u = Model.users.FirstOrDefault(x => x.login.Equals(login, StringComparison.OrdinalIgnoreCase)); return u == null ? "" : u.firstName + " " + u.lastName; }

        // ---------------- file repository ----------------

        private RepoFile GetFile(string name) { lock (_files) return name != null && _files.TryGetValue(name.Replace('\\', '/').Trim('/'), out var f) ? f : null; }

        private void Store(string name, byte[] data, string type = null, DateTime? at = null, Func<byte[]> build = null)
        {
            name = name.Replace('\\', '/').Trim('/');
            lock (_files) _files[name] = new RepoFile { Name = name, Bytes = data, Build = build, Modified = at ?? DateTime.UtcNow,
                Type = type ?? (name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) && !name.Contains("/") ? "LCM" : "EXTERNAL") };
        }

        private object FileList()
        {
            lock (_files)
                return new { status = 0, items = _files.Values.OrderBy(f => f.Name).Select(f => new { name = f.Name, type = f.Type, size = f.Content.Length.ToString(), lastmodifiedtime = new DateTimeOffset(f.Modified).ToUnixTimeMilliseconds().ToString() }).ToList() };
        }

        /// <summary>A missing file answers 200 with the JSON error body the readers test for ("Invalid file : name.").</summary>
        private Res Download(string name, bool notFound404)
        {
            var f = GetFile(name);
            if (f == null) return notFound404 ? Err(404, "Invalid file : " + name + ".") : new Res { Json = new { details = "Invalid file : " + name + ".", status = 8, items = (object)null } };
            return new Res { Bytes = f.Content, Type = "application/octet-stream" };
        }

        private Res Upload(Req r)
        {
            string dir = r.Query["extDirPath"], name = r.Arg(0);
            using (var ms = new MemoryStream()) { r.Ctx.Request.InputStream.CopyTo(ms); Store(string.IsNullOrEmpty(dir) ? name : dir.Trim('/') + "/" + name, ms.ToArray()); }
            return Ok(new { status = 0, details = "File uploaded: " + name });
        }

        private Res DeleteFile(string name)
        {
            bool removed; lock (_files) removed = name != null && _files.Remove(name.Replace('\\', '/').Trim('/'));
            return removed ? Ok(new { status = 0, details = "Deleted " + name }) : Err(404, "Invalid file : " + name + ".");
        }

        private string BackupName(EpmModel.Event b) => $"{b.At:yyyy-MM-dd}/{Model.AppName}/Artifact_Snapshot_{b.At:yyyyMMdd}.zip";

        private Res RestoreBackup(Req r)
        {
            var body = r.Json; string name = (string)body["backupName"], target = (string)body["parameters"]?["targetName"];
            var b = Model.backups.FirstOrDefault(x => BackupName(x) == name) ?? throw new ArgumentException("Backup " + name + " does not exist");
            if (string.IsNullOrWhiteSpace(target)) throw new ArgumentException("targetName is required");
            var job = StartJob("Restore " + name, "Restore Backup", r.User, j => { Store(target.EndsWith(".zip") ? target : target + ".zip", Zip(SnapshotEntries()), "LCM"); return "Backup " + name + " restored as " + target; }, BaseUrl + "/interop/rest/v2/jobs/");
            var json = JobJson(job); json["status"] = -1;
            return Ok(json);
        }

        // ---------------- Essbase export and block analysis ----------------

        private Res EssbaseExport(Req r)
        {
            var b = r.Json; string app = (string)b["application"], file = (string)b["fileName"];
            if (!Model.AppName.Equals(app, StringComparison.OrdinalIgnoreCase)) throw new KeyNotFoundException("Application " + app + " does not exist");
            var c = Model.GetCube((string)b["cube"]) ?? throw new KeyNotFoundException("Cube " + (string)b["cube"] + " does not exist");
            if (string.IsNullOrEmpty(file)) throw new ArgumentException("fileName is required");
            var job = StartJob("Essbase export " + c.name, "Essbase Export", r.User, j => { j.OutputFile = file; Store(file, Zip(new Dictionary<string, byte[]> { [c.name + ".txt"] = Encoding.UTF8.GetBytes(EssbaseExportText(c)) })); return $"Exported {c.Data.Count} level-0 cells of {c.name}"; }, BaseUrl + "/interop/rest/v2/jobs/");
            return Ok(JobJson(job));
        }

        private Res BlockAnalysis(Req r)
        {
            var b = r.Json; string export = (string)b["exportDataFile"], report = (string)b["detailedReportFile"];
            if (string.IsNullOrEmpty(export) || string.IsNullOrEmpty(report)) throw new ArgumentException("exportDataFile and detailedReportFile are required");
            var job = StartJob("Block analysis " + export, "Essbase Block Analysis", r.User, j =>
            {
                var f = GetFile(export) ?? throw new InvalidOperationException("Invalid file : " + export);
                j.OutputFile = report; Store(report, Encoding.UTF8.GetBytes(BlockReport(export, f.Content)));
                return "Block analysis report written to " + report;
            }, BaseUrl + "/interop/rest/v2/jobs/");
            return new Res { Status = 202, Json = JobJson(job) };
        }

        // ---------------- security ----------------

        private object UserJson(EpmModel.User u) => new
        {
            userlogin = u.login, firstname = u.firstName, lastname = u.lastName, email = u.email,
            roles = u.roles.Select(x => new { rolename = x }),
            memberof = new { groups = Model.groups.Where(g => g.members.Contains(u.login, StringComparer.OrdinalIgnoreCase)).Select(g => new { groupname = g.name }) }
        };

        private Res GroupList(Req r)
        {
            bool members = (bool?)r.Json["members"] ?? false;
            lock (_lock)
                return Ok(new { status = 0, details = Model.groups.Select(g => members
                    ? (object)new { groupname = g.name, description = g.description, roles = g.roles, members = g.members.Select(m => new { userlogin = m }) }
                    : new { groupname = g.name, description = g.description, roles = g.roles }).ToList() });
        }

        /// <summary>Applies each item; the reply lists successes and failures, with status 0 only when nothing failed.</summary>
        private Res Bulk(JToken items, Action<JToken> apply)
        {
            var ok = new JArray(); var failed = new JArray();
            lock (_lock)
                foreach (var it in items as JArray ?? throw new ArgumentException("Request body has no items"))
                {
                    try { apply(it); ok.Add(it); }
                    catch (Exception ex) when (ex is ArgumentException || ex is KeyNotFoundException) { failed.Add(new JObject { ["item"] = it, ["error"] = ex.Message }); }
                }
            var res = new JObject { ["status"] = failed.Count == 0 ? 0 : 1, ["details"] = new JObject { ["success"] = ok, ["failure"] = failed } };
            if (failed.Count > 0) res["error"] = new JObject { ["errormessage"] = string.Join("; ", failed.Select(f => (string)f["error"])) };
            return Ok(res);
        }

        private EpmModel.Group GroupArg(string name) => Model.groups.FirstOrDefault(g => g.name.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? throw new KeyNotFoundException("Group " + name + " does not exist");

        private void AddGroup(JToken g)
        {
            string name = (string)g["groupname"];
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("groupname is required");
            if (Model.groups.Any(x => x.name.Equals(name, StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("Group " + name + " already exists");
            var users = (g["userlogin"] as JArray)?.Select(u => (string)u).ToList() ?? new List<string>();
            foreach (var u in users) if (!Model.users.Any(x => x.login.Equals(u, StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("User " + u + " does not exist");
            Model.groups.Add(new EpmModel.Group { name = name, description = (string)g["description"] ?? "", members = users, roles = new List<string>() });
            Audit("admin", "Security", name, "Create Group", "Group created with " + users.Count + " members", "Success");
        }

        private void RemoveGroup(string name)
        {
            var g = GroupArg(name); Model.groups.Remove(g);
            Model.acls.RemoveAll(a => !a.isUser && a.name.Equals(g.name, StringComparison.OrdinalIgnoreCase));
            Audit("admin", "Security", g.name, "Delete Group", "Group deleted", "Success");
        }

        private void Membership(string group, string user, bool add)
        {
            var g = GroupArg(group);
            var u = Model.users.FirstOrDefault(x => x.login.Equals(user, StringComparison.OrdinalIgnoreCase)) ?? throw new KeyNotFoundException("User " + user + " does not exist");
            bool member = g.members.Contains(u.login, StringComparer.OrdinalIgnoreCase);
            if (member == add) throw new ArgumentException($"User {u.login} is {(add ? "already" : "not")} a member of {g.name}");
            if (add) g.members.Add(u.login); else g.members.RemoveAll(m => m.Equals(u.login, StringComparison.OrdinalIgnoreCase));
            foreach (var role in g.roles)
                Model.roleAudit.Add(new EpmModel.Event { user = u.login, action = add ? "Assigned" : "Removed", role = role + " (via " + g.name + ")", modifiedBy = "admin", At = DateTime.UtcNow });
            Audit("admin", "Security", g.name, add ? "Add Member" : "Remove Member", $"{u.login} {(add ? "added to" : "removed from")} {g.name}", "Success");
        }

        private IEnumerable<object> RoleAssignments()
        {
            lock (_lock)
                return Model.users.SelectMany(u => u.roles.Select(role => new { userLogin = u.login, firstName = u.firstName, lastName = u.lastName, email = u.email, roleName = role, assignedThrough = "Direct" })
                    .Concat(Model.groups.Where(g => g.members.Contains(u.login, StringComparer.OrdinalIgnoreCase)).SelectMany(g => g.roles.Select(role => new { userLogin = u.login, firstName = u.firstName, lastName = u.lastName, email = u.email, roleName = role, assignedThrough = g.name })))).ToList();
        }

        private static string Utc(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss") + " UTC";

        private Res UserLoginReport(Req r)
        {
            DateTime from = DateTime.Parse(r.Query["from_date"] ?? throw new ArgumentException("from_date is required")), to = DateTime.Parse(r.Query["to_date"] ?? throw new ArgumentException("to_date is required")).AddDays(1);
            if ((to - from).TotalDays > 121) throw new ArgumentException("The date range cannot exceed 120 days");
            lock (_lock)
                return Ok(new { status = 0, details = Model.logins.Where(e => e.At >= from && e.At < to).OrderByDescending(e => e.At).Select(e => { var u = Model.users.FirstOrDefault(x => x.login == e.user); return new { userlogin = e.user, firstname = u?.firstName, lastname = u?.lastName, email = u?.email, accessdateandtime = Utc(e.At), ipaddress = e.ip }; }).ToList() });
        }

        private List<EpmModel.Event> InvalidLogins(DateTime from, DateTime to) { lock (_lock) return Model.invalidLogins.Where(e => e.At >= from && e.At < to).OrderByDescending(e => e.At).ToList(); }

        /// <summary>Invalid-login and role-assignment audit reports: a security job that writes the CSV named by "filename".</summary>
        private Res SecurityReport(Req r, string kind)
        {
            var f = HttpUtility.ParseQueryString(r.Body ?? "");
            DateTime from = DateTime.Parse(f["from_date"] ?? throw new ArgumentException("from_date is required")), to = DateTime.Parse(f["to_date"] ?? throw new ArgumentException("to_date is required")).AddDays(1);
            string file = f["filename"] ?? kind + ".csv";
            var job = StartJob(kind + " report", kind == "InvalidLogin" ? "Security Invalid Login Report" : "Security Role Assignment Report", r.User, j =>
            {
                var sb = new StringBuilder();
                if (kind == "InvalidLogin")
                {
                    sb.AppendLine("User,Time,IP Address,Details");
                    foreach (var e in InvalidLogins(from, to)) sb.AppendLine(string.Join(",", new[] { e.user, e.At.ToString("yyyy-MM-dd HH:mm:ss"), e.ip, e.details }.Select(EpmModel.Csv)));
                }
                else
                {
                    sb.AppendLine("User,Action,Role,Time,Modified By");
                    lock (_lock) foreach (var e in Model.roleAudit.Where(e => e.At >= from && e.At < to).OrderByDescending(e => e.At)) sb.AppendLine(string.Join(",", new[] { e.user, e.action, e.role, e.At.ToString("yyyy-MM-dd HH:mm:ss"), e.modifiedBy }.Select(EpmModel.Csv)));
                }
                j.OutputFile = file; Store(file, Encoding.UTF8.GetBytes(sb.ToString()));
                return "Report written to " + file;
            }, BaseUrl + "/interop/rest/security/jobs/");
            return Ok(new { status = -1, details = "In Process", links = new[] { new { rel = "self", href = job.Href, method = "GET" } } });
        }
    }
}
