/*
 * Starts the built launchers as child processes for the tests. Start sets up a dotnet process with
 * redirected output and a test environment, and Run wraps Start, collects both output streams
 * within 60 seconds and returns the exit code and text. RepoRoot is resolved once, when the class
 * is first used, by walking up from the test output folder. Start reads it to put stubs/ on
 * PYTHONPATH and first on PATH.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Launchers.Tests
{
    /// <summary>
    /// Runs a built launcher as a user does, "dotnet launcher.dll ARGS", with this machine's
    /// python3 as SOLLENOR_PYTHON and the stand-ins of stubs/ on PYTHONPATH and PATH.
    /// </summary>
    internal static class LauncherRun
    {
        /// <summary>
        /// Holds the outcome of one finished run; only Run fills its fields, after both streams
        /// have ended and the process has exited.
        /// </summary>
        public sealed class Result
        {
            public int ExitCode;
            public string StandardOutput;
            public string StandardError;
        }

        /// <summary>
        /// If no ancestor folder holds stubs/xdg-open, the exception from FindRepoRoot surfaces as
        /// a TypeInitializationException on first use of the class, so every test that uses it
        /// fails.
        /// </summary>
        public static readonly string RepoRoot = FindRepoRoot();

        public static Process Start(string launcherDll, string[] args, Action<IDictionary<string, string>> changeEnv = null, string workingDirectory = null)
        {
            ProcessStartInfo psi = new ProcessStartInfo("dotnet");
            // The launcher DLL is resolved against the test output folder, so "sollenor.dll"
            // becomes BaseDirectory/sollenor.dll.
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, launcherDll));
            // ArgumentList passes each argument as its own element, so spaces, empty strings and
            // embedded quotes reach the launcher unchanged without any quoting here.
            foreach (string arg in args)
            {
                psi.ArgumentList.Add(arg);
            }
            psi.WorkingDirectory = workingDirectory ?? AppContext.BaseDirectory;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            string stubs = Path.Combine(RepoRoot, "stubs");
            // FindOnPath reads the test process's own PATH, before stubs is prepended, and throws
            // if python3 is not found there.
            psi.Environment["SOLLENOR_PYTHON"] = FindOnPath("python3");
            psi.Environment["PYTHONPATH"] = stubs;
            // Putting stubs first lets an executable there shadow one of the same name later on
            // PATH.
            psi.Environment["PATH"] = stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            // No test may open a window.
            psi.Environment.Remove("DISPLAY");
            psi.Environment.Remove("WAYLAND_DISPLAY");
            // changeEnv runs last, so a test can remove or overwrite any value set above.
            if (changeEnv != null)
            {
                changeEnv(psi.Environment);
            }
            // The caller owns and must dispose the returned Process, and must drain both
            // redirected pipes or the child can block once one fills.
            return Process.Start(psi);
        }

        public static Result Run(string launcherDll, string[] args, Action<IDictionary<string, string>> changeEnv = null, string workingDirectory = null)
        {
            using (Process process = Start(launcherDll, args, changeEnv, workingDirectory))
            {
                // Both streams are read to their end, which includes output of anything the launcher
                // started and left running, such as the browser stand-in.
                Task<string> stdout = process.StandardOutput.ReadToEndAsync();
                // Both reads start before any wait, so neither pipe can fill up while the other is
                // being read.
                Task<string> stderr = process.StandardError.ReadToEndAsync();
                // The limit covers reaching end-of-stream on both pipes; on timeout Kill(true)
                // ends the whole process tree before the exception is thrown.
                if (!Task.WaitAll(new Task[] { stdout, stderr }, TimeSpan.FromSeconds(60)))
                {
                    process.Kill(true);
                    throw new TimeoutException(string.Format("{0} {1} did not finish", launcherDll, string.Join(" ", args)));
                }
                // Waiting for exit after the streams close makes ExitCode readable.
                process.WaitForExit();
                Result result = new Result();
                result.ExitCode = process.ExitCode;
                result.StandardOutput = stdout.Result;
                result.StandardError = stderr.Result;
                return result;
            }
        }

        /// <summary>
        /// Returns the first PATH entry that holds a file with exactly this name. Empty entries are
        /// skipped so that a relative path is never returned; for PATH "/usr/local/bin:/usr/bin"
        /// with python3 only in /usr/bin, the result is "/usr/bin/python3".
        /// </summary>
        private static string FindOnPath(string name)
        {
            foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator))
            {
                string candidate = Path.Combine(dir, name);
                if (dir.Length > 0 && File.Exists(candidate))
                {
                    return candidate;
                }
            }
            throw new InvalidOperationException(string.Format("{0} is not on PATH", name));
        }

        private static string FindRepoRoot()
        {
            DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
            // The stubs/xdg-open file marks the repository root; the search ends at the filesystem
            // root, where Parent is null.
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "stubs", "xdg-open")))
            {
                dir = dir.Parent;
            }
            if (dir == null)
            {
                throw new InvalidOperationException("stubs/xdg-open not found above the test folder");
            }
            return dir.FullName;
        }
    }
}
