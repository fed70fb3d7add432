// Stand-in for the CredentialManagement package (a wrapper over the Windows Credential Manager), with
// the members Core/SecurityHelper.cs calls. Credentials live in one file under the user's profile,
// one line per target: target, username and the password protected with DPAPI for the current user.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CredentialManagement
{
    public enum CredentialType
    {
        Generic = 1
    }

    public enum PersistanceType
    {
        LocalComputer = 2
    }

    public class Credential : IDisposable
    {
        private static readonly object Sync = new object();

        private static string StorePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CredentialManagement", "credentials.dat");

        public string Target { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public CredentialType Type { get; set; }
        public PersistanceType PersistanceType { get; set; }

        /// <summary>Writes this credential, replacing any with the same target.</summary>
        public bool Save()
        {
            if (string.IsNullOrEmpty(Target)) throw new InvalidOperationException("Target must be set.");
            byte[] secret = ProtectedData.Protect(Encoding.UTF8.GetBytes(Password ?? ""), null, DataProtectionScope.CurrentUser);
            lock (Sync)
            {
                var entries = ReadAll();
                entries[Target] = Encode(Username) + "\t" + Convert.ToBase64String(secret);
                Directory.CreateDirectory(Path.GetDirectoryName(StorePath));
                var lines = new List<string>();
                foreach (var kv in entries) lines.Add(Encode(kv.Key) + "\t" + kv.Value);
                File.WriteAllLines(StorePath, lines);
            }
            return true;
        }

        /// <summary>Fills Username and Password from the stored credential; false when the target has none.</summary>
        public bool Load()
        {
            string entry;
            lock (Sync)
            {
                if (!ReadAll().TryGetValue(Target ?? "", out entry)) return false;
            }
            string[] parts = entry.Split('\t');
            Username = Decode(parts[0]);
            Password = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(parts[1]), null, DataProtectionScope.CurrentUser));
            return true;
        }

        public void Dispose()
        {
            Password = null;
        }

        private static Dictionary<string, string> ReadAll()
        {
            var entries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(StorePath)) return entries;
            foreach (string line in File.ReadAllLines(StorePath))
            {
                int tab = line.IndexOf('\t');
                if (tab > 0) entries[Decode(line.Substring(0, tab))] = line.Substring(tab + 1);
            }
            return entries;
        }

        private static string Encode(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? ""));
        private static string Decode(string s) => Encoding.UTF8.GetString(Convert.FromBase64String(s));
    }
}
