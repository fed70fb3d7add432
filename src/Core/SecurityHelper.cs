/*
 * Stores and reads per-provider secrets in the Windows Credential Manager through the
 * CredentialManagement library. Each provider name maps to a fixed target name, and each secret is
 * kept as one generic credential under that target with the user name API_KEY.
 */
using CredentialManagement;
using System;
using System.Security.Cryptography;

namespace Captain_EPM_Addin.Core
{
    public static class SecurityHelper
    {
        public const string TARGET_CLAUDE = "Captain_EPM_Claude_Key";
        public const string TARGET_OPENAI = "Captain_EPM_OpenAI_Key";
        public const string TARGET_GEMINI = "Captain_EPM_Gemini_Key";
        public const string TARGET_BYOD = "Captain_EPM_BYOD_Pwd";

        public static void SaveApiKey(string provider, string apiKey)
        {
            string target = GetTarget(provider);
            if (string.IsNullOrEmpty(target)) return;

            using (var cred = new Credential())
            {
                cred.Target = target;
                cred.Username = "API_KEY";
                cred.Password = apiKey; // Encrypted by OS (DPAPI)
                cred.Type = CredentialType.Generic;
                // Kept for this Windows user across logons on this machine and not roamed to other
                // machines.
                cred.PersistanceType = PersistanceType.LocalComputer;
                cred.Save();
            }
        }

        /// <summary>
        /// Returns null when no credential exists under the target.
        /// </summary>
        public static string LoadApiKey(string provider)
        {
            string target = GetTarget(provider);
            if (string.IsNullOrEmpty(target)) return null;

            using (var cred = new Credential())
            {
                cred.Target = target;
                if (cred.Load())
                {
                    return cred.Password; // Decrypted by OS
                }
            }
            return null;
        }

        /// <summary>
        /// Exact, case-sensitive match on the provider name; any other name, null included, falls
        /// back to the Claude target, so such a save writes to the Claude entry.
        /// </summary>
        private static string GetTarget(string provider)
        {
            switch (provider)
            {
                case "Claude": return TARGET_CLAUDE;
                case "OpenAI": return TARGET_OPENAI;
                case "Gemini": return TARGET_GEMINI;
                case "BYOD": return TARGET_BYOD;
                default: return TARGET_CLAUDE;
            }
        }
    }
}
