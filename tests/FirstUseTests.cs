/*
 * Tests that FirstUse.Record writes its marker file once, holding a timestamp and the result of a
 * send, under a data folder redirected to a temporary directory.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace ZalmeZa.Tests
{
    public class FirstUseTests
    {
        [Fact]
        public void Record_marks_the_first_open_once_with_the_time_and_the_result_of_the_send()
        {
            string data = Directory.CreateTempSubdirectory("zalmeza").FullName;
            // Points the per-user data folder at the temporary directory, so the marker lands
            // under it.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            string marker = Path.Combine(data, "GARVIZO BIM", "FamilyUsage", "first-open.attempted");

            FirstUse.Record("2024");

            // The send has its own 5 s timeout; the marker is written once it ends.
            string text = "";
            // Polls every 100 ms for up to about 10 s, twice the send's timeout, until the marker
            // has content.
            for (int wait = 0; wait < 100 && text.Length == 0; wait++)
            {
                Thread.Sleep(100);
                if (File.Exists(marker)) text = File.ReadAllText(marker);
            }
            string[] parts = text.Split(' ', 2);
            Assert.True(DateTime.TryParse(parts[0], out _), text);
            Assert.NotEmpty(parts[1]);

            File.Delete(marker);
            FirstUse.Record("2024");
            Thread.Sleep(500);
            Assert.False(File.Exists(marker));
            Directory.Delete(data, true);
        }
    }
}
