/*
 * Tests SettingsHelper on the temporary data and user-data folders shared through the NUtility
 * collection, so these tests never run alongside LoggerTests. Most tests first write config.xml
 * through UseConfig, which reloads the single shared instance. Typed is a small config holding one
 * value for each typed GetSetting overload.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml;
using NUtility;
using Xunit;

namespace Tests
{
    [Collection("NUtility")]
    public class SettingsHelperTests
    {
        /// <summary>
        /// Four General nodes (text, int, float and bool); the save test counts exactly these four.
        /// </summary>
        const string Typed = "<Settings>\n<General>\n<LogLevel>DEBUG</LogLevel>\n<Count>5</Count>\n<Scale>0.5</Scale>\n<Flag>false</Flag>\n</General>\n</Settings>";
        readonly NUtilityFolders folders;

        public SettingsHelperTests(NUtilityFolders folders)
        {
            this.folders = folders;
        }

        [Fact]
        public void FoldersComeFromTheEnvironmentAndAreCreated()
        {
            SettingsHelper settings = SettingsHelper.GetInstance();
            // Both folders come back with a trailing separator.
            Assert.Equal(folders.Root + "data" + Path.DirectorySeparatorChar, settings.GetDataDirectory());
            Assert.Equal(folders.Root + "userdata" + Path.DirectorySeparatorChar, settings.GetUserDataDirectory());
            // These folders exist after the fixture's GetInstance; the test itself creates none of
            // them.
            foreach (string folder in new[] { "logs", "media/shows", "media/channels", "scripts", "web/temp" })
            {
                Assert.True(Directory.Exists(folders.UserData(folder)), folder);
            }

            CultureInfo culture = CultureInfo.CurrentCulture;
            // The country name follows the current culture, so the culture is set to en-GB here.
            CultureInfo.CurrentCulture = new CultureInfo("en-GB");
            try
            {
                Assert.Equal("United Kingdom", settings.GetCountryName());
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void FirstRunCopiesTheMasterAndBrokenConfigsAreReplaced()
        {
            SettingsHelper settings = SettingsHelper.GetInstance();
            // The fixture's first GetInstance found no config.xml, so it counts as a first run and
            // copied the master text unchanged.
            Assert.True(settings.IsFirstRun());
            Assert.Equal(NUtilityFolders.Master, folders.FirstConfig);

            // An empty file is also replaced by the master text.
            settings = folders.UseConfig("");
            Assert.Equal(NUtilityFolders.Master, File.ReadAllText(folders.UserData("config.xml")));

            // A second broken file takes the place of the first in config-broken.xml.
            foreach (string broken in new[] { "not xml", "<Settings>" })
            {
                settings = folders.UseConfig(broken);
                Assert.Equal(NUtilityFolders.Master, File.ReadAllText(folders.UserData("config.xml")));
                Assert.Equal(broken, File.ReadAllText(folders.UserData("config-broken.xml")));
                // After a replacement, settings are read from the master, whose LogLevel is DEBUG.
                Assert.Equal("DEBUG", settings.GetSetting("/Settings/General/LogLevel", "none"));
            }
        }

        [Fact]
        public void ChangeOnDiskIsPickedUpAndKeepsMvpModeAndClient()
        {
            SettingsHelper settings = folders.UseConfig(Typed);
            // Overrides are held in memory only; the test checks that they survive a reload from
            // disk.
            settings.SetOverride("/MVPMode", "true");
            settings.SetOverride("/ClientIdentifier", "kitchen");
            // The file is checked at most once every 10 seconds.
            Thread.Sleep(10500);
            // The first read after the 10-second window sees Count 7 from the rewritten file.
            // EnableAnimation is not in Typed, so reading false instead of the default true is
            // what the test takes as the MVPMode override still being in force.
            File.WriteAllText(folders.UserData("config.xml"), Typed.Replace("<Count>5", "<Count>7"));
            Assert.Equal(7, settings.GetSetting("/Settings/General/Count", 1));
            Assert.Equal("false", settings.GetSetting("/Settings/General/EnableAnimation", "true"));
            Assert.Equal("kitchen", settings.GetSetting("/ClientIdentifier", "none"));
        }

        [Fact]
        public void TypedSettingsFallBackToTheirDefaults()
        {
            SettingsHelper settings = folders.UseConfig(Typed);
            Assert.Equal("DEBUG", settings.GetSetting("/Settings/General/LogLevel", "none"));
            Assert.Equal("none", settings.GetSetting("/Settings/General/MissingText", "none"));
            Assert.Equal(5, settings.GetSetting("/Settings/General/Count", 1));
            Assert.Equal(1, settings.GetSetting("/Settings/General/MissingCount", 1));
            // LogLevel holds DEBUG, which is not a number, so the int default 3 comes back.
            Assert.Equal(3, settings.GetSetting("/Settings/General/LogLevel", 3));
            Assert.Equal(0.5f, settings.GetSetting("/Settings/General/Scale", 2f));
            Assert.Equal(2f, settings.GetSetting("/Settings/General/MissingScale", 2f));
            Assert.False(settings.GetSetting("/Settings/General/Flag", true));
            Assert.True(settings.GetSetting("/Settings/General/MissingFlag", true));
        }

        [Fact]
        public void FloatDefaultIsKeptUnderADecimalComma()
        {
            SettingsHelper settings = folders.UseConfig(Typed);
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // The node is missing, and de-DE uses a comma as its decimal separator; the
                // default must still come back as exactly 1.5f.
                Assert.Equal(1.5f, settings.GetSetting("/Settings/General/MissingRatio", 1.5f));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void SaveWritesExistingNodesAndOverridesStayInMemory()
        {
            SettingsHelper settings = folders.UseConfig(Typed);
            // Count exists in the file and is saved as 6. Unknown has no node, so it is neither
            // written to disk nor added in memory, which leaves four nodes under General.
            settings.SetSetting("/Settings/General/Count", 6);
            settings.SetSetting("/Settings/General/Unknown", "x");
            settings.Save();
            XmlDocument saved = new XmlDocument();
            saved.Load(folders.UserData("config.xml"));
            Assert.Equal("6", saved.SelectSingleNode("/Settings/General/Count").InnerText);
            Assert.Null(saved.SelectSingleNode("/Settings/General/Unknown"));
            // The file as it was before saving is kept as config.xml.old.
            Assert.Equal(Typed, File.ReadAllText(folders.UserData("config.xml.old")));
            Assert.Equal(4, settings.GetSettingsNodes("/Settings/General/*").Count);

            // An override shadows the stored value, and removing it brings back the saved 6.
            settings.SetOverride("/Settings/General/Count", "9");
            Assert.Equal(9, settings.GetSetting("/Settings/General/Count", 1));
            settings.RemoveOverride("/Settings/General/Count");
            Assert.Equal(6, settings.GetSetting("/Settings/General/Count", 1));
        }

        [Fact]
        public void LogUsedSettingsWritesTheSettingsThatWereRead()
        {
            SettingsHelper settings = folders.UseConfig(NUtilityFolders.Master);
            // Only LogLevel is read, so the trimmed copy written to the data folder holds just
            // that path; lines are trimmed before comparing so indentation does not matter.
            settings.GetSetting("/Settings/General/LogLevel", "DEBUG");
            string trimmed = settings.LogUsedSettings();
            Assert.Equal(settings.GetDataDirectory() + "Config-master-dont-edit-trimmed.xml", trimmed);
            Assert.Equal(new[] { "<Settings>", "<General>", "<LogLevel>DEBUG</LogLevel>", "</General>", "</Settings>" },
                Array.ConvertAll(File.ReadAllLines(trimmed), line => line.Trim()));
        }
    }
}
