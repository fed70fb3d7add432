// Stand-in for the files Oracle EPM Cloud keeps in its inbox/outbox and migration repository, each built
// from the application model: the migration snapshots (CaptainEPM, Security), the metadata export zip,
// Data Management process logs with their kickout files, nightly activity reports, the Essbase level-0
// export and the block analysis report.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Servers
{
    public partial class EpmServer
    {
        private string Res_ => "HP-" + Model.AppName + "/resource/";

        private void SeedRepository()
        {
            DateTime today = DateTime.UtcNow.Date;
            foreach (var f in Model.files) Store(f.name, Encoding.UTF8.GetBytes(f.text), null, today.AddDays(f.day).AddHours(6));
            foreach (var d in Model.dataLoads) StoreLoadLogs(d);
            Store("CaptainEPM", null, "LCM", today.AddDays(-1).AddHours(2), () => { lock (_lock) return Zip(SnapshotEntries()); });
            Store("Security", null, "LCM", today.AddDays(-1).AddHours(2), () => { lock (_lock) return Zip(SecurityEntries()); });
            Store(Model.AppName + "_Baseline.zip", Zip(SnapshotEntries()), "LCM", today.AddDays(-3).AddHours(2));
            // Nightly activity reports for the last six days, computed from that day's events.
            for (int day = -6; day <= -1; day++)
            {
                DateTime at = today.AddDays(day).AddHours(2);
                string dir = $"apr/{at:yyyy-MM-dd HH_mm_ss}/";
                Store(dir + "activityreport.json", null, "EXTERNAL", at, () => Encoding.UTF8.GetBytes(ActivityReport(at.Date).ToString()));
                Store(dir + "Activity Report.html", null, "EXTERNAL", at, () => Encoding.UTF8.GetBytes(ActivityHtml(at.Date)));
            }
        }

        private static byte[] Zip(Dictionary<string, byte[]> entries)
        {
            using (var ms = new MemoryStream())
            {
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                    foreach (var e in entries)
                        using (var s = zip.CreateEntry(e.Key).Open()) s.Write(e.Value, 0, e.Value.Length);
                return ms.ToArray();
            }
        }

        private static byte[] B(string s) => Encoding.UTF8.GetBytes(s);
        private static string X(string s) => EpmModel.X(s);

        private Dictionary<string, byte[]> MetadataEntries()
        {
            var e = new Dictionary<string, byte[]> { ["Variables.xml"] = B(Model.VariablesXml()) };
            lock (_lock) foreach (var d in Model.dimensions) e["ExportedMetadata_" + d.name + ".csv"] = B(Model.DimensionCsv(d));
            return e;
        }

        /// <summary>The CaptainEPM migration snapshot: dimensions (CSV and XML), variables, forms, rules with prompts, security, reports, dashboards, properties, navigation flows, task lists.</summary>
        private Dictionary<string, byte[]> SnapshotEntries()
        {
            string r = Res_;
            var e = new Dictionary<string, byte[]>();
            foreach (var d in Model.dimensions)
            {
                e[r + "Global Artifacts/Common Dimensions/Standard Dimensions/" + d.name + ".csv"] = B(Model.DimensionCsv(d));
                e[r + "Dimensions/" + d.name + ".xml"] = B($"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<dimension name=\"{X(d.name)}\" type=\"{X(d.type)}\">\n" + string.Concat(d.members.Select(m =>
                    $"  <Member name=\"{X(m.name)}\" parent=\"{X(m.parent)}\" alias=\"{X(m.alias)}\" dataStorage=\"{X(m.storage)}\" consolidation=\"{X(m.op ?? "+")}\">{(m.formula == null ? "" : "<formula>" + X(m.formula) + "</formula>")}</Member>\n")) + "</dimension>\n");
            }
            e[r + "Global Artifacts/Variables/Variables.xml"] = B(Model.VariablesXml());
            e[r + "Global Artifacts/Variables/SubstVars.txt"] = B(string.Concat(Model.substitutionVariables.Select(v => v.name + "=" + v.value + "\n")));
            e[r + "Global Artifacts/Smart Lists/Smart Lists.csv"] = B("SmartList Name,Entry Name,Entry Label,Member Selection\n" +
                string.Concat(Model.smartLists.SelectMany(s => s.entries.Select(en => string.Join(",", s.name, en[0], en[1], s.memberSelection) + "\n"))));
            foreach (var f in Model.forms)
            {
                Func<string, IEnumerable<KeyValuePair<string, List<string>>>, string> axis = (tag, a) => $"  <{tag}>\n" + string.Concat(a.Select(kv =>
                    $"    <dimension name=\"{X(kv.Key)}\">" + string.Concat(kv.Value.Select(m => $"<member name=\"{X(m)}\"/>")) + "</dimension>\n")) + $"  </{tag}>\n";
                e[r + "Cube/" + f.planType + "/Data Forms/" + f.name + ".xml"] = B($"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<form name=\"{X(f.name)}\" planType=\"{X(f.planType)}\" folder=\"{X(f.folder)}\">\n  <description>{X(f.description)}</description>\n"
                    + axis("pov", f.pov.Select(kv => new KeyValuePair<string, List<string>>(kv.Key, new List<string> { kv.Value }))) + axis("rows", f.rows) + axis("columns", f.columns)
                    + "  <businessRules>" + string.Concat(f.rules.Select(x => $"<businessrule name=\"{X(x)}\" runOnSave=\"false\"/>")) + "</businessRules>\n"
                    + "  <contextMenus><contextMenu>" + string.Concat(f.menus.Select(x => $"<menu>{X(x)}</menu>")) + "</contextMenu></contextMenus>\n</form>\n");
            }
            foreach (var rule in Model.rules)
                e[r + "Cube/" + rule.planType + "/Calculation Manager Rules/" + rule.name + ".xml"] = B("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<HBRRepo>\n  <variables>\n" + string.Concat(rule.prompts.Select(p =>
                    $"    <variable name=\"{X(p.name)}\" type=\"{X(p.dataType)}\" dimension=\"{X(p.dimension)}\">\n      <property name=\"prompt_text\">{X(p.promptText)}</property>\n      <property name=\"required\">{(p.required ? "true" : "false")}</property>\n      <value>{X(p.defaultValue)}</value>\n    </variable>\n"))
                    + $"  </variables>\n  <rules>\n    <rule name=\"{X(rule.name)}\" product=\"Planning\">\n      <property name=\"application\">{X(Model.AppName)}</property>\n      <property name=\"plantype\">{X(rule.planType)}</property>\n      <property name=\"description\">{X(rule.description)}</property>\n"
                    + $"      <script type=\"calcscript\"><![CDATA[{rule.script}]]></script>\n    </rule>\n  </rules>\n</HBRRepo>\n");
            foreach (var kv in SecurityXml()) e[r + kv.Key] = kv.Value;
            foreach (var rep in Model.reports)
                e[r + "Reports/" + rep.name + ".xml"] = B($"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<report name=\"{X(rep.name)}\" cube=\"{X(rep.planType)}\">\n  <pov>" + string.Concat(rep.pov.Select(m => $"<member name=\"{X(m)}\"/>"))
                    + "</pov>\n  <grid>\n    <rows>" + string.Concat(rep.rows.Select(m => $"<member name=\"{X(m)}\"/>")) + "</rows>\n    <columns>" + string.Concat(rep.columns.Select(m => $"<member name=\"{X(m)}\"/>")) + "</columns>\n  </grid>\n</report>\n");
            foreach (var d in Model.dashboards)
                e[r + "Dashboards/" + d.name + ".xml"] = B($"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<dashboard name=\"{X(d.name)}\">\n" + string.Concat(d.forms.Select(f => $"  <artifact type=\"form\" name=\"{X(f)}\"/>\n")) + "</dashboard>\n");
            e[r + "Configuration/Properties/Application Properties.xml"] = B("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<properties>\n" + string.Concat(Model.application.Properties().Select(p => $"  <property name=\"{X(p.Name)}\" value=\"{X((string)p.Value)}\"/>\n"))
                + $"  <property name=\"PLAN_TYPES\" value=\"{X(string.Join(";", Model.cubes.Select(c => c.name)))}\"/>\n</properties>\n");
            string usage = "<navigation>" + string.Concat(Model.forms.GroupBy(f => f.folder.Split('/').Last()).Select(g => $"<category name=\"{X(g.Key)}\" label=\"{X(g.Key)}\">" + string.Concat(g.Select(f => $"<category name=\"{X(f.name)}\" label=\"{X(f.name)}\" type=\"form\"/>")) + "</category>"))
                + "<category name=\"Dashboards\" label=\"Dashboards\">" + string.Concat(Model.dashboards.Select(d => $"<category name=\"{X(d.name)}\" label=\"{X(d.name)}\" type=\"dashboard\"/>")) + "</category></navigation>";
            e[r + "Global Artifacts/Navigation Flows/Default.xml"] = B($"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<navigationFlow name=\"Default\">\n  <usageXML>{X(usage)}</usageXML>\n</navigationFlow>\n");
            e[r + "Global Artifacts/Task Lists/Budget Process.xml"] = B("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<TaskList name=\"Budget Process\" owner=\"" + X(Model.users[0].login) + "\">\n" + string.Concat(Model.forms.Select(f =>
                $"  <TaskItem name=\"Enter {X(f.name)}\" type=\"form\" assignee=\"{X(Model.acls.FirstOrDefault(a => a.objectName == f.name && a.accessMode == "WRITE")?.name ?? Model.users[0].login)}\">\n"
                + string.Concat(f.rules.Select(x => $"    <TaskItem name=\"Run {X(x)}\" type=\"rule\" owner=\"{X(Model.users[0].login)}\"/>\n")) + "  </TaskItem>\n")) + "</TaskList>\n");
            return e;
        }

        private Dictionary<string, byte[]> SecurityXml()
        {
            Func<IEnumerable<EpmModel.Acl>, byte[]> xml = acls => B("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<acls>\n" + string.Concat(acls.Select(a =>
                $"  <acl>\n    <name>{X(a.name)}</name>\n    <objectName>{X(a.objectName)}</objectName>\n    <objectType>{X(a.objectType)}</objectType>\n    <parent>{X(a.parent)}</parent>\n    <flag>{X(a.flag)}</flag>\n    <accessMode>{X(a.accessMode)}</accessMode>\n    <isUser>{(a.isUser ? "Y" : "N")}</isUser>\n  </acl>\n")) + "</acls>\n");
            return new Dictionary<string, byte[]>
            {
                ["Security/Access Permissions/Users.xml"] = xml(Model.acls.Where(a => a.isUser)),
                ["Security/Access Permissions/Groups.xml"] = xml(Model.acls.Where(a => !a.isUser))
            };
        }

        /// <summary>The Security snapshot: the application's access permissions and the identity domain's users, groups and role assignments.</summary>
        private Dictionary<string, byte[]> SecurityEntries()
        {
            var e = SecurityXml().ToDictionary(kv => Res_ + kv.Key, kv => kv.Value);
            const string hss = "HSS-Shared Services/resource/Native Directory/";
            e[hss + "Users.csv"] = B("User Login,First Name,Last Name,Email\n" + string.Concat(Model.users.Select(u => string.Join(",", u.login, u.firstName, u.lastName, u.email) + "\n")));
            e[hss + "Groups.csv"] = B("Group Name,Description,User Login\n" + string.Concat(Model.groups.SelectMany(g => g.members.Select(m => string.Join(",", g.name, EpmModel.Csv(g.description), m) + "\n"))));
            e[hss + "Assigned Roles.csv"] = B("User Login,Role Name,Assigned Through\n" + string.Concat(Model.users.SelectMany(u => u.roles.Select(r => string.Join(",", u.login, r, "Direct") + "\n"))
                .Concat(Model.groups.SelectMany(g => g.roles.Select(r => string.Join(",", g.name, r, "Group") + "\n")))));
            return e;
        }

        private string SecurityCsv() => "Name,Is User,Object Name,Object Type,Access Mode,Flag,Parent\n" + string.Concat(Model.acls.Select(a => string.Join(",", new[] { a.name, a.isUser ? "Y" : "N", a.objectName, a.objectType, a.accessMode, a.flag, a.parent }.Select(EpmModel.Csv)) + "\n"));

        // ---------------- Data Management logs ----------------

        /// <summary>
        /// A process log in the Data Management format, and for rejected rows an .err file of kickouts: per row an
        /// error line and its data record (account, member, period, then the amount after a tab).
        /// </summary>
        private void StoreLoadLogs(EpmModel.DataLoad d)
        {
            DateTime t = d.At;
            Func<double, string> ts = s => t.AddSeconds(s).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            int rejected = d.kickouts.Count, total = d.rowsLoaded + rejected;
            var sb = new StringBuilder();
            sb.AppendLine($"{ts(0)},101 INFO  [AIF]: FDMEE Process Start, Process ID: {d.processId}");
            sb.AppendLine($"{ts(0)},102 INFO  [AIF]: FDMEE Logging Level: 4");
            sb.AppendLine($"{ts(0)},103 INFO  [AIF]: User:{d.user}");
            // Partition key and rule ID come from the process ID modulo 7 and 13, and the category
            // key below is always 1. Real Data Management logs print the keys stored for the
            // actual location, rule and category; the keys here are not looked up from any of
            // them.
            sb.AppendLine($"{ts(d.seconds * 0.02)},210 INFO  [AIF]: Location : {d.location} (Partitionkey:{d.processId % 7 + 1})");
            sb.AppendLine($"{ts(d.seconds * 0.02)},211 INFO  [AIF]: Period Name : {d.period} (Period Key:{t:yyyy-MM-01})");
            sb.AppendLine($"{ts(d.seconds * 0.02)},212 INFO  [AIF]: Category Name : {d.category} (Category key:1)");
            sb.AppendLine($"{ts(d.seconds * 0.02)},213 INFO  [AIF]: Rule Name : {d.rule} (Rule ID:{d.processId % 13 + 1})");
            sb.AppendLine($"{ts(d.seconds * 0.02)},214 INFO  [AIF]: Source System : {d.source}");
            sb.AppendLine($"{ts(d.seconds * 0.02)},215 INFO  [AIF]: Target Application : {d.target}");
            sb.AppendLine($"{ts(d.seconds * 0.05)},300 INFO  [AIF]: -------START IMPORT STEP-------");
            sb.AppendLine($"{ts(d.seconds * 0.3)},310 INFO  [AIF]: Rows Loaded : {total}");
            sb.AppendLine($"{ts(d.seconds * 0.4)},400 INFO  [AIF]: -------START VALIDATE STEP-------");
            sb.AppendLine($"{ts(d.seconds * 0.45)},410 INFO  [AIF]: Map Data for Period {d.period}");
            sb.AppendLine($"{ts(d.seconds * 0.5)},420 INFO  [AIF]: Number of Valid Data Rows: {d.rowsLoaded}");
            sb.AppendLine($"{ts(d.seconds * 0.5)},421 INFO  [AIF]: Invalid Rows : {rejected}");
            sb.AppendLine($"{ts(d.seconds * 0.6)},500 INFO  [AIF]: -------START EXPORT STEP-------");
            sb.AppendLine($"{ts(d.seconds * 0.65)},510 INFO  [AIF]: EssbaseService.loadData - START");
            sb.AppendLine($"{ts(d.seconds * 0.9)},520 INFO  [AIF]: {d.rowsLoaded} were accepted for loading");
            if (rejected > 0) sb.AppendLine($"{ts(d.seconds * 0.9)},521 WARN  [AIF]: {rejected} were rejected");
            sb.AppendLine($"{ts(d.seconds * 0.9)},530 INFO  [AIF]: Rows Rejected : {rejected}");
            if (d.failed) sb.AppendLine($"{ts(d.seconds)},900 ERROR [AIF]: Status : FAILED - load failed with error, see {d.processId}.err");
            else sb.AppendLine($"{ts(d.seconds)},900 INFO  [AIF]: Status : SUCCESS");
            sb.AppendLine($"{ts(d.seconds)},999 INFO  [AIF]: FDMEE Process End, Process ID: {d.processId}");
            string name = $"outbox/logs/{Model.AppName}_{d.processId}";
            Store(name + ".log", B(sb.ToString()), "EXTERNAL", t.AddSeconds(d.seconds));
            if (rejected > 0)
                Store($"outbox/logs/{d.processId}.err", B(string.Concat(d.kickouts.Select(k => $"Error: 3303 Member {k.member} Not Found In Database\n\"Data record\",\"{k.account}\",\"{k.member}\",\"{d.period}\"\t{k.amount}\n"))), "EXTERNAL", t.AddSeconds(d.seconds));
        }

        // ---------------- activity reports ----------------

        private JObject ActivityReport(DateTime day)
        {
            Func<string, IEnumerable<string>, IEnumerable<IEnumerable<object>>, JObject> table = (title, head, rows) => new JObject
            {
                ["title"] = title, ["tableHeader"] = new JArray(head),
                ["tableRows"] = new JArray(rows.Select(r => new JObject { ["tableData"] = new JArray(r.Select(v => new JObject { ["string"] = Convert.ToString(v, CultureInfo.InvariantCulture) })) }))
            };
            List<EpmModel.Event> logins, audit, bad; List<EpmModel.DataLoad> loads;
            lock (_lock)
            {
                logins = Model.logins.Where(x => x.At.Date == day).ToList(); audit = Model.auditEvents.Where(x => x.At.Date == day).ToList();
                bad = Model.invalidLogins.Where(x => x.At.Date == day).ToList(); loads = Model.dataLoads.Where(x => x.At.Date == day).ToList();
            }
            var bso = Model.cubes.Where(c => c.cubeType == 0).ToList();
            var blocks = bso.ToDictionary(c => c.name, c => c.Data.Keys.Select(k => SparseKey(c, k)).Distinct().Count());
            return new JObject
            {
                ["reportDate"] = day.ToString("yyyy-MM-dd"), ["application"] = Model.AppName,
                ["sarTables"] = new JArray(
                    table("Number of Users", new[] { "Metric", "Today" }, new[] { new object[] { "Unique Users", logins.Select(x => x.user).Distinct().Count() }, new object[] { "Sign-ins", logins.Count }, new object[] { "Failed Sign-ins", bad.Count } }),
                    table("Operational Metrics", new[] { "Metric", "Today" }, new[] { new object[] { "Requests", logins.Count * 40 + audit.Count * 5 }, new object[] { "Errors", audit.Count(x => x.status == "Failed") }, new object[] { "Daily Maintenance Minutes", 12 }, new object[] { "Business Rules Run", audit.Count(x => x.category == "Business Rules") } }),
                    table("Application Size", new[] { "Item", "Today" }, Model.cubes.Select(c => new object[] { c.name + " (MB)", Math.Round(c.Data.Count * 8.0 / 1024 / 1024 * 40, 3) })),
                    table("Essbase BSO Cube Statistics", new[] { "Metric" }.Concat(bso.Select(c => c.name)), new[]
                    {
                        new object[] { "Number of Blocks" }.Concat(bso.Select(c => (object)blocks[c.name])),
                        new object[] { "Block Density %" }.Concat(bso.Select(c => (object)Math.Round(100.0 * c.Data.Count / Math.Max(1, blocks[c.name] * DenseSize(c)), 2))),
                        new object[] { "Page File Size in MB" }.Concat(bso.Select(c => (object)Math.Round(blocks[c.name] * DenseSize(c) * 8.0 / 1024 / 1024, 3)))
                    }),
                    table("Essbase ASO Cube Statistics", new[] { "Metric" }.Concat(Model.cubes.Where(c => c.cubeType != 0).Select(c => c.name)), new[]
                    {
                        new object[] { "Input Cells" }.Concat(Model.cubes.Where(c => c.cubeType != 0).Select(c => (object)c.Data.Count)),
                        new object[] { "Aggregate Views" }.Concat(Model.cubes.Where(c => c.cubeType != 0).Select(c => (object)0))
                    }),
                    table("Data Load Duration", new[] { "Rule", "Today" }, loads.Select(l => new object[] { l.rule, l.seconds })),
                    table("Business Rule Calc Time", new[] { "Rule", "Today" }, audit.Where(x => x.category == "Business Rules").Select(x => new object[] { x.artifact + " Avg Calc Time", DurationOf(x.details) })))
            };
        }

        private static double DurationOf(string details)
        {
            var m = System.Text.RegularExpressions.Regex.Match(details ?? "", @"(\d+(?:\.\d+)?)\s*s\b");
            return m.Success ? double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
        }

        private string ActivityHtml(DateTime day)
        {
            var sb = new StringBuilder($"<html><head><title>Activity Report {day:yyyy-MM-dd}</title></head><body><h1>{X(Model.AppName)} Activity Report {day:yyyy-MM-dd}</h1>");
            foreach (var t in ActivityReport(day)["sarTables"])
            {
                sb.Append("<h2>").Append(X((string)t["title"])).Append("</h2><table><tr>").Append(string.Concat(t["tableHeader"].Select(h => "<th>" + X((string)h) + "</th>"))).Append("</tr>");
                foreach (var r in t["tableRows"]) sb.Append("<tr>").Append(string.Concat(r["tableData"].Select(c => "<td>" + X((string)c["string"]) + "</td>"))).Append("</tr>");
                sb.Append("</table>");
            }
            return sb.Append("</body></html>").ToString();
        }

        // ---------------- Essbase export and block analysis ----------------

        private string SparseKey(EpmModel.Cube c, string key) { var k = key.Split('|'); return string.Join("|", c.dimensions.Select((d, i) => c.dense.Contains(d) ? null : k[i]).Where(x => x != null)); }
        private int DenseSize(EpmModel.Cube c) => c.dense.Aggregate(1, (n, d) => n * Model.GetDim(d).members.Count(m => Model.InCube(m, c) && Model.IsStored(Model.GetDim(d), m)));

        /// <summary>Level-0 export in column format: the sparse members of a block, then dense members and the value.</summary>
        private string EssbaseExportText(EpmModel.Cube c)
        {
            var sb = new StringBuilder();
            lock (_lock)
                foreach (var kv in c.Data.OrderBy(kv => SparseKey(c, kv.Key)))
                {
                    var k = kv.Key.Split('|');
                    var order = c.dimensions.Select((d, i) => (d, i)).OrderBy(x => c.dense.Contains(x.d) ? 1 : 0).Select(x => "\"" + k[x.i] + "\"");
                    sb.Append(string.Join(" ", order)).Append(' ').Append(kv.Value.ToString(CultureInfo.InvariantCulture)).Append('\n');
                }
            return sb.ToString();
        }

        /// <summary>Reads the export zip back and reports blocks, density and repeated values per sparse combination.</summary>
        private string BlockReport(string exportFile, byte[] zipBytes)
        {
            string text, cubeName;
            using (var zip = new ZipArchive(new MemoryStream(zipBytes)))
            {
                var entry = zip.Entries.First(x => x.Name.EndsWith(".txt"));
                cubeName = Path.GetFileNameWithoutExtension(entry.Name);
                using (var rd = new StreamReader(entry.Open())) text = rd.ReadToEnd();
            }
            var c = Model.GetCube(cubeName) ?? throw new InvalidOperationException("Export file does not belong to a cube of " + Model.AppName);
            int sparseCount = c.dimensions.Count(d => !c.dense.Contains(d)), denseSize = DenseSize(c);
            var cells = text.Split('\n').Where(l => l.Trim().Length > 0).Select(l => { var p = l.Split('"'); var members = p.Where((x, i) => i % 2 == 1).ToList(); return (block: string.Join(" ", members.Take(sparseCount)), value: p.Last().Trim()); }).ToList();
            var blocks = cells.GroupBy(x => x.block).Select(g => (name: g.Key, count: g.Count(), repeated: g.GroupBy(x => x.value).Where(v => v.Count() > 1).Sum(v => v.Count()))).OrderByDescending(b => b.count).ToList();
            long potential = c.dimensions.Where(d => !c.dense.Contains(d)).Aggregate(1L, (n, d) => n * Model.GetDim(d).members.Count(m => Model.InCube(m, c) && Model.IsStored(Model.GetDim(d), m)));
            var sb = new StringBuilder($"<html><head><title>Essbase Block Analysis {X(c.name)}</title></head><body><pre>\nEssbase Block Analysis Report\nApplication: {X(Model.AppName)}   Cube: {X(c.name)}   Export: {X(exportFile)}\n\n");
            sb.Append($"Dense dimensions      : {string.Join(", ", c.dense)}\nSparse dimensions     : {string.Join(", ", c.dimensions.Where(d => !c.dense.Contains(d)))}\n");
            sb.Append($"Block size (cells)    : {denseSize}\nBlock size (bytes)    : {denseSize * 8}\nExisting blocks       : {blocks.Count}\nPotential blocks      : {potential}\n");
            sb.Append($"Block ratio %         : {100.0 * blocks.Count / Math.Max(1, potential):0.00}\nAverage density %     : {100.0 * cells.Count / Math.Max(1, blocks.Count * denseSize):0.00}\nLevel-0 cells         : {cells.Count}\n\n");
            sb.Append("Sparse member combination".PadRight(48) + "Cells  Density%  Repeating values  #Mi cells\n");
            foreach (var b in blocks) sb.Append(X(b.name).PadRight(48) + b.count.ToString().PadLeft(5) + (100.0 * b.count / denseSize).ToString("0.00").PadLeft(10) + b.repeated.ToString().PadLeft(18) + (denseSize - b.count).ToString().PadLeft(11) + "\n");
            return sb.Append("</pre></body></html>\n").ToString();
        }
    }
}
