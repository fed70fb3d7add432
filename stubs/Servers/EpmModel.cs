// Stand-in for the application inside Oracle EPM Cloud (Planning and its Essbase cubes): the model loaded
// from epm-model.json, with the engine that computes cells (hierarchies, unary operators, member
// formulas, substitution variables), runs calc-script business rules, answers grid and MDX queries and
// writes the data and metadata export formats the add-in reads.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Servers
{
    public class EpmModel
    {
        public class Cube { public string name, type; public int cubeType; public List<string> dimensions, dense; [JsonIgnore] public Dictionary<string, double> Data = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase); }
        public class Mem { public string name, parent, alias, storage, op, formula, dataType, timeBalance; public bool twoPass; public List<string> planTypes; }
        public class Dim { public string name, type; public List<string> cubes; public List<Mem> members; }
        public class SubVar { public string name, value, planType; }
        public class Form { public string name, folder, planType, description; public Dictionary<string, List<string>> rows, columns; public Dictionary<string, string> pov; public List<string> rules, menus; }
        public class Prompt { public string name, promptText, dataType, dimension, defaultValue; public bool required; }
        public class Rule { public string name, planType, description, script; public List<Prompt> prompts; }
        public class JobDef { public string jobName, jobType; public Dictionary<string, string> parameters; }
        public class User { public string login, password, firstName, lastName, email; public List<string> roles; }
        public class Group { public string name, description; public List<string> members, roles; }
        public class Acl { public string name, objectName, objectType, parent, flag, accessMode; public bool isUser; }
        public class Kickout { public string dimension, member, account, amount; }
        public class Event
        {
            public string user, ip, details, action, role, modifiedBy, category, artifact, activity, property, oldValue, newValue, status, client, time;
            public int day, minutesAgo;
            public DateTime At;
        }
        public class DataLoad { public int processId, seconds, rowsLoaded, day; public string location, rule, period, category, target, source, user, time; public bool failed; public List<Kickout> kickouts; public DateTime At; }
        public class FileSeed { public string name, text; public int day; }
        public class SmartList { public string name, memberSelection; public List<List<string>> entries; }
        public class Report { public string name, planType; public List<string> rows, columns, pov; }
        public class Dashboard { public string name; public List<string> forms; }

        public JObject application;
        public List<Cube> cubes; public List<Dim> dimensions; public List<SubVar> substitutionVariables;
        public List<Form> forms; public List<Rule> rules; public List<JobDef> jobDefinitions;
        public List<string> roles; public List<User> users; public List<Group> groups; public List<Acl> acls;
        public List<Event> logins, invalidLogins, roleAudit, auditEvents, sessions;
        public List<DataLoad> dataLoads; public List<Event> backups; public List<FileSeed> files;
        public List<SmartList> smartLists; public List<Report> reports; public List<Dashboard> dashboards;
        public Dictionary<string, Dictionary<string, double?[]>> cells;

        public static readonly string[] Months = { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };
        public string AppName => (string)application["name"];
        private Dictionary<string, (Dim dim, Mem mem)> _index;

        public static EpmModel Load(string path)
        {
            var m = JsonConvert.DeserializeObject<EpmModel>(File.ReadAllText(path));
            DateTime today = DateTime.UtcNow.Date;
            foreach (var e in m.logins.Concat(m.invalidLogins).Concat(m.roleAudit).Concat(m.auditEvents).Concat(m.backups))
                e.At = today.AddDays(e.day) + (e.time == null ? TimeSpan.Zero : TimeSpan.Parse(e.time));
            foreach (var e in m.sessions) e.At = DateTime.UtcNow.AddMinutes(-e.minutesAgo);
            foreach (var d in m.dataLoads) d.At = today.AddDays(d.day) + TimeSpan.Parse(d.time);
            m.Reindex();
            // Rows of the data file hold the cube's members except Period, then twelve monthly values.
            foreach (var c in m.cubes)
                if (m.cells.TryGetValue(c.name, out var rows))
                    foreach (var r in rows)
                        for (int i = 0; i < 12; i++)
                            if (r.Value[i].HasValue) c.Data[r.Key + "|" + Months[i]] = r.Value[i].Value;
            return m;
        }

        public void Reindex()
        {
            _index = new Dictionary<string, (Dim, Mem)>(StringComparer.OrdinalIgnoreCase);
            foreach (var d in dimensions) { _index[d.name] = (d, null); foreach (var mm in d.members) _index[mm.name] = (d, mm); }
        }

        public Cube GetCube(string name) => cubes.FirstOrDefault(c => c.name.Equals(name, StringComparison.OrdinalIgnoreCase));
        public Dim GetDim(string name) => dimensions.FirstOrDefault(d => d.name.Equals(name, StringComparison.OrdinalIgnoreCase));
        public Dim DimOf(string member) => member != null && _index.TryGetValue(member, out var x) ? x.dim : null;
        public Mem Find(string member) => member != null && _index.TryGetValue(member, out var x) ? x.mem : null;
        public string Canon(string member) => Find(member)?.name ?? DimOf(member)?.name ?? member;
        public bool InCube(Mem m, Cube c) => m == null || m.planTypes == null || m.planTypes.Contains(c.name);
        public List<Mem> Children(Dim d, string member, Cube c = null) =>
            d.members.Where(x => x.parent.Equals(member, StringComparison.OrdinalIgnoreCase) && (c == null || InCube(x, c))).ToList();
        public List<string> Descendants(Dim d, string member, Cube c = null)
        {
            var result = new List<string>();
            foreach (var k in Children(d, member, c)) { result.Add(k.name); result.AddRange(Descendants(d, k.name, c)); }
            return result;
        }
        public List<string> Level0(Dim d, string member, Cube c = null)
        {
            var kids = Children(d, member, c);
            return kids.Count == 0 ? new List<string> { Canon(member) } : kids.SelectMany(k => Level0(d, k.name, c)).ToList();
        }
        public bool IsStored(Dim d, Mem m) => m != null && m.formula == null && Children(d, m.name).Count == 0;

        public string VarValue(string name, string planType)
        {
            var v = substitutionVariables.FirstOrDefault(s => s.name.Equals(name, StringComparison.OrdinalIgnoreCase) && s.planType == planType)
                 ?? substitutionVariables.FirstOrDefault(s => s.name.Equals(name, StringComparison.OrdinalIgnoreCase) && s.planType == "ALL");
            return v?.value;
        }

        /// <summary>Replaces &amp;Var with its value (cube-level first, then ALL) and {Prompt} with the runtime prompt value.</summary>
        public string Subst(string text, string cube, IDictionary<string, string> prompts = null)
        {
            text = Regex.Replace(text, @"&([A-Za-z_]\w*)", m => VarValue(m.Groups[1].Value, cube) ?? throw new ArgumentException("Unknown substitution variable &" + m.Groups[1].Value));
            if (prompts != null) text = Regex.Replace(text, @"\{([A-Za-z_]\w*)\}", m => prompts.TryGetValue(m.Groups[1].Value, out var v) ? v : m.Value);
            return text;
        }

        // ---------------- cell values ----------------

        public string[] RootCoord(Cube c) => c.dimensions.ToArray();
        public static string Key(string[] coord) => string.Join("|", coord);

        /// <summary>Member formulas first (dynamic calc), then consolidation of children with their unary operators, then stored cells.</summary>
        public double? Value(Cube c, string[] coord)
        {
            for (int i = 0; i < coord.Length; i++)
            {
                var m = Find(coord[i]);
                if (m?.formula != null) return Eval(Subst(m.formula, c.name), c, coord);
            }
            for (int i = 0; i < coord.Length; i++)
            {
                var kids = Children(GetDim(c.dimensions[i]), coord[i], c);
                if (kids.Count == 0) continue;
                // Balance accounts (time balance First/Last/Average) do not add up over time periods.
                string tb = GetDim(c.dimensions[i]).type == "Time" ? coord.Select(Find).FirstOrDefault(x => x?.timeBalance != null)?.timeBalance : null;
                if (tb != null)
                {
                    var vals = kids.Select(k => { var cc = (string[])coord.Clone(); cc[i] = k.name; return Value(c, cc); }).Where(v => v.HasValue).Select(v => v.Value).ToList();
                    return vals.Count == 0 ? (double?)null : tb == "First" ? vals.First() : tb == "Last" ? vals.Last() : vals.Average();
                }
                double? sum = null;
                foreach (var k in kids)
                {
                    if (k.op == "~") continue;
                    var cc = (string[])coord.Clone(); cc[i] = k.name;
                    var v = Value(c, cc);
                    // Only "~" and "-" change consolidation here; every other operator, including
                    // "*", "/", "%" and "^", adds the child. In Essbase, "*", "/" and "%"
                    // multiply, divide or take a percentage of the running total, and a "^" child
                    // is left out of every consolidation.
                    if (v.HasValue) sum = (sum ?? 0) + (k.op == "-" ? -v.Value : v.Value);
                }
                return sum;
            }
            return c.Data.TryGetValue(Key(coord), out var d) ? d : (double?)null;
        }

        /// <summary>Sets coordinates in coord from members (each into its own dimension's slot); false if one is not in the cube.</summary>
        public bool Place(Cube c, string[] coord, IEnumerable<string> members)
        {
            foreach (var raw in members)
            {
                var name = raw.Trim().Trim('"', '[', ']');
                int i = c.dimensions.FindIndex(x => x.Equals(DimOf(name)?.name, StringComparison.OrdinalIgnoreCase));
                if (i < 0) return false;
                coord[i] = Canon(name);
            }
            return true;
        }

        // Essbase arithmetic over #Missing: + and - treat a missing side as 0 unless both are missing; * and / give #Missing.
        public double? Eval(string expr, Cube c, string[] coord)
        {
            // Only numbers, member names, "->" references, the four arithmetic signs and
            // parentheses are read here; the pattern skips the "@" of a calc function and IF is
            // taken as a member name, so a member formula using @functions or IF fails with
            // "Unknown member in formula" instead of being calculated as Essbase would.
            var toks = Regex.Matches(expr, @"\d+(?:\.\d+)?|""[^""]*""|[A-Za-z_][\w.]*|->|[-+*/()]").Cast<Match>().Select(m => m.Value).ToList();
            int p = 0;
            Func<double?> expr0 = null;
            Func<double?> factor = null;
            factor = () =>
            {
                string t = toks[p++];
                if (t == "(") { var v = expr0(); p++; return v; }
                if (t == "-") { var v = factor(); return -v; }
                if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double n)) return n;
                var refs = new List<string> { t };
                while (p < toks.Count && toks[p] == "->") { p++; refs.Add(toks[p++]); }
                var cc = (string[])coord.Clone();
                if (!Place(c, cc, refs)) throw new ArgumentException("Unknown member in formula: " + string.Join("->", refs));
                return Value(c, cc);
            };
            Func<double?> term = () =>
            {
                var v = factor();
                while (p < toks.Count && (toks[p] == "*" || toks[p] == "/"))
                {
                    bool mul = toks[p++] == "*"; var r = factor();
                    v = v == null || r == null ? null : mul ? v * r : (r == 0 ? null : v / r);
                }
                return v;
            };
            expr0 = () =>
            {
                var v = term();
                while (p < toks.Count && (toks[p] == "+" || toks[p] == "-"))
                {
                    bool add = toks[p++] == "+"; var r = term();
                    v = v == null && r == null ? null : (v ?? 0) + (add ? 1 : -1) * (r ?? 0);
                }
                return v;
            };
            return expr0();
        }

        // ---------------- business rules (calc script subset) ----------------

        /// <summary>
        /// Runs FIX/ENDFIX, "Member" = expression;, DATACOPY a TO b;, CLEARDATA m; (SET, AGG and CALC lines are accepted:
        /// upper levels are always computed on read). Returns the number of cells written or cleared.
        /// </summary>
        public int RunScript(Cube c, string script, IDictionary<string, string> prompts)
        {
            string s = Regex.Replace(Subst(script, c.name, prompts), @"/\*.*?\*/", "", RegexOptions.Singleline);
            var fixes = new Stack<Dictionary<int, List<string>>>();
            fixes.Push(new Dictionary<int, List<string>>());
            int changed = 0, pos = 0;
            while (pos < s.Length)
            {
                if (char.IsWhiteSpace(s[pos])) { pos++; continue; }
                string rest = s.Substring(pos);
                Match m;
                if ((m = Regex.Match(rest, @"^FIX\s*\(", RegexOptions.IgnoreCase)).Success)
                {
                    int close = MatchParen(s, pos + m.Length - 1);
                    var fix = new Dictionary<int, List<string>>(fixes.Peek());
                    foreach (var grp in ExpandList(c, s.Substring(pos + m.Length, close - pos - m.Length)).GroupBy(x => c.dimensions.FindIndex(d => d == DimOf(x)?.name)))
                    {
                        if (grp.Key < 0) throw new ArgumentException("Member not in cube " + c.name + ": " + grp.First());
                        fix[grp.Key] = grp.SelectMany(x => Level0(GetDim(c.dimensions[grp.Key]), x, c)).Distinct().ToList();
                    }
                    fixes.Push(fix); pos = close + 1;
                }
                else if ((m = Regex.Match(rest, @"^ENDFIX", RegexOptions.IgnoreCase)).Success) { fixes.Pop(); pos += m.Length; }
                else if ((m = Regex.Match(rest, @"^DATACOPY\s+(""[^""]+""|\S+)\s+TO\s+(""[^""]+""|\S+?)\s*;", RegexOptions.IgnoreCase)).Success)
                {
                    string from = Canon(m.Groups[1].Value.Trim('"')), to = Canon(m.Groups[2].Value.Trim('"'));
                    int i = c.dimensions.IndexOf(DimOf(from)?.name ?? "");
                    if (i < 0 || DimOf(to)?.name != c.dimensions[i]) throw new ArgumentException("DATACOPY members must share a dimension of " + c.name);
                    foreach (var kv in c.Data.ToList())
                    {
                        var coord = kv.Key.Split('|');
                        if (!coord[i].Equals(from, StringComparison.OrdinalIgnoreCase) || !InFix(fixes.Peek(), coord, i)) continue;
                        coord[i] = to; c.Data[Key(coord)] = kv.Value; changed++;
                    }
                    pos += m.Length;
                }
                else if ((m = Regex.Match(rest, @"^CLEARDATA\s+(.+?);", RegexOptions.IgnoreCase | RegexOptions.Singleline)).Success)
                {
                    var targets = ExpandList(c, m.Groups[1].Value).ToList();
                    foreach (var kv in c.Data.ToList())
                    {
                        var coord = kv.Key.Split('|');
                        bool hit = targets.All(t => { int i = c.dimensions.IndexOf(DimOf(t).name); return Level0(GetDim(c.dimensions[i]), t, c).Contains(coord[i], StringComparer.OrdinalIgnoreCase); });
                        if (hit && InFix(fixes.Peek(), coord, -1)) { c.Data.Remove(kv.Key); changed++; }
                    }
                    pos += m.Length;
                }
                else if ((m = Regex.Match(rest, @"^(""[^""]+""|[A-Za-z_]\w*)\s*=\s*([^;]+);")).Success && Find(m.Groups[1].Value.Trim('"')) != null)
                {
                    string target = Canon(m.Groups[1].Value.Trim('"'));
                    int ti = c.dimensions.IndexOf(DimOf(target).name);
                    var axes = c.dimensions.Select((d, i) => i == ti ? new List<string> { target }
                        : fixes.Peek().TryGetValue(i, out var l) ? l : Level0(GetDim(d), d, c)).ToList();
                    foreach (var coord in Cartesian(axes))
                    {
                        var v = Eval(m.Groups[2].Value, c, coord);
                        string k = Key(coord);
                        // An assigned result is rounded to two decimals before it is stored,
                        // unlike Essbase, which keeps the full double value that a calc script
                        // assignment produces.
                        if (v.HasValue) c.Data[k] = Math.Round(v.Value, 2); else c.Data.Remove(k);
                        changed++;
                    }
                    pos += m.Length;
                }
                else if ((m = Regex.Match(rest, @"^(SET|AGG|CALC)\b[^;]*;", RegexOptions.IgnoreCase)).Success) pos += m.Length;
                else throw new ArgumentException("Calc script syntax error near: " + rest.Split('\n')[0]);
            }
            return changed;
        }

        private bool InFix(Dictionary<int, List<string>> fix, string[] coord, int skip) =>
            fix.All(f => f.Key == skip || f.Value.Contains(coord[f.Key], StringComparer.OrdinalIgnoreCase));

        private static int MatchParen(string s, int open)
        {
            for (int depth = 0, i = open; i < s.Length; i++)
            {
                if (s[i] == '(') depth++;
                else if (s[i] == ')' && --depth == 0) return i;
            }
            throw new ArgumentException("Unbalanced parentheses in calc script");
        }

        /// <summary>Member list of FIX/CLEARDATA: names, @RELATIVE(m, 0), @CHILDREN(m), @DESCENDANTS(m), @IDESCENDANTS(m).</summary>
        private IEnumerable<string> ExpandList(Cube c, string list)
        {
            foreach (var item in SplitTop(list))
            {
                var f = Regex.Match(item, @"^@(\w+)\s*\(\s*""?([^"",)]+)""?\s*(?:,\s*(\d+))?\s*\)$");
                if (!f.Success) { var n = item.Trim('"'); if (DimOf(n) == null) throw new ArgumentException("Unknown member " + n); yield return Canon(n); continue; }
                var d = DimOf(f.Groups[2].Value) ?? throw new ArgumentException("Unknown member " + f.Groups[2].Value);
                string fn = f.Groups[1].Value.ToUpperInvariant(), mbr = Canon(f.Groups[2].Value);
                // The optional number after the member in @RELATIVE is captured but never used, so
                // @RELATIVE always gives the level-0 members here. In Essbase that number chooses
                // the result: a positive number asks for a generation, and zero or a negative
                // number asks for a level.
                IEnumerable<string> res = fn == "RELATIVE" ? Level0(d, mbr, c) : fn == "CHILDREN" ? Children(d, mbr, c).Select(x => x.name)
                    : fn == "DESCENDANTS" ? Descendants(d, mbr, c) : fn == "IDESCENDANTS" ? new[] { mbr }.Concat(Descendants(d, mbr, c))
                    : throw new ArgumentException("Unsupported function @" + fn);
                foreach (var r in res) yield return r;
            }
        }

        public static List<string> SplitTop(string list)
        {
            var parts = new List<string>(); int depth = 0; var sb = new StringBuilder(); bool q = false;
            foreach (char ch in list)
            {
                if (ch == '"') q = !q;
                if (!q && (ch == '(' || ch == '{')) depth++;
                if (!q && (ch == ')' || ch == '}')) depth--;
                if (ch == ',' && depth == 0 && !q) { parts.Add(sb.ToString().Trim()); sb.Clear(); } else sb.Append(ch);
            }
            if (sb.ToString().Trim().Length > 0) parts.Add(sb.ToString().Trim());
            return parts;
        }

        public static IEnumerable<string[]> Cartesian(List<List<string>> axes)
        {
            IEnumerable<string[]> acc = new[] { new string[0] };
            foreach (var axis in axes) { var a = axis; acc = acc.SelectMany(prefix => a.Select(x => prefix.Concat(new[] { x }).ToArray())); }
            return acc;
        }

        // ---------------- grids (exportdataslice, MDX, form open) ----------------

        /// <summary>
        /// Builds the exportdataslice reply: pov, column header layers and rows of {headers, data}. Each axis is a
        /// list of tuples; a tuple is a list of member names. Missing cells read "#Missing".
        /// </summary>
        public JObject Grid(Cube c, List<string> pov, List<List<string>> cols, List<List<string>> rows, bool suppressRows)
        {
            var baseCoord = RootCoord(c);
            if (!Place(c, baseCoord, pov)) throw new ArgumentException("POV member not in cube " + c.name + ": " + string.Join(", ", pov));
            var result = new JObject { ["pov"] = new JArray(pov.Select(Canon)) };
            int layers = cols.Count == 0 ? 0 : cols.Max(t => t.Count);
            result["columns"] = new JArray(Enumerable.Range(0, layers).Select(l => new JArray(cols.Select(t => l < t.Count ? Canon(t[l]) : ""))));
            var outRows = new JArray();
            foreach (var r in rows.Count == 0 ? new List<List<string>> { new List<string>() } : rows)
            {
                var data = new JArray(); bool any = false;
                foreach (var col in cols.Count == 0 ? new List<List<string>> { new List<string>() } : cols)
                {
                    var coord = (string[])baseCoord.Clone();
                    if (!Place(c, coord, r.Concat(col))) throw new ArgumentException("Member not in cube " + c.name + ": " + string.Join(", ", r.Concat(col)));
                    var v = Value(c, coord);
                    any |= v.HasValue;
                    data.Add(v.HasValue ? (JToken)Math.Round(v.Value, 2) : "#Missing");
                }
                if (suppressRows && !any) continue;
                outRows.Add(new JObject { ["headers"] = new JArray(r.Select(Canon)), ["data"] = data });
            }
            result["rows"] = outRows;
            return result;
        }

        /// <summary>
        /// A gridDefinition axis: segments {dimensions, members:[[...]...]} (tuples cross within a segment; segments over the same
        /// dimensions are joined, over different ones crossed), or a flat list of member names grouped by dimension and crossed.
        /// </summary>
        public List<List<string>> Segment(JToken seg, string cube)
        {
            if (seg == null) return new List<List<string>>();
            if (seg is JObject one) seg = new JArray(one);
            var bySig = new Dictionary<string, List<List<string>>>();
            var flat = new List<string>();
            foreach (var item in (JArray)seg)
            {
                if (item.Type == JTokenType.String) { flat.Add(Subst((string)item, cube)); continue; }
                var lists = ((JArray)item["members"] ?? new JArray()).Select(ms => (ms.Type == JTokenType.Array ? ms.Select(x => (string)x) : new[] { (string)ms }).Select(x => Subst(x, cube)).ToList()).ToList();
                if (item["dimensions"] == null) { flat.AddRange(lists.SelectMany(x => x)); continue; }
                string sig = string.Join(",", item["dimensions"]);
                if (!bySig.ContainsKey(sig)) bySig[sig] = new List<List<string>>();
                bySig[sig].AddRange(Cartesian(lists).Select(t => t.ToList()));
            }
            foreach (var g in flat.GroupBy(x => DimOf(x)?.name ?? x)) bySig["=" + g.Key] = g.Select(x => new List<string> { x }).ToList();
            if (bySig.Count == 0) return new List<List<string>>();
            IEnumerable<List<string>> acc = new[] { new List<string>() };
            foreach (var g in bySig.Values) { var gg = g; acc = acc.SelectMany(a => gg.Select(t => a.Concat(t).ToList())); }
            return acc.ToList();
        }

        /// <summary>SELECT set ON COLUMNS, set ON ROWS FROM app.cube [WHERE (tuple)]; sets hold members, m.Children, Dim.Members, Descendants(m), CrossJoin(a, b).</summary>
        public JObject Mdx(Cube c, string mdx)
        {
            var m = Regex.Match(Subst(mdx.Replace("[&", "&"), c.name), @"SELECT\s+(.+?)\s+ON\s+(?:COLUMNS|0)\s*(?:,\s*(.+?)\s+ON\s+(?:ROWS|1))?\s+FROM\s+\S+?(?:\s+WHERE\s*\((.*)\))?\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!m.Success) throw new ArgumentException("Invalid MDX: expected SELECT ... ON COLUMNS[, ... ON ROWS] FROM ... [WHERE (...)]");
            var pov = m.Groups[3].Success ? SplitTop(m.Groups[3].Value).Select(x => MdxName(x)).ToList() : new List<string>();
            bool nonEmpty = Regex.IsMatch(m.Groups[2].Value, @"^\s*NON\s+EMPTY", RegexOptions.IgnoreCase);
            return Grid(c, pov, MdxSet(c, m.Groups[1].Value), m.Groups[2].Success ? MdxSet(c, m.Groups[2].Value) : new List<List<string>>(), nonEmpty);
        }

        private string MdxName(string x)
        {
            var parts = Regex.Matches(x, @"\[([^\]]+)\]|([A-Za-z_][\w]*)").Cast<Match>().Select(p => p.Groups[1].Success ? p.Groups[1].Value : p.Groups[2].Value).ToList();
            var n = parts.LastOrDefault() ?? x.Trim();
            if (DimOf(n) == null) throw new ArgumentException("Unknown member in MDX: " + x.Trim());
            return n;
        }

        private List<List<string>> MdxSet(Cube c, string set)
        {
            set = Regex.Replace(set.Trim(), @"^NON\s+EMPTY\s+", "", RegexOptions.IgnoreCase).Trim();
            var cj = Regex.Match(set, @"^CrossJoin\s*\((.*)\)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (cj.Success)
            {
                var halves = SplitTop(cj.Groups[1].Value);
                return MdxSet(c, halves[0]).SelectMany(a => MdxSet(c, halves[1]).Select(b => a.Concat(b).ToList())).ToList();
            }
            if (set.StartsWith("{") && set.EndsWith("}")) set = set.Substring(1, set.Length - 2);
            var result = new List<List<string>>();
            foreach (var item in SplitTop(set))
            {
                var it = item.Trim();
                Match f;
                if (it.StartsWith("(")) result.Add(SplitTop(it.Trim('(', ')')).Select(x => MdxName(x)).ToList());
                else if ((f = Regex.Match(it, @"^Descendants\s*\((.+)\)$", RegexOptions.IgnoreCase)).Success)
                { var n = MdxName(SplitTop(f.Groups[1].Value)[0]); result.AddRange(new[] { n }.Concat(Descendants(DimOf(n), Canon(n), c)).Select(x => new List<string> { x })); }
                else if (Regex.IsMatch(it, @"\.Children$", RegexOptions.IgnoreCase))
                { var n = MdxName(it.Substring(0, it.Length - 9)); result.AddRange(Children(DimOf(n), Canon(n), c).Select(x => new List<string> { x.name })); }
                else if (Regex.IsMatch(it, @"\.Members$", RegexOptions.IgnoreCase))
                { var d = DimOf(MdxName(it.Substring(0, it.Length - 8))); result.AddRange(d.members.Where(x => InCube(x, c)).Select(x => new List<string> { x.name })); }
                else result.Add(new List<string> { MdxName(it) });
            }
            return result;
        }

        // ---------------- export / import formats ----------------

        /// <summary>Planning export format: Account, one column per month, "Point-of-View" (the other dimensions in cube order), cube name.</summary>
        public string ExportCsv(Cube c)
        {
            int ai = c.dimensions.IndexOf("Account"), pi = c.dimensions.IndexOf("Period");
            var sb = new StringBuilder("Account," + string.Join(",", Months) + ",Point-of-View,Data Load Cube Name\n");
            foreach (var g in c.Data.GroupBy(kv => { var k = kv.Key.Split('|'); k[pi] = ""; return Key(k); }).OrderBy(g => g.Key))
            {
                var k = g.Key.Split('|');
                var pov = k.Where((x, i) => i != ai && i != pi);
                var byMonth = g.ToDictionary(kv => kv.Key.Split('|')[pi], kv => kv.Value, StringComparer.OrdinalIgnoreCase);
                sb.Append(k[ai]).Append(',')
                  .Append(string.Join(",", Months.Select(mo => byMonth.TryGetValue(mo, out var v) ? v.ToString(CultureInfo.InvariantCulture) : "")))
                  .Append(",\"").Append(string.Join(",", pov)).Append("\",").Append(c.name).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>Loads a file in the export format into the cube; rows naming unknown members are returned as kickouts.</summary>
        public (int loaded, List<Kickout> kickouts, string period) ImportCsv(Cube c, string csv)
        {
            var lines = csv.Replace("\r", "").Split('\n').Where(l => l.Trim().Length > 0).ToList();
            var head = SplitTop(lines[0]).Select(h => h.Trim('"')).ToList();
            int acc = head.IndexOf("Account"), povCol = head.IndexOf("Point-of-View");
            var povDims = c.dimensions.Where(d => d != "Account" && d != "Period").ToList();
            int loaded = 0; var kick = new List<Kickout>();
            string year = lines.Count > 1 ? SplitTop(lines[1]).Select(x => x.Trim('"')).ElementAtOrDefault(povCol)?.Split(',').FirstOrDefault(x => DimOf(x.Trim())?.type == "Year") : null;
            string period = head.FirstOrDefault(h => Months.Contains(h)) + "-" + (year == null ? DateTime.UtcNow.ToString("yy") : year.Trim().Substring(year.Trim().Length - 2));
            foreach (var line in lines.Skip(1))
            {
                var f = SplitTop(line).Select(x => x.Trim('"')).ToList();
                var pov = f[povCol].Split(',').Select(x => x.Trim()).ToList();
                var bad = new[] { f[acc] }.Concat(pov).FirstOrDefault(x => DimOf(x) == null || !IsStored(DimOf(x), Find(x)));
                if (bad != null || pov.Count != povDims.Count)
                {
                    for (int i = 0; i < head.Count; i++)
                        if (i != acc && i != povCol && Months.Contains(head[i]) && f[i].Length > 0)
                            kick.Add(new Kickout { dimension = DimOf(bad)?.name ?? "Entity", member = bad ?? f[povCol], account = f[acc], amount = f[i] });
                    continue;
                }
                for (int i = 0; i < head.Count; i++)
                {
                    if (!Months.Contains(head[i]) || !double.TryParse(f[i], NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) continue;
                    var coord = RootCoord(c);
                    Place(c, coord, new[] { f[acc], head[i] }.Concat(pov));
                    c.Data[Key(coord)] = v; loaded++;
                }
            }
            return (loaded, kick, period);
        }

        /// <summary>Metadata export CSV of one dimension: member, parent, alias, storage, two pass, data type, formula, one column per plan type.</summary>
        public string DimensionCsv(Dim d)
        {
            var sb = new StringBuilder(d.name + ",Parent,Alias: Default,Data Storage,Two Pass Calculation,Data Type,Formula,Consolidation Operator");
            foreach (var c in d.cubes) sb.Append(",Plan Type (" + c + ")");
            sb.Append('\n');
            foreach (var m in d.members)
            {
                sb.Append(string.Join(",", m.name, m.parent, Csv(m.alias), m.storage, m.twoPass ? "true" : "false", m.dataType ?? "Unspecified", Csv(m.formula), m.op ?? "+"));
                foreach (var c in d.cubes) sb.Append(',').Append(m.planTypes == null || m.planTypes.Contains(c) ? "true" : "false");
                sb.Append('\n');
            }
            return sb.ToString();
        }

        public static string Csv(string s) => s == null ? "" : s.IndexOfAny(new[] { ',', '"' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;

        public string VariablesXml() =>
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<variables>\n" + string.Concat(substitutionVariables.Select(v =>
                $"  <variable name=\"{X(v.name)}\" planType=\"{X(v.planType)}\">\n    <value>{X(v.value)}</value>\n  </variable>\n")) + "</variables>\n";

        public static string X(string s) => System.Security.SecurityElement.Escape(s ?? "");

        public JObject MemberJson(Dim d, Mem m) => new JObject
        {
            ["name"] = m.name, ["dimName"] = d.name, ["parentName"] = m.parent, ["alias"] = m.alias, ["dataStorage"] = m.storage,
            ["dataType"] = m.dataType ?? "Unspecified", ["formula"] = m.formula, ["twoPassCalc"] = m.twoPass, ["consolidation"] = m.op ?? "+",
            ["planTypes"] = new JArray(m.planTypes ?? d.cubes), ["children"] = new JArray(Children(d, m.name).Select(k => k.name))
        };
    }
}
