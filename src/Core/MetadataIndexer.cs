/*
 * Builds an in-memory list of dimension members and their aliases from CSV files packed in a zip,
 * and matches user terms against that list. BuildIndexFromZip clears the static list and dimension
 * set, empties the cache folder, and extracts the zip there. It then parses every CSV in the
 * folder. FindMemberForLLM reads the same static list, so it returns an empty string until a build
 * has filled it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Captain_EPM_Addin.Core
{
    public class MetadataItem
    {
        public string Member { get; set; }
        public string Alias { get; set; }
        public string Dimension { get; set; }
    }

    public class MetadataIndexer
    {
        /// <summary>
        /// Static, so it is shared by every instance and replaced as a whole by each build.
        /// </summary>
        public static List<MetadataItem> SearchIndex = new List<MetadataItem>();
        public static HashSet<string> AppDimensions = new HashSet<string>();
        private string _localCachePath;

        public MetadataIndexer()
        {
            _localCachePath = AppPathManager.GetGlobalCacheDir("MetadataIndex");
        }

        public void BuildIndexFromZip(string zipFilePath)
        {
            SearchIndex.Clear();
            AppDimensions.Clear();

            try
            {
                // Stale files are removed first because ExtractToDirectory throws when a target
                // file already exists.
                foreach (var file in Directory.GetFiles(_localCachePath))
                    File.Delete(file);
            }
            catch { }

            // If extraction throws, parsing still goes on over whatever CSVs are in the folder.
            try { ZipFile.ExtractToDirectory(zipFilePath, _localCachePath); }
            catch { }

            foreach (string file in Directory.GetFiles(_localCachePath, "*.csv"))
            {
                string fileNameWithoutExt = Path.GetFileNameWithoutExtension(file);
                string dimensionName = fileNameWithoutExt;

                // Example: "Plan1_Entity.csv" gives "Entity", and "Account.csv" keeps "Account".
                if (fileNameWithoutExt.Contains("_"))
                    dimensionName = fileNameWithoutExt.Split('_').Last();

                if (!string.IsNullOrEmpty(dimensionName))
                    AppDimensions.Add(dimensionName);

                ParseCsvFile(file, dimensionName);
            }
        }

        private void ParseCsvFile(string path, string dimension)
        {
            try
            {
                var lines = File.ReadAllLines(path);
                // An empty file, or one with only a header row, adds nothing.
                if (lines.Length < 2) return;

                var headers = ParseCsvLine(lines[0]);
                // The member always comes from the first column; for the alias, the last header
                // containing "alias" (any case) wins.
                int memberIndex = 0;
                int aliasIndex = -1;

                for (int i = 0; i < headers.Count; i++)
                {
                    string h = headers[i].ToLower().Trim();
                    if (h.Contains("alias")) aliasIndex = i;
                }

                for (int i = 1; i < lines.Length; i++)
                {
                    var cols = ParseCsvLine(lines[i]);
                    if (cols.Count <= memberIndex) continue;

                    string member = cols[memberIndex];
                    // Short rows get an empty alias, so Alias is never null for indexed items.
                    string alias = (aliasIndex != -1 && cols.Count > aliasIndex) ? cols[aliasIndex] : "";

                    if (!string.IsNullOrWhiteSpace(member))
                    {
                        SearchIndex.Add(new MetadataItem { Member = member, Alias = alias, Dimension = dimension });
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Commas inside double quotes stay in the field; the quotes themselves are dropped.
        /// Example: "x, y",z yields [x, y] and [z].
        /// </summary>
        private List<string> ParseCsvLine(string line)
        {
            var result = new List<string>();
            bool inQuotes = false;
            string current = "";
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '\"') inQuotes = !inQuotes;
                else if (c == ',' && !inQuotes)
                {
                    result.Add(current.Trim());
                    current = "";
                }
                else current += c;
            }
            // The last field is added after the loop, so an empty line yields one empty field.
            result.Add(current.Trim());
            return result;
        }

        /// <summary>
        /// The term is lowercased and trimmed, then checked for an exact member or alias match. If
        /// none is found, the first alias containing the term is used. Example: "net income"
        /// against alias "Net Income" of member A1000 in Account returns "'net income' -&gt;
        /// Member: 'A1000' (Dim: Account)".
        /// </summary>
        public static string FindMemberForLLM(string userTerm)
        {
            if (SearchIndex.Count == 0) return "";
            string cleanTerm = userTerm.ToLower().Trim();
            var match = SearchIndex.FirstOrDefault(x =>
                x.Member.ToLower() == cleanTerm || x.Alias.ToLower() == cleanTerm);

            if (match == null)
                match = SearchIndex.FirstOrDefault(x => x.Alias.ToLower().Contains(cleanTerm));

            if (match != null)
                return $"'{userTerm}' -> Member: '{match.Member}' (Dim: {match.Dimension})";

            return "";
        }
    }
}
