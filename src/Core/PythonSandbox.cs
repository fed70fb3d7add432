using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Captain_EPM_Addin.Core
{
    /// <summary>
    /// Runs a Python script in its own process, with the variable input_data bound to the parsed
    /// input JSON.
    /// </summary>
    public class PythonSandbox
    {
        private const int TimeoutSeconds = 60;
        private readonly string _pythonExecutable;

        public PythonSandbox(string pythonExecutable)
        {
            _pythonExecutable = pythonExecutable;
        }

        /// <summary>
        /// The script runs as the main module (so "if __name__ == '__main__'" blocks run) from a
        /// temporary file; the JSON goes in through a second temporary file. Returns what the script
        /// printed. Every failure (Python missing, invalid JSON, an exception in the script, a run
        /// longer than 60 s) returns text starting with "Error" instead of throwing.
        /// </summary>
        public async Task<string> RunScriptAsync(string script, string inputJson)
        {
            string basePath = Path.Combine(Path.GetTempPath(), "captain_py_" + Guid.NewGuid().ToString("N"));
            string scriptPath = basePath + ".py", inputPath = basePath + ".json";
            try
            {
                var utf8 = new UTF8Encoding(false);
                File.WriteAllText(inputPath, inputJson ?? "{}", utf8);
                File.WriteAllText(scriptPath,
                    "import json, sys\nwith open(sys.argv[1], encoding='utf-8') as _input_file:\n    input_data = json.load(_input_file)\n" + script, utf8);

                var psi = new ProcessStartInfo
                {
                    FileName = _pythonExecutable,
                    Arguments = $"\"{scriptPath}\" \"{inputPath}\"",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8
                };
                psi.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";

                using (var process = Process.Start(psi))
                {
                    var output = process.StandardOutput.ReadToEndAsync();
                    var errors = process.StandardError.ReadToEndAsync();
                    if (!await Task.Run(() => process.WaitForExit(TimeoutSeconds * 1000)))
                    {
                        try { process.Kill(); } catch { }
                        return $"Error: the script did not finish within {TimeoutSeconds} seconds.";
                    }
                    if (process.ExitCode != 0)
                        return $"Error: Python exited with code {process.ExitCode}.\n{await errors}".TrimEnd();
                    return await output;
                }
            }
            catch (Exception ex)
            {
                return $"Error running Python ({_pythonExecutable}): {ex.Message}";
            }
            finally
            {
                try { File.Delete(scriptPath); File.Delete(inputPath); } catch { }
            }
        }
    }
}
