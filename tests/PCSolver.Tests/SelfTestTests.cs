/*
 * Runs the built-in self test once, writing its report to a unique temp file, and requires zero
 * failures and no failure line; the report text is the assertion message, and the file is deleted
 * afterwards. The DataDir collection keeps it from running alongside tests that move the data
 * folder.
 */
using System;
using System.IO;
using PCSolver.Core;
using Xunit;

namespace PCSolver.Tests
{
    [Collection("DataDir")]
    public class SelfTestTests
    {
        [Fact]
        public void SelfTestPassesEveryCheck()
        {
            // Windows always sets APPDATA, which the connection check builds its paths from.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("APPDATA")))
                Environment.SetEnvironmentVariable("APPDATA", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            string report = Path.Combine(Path.GetTempPath(), "pcsolver-selftest-" + Path.GetRandomFileName() + ".txt");
            try
            {
                int failures = SelfTest.Run(report);
                string text = File.ReadAllText(report);
                Assert.True(failures == 0, text);
                Assert.DoesNotContain("실패 —", text);
            }
            finally { File.Delete(report); }
        }
    }
}
