/*
 * Tests the NUtility Logger in the shared temporary folders of the NUtility collection, which runs
 * these tests one at a time with SettingsHelperTests. Log names are given with backslashes and
 * read back with forward slashes under the user-data folder.
 */
using System.IO;
using NUtility;
using Xunit;

namespace Tests
{
    [Collection("NUtility")]
    public class LoggerTests
    {
        readonly NUtilityFolders folders;

        public LoggerTests(NUtilityFolders folders)
        {
            this.folders = folders;
        }

        [Fact]
        public void OpeningTheSameFileAgainRotatesIt()
        {
            // Setting the same name a second time moves the earlier content to rotate.log.1 and
            // restarts the file with the startup marker.
            Logger.SetLogFileName("logs\\rotate.log");
            Logger.Info("first");
            Logger.SetLogFileName("logs\\rotate.log");
            Logger.Info("second");
            string[] lines = File.ReadAllLines(folders.UserData("logs/rotate.log"));
            Assert.Equal("[...startup]", lines[0]);
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}\t\[INFO\]\[\d+\]\tsecond$", lines[1]);
            Assert.Contains("\tfirst", File.ReadAllText(folders.UserData("logs/rotate.log.1")));
        }

        [Fact]
        public void LevelFromSettingsAndDisabledLoggingDropLines()
        {
            // At WARN the debug line is dropped and the error kept; the master config is put back
            // in finally so later tests see its DEBUG level again.
            folders.UseConfig(NUtilityFolders.Master.Replace("DEBUG", "WARN"));
            try
            {
                Logger.ReloadLoggingLevel();
                Logger.SetLogFileName("logs\\level.log");
                Logger.Debug("dropped debug");
                Logger.Error("kept error");
                string log = File.ReadAllText(folders.UserData("logs/level.log"));
                Assert.DoesNotContain("dropped debug", log);
                Assert.Contains("[ERROR]", log);
            }
            finally
            {
                folders.UseConfig(NUtilityFolders.Master);
            }

            // While logging is disabled, not even the log file is created.
            Logger.DisableLogging();
            try
            {
                Logger.SetLogFileName("logs\\disabled.log");
                Logger.Error("dropped error");
            }
            finally
            {
                Logger.EnableLogging();
            }
            Assert.False(File.Exists(folders.UserData("logs/disabled.log")));
        }

        [Fact]
        public void LongLogRollsOver()
        {
            Logger.SetLogFileName("logs\\rollover.log");
            // 41 lines of 100,000 characters, about 4.1 million in all, push the file past its
            // rollover point: the new file starts with the rollover marker and the earlier text is
            // in rollover.log.1.
            string text = new string('x', 100000);
            for (int i = 0; i < 41; i++)
            {
                Logger.Info(text);
            }
            Assert.Equal("[...rollover]", File.ReadAllLines(folders.UserData("logs/rollover.log"))[0]);
            Assert.Contains(text, File.ReadAllText(folders.UserData("logs/rollover.log.1")));
        }
    }
}
