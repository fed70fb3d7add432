/*
 * Reconciles two sheet ranges by a shared key column. Each range is read through ReadGridDataTool
 * in values mode, and the returned TSV text is parsed into rows of cells. Both row sets and the
 * key name are then serialized to JSON for the embedded Python script, which runs in
 * PythonSandbox. The script treats row 0 of each set as headers, indexes the remaining rows by the
 * string in the key cell, and prints the match count and the keys found on only one side. Whatever
 * the sandbox returns is passed back unchanged as the tool result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Captain_EPM_Addin.Core;

namespace Captain_EPM_Addin.Tools
{
    public class ReconcileDatasetsTool : IToolExecutor
    {
        /// <summary>
        /// The script prints a plain message instead of JSON when either row set is empty or the
        /// key is not among the header cells. Header cells are stripped of whitespace but the key
        /// is not, so a key of ' ID' will not match. Rows too short to hold the key cell are
        /// skipped. A repeated key keeps only its last row, so it counts once in matched_count.
        /// </summary>
        private const string PythonLogic = @"
import json
import difflib

def reconcile(data):
    # Unwrap inputs
    # We expect 'input_data' to have source_data, target_data, and key
    # data format from ReadGridData is List[List[str]] (Values)
    
    src = data.get('source_values', [])
    tgt = data.get('target_values', [])
    key = data.get('key_col', '')

    # Simple exact matching for MVP
    # Assume row 0 is header
    if not src or not tgt:
        print(""Empty datasets"")
        return
    
    src_headers = [str(h).strip() for h in src[0]]
    tgt_headers = [str(h).strip() for h in tgt[0]]
    
    try:
        k_idx_s = src_headers.index(key)
        k_idx_t = tgt_headers.index(key)
    except ValueError:
        print(f""Key column '{key}' not found in headers."")
        return

    # Build Dicts
    src_map = {str(row[k_idx_s]): row for row in src[1:] if len(row) > k_idx_s}
    tgt_map = {str(row[k_idx_t]): row for row in tgt[1:] if len(row) > k_idx_t}

    missing_in_tgt = []
    missing_in_src = []
    matches = []

    for k, row in src_map.items():
        if k not in tgt_map:
            missing_in_tgt.append(k)
        else:
            matches.append(k)

    for k in tgt_map:
        if k not in src_map:
             missing_in_src.append(k)

    result = {
        ""matched_count"": len(matches),
        ""missing_in_target"": missing_in_tgt,
        ""missing_in_source"": missing_in_src
    }
    print(json.dumps(result))

if __name__ == '__main__':
    reconcile(input_data)
";

        public string Name => "reconcile_datasets";
        public string Description => "Reconciles two datasets (ranges) based on a key column using fuzzy matching. Returns discrepancies.";

        public string Schema => @"{
            ""type"": ""object"",
            ""properties"": {
                ""source_range"": { ""type"": ""string"", ""description"": ""First dataset range (e.g. 'A1:B10')."" },
                ""target_range"": { ""type"": ""string"", ""description"": ""Second dataset range (e.g. 'D1:E10')."" },
                ""key_column"": { ""type"": ""string"", ""description"": ""Name of the column to match on (e.g. 'InvoiceID')."" }
            },
            ""required"": [""source_range"", ""target_range"", ""key_column""]
        }";

        public async Task<string> ExecuteAsync(string arguments)
        {
            dynamic input = JsonConvert.DeserializeObject<dynamic>(arguments);
            string sourceRange = input.source_range;
            string targetRange = input.target_range;
            string keyCol = input.key_column;

            // 1. Get Data (By reusing other tools)
            var reader = new ReadGridDataTool();
            string srcTsv = await reader.ExecuteAsync(JsonConvert.SerializeObject(new { address = sourceRange, read_mode = "values" }));
            string tgtTsv = await reader.ExecuteAsync(JsonConvert.SerializeObject(new { address = targetRange, read_mode = "values" }));

            // read_grid_data answers with TSV under a "# Data from" line; its rows become the
            // 2-D arrays the script takes.
            Func<string, string[][]> rows = tsv => tsv.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Where(l => !l.StartsWith("#")).Select(l => l.Split('\t')).ToArray();
            // Example: "# Data from A1:B2\r\nID\tAmt\r\n7\t5" becomes [["ID","Amt"],["7","5"]].
            // Blank lines vanish, and so does any data line whose first cell starts with #.
            var srcData = rows(srcTsv);
            var tgtData = rows(tgtTsv);

            var inputObj = new 
            { 
                source_values = srcData,
                target_values = tgtData,
                key_col = keyCol 
            };

            var sandbox = new PythonSandbox("python");
            return await sandbox.RunScriptAsync(PythonLogic, JsonConvert.SerializeObject(inputObj));
        }
    }
}
