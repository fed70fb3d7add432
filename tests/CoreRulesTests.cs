/*
 * Checks three Core rules directly, without stubs: oversized payloads are cut with the full text
 * saved to a file, a raw host and its hashed form resolve to one environment folder, and the
 * Python sandbox binds input_data and reports script errors as text.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Captain_EPM_Addin.Core;
using Xunit;

namespace Captain_EPM_Addin.Tests
{
    public class CoreRulesTests
    {
        [Fact]
        public void LongPayloadIsCutToMaxCharsAndSavedWhole()
        {
            string payload = new string('x', 20000);
            // 20000 characters exceed the 15000 cap, so the returned text is cut and ends with the
            // saved file's path after the last ": ".
            string result = AppPathManager.ProtectPayload(payload, "GridExport", "tsv", 15000);

            Assert.True(result.Length <= 15000);
            string file = result.Substring(result.LastIndexOf(": ") + 2).TrimEnd(']');
            Assert.Equal(payload, File.ReadAllText(file));
            Assert.Equal("short", AppPathManager.ProtectPayload("short", "GridExport", "tsv", 15000));
        }

        [Fact]
        public void RawAndHashedHostShareOneEnvironmentFolder()
        {
            string host = "epm.example.com";
            string hashed;
            // The hashed form is the first 10 uppercase hex digits of the host's MD5, with the
            // dashes removed.
            using (var md5 = MD5.Create())
                hashed = System.BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(host))).Replace("-", "").Substring(0, 10);

            Assert.Equal(AppPathManager.GetEnvironmentDir(host, "Snapshots"), AppPathManager.GetEnvironmentDir(hashed, "Snapshots"));
        }

        [Fact]
        public void PythonSandboxBindsInputDataAndReportsErrors()
        {
            // Runs scripts with the python3 interpreter, so that command must be available.
            var sandbox = new PythonSandbox("python3");

            Assert.Equal("42", sandbox.RunScriptAsync("print(input_data['a'] + 1)", "{\"a\": 41}").Result.Trim());
            // A raised exception comes back as text starting with "Error" rather than as a failed
            // task.
            Assert.StartsWith("Error", sandbox.RunScriptAsync("raise ValueError('bad')", "{}").Result);
        }
    }
}
