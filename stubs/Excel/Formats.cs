// Stand-in for Excel's interop assembly (Microsoft.Office.Interop.Excel), over an in-memory workbook:
// fonts, fills and borders of a range (kept per cell), and number formats: how typed text becomes a
// value and how a value is shown.
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Excel;

namespace ExcelStandIn
{
    public sealed class ExcelFont : Font
    {
        private readonly ExcelRange _range;
        internal ExcelFont(ExcelRange range) { _range = range; }

        public dynamic Bold { get => _range.GetFormat("Font.Bold", false); set => _range.SetFormat("Font.Bold", value); }
        public dynamic Italic { get => _range.GetFormat("Font.Italic", false); set => _range.SetFormat("Font.Italic", value); }
        public dynamic Size { get => _range.GetFormat("Font.Size", 11.0); set => _range.SetFormat("Font.Size", value); }
        public dynamic Name { get => _range.GetFormat("Font.Name", "Calibri"); set => _range.SetFormat("Font.Name", value); }
        public dynamic Color { get => _range.GetFormat("Font.Color", 0); set => _range.SetFormat("Font.Color", value); }
    }

    /// <summary>A fill: an OLE colour, or a palette index; ColorIndex none (or 0) removes the fill.</summary>
    public sealed class ExcelInterior : Interior
    {
        private readonly ExcelRange _range;
        internal ExcelInterior(ExcelRange range) { _range = range; }

        public dynamic Color
        {
            get => _range.GetFormat("Interior.Color", 16777215);
            set { _range.SetFormat("Interior.Color", value); _range.SetFormat("Interior.ColorIndex", null); }
        }

        public dynamic ColorIndex
        {
            get => _range.GetFormat("Interior.ColorIndex", _range.GetFormat("Interior.Color", null) == null ? -4142 : (object)null);
            set
            {
                int i = Convert.ToInt32(value);
                bool none = i == 0 || i == (int)XlColorIndex.xlColorIndexNone || i == (int)XlColorIndex.xlColorIndexAutomatic;
                _range.SetFormat("Interior.Color", null);
                _range.SetFormat("Interior.ColorIndex", none ? null : (object)i);
            }
        }
    }

    /// <summary>All the borders of a range: each cell's four edges and both diagonals.</summary>
    public sealed class ExcelBorders : Borders
    {
        private readonly ExcelRange _range;
        internal ExcelBorders(ExcelRange range) { _range = range; }

        private static readonly int[] Each = { 5, 6, ExcelBorder.Left, ExcelBorder.Top, ExcelBorder.Bottom, ExcelBorder.Right };

        public Border this[XlBordersIndex Index] => new ExcelBorder(_range, (int)Index);

        public dynamic LineStyle
        {
            get => Shared(b => b.LineStyle);
            set { foreach (int i in Each) new ExcelBorder(_range, i, true).LineStyle = value; }
        }

        public dynamic Weight
        {
            get => Shared(b => b.Weight);
            set { foreach (int i in Each) new ExcelBorder(_range, i, true).Weight = value; }
        }

        private object Shared(Func<ExcelBorder, object> get)
        {
            object first = get(new ExcelBorder(_range, Each[0], true));
            foreach (int i in Each)
                if (!Equals(first, get(new ExcelBorder(_range, i, true)))) return null;
            return first;
        }
    }

    /// <summary>One edge (xlEdgeLeft 7, Top 8, Bottom 9, Right 10; diagonals 5, 6) of the range as a whole, or of every cell.</summary>
    public sealed class ExcelBorder : Border
    {
        internal const int Left = 7, Top = 8, Bottom = 9, Right = 10;
        private readonly ExcelRange _cells;
        private readonly int _index;

        internal ExcelBorder(ExcelRange range, int index, bool everyCell = false)
        {
            _index = index;
            var a = range.A;
            _cells = everyCell ? range : new ExcelRange(range.Sheet,
                index == Left ? new Area(a.R1, a.C1, a.R2, a.C1) :
                index == Top ? new Area(a.R1, a.C1, a.R1, a.C2) :
                index == Bottom ? new Area(a.R2, a.C1, a.R2, a.C2) :
                index == Right ? new Area(a.R1, a.C2, a.R2, a.C2) : a);
        }

        public dynamic LineStyle
        {
            get => _cells.GetFormat("Border" + _index + ".LineStyle", -4142);
            set
            {
                bool none = Convert.ToInt32(value) == (int)XlLineStyle.xlLineStyleNone;
                _cells.SetFormat("Border" + _index + ".LineStyle", none ? null : value);
                if (none) _cells.SetFormat("Border" + _index + ".Weight", null);
            }
        }

        public dynamic Weight
        {
            get => _cells.GetFormat("Border" + _index + ".Weight", (int)XlBorderWeight.xlThin);
            set => _cells.SetFormat("Border" + _index + ".Weight", value);
        }
    }

    internal static class NumberFormats
    {
        private static CultureInfo Culture => CultureInfo.CurrentCulture;

