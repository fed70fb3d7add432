using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Captain_EPM_Addin.Core
{
    /// <summary>
    /// Local folders under %LOCALAPPDATA%\CaptainEPM: global caches, one folder per EPM environment
    /// and, inside it, one per application. Every Get...Dir creates its folder before returning it.
    /// </summary>
    public static class AppPathManager
    {
        /// <summary>
        /// Builds a path under LocalApplicationData\CaptainEPM. With no arguments it returns that
        /// root itself.
        /// </summary>
        internal static string AppDataPath(params string[] sub)
        {
            var parts = new List<string> { Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CaptainEPM" };
            parts.AddRange(sub);
            return Path.Combine(parts.ToArray());
        }

        public static string GetGlobalCacheDir(string subFolder)
        {
            return Directory.CreateDirectory(AppDataPath(subFolder)).FullName;
        }

        public static string GetEnvironmentDir(string host, string subFolder)
        {
            return Directory.CreateDirectory(AppDataPath(GetEnvironmentKey(host), subFolder)).FullName;
        }

        public static string GetAppDir(string host, string appName, string subFolder)
        {
            return Directory.CreateDirectory(AppDataPath(GetEnvironmentKey(host), appName, subFolder)).FullName;
        }

        /// <summary>
        /// Most callers pass the raw host name, SnapshotManager passes its hashed short name (the
        /// first 10 hex characters of the MD5 of the UTF-8 host). Raw names are hashed the same way,
        /// so both lead to one folder per environment. A null or empty host maps to "Local".
        /// </summary>
        private static string GetEnvironmentKey(string host)
        {
            if (string.IsNullOrEmpty(host)) host = "Local";
            if (Regex.IsMatch(host, "^[0-9A-F]{10}$")) return host;
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(host));
                return BitConverter.ToString(hash).Replace("-", "").Substring(0, 10);
            }
        }

        /// <summary>
        /// Returns the payload unchanged when it fits in maxChars. A longer payload is saved whole to
        /// Payloads\{label}_{time}.{extension}, and the text returned is its start plus a note giving
        /// the full length and that file, all within maxChars.
        /// </summary>
        public static string ProtectPayload(string payload, string label, string extension, int maxChars)
        {
            if (payload == null || payload.Length <= maxChars) return payload;

            string file = Path.Combine(GetGlobalCacheDir("Payloads"), $"{label}_{DateTime.Now:yyyyMMdd_HHmmss_fff}.{extension}");
            File.WriteAllText(file, payload);

            string note = $"\n\n[TRUNCATED - {payload.Length} chars in total. The full {label} was saved to: {file}]";
            return payload.Substring(0, Math.Max(0, maxChars - note.Length)) + note;
        }
    }
}
