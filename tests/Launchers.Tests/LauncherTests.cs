/*
 * End-to-end tests that run the built launcher DLLs through LauncherRun and check their exit codes
 * and output. Most tests use Run to get a single finished result. The server test instead uses
 * Start to keep a launcher alive, polls its /api/health endpoint until it answers, then runs a
 * second launcher against the same port. It finally stops the first launcher with SIGINT. FreePort
 * and HealthStatus are helpers for that test only.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Launchers.Tests
{
    public class LauncherTests
    {
        [Fact]
        public void NoPythonReportsLauncherErrorAndExitsOne()
        {
            // With the interpreter variable removed and PATH pointing at a folder that does not
            // exist, the test expects the launcher's own error prefix on stderr and exit code 1.
            LauncherRun.Result result = LauncherRun.Run("sollenor.dll", new string[] { "--no-browser" }, env =>
            {
                env.Remove("SOLLENOR_PYTHON");
                env["PATH"] = "/nonexistent";
            });

            Assert.Equal(1, result.ExitCode);
            Assert.Contains("[ERROR] sollenor launcher error: ", result.StandardError);
        }

        [Fact]
        public void VersionComesFromThePythonApplication()
        {
            LauncherRun.Result result = LauncherRun.Run("sollenor.dll", new string[] { "--version" });

            Assert.Equal(0, result.ExitCode);
            Assert.Contains("sollenor 1.0.0", result.StandardOutput);
        }

        [Fact]
        public void ForwardsArgumentsIntactToSrcPackageAndRelaysItsExitCode()
        {
            // A src/sollenor package in the working directory makes it the project root, and its
            // src must come before the PYTHONPATH the stand-in is on.
            string root = Directory.CreateTempSubdirectory("sollenor-root").FullName;
            try
            {
                Directory.CreateDirectory(Path.Combine(root, "src", "sollenor"));
                // The script prints the arguments it received as a JSON list and exits with 3, so
                // one run checks both argument forwarding and exit code relay.
                File.WriteAllText(Path.Combine(root, "src", "sollenor", "__main__.py"),
                    "import json, sys\nprint(json.dumps(sys.argv[1:]))\nsys.exit(3)\n");

                LauncherRun.Result result = LauncherRun.Run("sollenor.dll",
                    new string[] { "--no-browser", "two words", "", "say \"hi\"" }, null, root);

                Assert.Equal(3, result.ExitCode);
                // json.dumps escapes the inner quotes, so say "hi" prints as "say \"hi\"", which
                // needs a further layer of escaping in the C# literal.
                Assert.Contains("[\"--no-browser\", \"two words\", \"\", \"say \\\"hi\\\"\"]", result.StandardOutput);
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void SecondLaunchReusesHealthyServerAndSigintKillsTheChild()
        {
            // The port is free when chosen and is then handed to the first launcher through
            // --port.
            int port = FreePort();
            string portText = port.ToString();
            string url = string.Format("http://127.0.0.1:{0}/", port);
            // Start is used instead of Run because this launcher keeps running until it is
            // signalled.
            using (Process server = LauncherRun.Start("sollenor.dll", new string[] { "--no-browser", "--port", portText }))
            {
                // Drains the launcher's pipes so the server never blocks on a full one.
                server.BeginOutputReadLine();
                server.BeginErrorReadLine();
                try
                {
                    DateTime deadline = DateTime.UtcNow.AddSeconds(30);
                    // Polls every 200 ms for up to 30 seconds. HealthStatus returns null while
                    // nothing listens, so the loop also fails early if the launcher has already
                    // exited.
                    while (HealthStatus(port) != HttpStatusCode.OK)
                    {
                        Assert.False(server.HasExited, "the first launcher exited before its server answered");
                        Assert.True(DateTime.UtcNow < deadline, "the server never answered /api/health");
                        Thread.Sleep(200);
                    }

                    // The second run omits --no-browser. The test expects it to report the
                    // existing server, print a "[browser] " line with its URL and print no
                    // "serving on", so no second server is started.
                    LauncherRun.Result second = LauncherRun.Run("sollenor.dll", new string[] { "--port", portText });
                    Assert.Equal(0, second.ExitCode);
                    Assert.Contains("[INFO] Active sollenor server detected at " + url, second.StandardOutput);
                    Assert.Contains("[browser] " + url, second.StandardOutput);
                    Assert.DoesNotContain("serving on", second.StandardOutput);

                    // SIGINT goes only to the launcher's pid. The port no longer answering
                    // afterwards shows that the server it started has stopped as well.
                    Process.Start("kill", "-INT " + server.Id).WaitForExit();
                    Assert.True(server.WaitForExit(15000), "the launcher did not exit after SIGINT");
                    Assert.Null(HealthStatus(port));
                }
                finally
                {
                    // Makes sure a failed assertion does not leave the launcher and its children
                    // running.
                    if (!server.HasExited)
                    {
                        server.Kill(true);
                    }
                }
            }
        }

        [Fact]
        public void SampleWebOpensTheShippedPage()
        {
            LauncherRun.Result result = LauncherRun.Run("sollenor.dll", new string[] { "--sample-web" });

            Assert.Equal(0, result.ExitCode);
            // Array.Find returns null when no line starts with the prefix, and Assert.NotNull
            // reports that case.
            string line = Array.Find(result.StandardOutput.Split('\n'), l => l.StartsWith("[browser] "));
            Assert.NotNull(line);
            Uri page = new Uri(line.Substring("[browser] ".Length).Trim());
            Assert.EndsWith("/samples/web/index.html", page.AbsolutePath);
            Assert.True(File.Exists(page.LocalPath), page.LocalPath);
        }

        [Fact]
        public void SampleDesktopStartsTheScriptWithoutWaiting()
        {
            // With no display the script fails to open its window; its traceback shows which
            // script the launcher started.
            LauncherRun.Result result = LauncherRun.Run("sollenor.dll", new string[] { "--sample-desktop" });

            // Exit code 0 together with a traceback on stderr shows that the launcher returned
            // without taking the script's failure as its own result.
            Assert.Equal(0, result.ExitCode);
            Assert.Contains("samples/desktop/sample_desktop_form.py", result.StandardError);
            Assert.Contains("Traceback", result.StandardError);
        }

        [Fact]
        public void SampleDesktopLauncherForwardsArgumentsAndExitCode()
        {
            LauncherRun.Result result = LauncherRun.Run("SampleDesktopLauncher.dll", new string[] { "--bogus" });

            // Exit code 2 and the usage lines are argparse's reply to an unknown option, showing
            // that the argument reached the script and that its exit code came back.
            Assert.Equal(2, result.ExitCode);
            Assert.Contains("usage: sample_desktop_form.py", result.StandardError);
            Assert.Contains("unrecognized arguments: --bogus", result.StandardError);
        }

        private static int FreePort()
        {
            // Port 0 asks the OS for any free loopback port. The listener is stopped before
            // returning so the launcher can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Returns the response status, or null when the request fails; a refused connection or the
        /// 2-second timeout both surface as an AggregateException from .Result.
        /// </summary>
        private static HttpStatusCode? HealthStatus(int port)
        {
            using (HttpClient client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromSeconds(2);
                try
                {
                    return client.GetAsync(string.Format("http://127.0.0.1:{0}/api/health", port)).Result.StatusCode;
                }
                catch (AggregateException)
                {
                    return null;
                }
            }
        }
    }
}
