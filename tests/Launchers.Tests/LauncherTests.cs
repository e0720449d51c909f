using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Launchers.Tests
{
    public class LauncherTests
    {
        [Fact]
        public void NoPythonReportsLauncherErrorAndExitsOne()
        {
            LauncherRun.Result result = LauncherRun.Run("sollenor.dll", new string[] { "--no-browser" }, env =>
            {
                env.Remove("SOLLENOR_PYTHON");
                env["PATH"] = "/nonexistent";
            });

            Assert.Equal(1, result.ExitCode);
            Assert.Contains("[ERROR] sollenor launcher error: ", result.StandardError);
        }
    }
}
