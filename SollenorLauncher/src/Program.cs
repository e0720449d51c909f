using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace SollenorLauncher
{
    internal static class Program
    {
        /// <summary>
        /// Static so the Ctrl+C handler can reach the child. It stays null until Process.Start
        /// assigns it, and the handler checks for that.
        /// </summary>
        private static Process _childProcess = null;

        private static string ResolveProjectRoot()
        {
            // Look for a folder containing the sollenor package (src/sollenor):
            // first next to this exe, then its parent folder, then the working directory.
            string exeDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            if (Directory.Exists(Path.Combine(exeDir, "src", "sollenor")))
            {
                return exeDir;
            }
            // Relies on the trailing separator being trimmed above. Otherwise GetParent of
            // "C:\app\" returns "C:\app" itself rather than its parent.
            DirectoryInfo parent = Directory.GetParent(exeDir);
            if (parent != null && Directory.Exists(Path.Combine(parent.FullName, "src", "sollenor")))
            {
                return parent.FullName;
            }
            string cwd = Directory.GetCurrentDirectory();
            if (Directory.Exists(Path.Combine(cwd, "src", "sollenor")))
            {
                return cwd;
            }
            // Returns the exe folder even when no src/sollenor folder was found anywhere.
            return exeDir;
        }

        private static string FindPythonExecutable()
        {
            // Only use a real (non-empty) python.exe - the Windows 11 `python`
            // app-execution-alias stub is a 0-byte reparse point that pops the
            // Microsoft Store install dialog, so treat it as "not found".
            string envPython = Environment.GetEnvironmentVariable("SOLLENOR_PYTHON");
            if (!string.IsNullOrEmpty(envPython) && File.Exists(envPython))
            {
                return envPython;
            }

            string pathEnv = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            foreach (string pathPart in pathEnv.Split(Path.PathSeparator))
            {
                string trimmedPart = pathPart.Trim();
                if (string.IsNullOrEmpty(trimmedPart))
                {
                    continue;
                }
                // Path.Combine throws on a PATH entry with invalid characters. The catch skips
                // just that entry.
                try
                {
                    string candidate = Path.Combine(trimmedPart, "python.exe");
                    if (File.Exists(candidate))
                    {
                        FileInfo fi = new FileInfo(candidate);
                        if (fi.Length > 0)
                        {
                            return candidate;
                        }
                    }
                }
                catch
                {
                }
            }

            // Common install locations if python.exe isn't surfaced via PATH.
            string[] commonPaths = new string[]
            {
                "C:\\Python314\\python.exe",
                "C:\\Python313\\python.exe",
                "C:\\Python312\\python.exe",
                "C:\\Python311\\python.exe",
                "C:\\Python310\\python.exe",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs\\Python\\Python314\\python.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs\\Python\\Python313\\python.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs\\Python\\Python312\\python.exe")
            };
            foreach (string candidate in commonPaths)
            {
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            // Fall back to a PATH lookup so the user gets a clear "python is not
            // recognized" error instead of a confusing ProcessStartInfo failure.
            return "python";
        }

        private static string FindEdgeExecutable()
        {
            // Prefer a real on-disk Microsoft Edge install so the UI opens borderless/Edge App Mode.
            string[] candidates = new string[]
            {
                Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? "C:\\Program Files (x86)", "Microsoft\\Edge\\Application\\msedge.exe"),
                Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles") ?? "C:\\Program Files", "Microsoft\\Edge\\Application\\msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft\\Edge\\Application\\msedge.exe")
            };
            foreach (string candidate in candidates)
            {
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
            // Null makes OpenBrowserWindow fall back to the default browser.
            return null;
        }

        private static bool IsServerAlreadyHealthy(string host, int port)
        {
            try
            {
                string url = string.Format("http://{0}:{1}/api/health", host, port);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                // 600 ms keeps start-up quick when nothing is listening. A refused connection, a
                // timeout or an error status all throw and yield false.
                request.Timeout = 600;
                request.UserAgent = "sollenor-exe-launcher";
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    // Only 200 counts as healthy. Another success code such as 204 is treated as
                    // no server.
                    return response.StatusCode == HttpStatusCode.OK;
                }
            }
            catch
            {
                return false;
            }
        }

        private static void OpenBrowserWindow(string url)
        {
            string edgePath = FindEdgeExecutable();
            if (!string.IsNullOrEmpty(edgePath))
            {
                try
                {
                    ProcessStartInfo psi = new ProcessStartInfo();
                    psi.FileName = edgePath;
                    psi.Arguments = string.Format("--app={0} --window-size=1366,850 --window-position=50,50 --no-first-run --no-default-browser-check", url);
                    psi.UseShellExecute = false;
                    Process.Start(psi);
                    // Returning here stops the default browser from also opening. If starting Edge
                    // throws, the default-browser path below runs instead.
                    return;
                }
                catch
                {
                }
            }
            // Fall back to whatever the OS has registered as the default browser.
            try
            {
                // A URL is not an executable, so it can only be opened through the shell's
                // registered handler.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
            }
        }

        private static string QuoteArg(string arg)
        {
            if (string.IsNullOrEmpty(arg))
            {
                // An empty argument becomes "" so it is still passed as its own argument instead
                // of vanishing.
                return "\"\"";
            }
            // Arguments without a space, quote or tab pass unchanged. Otherwise the argument is
            // wrapped and embedded quotes escaped, e.g. a"b c becomes "a\"b c". Backslashes are
            // literal except before a quote, so those before an embedded or the closing quote are
            // doubled, e.g. C:\My Dir\ becomes "C:\My Dir\\".
            if (!arg.Contains(" ") && !arg.Contains("\"") && !arg.Contains("\t"))
            {
                return arg;
            }
            string escaped = Regex.Replace(arg, @"(\\*)""", @"$1$1\""");
            return "\"" + Regex.Replace(escaped, @"(\\+)\z", "$1$1") + "\"";
        }

        public static int Main(string[] args)
        {
            Console.OutputEncoding = Encoding.UTF8;

            string projectRoot = ResolveProjectRoot();
            string srcDir = Path.Combine(projectRoot, "src");

            string pythonExe = FindPythonExecutable();

            bool quickMode = false;
            bool noBrowser = false;
            string host = "127.0.0.1";
            int port = 8765;

            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                // These flags skip the health probe so help and version output always come from a
                // fresh Python run.
                if (arg == "--version" || arg == "-h" || arg == "--help")
                {
                    quickMode = true;
                }
                else if (arg == "--no-browser")
                {
                    noBrowser = true;
                }
                else if (arg == "--port" && (i + 1) < args.Length)
                {
                    // The value after --port is not skipped, so the loop also examines it as an
                    // argument on the next pass.
                    Int32.TryParse(args[i + 1], out port);
                }
                else if (arg == "--host" && (i + 1) < args.Length)
                {
                    host = args[i + 1];
                }
                else if (arg == "--sample-desktop")
                {
                    string demoPath = Path.Combine(projectRoot, "samples", "desktop", "sample_desktop_form.py");
                    ProcessStartInfo psiDemo = new ProcessStartInfo();
                    psiDemo.FileName = pythonExe;
                    psiDemo.Arguments = QuoteArg(demoPath);
                    psiDemo.WorkingDirectory = projectRoot;
                    psiDemo.UseShellExecute = false;
                    Process.Start(psiDemo);
                    // Returns without waiting for the demo. Arguments after the first sample flag
                    // are never examined.
                    return 0;
                }
                else if (arg == "--sample-web")
                {
                    string demoPath = Path.Combine(projectRoot, "samples", "web", "index.html");
                    OpenBrowserWindow(new Uri(demoPath).AbsoluteUri);
                    return 0;
                }
            }

            // If the sollenor server is already listening at host:port, skip starting a new Python process
            // and just open the UI - this makes double-clicking "sollenor.exe" (app launcher shortcut)
            // reliably bring up the dashboard even if a prior run is still alive.
            if (!quickMode && !noBrowser && IsServerAlreadyHealthy(host, port))
            {
                string existingUrl = string.Format("http://{0}:{1}/", host, port);
                Console.WriteLine("==============================================================================");
                Console.WriteLine("  sollenor — Professional Forms Filling Automation System (v1.0.0)");
                Console.WriteLine("  Copyrights reserved to talraNor");
                Console.WriteLine("==============================================================================");
                Console.WriteLine("[INFO] Active sollenor server detected at " + existingUrl);
                Console.WriteLine("[INFO] Launching sollenor UI shell window...");
                OpenBrowserWindow(existingUrl);
                return 0;
            }

            List<string> pythonArgList = new List<string>();
            pythonArgList.Add("-m");
            pythonArgList.Add("sollenor");
            // Every original argument is forwarded, including the launcher's own --port, --host
            // and --no-browser, so the Python module sees the same settings.
            foreach (string arg in args)
            {
                pythonArgList.Add(QuoteArg(arg));
            }

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = pythonExe;
            psi.Arguments = string.Join(" ", pythonArgList);
            psi.WorkingDirectory = projectRoot;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = false;
            psi.RedirectStandardError = false;

            // Put the project src folder at the front of PYTHONPATH
            string existingPythonPath = Environment.GetEnvironmentVariable("PYTHONPATH") ?? string.Empty;
            // Putting src first makes the project's package win over any installed copy. Example:
            // "C:\p\src" plus existing "D:\lib" gives "C:\p\src;D:\lib".
            psi.EnvironmentVariables["PYTHONPATH"] = string.IsNullOrEmpty(existingPythonPath) ? srcDir : (srcDir + Path.PathSeparator + existingPythonPath);
            // Forces UTF-8 in the child so its output matches the UTF-8 console set at the start
            // of Main.
            psi.EnvironmentVariables["PYTHONUTF8"] = "1";
            psi.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";

            // Ctrl+C handling: kill the Python child process
            Console.CancelKeyPress += (sender, e) =>
            {
                // Keeps this launcher alive after Ctrl+C, so WaitForExit below returns and the
                // child's exit code is still reported.
                e.Cancel = true; // We handle shutdown manually
                try
                {
                    // The handler can fire before the child starts or after it exits. The catch
                    // covers the child exiting between the HasExited check and Kill.
                    if (_childProcess != null && !_childProcess.HasExited)
                    {
                        _childProcess.Kill();
                    }
                }
                catch { }
            };

            try
            {
                _childProcess = Process.Start(psi);
                // Process.Start can return null when no new process was started.
                if (_childProcess == null)
                {
                    Console.Error.WriteLine("[ERROR] Failed to launch sollenor process.");
                    return 1;
                }

                _childProcess.WaitForExit();
                // The child's exit code becomes the launcher's own exit code.
                return _childProcess.ExitCode;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[ERROR] sollenor launcher error: " + ex.Message);
                return 1;
            }
        }
    }
}
