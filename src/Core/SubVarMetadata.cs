/*
 * Keeps per-variable bookkeeping, a maintenance tag and a last-modified time, in a JSON file under
 * the global SubVariables cache folder. The file is read once into an in-memory dictionary keyed
 * by app, plan and name; each update changes that dictionary and rewrites the whole file. Reads
 * never touch the disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using System.Linq;

namespace Captain_EPM_Addin.Core
{
    public class SubVarMetadata
    {
        public string Key { get; set; }
        public DateTime? LastModified { get; set; }
        public string MaintenanceTag { get; set; }
    }

    public class SubVarMetadataService
    {
        private readonly string _filePath;
        /// <summary>
        /// Keyed by the GetKey string; Save writes its values out as a list.
        /// </summary>
        private Dictionary<string, SubVarMetadata> _cache;

        /// <summary>
        /// If the cache folder or path cannot be resolved, the service runs on an empty in-memory
        /// cache and Save's catch swallows the failed writes.
        /// </summary>
        public SubVarMetadataService()
        {
            try 
            {
                string dir = AppPathManager.GetGlobalCacheDir("SubVariables");
                _filePath = Path.Combine(dir, "subvar_metadata.json");
                Load();
            }
            catch (Exception) 
            {
                 _cache = new Dictionary<string, SubVarMetadata>();
            }
        }

        private void Load()
        {
            if (File.Exists(_filePath))
            {
                try
                {
                    var list = JsonConvert.DeserializeObject<List<SubVarMetadata>>(File.ReadAllText(_filePath));
                    // Bad JSON, or two entries with the same Key, throws here and leaves the cache
                    // empty; a file holding JSON null also yields an empty cache.
                    _cache = list?.ToDictionary(x => x.Key, x => x) ?? new Dictionary<string, SubVarMetadata>();
                }
                catch 
                {
                    _cache = new Dictionary<string, SubVarMetadata>();
                }
            }
            else
            {
                _cache = new Dictionary<string, SubVarMetadata>();
            }
        }

        /// <summary>
        /// Write errors are swallowed, so the in-memory cache can be ahead of the file.
        /// </summary>
        public void Save()
        {
            try
            {
                var json = JsonConvert.SerializeObject(_cache.Values, Formatting.Indented);
                File.WriteAllText(_filePath, json);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A null or empty plan maps to "Global"; e.g. ("App", null, "CurYr") gives
        /// "App|Global|CurYr".
        /// </summary>
        private string GetKey(string app, string plan, string name)
        {
            string p = string.IsNullOrEmpty(plan) ? "Global" : plan;
            return $"{app}|{p}|{name}";
        }

        /// <summary>
        /// Unknown keys get a fresh object with only Key set, so callers never get null, but
        /// changes to that object are not kept.
        /// </summary>
        public SubVarMetadata GetMetadata(string app, string plan, string name)
        {
            string key = GetKey(app, plan, name);
            if (_cache.ContainsKey(key))
            {
                return _cache[key];
            }
            return new SubVarMetadata { Key = key };
        }

        /// <summary>
        /// Creates the entry if needed, so tagging a variable for the first time also adds it to
        /// the file.
        /// </summary>
        public void UpdateTag(string app, string plan, string name, string tag)
        {
            string key = GetKey(app, plan, name);
            if (!_cache.ContainsKey(key))
            {
                _cache[key] = new SubVarMetadata { Key = key };
            }
            
            _cache[key].MaintenanceTag = tag;
            Save();
        }

        public void UpdateLastModified(string app, string plan, string name)
        {
            string key = GetKey(app, plan, name);
            if (!_cache.ContainsKey(key))
            {
                _cache[key] = new SubVarMetadata { Key = key };
            }
             // Records local time, not UTC.
             _cache[key].LastModified = DateTime.Now;
             Save();
        }
    }
}
