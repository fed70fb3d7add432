/*
 * Runs supplied Python code through Core.PythonSandbox once a 'python' executable has been
 * confirmed on the PATH. ExecuteAsync deserializes the arguments into PythonValues and consults a
 * cached availability check. It then passes the code and its input to the sandbox and returns the
 * sandbox output unchanged. Setup failures come back as a JSON object with status "error" and a
 * message.
 */
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;
using Captain_EPM_Addin.Core;

namespace Captain_EPM_Addin.Tools
{
    /// <summary>
    /// Property names are lowercase so they bind directly to the JSON keys code and input_data.
    /// </summary>
    public class PythonValues
    {
        public string code { get; set; }
        public string input_data { get; set; }
    }

    public class PythonExecuteTool : IToolExecutor
    {
        /// <summary>
        /// Shared by every instance. null means not yet checked; once set, the true or false is
        /// reused for the life of the process, so a Python installed later is not noticed until
        /// restart.
        /// </summary>
        private static bool? _pythonAvailable = null;
        public string Name => "python_execute";
        public string Description => "Executes a Python script for advanced analysis. ENVIRONMENT NOTE: 'pandas' and 'numpy' may NOT be installed. Prefer creating scripts using standard Python libraries (json, math, statistics, collections) unless you are certain the user has a data science environment.";
        
        public string Schema => @"{
            ""type"": ""object"",
            ""properties"": {
                ""code"": { ""type"": ""string"", ""description"": ""The Python code to execute. access input via 'input_data' variable. Print result to stdout. Do NOT import pandas unless necessary.""},
                ""input_data"": { ""type"": ""string"", ""description"": ""JSON string of data.""}
            },
            ""required"": [""code""]
        }";

        public async Task<string> ExecuteAsync(string arguments)
        {
            var args = JsonConvert.DeserializeObject<PythonValues>(arguments);
            
            // Quick availability check
            if (!await IsPythonAvailableAsync())
            {
                return JsonConvert.SerializeObject(new { status = "error", message = "Python is not installed or not found in PATH. Please install Python 3.x from python.org and ensure it's added to your system PATH." });
            }
            
            var runner = new Core.PythonSandbox("python");
            try
            {
                // Scripts always receive some input: when input_data is absent, an empty JSON
                // object "{}" is passed.
                string input = args.input_data ?? "{}";
                return await runner.RunScriptAsync(args.code, input);
            }
            catch (Exception ex)
            {
                return JsonConvert.SerializeObject(new { status = "error", message = ex.Message });
            }
        }

        private async Task<bool> IsPythonAvailableAsync()
        {
            if (_pythonAvailable.HasValue) return _pythonAvailable.Value;
            
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "python",
                    Arguments = "--version",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (var process = System.Diagnostics.Process.Start(psi))
                {
                    // If python has not exited within 5000 ms, WaitForExit returns false. Reading
                    // ExitCode then throws, and the catch below turns that into a cached false.
                    await Task.Run(() => process.WaitForExit(5000));
                    _pythonAvailable = process.ExitCode == 0;
                }
            }
            catch
            {
                // Process.Start throws when the executable cannot be found, so that case ends here
                // too.
                _pythonAvailable = false;
            }
            
            return _pythonAvailable.Value;
        }
    }
}