        /// <summary>Text typed into a cell that Excel reads as a value: TRUE/FALSE, a number, a percentage, or a date.</summary>
        public static bool TryParseTyped(string s, out object value, out string format)
        {
            value = null;
            format = null;
            string t = s.Trim();
            if (t.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || t.Equals("FALSE", StringComparison.OrdinalIgnoreCase))
            {
                value = t.Equals("TRUE", StringComparison.OrdinalIgnoreCase);
                return true;
            }
            bool percent = t.EndsWith("%");
            if (double.TryParse(percent ? t.Substring(0, t.Length - 1) : t, NumberStyles.Float | NumberStyles.AllowThousands, Culture, out double d)
                && !double.IsNaN(d) && !double.IsInfinity(d))
            {
                value = percent ? d / 100 : d;
                if (percent) format = t.Contains(Culture.NumberFormat.NumberDecimalSeparator) ? "0.00%" : "0%";
                return true;
            }
            foreach (var (net, excel) in new[] { ("yyyy-MM-dd", "yyyy-mm-dd"), ("yyyy-MM-dd HH:mm", "yyyy-mm-dd hh:mm"),
                ("yyyy-MM-dd HH:mm:ss", "yyyy-mm-dd hh:mm:ss"), ("yyyy-MM-ddTHH:mm:ss", "yyyy-mm-dd hh:mm:ss"),
                (Culture.DateTimeFormat.ShortDatePattern, Culture.DateTimeFormat.ShortDatePattern.ToLowerInvariant()) })
            {
                if (DateTime.TryParseExact(t, net, Culture, DateTimeStyles.None, out DateTime date))
                {
                    value = date.ToOADate();
                    format = excel;
                    return true;
                }
            }
            return false;
        }

        /// <summary>The text a cell shows for its value under its number format.</summary>
        public static string Display(object value, string format)
        {
            switch (value)
            {
                case null: return "";
                case string s: return s;
                case bool b: return b ? "TRUE" : "FALSE";
                case CellError e: return e.Text;
                case double d: return Number(d, format);
                default: return Convert.ToString(value, Culture);
            }
        }

        private static string Number(double d, string format)
        {
            if (string.IsNullOrEmpty(format) || format == "@" || format.Equals("General", StringComparison.OrdinalIgnoreCase))
                return General(d);
            string f = Regex.Replace(format, @"\[[^\]]*\]|_.|\*.", m => m.Value[0] == '_' ? " " : "");
            try
            {
                // DateTime.FromOADate agrees with Excel's serials only from 61 on. Excel counts a
                // leap day in 1900 that never existed, so this stub shows serials 1 to 59 one day
                // earlier than Excel, and shows 60 as a different day.
                if (IsDate(format))
                    return d >= -657435 && d < 2958466 ? DateTime.FromOADate(d).ToString(DateFormat(f), Culture) : new string('#', 8);
                return d.ToString(f, Culture);
            }
            catch (FormatException) { return General(d); }
        }

        /// <summary>Excel's General: whole numbers as they are, others to at most 11 characters, very large or small in scientific form.</summary>
        public static string General(double d)
        {
            double abs = Math.Abs(d);
            if (d == Math.Floor(d) && abs < 1e11) return d.ToString("0", Culture);
            if (abs >= 1e11 || abs < 1e-9) return d.ToString("0.#####E+00", Culture);
            int whole = abs >= 1 ? (int)Math.Floor(Math.Log10(abs)) + 1 : 1;
            return Math.Round(d, Math.Max(0, 10 - whole)).ToString("0.##########", Culture);
        }

        public static bool IsDate(string format)
        {
            if (string.IsNullOrEmpty(format)) return false;
            string bare = Regex.Replace(format, "\"[^\"]*\"|\\[[^\\]]*\\]|\\\\.", "");
            return Regex.IsMatch(bare, "[ymdhsYMDHS]");
        }

        // Excel's date tokens in .NET's terms: m is the month unless it follows an hour or precedes
        // seconds; h is 24-hour unless AM/PM is present.
        private static string DateFormat(string f)
        {
            bool ampm = Regex.IsMatch(f, "AM/PM|A/P", RegexOptions.IgnoreCase);
            var sb = new StringBuilder();
            bool afterHour = false;
            for (int i = 0; i < f.Length;)
            {
                char ch = char.ToLowerInvariant(f[i]);
                int run = 1;
                while (i + run < f.Length && char.ToLowerInvariant(f[i + run]) == ch) run++;
                if (f[i] == '"')
                {
                    int end = f.IndexOf('"', i + 1);
                    if (end < 0) end = f.Length - 1;
                    sb.Append(f, i, end - i + 1);
                    i = end + 1;
                    continue;
                }
                if (string.Compare(f, i, "AM/PM", 0, 5, StringComparison.OrdinalIgnoreCase) == 0) { sb.Append("tt"); i += 5; continue; }
                if (string.Compare(f, i, "A/P", 0, 3, StringComparison.OrdinalIgnoreCase) == 0) { sb.Append("t"); i += 3; continue; }
                switch (ch)
                {
                    case 'y': case 'd': case 's': sb.Append(ch, run); afterHour = false; break;
                    case 'h': sb.Append(ampm ? 'h' : 'H', run); afterHour = true; break;
                    case 'm':
                        bool minutes = run <= 2 && (afterHour || Regex.IsMatch(f.Substring(i + run), @"^[^a-zA-Z]*s", RegexOptions.IgnoreCase));
                        sb.Append(minutes ? 'm' : 'M', run);
                        afterHour = false;
                        break;
                    case '\\': sb.Append(f, i, Math.Min(2, f.Length - i)); i += Math.Min(2, f.Length - i); continue;
                    default:
                        for (int k = i; k < i + run; k++) sb.Append(char.IsLetter(f[k]) ? "\\" + f[k] : f[k].ToString());
                        break;
                }
                i += run;
            }
            return sb.ToString();
        }
    }
}
