/*
 * Starts a Python form script and returns its exit code. Main finds the script, then the
 * interpreter, starts it with the script path followed by the caller's arguments, and waits for
 * it. With no arguments the launch is windowless: pythonw.exe is preferred and no console window
 * is created. With arguments, python.exe is used so output stays visible.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace SampleDesktopLauncher
{
    internal static class Program
    {
        /// <summary>
        /// Tries, in order: an environment variable override, each PATH entry, then fixed install
        /// folders; the first existing file wins.
        /// </summary>
        private static string FindPythonExecutable(bool preferWindowless)
        {
            string envOverride = Environment.GetEnvironmentVariable("SOLLENOR_PYTHON");
            if (!String.IsNullOrEmpty(envOverride) && File.Exists(envOverride))
            {
                return envOverride;
            }

            string pathEnv = Environment.GetEnvironmentVariable("PATH") ?? String.Empty;
            string exeName = preferWindowless ? "pythonw.exe" : "python.exe";
            foreach (string raw in pathEnv.Split(Path.PathSeparator))
            {
                string candidateDir = raw.Trim();
                if (String.IsNullOrEmpty(candidateDir))
                {
                    continue;
                }

                // Path.Combine throws on a PATH entry with invalid characters; the empty catch
                // skips just that entry and moves to the next.
                try
                {
                    string candidate = Path.Combine(candidateDir, exeName);
                    if (!File.Exists(candidate))
                    {
                        continue;
                    }

                    FileInfo info = new FileInfo(candidate);
                    // A file of zero length is passed over, so the search continues to later PATH
                    // entries.
                    if (info.Length > 0)
                    {
                        return candidate;
                    }
                }
                catch
                {
                }
            }

            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string[] fallbackDirs =
            {
                @"C:\Python314",
                @"C:\Python313",
                @"C:\Python312",
                @"C:\Python311",
                @"C:\Python310",
                Path.Combine(localAppData, @"Programs\Python\Python314"),
                Path.Combine(localAppData, @"Programs\Python\Python313"),
                Path.Combine(localAppData, @"Programs\Python\Python312")
            };

            foreach (string dir in fallbackDirs)
            {
                string candidate = Path.Combine(dir, exeName);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            // If no pythonw.exe is found, the whole search repeats for python.exe. If that also
            // finds nothing, the fixed path is returned unchecked, and a failed start is turned
            // into exit code 1 in Main.
            return preferWindowless ? FindPythonExecutable(false) : @"C:\Python314\python.exe";
        }

        private static string ResolveScriptPath()
        {
            // Trimming the trailing separator matters for GetParent below: for "C:\app\" it would
            // return "C:\app" itself, while "C:\app" gives "C:\".
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);

            string sameDirCandidate = Path.Combine(baseDirectory, "sample_desktop_form.py");
            if (File.Exists(sameDirCandidate))
            {
                return sameDirCandidate;
            }

            string sibling = Path.Combine(baseDirectory, "samples", "desktop", "sample_desktop_form.py");
            if (File.Exists(sibling))
            {
                return sibling;
            }

            DirectoryInfo parent = Directory.GetParent(baseDirectory);
            if (parent != null)
            {
                string parentSibling = Path.Combine(parent.FullName, "samples", "desktop", "sample_desktop_form.py");
                if (File.Exists(parentSibling))
                {
                    return parentSibling;
                }
            }

            // When no candidate exists, the same-folder path is still returned, so Python itself
            // reports the missing script.
            return sameDirCandidate;
        }

        public static int Main(string[] args)
        {
            string scriptPath = ResolveScriptPath();
            // A null or empty args array counts as no arguments and selects the windowless launch.
            bool hasCliArgs = args != null && args.Length > 0;
            string pythonExe = FindPythonExecutable(!hasCliArgs);

            List<string> allArgs = new List<string>();
            allArgs.Add(scriptPath);
            if (args != null)
            {
                // Passed as given; the argument list below keeps empty arguments and those with
                // spaces, quotes or tabs whole.
                allArgs.AddRange(args);
            }

            // An argument list rather than one joined string, so no argument is re-split.
            ProcessStartInfo startInfo = new ProcessStartInfo(pythonExe, allArgs);
            // Relative paths inside the script resolve against its own folder. GetDirectoryName
            // yields null only for a root path.
            startInfo.WorkingDirectory = Path.GetDirectoryName(scriptPath)
                ?? Environment.CurrentDirectory;
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = !hasCliArgs;

            try
            {
                Process proc = Process.Start(startInfo);
                if (proc == null)
                {
                    return 1;
                }

                // Blocking until Python exits lets its exit code become this process's exit code.
                proc.WaitForExit();
                return proc.ExitCode;
            }
            catch
            {
                // Any failure to start, such as a missing interpreter, becomes exit code 1.
                return 1;
            }
        }
    }
}
