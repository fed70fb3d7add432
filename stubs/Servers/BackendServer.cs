// Stands in for the Captain backend behind AppConfig.ServerUrl (the "LicensingServer" of DashboardService's
// error text): account sign-in, tenant users and groups, datasets and analytics queries, dashboards,
// approvals, schedules, cell changes and notifications, all under /api and held in memory, seeded with one
// account. Its licence routes refuse every key and it hands out no licence key. Data routes log whether an
// X-License-Key header came with the request and do not judge it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Servers
{
    public class BackendServer : StubServer
    {
        public const string SeedEmail = "demo@captain.local", SeedPassword = "Welcome1";
        private const string TenantId = "demo", TenantName = "Demo Tenant", Plan = "Pro";
        private static readonly StringComparison IC = StringComparison.OrdinalIgnoreCase;
        private static readonly JsonSerializerSettings Out = new JsonSerializerSettings { ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() } };
        private static readonly JsonSerializerSettings In = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };

        private class User { public int Id; public string Email, Role, Password, TempPassword, FirstName, LastName; public bool MustChange; public DateTime CreatedAt; }
        private class Member { public int UserId; public string Role; public DateTime JoinedAt; }
        private class Group { public int Id; public string Name, Description; public DateTime CreatedAt; public List<Member> Members = new List<Member>(); }
        private class Point { public Dictionary<string, string> Dims; public decimal Value; public string Get(string d) => Dims.TryGetValue(d, out var v) ? v : ""; }
        private class Entry // a dataset, or a dashboard (IsDashboard) over one
        {
            public string Id, Title, Description = "", CreatorEmail = "", TenantId = "", StorageType = "fact", DataType, DatasetId, DatasetName, Cron = "", NotifyEmail = "";
            public bool IsDashboard, IsPublic, IsScheduled;
            public DateTime CreatedAt = DateTime.UtcNow;
            public List<string> Dims = new List<string>();
            public List<int> Groups = new List<int>();
            public List<Point> Points = new List<Point>();
            public JObject Grid, Config;
            public List<object> History = new List<object>();
        }
        private class Change { public long Id; public string DatasetId, RowKey, ColKey, OldValue, NewValue, UserEmail; public DateTime ChangedAt; }
        private class Note { public int Id; public string To, Title, Message, Type, Link; public bool IsRead; public DateTime CreatedAt; }

        private class Call
        {
            public HttpListenerContext Ctx; public string[] Args; public JObject Body;
            public string Q(string k) => Ctx.Request.QueryString[k];
            public string S(string k) => Str(F(Body, k));
        }

        private readonly object _lock = new object();
        private readonly List<(string Method, Regex Path, Func<Call, (int, object)> Run)> _routes = new List<(string, Regex, Func<Call, (int, object)>)>();
        private readonly List<User> _users = new List<User>();
        private readonly List<Group> _groups = new List<Group>();
        private readonly List<Entry> _entries = new List<Entry>();
        private readonly List<Change> _changes = new List<Change>();
        private readonly List<Note> _notes = new List<Note>();
        private int _seq;

        public BackendServer()
        {
            _users.Add(new User { Id = ++_seq, Email = SeedEmail, Role = "Admin", Password = SeedPassword, FirstName = "Demo", LastName = "User", CreatedAt = DateTime.UtcNow });
            Add("*", "license(/.*)?", LicenseRefused);
            Add("POST", "Users/auth", Auth);
            Add("POST", "Users/forgot-password", ForgotPassword);
            Add("POST", "Users/update-password-force", UpdatePassword);
            Add("GET", "Users/list", c => Ok(_users.Select(UserRow)));
            Add("POST", "Users/create", CreateUser);
            Add("DELETE", "Users/{}", DeleteUser);
            Add("GET", "TenantGroups/my-groups", c => Ok(_groups.Select(GroupRow)));
            Add("POST", "TenantGroups/create-by-key", CreateGroup);
            Add("DELETE", "TenantGroups/{}", c => WithGroup(c.Args[0], g => { _groups.Remove(g); return Ok(new { message = "Group deleted." }); }));
            Add("GET", "TenantGroups/members/{}", c => WithGroup(c.Args[0], g => Ok(g.Members.Select(m => new { userId = m.UserId, email = _users.First(u => u.Id == m.UserId).Email, role = m.Role, joinedAt = m.JoinedAt }))));
            Add("POST", "TenantGroups/members", AddMember);
            Add("DELETE", "TenantGroups/members/{}/{}", RemoveMember);
            Add("GET", "dashboard/list", ListEntries);
            Add("POST", "dashboard/publish", Publish);
            Add("GET", "dashboard/{}", c => WithEntry(c.Args[0], false, e => Ok(Row(e, true))));
            Add("PUT", "dashboard/{}", UpdateDescription);
            Add("DELETE", "dashboard/{}", c => WithEntry(c.Args[0], false, e => { _entries.Remove(e); return Ok(new { message = "Deleted." }); }));
            Add("POST", "analytics/query", Query);
            Add("POST", "analytics/upload", Upload);
            Add("GET", "analytics/grid/{}", c => WithEntry(c.Args[0], true, e => Ok(GridOf(e))));
            Add("GET", "analytics/members/{}/{}", c => WithEntry(c.Args[0], true, e => Ok(PointsOf(e).Where(p => p.Dims.ContainsKey(c.Args[1])).Select(p => p.Get(c.Args[1])).Distinct(StringComparer.OrdinalIgnoreCase))));
            Add("DELETE", "analytics/{}", c => WithEntry(c.Args[0], true, e => { _entries.Remove(e); _changes.RemoveAll(x => x.DatasetId == e.Id); return Ok(new { message = "Dataset deleted." }); }));
            Add("POST", "analytics/dataset/{}/schedule", SetSchedule);
            Add("POST", "analytics/{}/cellchanges", CellChanges);
            Add("GET", "analytics/{}/cellhistory", CellHistory);
            Add("POST", "scheduler/n8n/dataset", Scheduler);
            Add("GET", "approval/{}", Approval);
            Add("GET", "notifications", c => Ok(NotesFor(c.Q("userEmail")).Where(n => !n.IsRead).OrderByDescending(n => n.Id).Select(n => new { n.Id, n.Title, n.Message, n.Type, link = n.Link ?? "", n.IsRead, n.CreatedAt })));
            Add("POST", "notifications/{}/read", c => { var n = _notes.FirstOrDefault(x => x.Id.ToString() == c.Args[0]); if (n == null) return Err(404, "Notification not found."); n.IsRead = true; return Ok(new { message = "Marked as read." }); });
            Add("POST", "notifications/read-all", c => { var l = NotesFor(c.Q("userEmail")).Where(n => !n.IsRead).ToList(); l.ForEach(n => n.IsRead = true); return Ok(new { message = l.Count + " marked as read." }); });
        }

        private void Add(string method, string path, Func<Call, (int, object)> run) =>
            _routes.Add((method, new Regex("^/api/" + path.Replace("{}", "([^/]+)") + "/?$", RegexOptions.IgnoreCase), run));

        protected override Task Handle(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath, method = ctx.Request.HttpMethod, key = ctx.Request.Headers["X-License-Key"];
            Console.WriteLine($"backend {method} {path} (X-License-Key {(key == null ? "absent" : key.Length == 0 ? "empty" : "given")})");
            (int, object) reply = Err(404, "No route for " + method + " " + path);
            foreach (var r in _routes)
            {
                var m = r.Path.Match(path);
                if (!m.Success || (r.Method != "*" && r.Method != method)) continue;
                var call = new Call { Ctx = ctx, Args = m.Groups.Cast<System.Text.RegularExpressions.Group>().Skip(1).Select(g => Uri.UnescapeDataString(g.Value)).ToArray() };
                string body = ctx.Request.HasEntityBody ? ReadBody(ctx) : "";
                try { call.Body = string.IsNullOrWhiteSpace(body) ? null : JsonConvert.DeserializeObject<JToken>(body, In) as JObject; }
                catch (JsonException) { reply = Err(400, "The request body is not valid JSON."); break; }
                lock (_lock) reply = r.Run(call);
                break;
            }
            WriteJson(ctx, reply.Item1, JsonConvert.SerializeObject(reply.Item2, Out));
            return Task.CompletedTask;
        }

        private static (int, object) Ok(object body) => (200, body);
        private static (int, object) Err(int status, string message) => (status, new { message });
        private static JToken F(JObject o, string k) => o?.GetValue(k, IC);
        private static string Str(JToken t) => t == null || t.Type == JTokenType.Null ? null : t is JValue v ? Convert.ToString(v.Value, CultureInfo.InvariantCulture) : t.ToString(Formatting.None);
        private static bool Num(string s, out decimal d) => decimal.TryParse(s, NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out d);
        private static bool Same(string a, string b) => !string.IsNullOrEmpty(a) && string.Equals(a, b, IC);
        private static string Tag(string desc, string name) { var m = Regex.Match(desc ?? "", @"\[" + name + @":(.*?)\]"); return m.Success ? m.Groups[1].Value.Trim() : null; }
        private static string NewSecret() => Guid.NewGuid().ToString("N").Substring(0, 10);

        // ---------------- licence, account ----------------

        private (int, object) LicenseRefused(Call c)
        {
            string key = c.S("licenseKey") ?? c.S("key") ?? c.Ctx.Request.Headers["X-License-Key"];
            return (403, new { success = false, valid = false, message = string.IsNullOrEmpty(key) ? "No licence key was given." : "This licence key is not valid." });
        }

        private User FindUser(string email) => _users.FirstOrDefault(u => Same(u.Email, email));
        private static object UserRow(User u) => new { id = u.Id, email = u.Email, role = u.Role, createdAt = u.CreatedAt };

        private (int, object) Auth(Call c)
        {
            var u = FindUser(c.S("email"));
            string pw = c.S("passwordHash");
            bool temp = u?.TempPassword != null && pw == u.TempPassword;
            if (u == null || string.IsNullOrEmpty(pw) || (pw != u.Password && !temp)) return Err(401, "Invalid email or password.");
            return Ok(new { id = u.Id, email = u.Email, role = u.Role, tenantId = TenantId, licenseKey = (string)null, tenantName = TenantName, plan = Plan, requirePasswordChange = u.MustChange || temp, firstName = u.FirstName, lastName = u.LastName });
        }

        // The stand-in's outgoing mail is its console: a temporary password is printed there.
        private void IssueTempPassword(User u)
        {
            u.TempPassword = NewSecret();
            Console.WriteLine($"backend mail to {u.Email}: your temporary Captain password is {u.TempPassword}");
        }

        private (int, object) ForgotPassword(Call c)
        {
            string email = c.S("email");
            if (string.IsNullOrWhiteSpace(email)) return Err(400, "Please enter your email address.");
            var u = FindUser(email);
            if (u != null) IssueTempPassword(u);
            return Ok(new { message = "If an account exists for " + email + ", a temporary password has been sent to it." });
        }

        private (int, object) UpdatePassword(Call c)
        {
            var u = FindUser(c.S("email"));
            string old = c.S("oldPasswordHash"), nw = c.S("newPasswordHash");
            if (u == null || string.IsNullOrEmpty(old) || (old != u.Password && old != u.TempPassword)) return Err(401, "The current password is wrong.");
            if (string.IsNullOrEmpty(nw)) return Err(400, "The new password is empty.");
            u.Password = nw; u.TempPassword = null; u.MustChange = false;
            return Ok(new { message = "Password updated." });
        }

        private (int, object) CreateUser(Call c)
        {
            string email = c.S("email")?.Trim(), role = c.S("role") ?? "Viewer";
            if (string.IsNullOrEmpty(email) || !email.Contains("@")) return Err(400, "A valid email is required.");
            if (!new[] { "Admin", "User", "Viewer" }.Contains(role, StringComparer.OrdinalIgnoreCase)) return Err(400, "Role must be Admin, User or Viewer.");
            if (FindUser(email) != null) return Err(409, "A user with this email already exists.");
            var u = new User { Id = ++_seq, Email = email, Role = role, MustChange = true, CreatedAt = DateTime.UtcNow };
            _users.Add(u);
            IssueTempPassword(u);
            return Ok(UserRow(u));
        }

        private (int, object) DeleteUser(Call c)
        {
            var u = _users.FirstOrDefault(x => x.Id.ToString() == c.Args[0]);
            if (u == null) return Err(404, "User not found.");
            _users.Remove(u);
            _groups.ForEach(g => g.Members.RemoveAll(m => m.UserId == u.Id));
            return Ok(new { message = "User deleted." });
        }

        // ---------------- tenant groups ----------------

        private static object GroupRow(Group g) => new { id = g.Id, tenantId = TenantId, name = g.Name, description = g.Description, memberCount = g.Members.Count, createdAt = g.CreatedAt };

        private (int, object) WithGroup(string id, Func<Group, (int, object)> run)
        {
            var g = _groups.FirstOrDefault(x => x.Id.ToString() == id);
            return g == null ? Err(404, "Group not found.") : run(g);
        }

        private (int, object) CreateGroup(Call c)
        {
            string name = c.S("name")?.Trim();
            if (string.IsNullOrEmpty(name)) return Err(400, "A group name is required.");
            if (_groups.Any(g => Same(g.Name, name))) return Err(409, "A group with this name already exists.");
            var grp = new Group { Id = ++_seq, Name = name, Description = c.S("description") ?? "", CreatedAt = DateTime.UtcNow };
            _groups.Add(grp);
            return Ok(GroupRow(grp));
        }

        private (int, object) AddMember(Call c) => WithGroup(c.S("groupId"), g =>
        {
            var u = FindUser(c.S("email"));
            if (u == null) return Err(404, "No user with this email in the tenant.");
            if (g.Members.Any(m => m.UserId == u.Id)) return Err(409, u.Email + " is already a member.");
            g.Members.Add(new Member { UserId = u.Id, Role = c.S("role") ?? "Viewer", JoinedAt = DateTime.UtcNow });
            Notify(u.Email, "Added to group " + g.Name, "You are now a member of the group '" + g.Name + "'.", "group");
            return Ok(new { message = "Member added." });
        });

        private (int, object) RemoveMember(Call c) => WithGroup(c.Args[0], g =>
            g.Members.RemoveAll(m => m.UserId.ToString() == c.Args[1]) == 0 ? Err(404, "Not a member of this group.") : Ok(new { message = "Member removed." }));

        // ---------------- datasets and dashboards ----------------

        private (int, object) WithEntry(string id, bool datasetOnly, Func<Entry, (int, object)> run)
        {
            var e = _entries.FirstOrDefault(x => x.Id == id && !(datasetOnly && x.IsDashboard));
            return e == null ? Err(404, (datasetOnly ? "Dataset " : "Dashboard ") + id + " not found.") : run(e);
        }

        private Dictionary<string, object> Row(Entry e, bool withGrid = false)
        {
            var r = new Dictionary<string, object>
            {
                ["id"] = e.Id, ["title"] = e.Title, ["description"] = e.Description, ["creatorEmail"] = e.CreatorEmail, ["createdAt"] = e.CreatedAt,
                ["isPublic"] = e.IsPublic, ["datasetId"] = (e.IsDashboard ? e.DatasetId : e.Id) ?? "", ["datasetName"] = (e.IsDashboard ? e.DatasetName : e.Title) ?? "",
                ["dataType"] = e.DataType, ["dimensionList"] = e.Dims, ["storageType"] = e.StorageType, ["sharedWithGroups"] = e.Groups, ["tenantId"] = e.TenantId,
                ["isScheduled"] = e.IsScheduled, ["scheduleCron"] = e.Cron, ["scheduleWebhookUrl"] = "", ["notificationEmail"] = e.NotifyEmail,
            };
            // A dashboard's gridData is its definition; a grid dataset's is its table with one header row.
            if (withGrid) r["gridData"] = e.IsDashboard ? e.Config : e.Grid == null ? null : new JObject { ["Headers"] = new JArray(HeaderNames(e.Grid)), ["Rows"] = e.Grid["rows"] };
            return r;
        }

        private bool Visible(Entry e, string user, string tenant)
        {
            if (!string.IsNullOrEmpty(tenant) && !string.IsNullOrEmpty(e.TenantId) && !Same(tenant, e.TenantId)) return false;
            var u = FindUser(user);
            return e.IsPublic || Same(e.CreatorEmail, user) || Same(Tag(e.Description, "Reviewer"), user) || Same(Tag(e.Description, "Owner"), user)
                || (u != null && _groups.Any(g => e.Groups.Contains(g.Id) && g.Members.Any(m => m.UserId == u.Id)));
        }

        // With userEmail/tenantId (GetMyDashboardsAsync) the datasets the user may see; bare (the library) the dashboards.
        private (int, object) ListEntries(Call c)
        {
            if (!c.Ctx.Request.QueryString.AllKeys.Contains("userEmail")) return Ok(_entries.Where(e => e.IsDashboard).Select(e => Row(e)));
            return Ok(_entries.Where(e => !e.IsDashboard && Visible(e, c.Q("userEmail"), c.Q("tenantId"))).Select(e => Row(e)));
        }

        private (int, object) Publish(Call c)
        {
            var config = F(c.Body, "configuration") as JObject;
            if (config == null) // PublishSelectionAsync: a titled grid, kept as a grid dataset
            {
                var gd = F(c.Body, "GridData") as JObject;
                if (string.IsNullOrWhiteSpace(c.S("Title")) || gd == null) return Err(400, "Title and GridData are required.");
                var ds = new Entry { Id = Guid.NewGuid().ToString(), Title = c.S("Title"), Description = c.S("Description") ?? "", CreatorEmail = c.S("OwnerEmail") ?? c.Q("userEmail") ?? "",
                    TenantId = c.Q("tenantId") ?? "", DataType = c.S("DataType"), StorageType = "grid",
                    Grid = new JObject { ["headers"] = new JArray(F(gd, "Headers") ?? new JArray()), ["rows"] = F(gd, "Rows") ?? new JArray() } };
                _entries.Add(ds);
                return Ok(new { id = ds.Id, datasetId = ds.Id, link = BaseUrl + "/api/dashboard/" + ds.Id });
            }
            string id = c.S("id");
            var e = string.IsNullOrEmpty(id) ? null : _entries.FirstOrDefault(x => x.IsDashboard && x.Id == id);
            if (!string.IsNullOrEmpty(id) && e == null) return Err(404, "Dashboard " + id + " not found.");
            if (e == null) _entries.Add(e = new Entry { Id = Guid.NewGuid().ToString(), IsDashboard = true, CreatorEmail = c.S("createdBy") ?? "" });
            e.Title = c.S("title") ?? Str(F(config, "Title")) ?? "(Untitled)";
            e.Description = c.S("description") ?? "";
            e.IsPublic = F(c.Body, "isPublic")?.Type == JTokenType.Boolean && (bool)F(c.Body, "isPublic");
            e.Groups = (F(c.Body, "sharedGroups") as JArray)?.Select(t => (int)t).ToList() ?? new List<int>();
            e.DatasetId = Str(F(config, "DatasetId"));
            e.DatasetName = Str(F(config, "DatasetName"));
            e.Dims = (F(config, "DimensionList") as JArray)?.Select(Str).ToList() ?? new List<string>();
            e.Config = config;
            e.CreatedAt = DateTime.UtcNow;
            return Ok(new { id = e.Id, message = "Dashboard saved." });
        }

        // The workflow lives in the description's [Status:] [Reviewer:] [Owner:] tags; a change of status is kept as approval history.
        private (int, object) UpdateDescription(Call c) => WithEntry(c.Args[0], false, e =>
        {
            string desc = c.S("description");
            if (desc == null) return Err(400, "description is required.");
            string old = e.Description;
            e.Description = desc;
            RecordStatus(e, old, c.Q("userEmail"));
            return Ok(Row(e));
        });

        private void RecordStatus(Entry e, string oldDesc, string actor)
        {
            string now = Tag(e.Description, "Status") ?? "Draft";
            if (now == (Tag(oldDesc, "Status") ?? "Draft")) return;
            // ChangeStatusAsync appends " (action by user: comments)" to the text.
            var m = Regex.Match(e.Description, @"\((\w+) by ([^:()]*): ([^()]*)\)\s*$");
            bool fresh = m.Success && !(oldDesc ?? "").TrimEnd().EndsWith(m.Value.TrimEnd());
            if (string.IsNullOrEmpty(actor)) actor = fresh ? m.Groups[2].Value.Trim() : "";
            e.History.Add(new { id = ++_seq, actorEmail = actor, action = now, comment = fresh ? m.Groups[3].Value.Trim() : "", createdAt = DateTime.UtcNow });
            if (now == "Submitted") Notify(Tag(e.Description, "Reviewer"), "Review requested: " + e.Title, actor + " submitted '" + e.Title + "' for your review.", "approval");
            else Notify(e.CreatorEmail, e.Title + " is " + now, "'" + e.Title + "' was set to " + now + (actor == "" ? "." : " by " + actor + "."), "approval");
        }

        private (int, object) Approval(Call c) => WithEntry(c.Args[0], false, e =>
        {
            string status = Tag(e.Description, "Status") ?? "Draft";
            return Ok(new { datasetId = e.Id, status, currentReviewerEmail = Tag(e.Description, "Reviewer") ?? "", ownerEmail = Tag(e.Description, "Owner") ?? e.CreatorEmail,
                isReadOnly = status == "Submitted" || status == "Approved", history = e.History });
        });

        // ---------------- analytics ----------------

        private (int, object) Upload(Call c)
        {
            string name = c.S("datasetName"), id = c.S("datasetId");
            if (string.IsNullOrWhiteSpace(name)) return Err(400, "datasetName is required.");
            var e = new Entry { Title = name, StorageType = c.S("storageType") ?? "fact" };
            if (string.Equals(e.StorageType, "grid", IC))
            {
                try { e.Grid = JsonConvert.DeserializeObject<JToken>(c.S("gridJson") ?? "", In) as JObject; } catch (JsonException) { }
                if (!(e.Grid?["headers"] is JArray) || !(e.Grid["rows"] is JArray)) return Err(400, "gridJson must hold headers and rows.");
            }
            else foreach (var p in (F(c.Body, "data") as JArray ?? new JArray()).OfType<JObject>())
            {
                var dims = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // upload keys arrive camel-cased
                foreach (var kv in F(p, "dimensions") as JObject ?? new JObject()) dims[kv.Key] = Str(kv.Value) ?? "";
                Num(Str(F(p, "value")), out var v);
                e.Points.Add(new Point { Dims = dims, Value = v });
            }
            var old = string.IsNullOrEmpty(id) ? null : _entries.FirstOrDefault(x => !x.IsDashboard && x.Id == id);
            if (old != null) { e.History = old.History; e.Cron = old.Cron; e.IsScheduled = old.IsScheduled; e.NotifyEmail = old.NotifyEmail; _entries[_entries.IndexOf(old)] = e; }
            else _entries.Add(e);
            e.Id = string.IsNullOrEmpty(id) ? Guid.NewGuid().ToString() : id;
            e.Description = c.S("description") ?? "";
            e.DataType = Tag(e.Description, "Type");
            e.CreatorEmail = c.S("creatorEmail") ?? "";
            e.TenantId = c.S("tenantId") ?? c.Q("tenantId") ?? "";
            e.IsPublic = F(c.Body, "isPublic")?.Type == JTokenType.Boolean && (bool)F(c.Body, "isPublic");
            e.Dims = (F(c.Body, "dimensionList") as JArray)?.Select(Str).ToList() ?? new List<string>();
            e.Groups = (F(c.Body, "sharedWithGroups") as JArray)?.Select(t => (int)t).ToList() ?? new List<int>();
            RecordStatus(e, old?.Description, e.CreatorEmail);
            foreach (var m in _groups.Where(g => e.Groups.Contains(g.Id)).SelectMany(g => g.Members).Select(m => _users.First(u => u.Id == m.UserId).Email).Distinct())
                if (!Same(m, e.CreatorEmail)) Notify(m, "Data set shared: " + name, e.CreatorEmail + " shared the data set '" + name + "' with you.", "dataset", BaseUrl + "/api/dashboard/" + e.Id);
            return Ok(new { datasetId = e.Id, points = e.Points.Count });
        }

        private static List<string> HeaderNames(JObject grid)
        {
            var row = (grid["headers"] as JArray)?.LastOrDefault() as JArray ?? new JArray();
            return row.Select((h, i) => string.IsNullOrWhiteSpace(Str(h)) ? "Column" + (i + 1) : Str(h)).ToList();
        }

        // A grid dataset is read as facts: text columns are dimensions, numeric columns values (several become a Metric dimension).
        private static List<Point> PointsOf(Entry e)
        {
            if (e.Grid == null) return e.Points;
            var names = HeaderNames(e.Grid);
            var rows = e.Grid["rows"].OfType<JArray>().Select(r => r.Select(Str).ToList()).ToList();
            Func<List<string>, int, string> cell = (r, i) => i < r.Count ? r[i] ?? "" : "";
            var isValue = names.Select((n, i) => rows.Any(r => cell(r, i).Trim() != "") && rows.All(r => cell(r, i).Trim() == "" || Num(cell(r, i), out _))).ToList();
            bool metric = isValue.Count(x => x) > 1;
            var points = new List<Point>();
            foreach (var r in rows)
                for (int i = 0; i < names.Count; i++)
                {
                    if (!isValue[i] || !Num(cell(r, i), out var v)) continue;
                    var dims = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    for (int j = 0; j < names.Count; j++) if (!isValue[j]) dims[names[j]] = cell(r, j);
                    if (metric) dims["Metric"] = names[i];
                    points.Add(new Point { Dims = dims, Value = v });
                }
            return points;
        }

        private static object GridOf(Entry e)
        {
            if (e.Grid != null) return e.Grid;
            var dims = e.Dims.Count > 0 ? e.Dims : e.Points.SelectMany(p => p.Dims.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            return new { headers = new[] { dims.Cast<object>().Concat(new object[] { "Value" }) }, rows = e.Points.Select(p => dims.Select(d => (object)p.Get(d)).Concat(new object[] { p.Value })) };
        }

        // Both body shapes: {DatasetId, GroupBy, Filters[{Dimension,Operator,Value}]} and {AppId, GroupBy, DrillFilters[{field,operator,value}]}.
        private (int, object) Query(Call c)
        {
            string id = c.S("DatasetId") ?? c.S("AppId");
            if (string.IsNullOrEmpty(id)) return Err(400, "DatasetId is required.");
            var e = _entries.FirstOrDefault(x => x.Id == id);
            if (e != null && e.IsDashboard) e = _entries.FirstOrDefault(x => !x.IsDashboard && x.Id == e.DatasetId);
            if (e == null) return Err(404, "Dataset " + id + " not found.");
            var points = PointsOf(e);
            var filters = (F(c.Body, "Filters") as JArray ?? new JArray()).Concat(F(c.Body, "DrillFilters") as JArray ?? new JArray()).OfType<JObject>();
            foreach (var f in filters)
            {
                string dim = Str(F(f, "Dimension") ?? F(f, "field")), op = (Str(F(f, "Operator") ?? F(f, "operator")) ?? "=").Replace(" ", "").Replace("_", "").ToUpperInvariant();
                var values = (Str(F(f, "Value") ?? F(f, "value")) ?? "").Split(',').Select(s => s.Trim()).ToList();
                bool? keep = op == "=" || op == "EQ" || op == "EQUALS" || op == "IN" ? true : op == "!=" || op == "<>" || op == "NE" || op == "NOTEQUALS" || op == "NOTIN" ? false : (bool?)null;
                if (keep == null) return Err(400, "Unsupported filter operator: " + op);
                if (op != "IN" && op != "NOTIN") values = new List<string> { string.Join(",", values) };
                points = points.Where(p => values.Contains(p.Get(dim), StringComparer.OrdinalIgnoreCase) == keep).ToList();
            }
            // Group by the requested dimensions the dataset holds, summing values.
            var groupBy = (F(c.Body, "GroupBy") as JArray ?? new JArray()).Select(Str).Where(d => !string.IsNullOrWhiteSpace(d)).Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(d => points.Any(p => p.Dims.ContainsKey(d))).ToList();
            var result = points.GroupBy(p => string.Join("\u0001", groupBy.Select(d => p.Get(d))))
                .Select(g => new { groupKeys = groupBy.ToDictionary(d => d, d => g.First().Get(d)), sumValue = g.Sum(p => p.Value), count = g.Count() });
            return Ok(result.ToList());
        }

        private (int, object) SetSchedule(Call c) => WithEntry(c.Args[0], true, e =>
        {
            e.IsScheduled = F(c.Body, "isScheduled")?.Type == JTokenType.Boolean && (bool)F(c.Body, "isScheduled");
            e.Cron = e.IsScheduled ? c.S("cronExpression") ?? "" : "";
            e.NotifyEmail = c.S("notificationEmail") ?? "";
            return Ok(Row(e));
        });

        // The relay to the scheduler: ENABLE_SCHEDULE / DISABLE_SCHEDULE for one dataset.
        private (int, object) Scheduler(Call c) => WithEntry(c.S("DatasetId"), true, e =>
        {
            string action = c.S("Action"), cron = Str(F(F(c.Body, "Schedule") as JObject, "CronExpression"));
            if (action == "DISABLE_SCHEDULE") { e.IsScheduled = false; e.Cron = ""; return Ok(new { datasetId = e.Id, status = "DISABLED" }); }
            if (action != "ENABLE_SCHEDULE") return Err(400, "Unknown action: " + action);
            if ((cron ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length != 5) return Err(400, "CronExpression must have five fields.");
            e.IsScheduled = true; e.Cron = cron;
            e.NotifyEmail = Str(F(F(c.Body, "Schedule") as JObject, "Email")) ?? e.NotifyEmail;
            return Ok(new { datasetId = e.Id, status = "ENABLED", cronExpression = cron });
        });

        private (int, object) CellChanges(Call c) => WithEntry(c.Args[0], true, e =>
        {
            var list = (F(c.Body, "changes") as JArray ?? new JArray()).OfType<JObject>().Select(x => new Change { Id = ++_seq, DatasetId = e.Id, RowKey = Str(F(x, "rowKey")),
                ColKey = Str(F(x, "colKey")), OldValue = Str(F(x, "oldValue")), NewValue = Str(F(x, "newValue")), UserEmail = Str(F(x, "userEmail")), ChangedAt = DateTime.UtcNow }).ToList();
            _changes.AddRange(list);
            return Ok(new { saved = list.Count });
        });

        private (int, object) CellHistory(Call c) => WithEntry(c.Args[0], true, e =>
        {
            int limit = int.TryParse(c.Q("limit"), out var l) && l > 0 ? l : 50;
            return Ok(_changes.Where(x => x.DatasetId == e.Id && string.Equals(x.RowKey, c.Q("rowKey"), IC) && string.Equals(x.ColKey, c.Q("colKey"), IC))
                .OrderByDescending(x => x.Id).Take(limit).Select(x => new { x.Id, x.RowKey, x.ColKey, x.OldValue, x.NewValue, x.UserEmail, x.ChangedAt }));
        });

        // ---------------- notifications ----------------

        private void Notify(string to, string title, string message, string type, string link = null)
        {
            if (!string.IsNullOrEmpty(to)) _notes.Add(new Note { Id = ++_seq, To = to, Title = title, Message = message, Type = type, Link = link, CreatedAt = DateTime.UtcNow });
        }

        private IEnumerable<Note> NotesFor(string user) => string.IsNullOrEmpty(user) ? _notes : _notes.Where(n => Same(n.To, user));
    }
}
