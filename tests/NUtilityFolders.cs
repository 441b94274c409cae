using System;
using System.IO;
using NUtility;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Logger and SettingsHelper keep static state, so their tests share one temporary data and
    /// user-data folder, set before the first SettingsHelper.GetInstance(), and never run in parallel.
    /// </summary>
    [CollectionDefinition("NUtility")]
    public class NUtilityCollection : ICollectionFixture<NUtilityFolders>
    {
    }

    public class NUtilityFolders : IDisposable
    {
        public static readonly string Master = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "Config-master-dont-edit.xml"));
        public readonly string Root = Directory.CreateTempSubdirectory().FullName + Path.DirectorySeparatorChar;
        /// <summary>
        /// config.xml as the first SettingsHelper.GetInstance() left it.
        /// </summary>
        public readonly string FirstConfig;

        public NUtilityFolders()
        {
            Directory.CreateDirectory(Root + "data");
            File.WriteAllText(Path.Combine(Root, "data", "Config-master-dont-edit.xml"), Master);
            Environment.SetEnvironmentVariable("NEXTPVR_DATADIR", Root + "data");
            Environment.SetEnvironmentVariable("NEXTPVR_DATADIR_USERDATA", Root + "userdata" + Path.DirectorySeparatorChar);
            Logger.AutoFlush();
            SettingsHelper.GetInstance();
            FirstConfig = File.ReadAllText(UserData("config.xml"));
        }

        public string UserData(string name)
        {
            return Path.Combine(Root, "userdata", name);
        }

        /// <summary>
        /// Writes config.xml and loads it, so a test starts from the settings it needs.
        /// </summary>
        public SettingsHelper UseConfig(string xml)
        {
            File.WriteAllText(UserData("config.xml"), xml);
            SettingsHelper.GetInstance().Reload();
            return SettingsHelper.GetInstance();
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }
}
