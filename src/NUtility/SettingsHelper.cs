/*
 * Works out the install, data and user-data folders for the process, makes sure a user config.xml
 * exists (copied from the master file in the data folder when missing or empty), and serves
 * settings from it by XPath. One shared instance comes from GetInstance, and its constructor does
 * all folder work before loading. Reads go through a hashtable cache in front of the loaded
 * XmlDocument. Most reads first run CheckForConfigUpdate, which may call Reload and replace both
 * the document and the cache. Typed getters and setters turn values into strings and pass them to
 * the string versions, and only Save writes the document to disk.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace NUtility
{
    /// <summary>
    /// A single shared instance: the constructor is private and GetInstance creates it on first
    /// use, so the static setters that shape folder resolution only matter if they run before that
    /// first call.
    /// </summary>
    public class SettingsHelper
    {
        private static string registryRoot = @"NPVR";
        private static bool disableRegistryLookup = false;
        private static string dbFileName = "npvr.db3";
        /// <summary>
        /// Both directory defaults are replaced in the constructor, which always reassigns
        /// dataDirectory and userDataDirectory.
        /// </summary>
        private static string dataDirectory = @"C:\Users\Public\NPVR-data\";
        private static string userDataDirectory = @"C:\Users\Public\NPVR-data\";
        /// <summary>
        /// Null until SetInstallDirectory or the constructor fills it, and kept with a trailing
        /// separator.
        /// </summary>
        private static string installDirectory = null;

        private static SettingsHelper singleton;
        /// <summary>
        /// Maps XPath strings to string values: found lookups, SetSetting values and SetOverride
        /// values. Each Reload replaces it with an empty table.
        /// </summary>
        private Hashtable settingsCache = new Hashtable();
        /// <summary>
        /// The loaded config.xml. It is set to null when Reload fails.
        /// </summary>
        private XmlDocument doc;
        /// <summary>
        /// Path of the loaded config. Reload sets it and CheckForConfigUpdate reads it.
        /// </summary>
        private string filename;
        /// <summary>
        /// Set when config.xml had to be copied from the master file.
        /// </summary>
        private bool isFirstRun = false;
        private bool serviceInstance = false;
        /// <summary>
        /// Changed only by SetOverride of the /settings/skin key, in any letter case.
        /// </summary>
        private string skinDirectory = "C:\\Users\\Public\\NPVR-data\\Skin\\Default\\";

        private DateTime lastFileCheckTime = DateTime.Now;
        /// <summary>
        /// Reload resets both. lastFileWriteTime then holds the UTC write time of the file just
        /// loaded.
        /// </summary>
        private DateTime lastFileWriteTime = DateTime.Now;
        /// <summary>
        /// Each distinct XPath asked of the string GetSetting, kept for LogUsedSettings.
        /// </summary>
        private List<string> usedSettings = new List<string>();

        /// <summary>
        /// Works out the three folders, creates the user-data subfolders, then makes sure
        /// config.xml exists and loads it. GetInstance runs it once for the shared instance.
        /// </summary>
        private SettingsHelper()
        {
            // The running executable's folder, unless SetInstallDirectory was called beforehand.
            if (installDirectory == null)
            {
                installDirectory = System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
            }
            // The trailing separator lets later code append names directly, as in installDirectory
            // + "data".
            if (!installDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                installDirectory += Path.DirectorySeparatorChar;
            }

            // An environment variable takes over the data folder. Any value set earlier through
            // SetDataDirectory is replaced here.
            dataDirectory = System.Environment.GetEnvironmentVariable("NEXTPVR_DATADIR");
            if (dataDirectory == null) {
                dataDirectory = installDirectory + "data" + Path.DirectorySeparatorChar;
                // A failure to create the folder is logged and construction carries on with the
                // same path.
                try {
                    if (!Directory.Exists(dataDirectory)) {
                        Directory.CreateDirectory(dataDirectory);
                        Console.WriteLine("Created data directory: " + dataDirectory);
                    }
                }
                catch (Exception) {
                    Logger.Error("Data directory does not exists...");
                }
                
            }
            

            // This also covers a value from the environment variable, which may lack the trailing
            // separator.
            if (!dataDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                dataDirectory += Path.DirectorySeparatorChar;
            }


            // we need an OS-compliant way to find the data directory
            userDataDirectory = System.Environment.GetEnvironmentVariable("NEXTPVR_DATADIR_USERDATA");
            // The environment variable wins again. Only when it is unset is a platform-specific
            // folder worked out.
            if (userDataDirectory == null) {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
                    DirectoryInfo parentDir = new System.IO.DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments));
                    // The folder sits beside the common documents folder. For example,
                    // C:\Users\Public\Documents has parent C:\Users\Public, giving
                    // C:\Users\Public\NPVR-Data\.
                    userDataDirectory = Path.Combine(parentDir.Parent.FullName,"NPVR-Data");
                    if (!userDataDirectory.EndsWith(Path.DirectorySeparatorChar.ToString())) {
                        userDataDirectory += Path.DirectorySeparatorChar;
                    }
                }
                else {
                    // On other platforms it is a hidden folder in the home directory. For example,
                    // /home/u gives /home/u/.NPVR-data.
                    string homeDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    if (!homeDirectory.EndsWith(Path.DirectorySeparatorChar.ToString())) {
                        homeDirectory += Path.DirectorySeparatorChar;
                    }
                    userDataDirectory = homeDirectory + ".NPVR-data";
                }

                // Needed for the non-Windows path, which ends in the folder name without a
                // separator.
                if (!userDataDirectory.EndsWith(Path.DirectorySeparatorChar.ToString())) {
                    userDataDirectory += Path.DirectorySeparatorChar;
                }
            }

            // Each folder is created only if absent. Failures are logged at debug level only, so a
            // bad path shows up later, when files in it are used.
            EnsureExists(userDataDirectory);
            EnsureExists(userDataDirectory + "logs"); 
            EnsureExists(userDataDirectory + "media");
            EnsureExists(userDataDirectory + "media" + Path.DirectorySeparatorChar + "shows");
            EnsureExists(userDataDirectory + "media" + Path.DirectorySeparatorChar + "channels");
            EnsureExists(userDataDirectory + "scripts");
            EnsureExists(userDataDirectory + "web");
            EnsureExists(userDataDirectory + "web" + Path.DirectorySeparatorChar + "temp");

            // make NEXTPVR_DATADIR_USERDATA always available, even if we had to compute it
            if (Environment.GetEnvironmentVariable("NEXTPVR_DATADIR_USERDATA") == null)
            {
                // This sets the variable at process scope, so child processes started afterwards
                // inherit the computed folder.
                Environment.SetEnvironmentVariable("NEXTPVR_DATADIR_USERDATA", userDataDirectory);
            }

            if (Logger.LoggingEnabled())
            {
                Console.WriteLine("NEXTPVR_INSTALLDIR " + installDirectory);
                Console.WriteLine("NEXTPVR_DATADIR " + dataDirectory);
                Console.WriteLine("NEXTPVR_DATADIR_USERDATA " + userDataDirectory);
            }

            // Both need the folders resolved above. Reload repeats the empty-file and missing-file
            // checks, so it also recovers a config.xml removed after startup.
            CheckConfigExists();
            Reload();
        }

        /// <summary>
        /// Creates the folder and prints its path only when it was missing. Any exception is logged
        /// and swallowed.
        /// </summary>
        private static void EnsureExists(string directory)
        {
            try
            {
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                    Console.WriteLine(directory);
                }
            }
            catch (Exception)
            {
                Logger.Debug("Failed to create: " + directory);
            }
        }


        /// <summary>
        /// Creates the instance on the first call and returns the same one afterwards.
        /// SetInstallDirectory must be called before this to take effect.
        /// </summary>
        public static SettingsHelper GetInstance()
        {
            if (singleton == null)
            {
                singleton = new SettingsHelper();
            }
            return singleton;
        }

        public static void DisableRegistryLookup()
        {
            disableRegistryLookup = true;
        }

        public String GetSettingsURL()
        {
            return GetInstance().GetSetting("/Protocol", "http") + "://localhost:62861/settings.html";
        }

        // rules: check no more than once per 10 seconds and reload only if the file has changed since it was last loaded.
        private void CheckForConfigUpdate()
        {
            // True only when more than 10 seconds have passed since the last check. With the last
            // check at time t, a call at t+11s looks at the file, and one at t+9s does nothing.
            if (lastFileCheckTime.AddSeconds(10.0).CompareTo(DateTime.Now) < 0)
            {
                FileInfo fi = new FileInfo(filename);
                // A reload happens only when the file's UTC write time is more than 5 seconds
                // after the recorded one. Writes stamped within that margin don't trigger it.
                if (lastFileWriteTime.AddSeconds(5.0).CompareTo(fi.LastWriteTimeUtc) < 0)
                {
                    bool mvpActive = false;
                    String client = null;
                    // MVP mode counts as active only for the exact string "true".
                    if (settingsCache.ContainsKey("/MVPMode"))
                    {
                        mvpActive = ((String)settingsCache["/MVPMode"]).Equals("true");
                    }
                    if (settingsCache.ContainsKey("/ClientIdentifier"))
                    {
                        client = (String)settingsCache["/ClientIdentifier"];
                    }
                    // Reload replaces settingsCache, so the MVP mode and client identifier are put
                    // back; other values set by SetOverride or unsaved SetSetting calls are lost.
                    Reload();
                    if (mvpActive)
                    {
                        settingsCache["/MVPMode"] = "true";
                    }
                    if (client != null)
                    {
                        settingsCache["/ClientIdentifier"] = client;
                    }
                    lastFileWriteTime = fi.LastWriteTimeUtc;
                }
                // Updated whether or not a reload happened, which starts the next 10-second
                // window.
                lastFileCheckTime = DateTime.Now;
            }
        }

        public void SetServiceInstance()
        {
            serviceInstance = true;
        }

        /// <summary>
        /// True after SetServiceInstance, or when the app domain's friendly name contains "nrecord"
        /// in any letter case.
        /// </summary>
        public bool IsServiceInstance()
        {
            if (serviceInstance || AppDomain.CurrentDomain.FriendlyName.ToLower().Contains("nrecord"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Deletes a zero-length config.xml, then copies the master file if none exists and marks
        /// first run. Errors, such as a missing master file, are printed and swallowed.
        /// </summary>
        private void CheckConfigExists()
        {
            String fileName = GetUserDataDirectory() + "config.xml";

            try
            {
                if (File.Exists(fileName))
                {
                    FileInfo fileInfo = new FileInfo(fileName);
                    if (fileInfo.Length == 0L)
                    {
                        Console.WriteLine("config.xml is zero bytes long. Deleting to allow a new one to be created...");
                        File.Delete(fileName);
                    }
                }

                if (!File.Exists(fileName))
                {
                    Console.WriteLine("Config.xml does not exists. Creating it from master.");
                    isFirstRun = true;
                    File.Copy(GetDataDirectory() + "Config-master-dont-edit.xml", fileName);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Unexpected error checking config.xml: " + ex.ToString());
            }


            
        }

        /// <summary>
        /// Reads config.xml into a new document and empties the cache. A non-null doc on entry
        /// marks this as a reload, which also makes the logger re-read its level.
        /// </summary>
        public void Reload()
        {
            String config = GetUserDataDirectory() + "config.xml";
            try
            {
                bool zeroFile = false;
                bool reloaded = false;
                if (doc != null)
                {
                    reloaded = true;
                }
                if (File.Exists(config))
                {
                    FileInfo fileInfo = new FileInfo(config);
                    if (fileInfo.Length == 0L)
                    {
                        File.Delete(config);
                        zeroFile = true;
                    }
                }

                if (!File.Exists(config))
                {
                    isFirstRun = true;
                    File.Copy(GetDataDirectory() + "Config-master-dont-edit.xml", config);
                }
                doc = new XmlDocument();
                try
                {
                    // A parse failure falls through to the recovery below. A missing or unreadable
                    // file is instead handled by the outer catch.
                    doc.Load(config);
                }
                catch (Exception)
                {
                    // A file that fails to parse is renamed to config-broken.xml, taking the place of
                    // any earlier broken file, and replaced by the master copy.
                    File.Move(config, config.Replace(".xml", "-broken.xml"), true);
                    File.Copy(GetDataDirectory() + "Config-master-dont-edit.xml", config);
                    // If the master copy fails to load too, the outer handler logs the error and
                    // sets doc to null.
                    doc.Load(config);
                }

                filename = config;
                // The cache is emptied only after a successful load, so overrides and cached
                // values survive a failed Reload.
                settingsCache = new Hashtable();
                FileInfo fi = new FileInfo(filename);
                // This write time is the baseline for the 5-second comparison in
                // CheckForConfigUpdate.
                lastFileWriteTime = fi.LastWriteTimeUtc;
                lastFileCheckTime = DateTime.Now;
                if (zeroFile)
                {
                    // Puts the message in the cache, and in the document if that node exists. It
                    // reaches disk only when Save is called.
                    GetInstance().SetSetting("/Settings/Error", "Config.xml was zero bytes long. A new file has been created.");
                }
                if (reloaded)
                {
                    // Skipped on the first load, when doc was still null.
                    Logger.ReloadLoggingLevel();
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a missing master file, leaves doc null, and the exception
                // is not rethrown.
                Logger.Error("Unexpected error loading (" + config + "): " + ex.ToString());
                doc = null;
                return;
            }
        }

        public bool IsFirstRun()
        {
            return isFirstRun;
        }
        public String GetDataDirectory()
        {
            return dataDirectory;
        }

        public String GetUserDataDirectory()
        {
            return userDataDirectory;
        }

        /// <summary>
        /// Adds a trailing separator if needed. The constructor reassigns dataDirectory, so only a
        /// call made after the first GetInstance keeps its value.
        /// </summary>
        public static void SetDataDirectory(String directory)
        {
            if (!directory.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                directory += Path.DirectorySeparatorChar;
            }
            dataDirectory = directory;
        }

        public static void SetRegistryRoot(String keyName)
        {
            registryRoot = keyName;
        }

        /// <summary>
        /// Takes effect only before the first GetInstance, since the constructor works out the
        /// folder only while this is still null.
        /// </summary>
        public static void SetInstallDirectory(String directory)
        {
            if (!directory.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                directory += Path.DirectorySeparatorChar;
            }
            installDirectory = directory;
        }

        public static void SetDatabaseFilename(String databaseFileName)
        {
            dbFileName = databaseFileName;
        }
        public String GetDatabaseFilename()
        {
            return dbFileName;
        }

        public String GetInstallDirectory()
        {
            return installDirectory;
        }
        /// <summary>
        /// The order of checks matters: the MVP shortcut comes before any reload check, then the
        /// use is recorded, then the cache is tried, and only then the document. With /MVPMode
        /// cached as "true", /Settings/General/EnableAnimation always yields "false".
        /// </summary>
        public String GetSetting(String xpath, String defaultValue)
        {
            if (xpath == "/Settings/General/EnableAnimation" && settingsCache.ContainsKey("/MVPMode") && ((String)settingsCache["/MVPMode"]).Equals("true"))
            {
                return "false";
            }

            CheckForConfigUpdate();
            if (!usedSettings.Contains(xpath))
            {
                usedSettings.Add(xpath);
            }
            if (settingsCache.Contains(xpath))
            {
                return (String)settingsCache[xpath];
            }
            String retVal = defaultValue;
            // Takes the InnerText of the first matching node in document order when the XPath
            // matches several.
            XmlNode node = doc.SelectSingleNode(xpath);
            if (node != null)
            {
                retVal = node.InnerText;
                // Only found values are cached, so each caller of a missing setting gets its own
                // default.
                settingsCache[xpath] = retVal;
            }
            return retVal;
        }

        /// <summary>
        /// The default is passed as text, so a missing setting parses back to the same number. Text
        /// such as "abc" logs an error and returns the default.
        /// </summary>
        public int GetSetting(String xpath, int defaultValue)
        {
            int retVal = defaultValue;
            try
            {
                retVal = int.Parse(GetSetting(xpath, defaultValue + ""));
            }
            catch (Exception ex)
            {
                Logger.Error("Unexpected error parsing int setting: " + ex.ToString());
                return defaultValue;
            }
            return retVal;
        }

        public float GetSetting(String xpath, float defaultValue)
        {
            float retVal = defaultValue;
            try
            {
                // The default is formatted and the value parsed with invariant culture, so a decimal
                // comma in the current culture changes neither.
                retVal = float.Parse(GetSetting(xpath, defaultValue.ToString(System.Globalization.NumberFormatInfo.InvariantInfo)), System.Globalization.NumberFormatInfo.InvariantInfo);
            }
            catch (Exception ex)
            {
                Logger.Error("Unexpected error parsing int setting: " + ex.ToString());
                return defaultValue;
            }
            return retVal;
        }

        public bool GetSetting(String xpath, bool defaultValue)
        {
            bool retVal = defaultValue;
            try
            {
                // Only lowercase "true" and "false" are recognised, and "True" or "1" give the
                // default. defaultValue + "" produces "True" or "False", which also land on the
                // default branch, so a missing setting still returns defaultValue.
                String retValStr = GetSetting(xpath, defaultValue + "");
                if (retValStr.Equals("true"))
                {
                    retVal = true;
                }
                else if (retValStr.Equals("false"))
                {
                    retVal = false;
                }
                else
                {
                    retVal = defaultValue;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Unexpected error parsing int setting: " + ex.ToString());
                return defaultValue;
            }
            return retVal;
        }

        /// <summary>
        /// Saves to config.xml.new, keeps the previous file as config.xml.old, then swaps. A crash
        /// mid-way leaves either the old or the new file in place. Errors are logged, not thrown.
        /// </summary>
        public void Save()
        {
            // lock(this) keeps saves from overlapping each other. Readers and setters don't take
            // this lock.
            lock (this)
            {
                try
                {
                    String configFilename = GetUserDataDirectory() + "config.xml";
                    if (File.Exists(configFilename + ".new"))
                    {
                        File.Delete(configFilename + ".new");
                    }
                    // Only document nodes are written. Cache-only values, from SetOverride or from
                    // SetSetting on an XPath with no node, are not saved.
                    doc.Save(configFilename + ".new");
                    if (File.Exists(configFilename + ".old"))
                    {
                        File.Delete(configFilename + ".old");
                    }
                    // No config.xml exists between these two moves. If the second move fails, the
                    // content remains in config.xml.old and config.xml.new.
                    File.Move(configFilename, configFilename + ".old");
                    File.Move(configFilename + ".new", configFilename);
                }
                catch (Exception ex)
                {
                    Logger.Error("Unexpected error saving config.xml: " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// The next GetSetting falls back to the document. SetSetting already wrote its value into
        /// an existing node, so this undoes only values held in the cache alone.
        /// </summary>
        public void RemoveOverride(String xpath)
        {
            if (settingsCache.ContainsKey(xpath))
            {
                settingsCache.Remove(xpath);
            }
        }

        /// <summary>
        /// Changes only the cache, so any Reload discards the value and Save never writes it.
        /// </summary>
        public void SetOverride(String xpath, String settingValue)
        {
            settingsCache[xpath] = settingValue;
            if (xpath.ToLower() == "/settings/skin")
            {
                // For example, a value of Blue gives dataDirectory + skin\Blue\.
                skinDirectory = dataDirectory + @"skin\" + settingValue + @"\";
            }
        }

        /// <summary>
        /// Writes into the node only if the XPath already matches one, and never creates nodes. For
        /// a missing path the value lives only in the cache until the next Reload.
        /// </summary>
        public void SetSetting(String xpath, String settingValue)
        {
            XmlNode node = doc.SelectSingleNode(xpath);
            if (node != null)
            {
                node.InnerText = settingValue;
            }
            settingsCache[xpath] = settingValue;
        }

        public void SetSetting(String xpath, bool settingValue)
        {
            if (settingValue)
            {
                SetSetting(xpath, "true");
            }
            else
            {
                SetSetting(xpath, "false");
            }
        }

        /// <summary>
        /// Returns the live node, so edits to it change doc directly and are written by Save, while
        /// an already cached value stays unchanged.
        /// </summary>
        public XmlNode GetSettingsNode(String xpath)
        {
            CheckForConfigUpdate();
            return doc.SelectSingleNode(xpath);
        }

        public XmlNodeList GetSettingsNodes(String xpath)
        {
            CheckForConfigUpdate();
            return doc.SelectNodes(xpath);
        }

        /// <summary>
        /// Writes a trimmed config holding only the settings read through the string GetSetting,
        /// grouped under their parent elements, and returns its path. Returns null when nothing was
        /// read.
        /// </summary>
        public String LogUsedSettings()
        {
            if (usedSettings.Count > 0)
            {
                Logger.Debug("Used Settings:");
                // Sorting puts settings that share a parent path next to each other, so each
                // parent's opening and closing lines are written once per run.
                usedSettings.Sort();

                // The lines come from the user-data config.xml. The trimmed file is built by
                // matching text line by line, taking the first match for each tag.
                String[] cfgLines = File.ReadAllLines(GetUserDataDirectory() + "config.xml");
                String tmpFile = GetDataDirectory() + "Config-master-dont-edit-trimmed.xml";
                StreamWriter writer = File.CreateText(tmpFile);
                writer.WriteLine("<Settings>");

                List<String> outputted = new List<String>();
                String lastParentNode = "";
                foreach (String setting in usedSettings)
                {
                    if (!outputted.Contains(setting))
                    {
                        outputted.Add(setting);
                        Logger.Debug(setting);

                        // For example, /Settings/General/EnableAnimation splits into "", Settings,
                        // General and EnableAnimation, giving parent General. A single-segment
                        // path has too few tokens for this index.
                        String[] tokens = setting.Split(new char[] { '/' });
                        String parent = tokens[tokens.Length - 2];
                        // A top-level setting such as /Settings/Skin has parent Settings, which is
                        // swapped for the literal below, so the search looks for that literal
                        // instead of the <Settings> line.
                        if (parent == "Settings")
                        {
                            parent = "sdsdsd";
                        }
                        // When the parent changes, the first line containing the previous parent's
                        // closing tag is written, then the first line containing the new parent's
                        // opening tag.
                        if (!parent.Equals(lastParentNode))
                        {
                            foreach (String cfgLine in cfgLines)
                            {
                                if (cfgLine.Contains("</" + lastParentNode + ">"))
                                {
                                    writer.WriteLine(cfgLine);
                                    break;
                                }
                            }
                            foreach (String cfgLine in cfgLines)
                            {
                                if (cfgLine.Contains("<" + parent + ">"))
                                {
                                    writer.WriteLine(cfgLine);
                                    break;
                                }
                            }
                            lastParentNode = parent;
                        }

                        // The element name after the last slash, such as EnableAnimation. The
                        // first config line containing <EnableAnimation> is copied, so a name used
                        // under two parents always takes the first occurrence.
                        String value = setting.Substring(setting.LastIndexOf('/') + 1);

                        foreach (String cfgLine in cfgLines)
                        {
                            if (cfgLine.Contains("<" + value + ">"))
                            {
                                writer.WriteLine(cfgLine);
                                break;
                            }
                        }
                    }
                }
                // Closes the last open parent.
                foreach (String cfgLine in cfgLines)
                {
                    if (cfgLine.Contains("</" + lastParentNode + ">"))
                    {
                        writer.WriteLine(cfgLine);
                        break;
                    }
                }
                writer.WriteLine("</Settings>");
                // The file is written to the data folder, not the user-data folder its lines came
                // from.
                writer.Close();
                return tmpFile;
            }
            return null;
        }

        /// <summary>
        /// Gives callers the document itself. Changes made through it skip the cache, and a later
        /// Reload replaces the document.
        /// </summary>
        public XmlDocument GetBackingDocument()
        {
            return doc;
        }

        /// <summary>
        /// Stores the number as decimal text in the current culture's format, e.g. 42 becomes "42".
        /// </summary>
        public void SetSetting(String xpath, int settingValue)
        {
            SetSetting(xpath, settingValue + "");
        }

        public String GetCountryName()
        {
            String country = System.Globalization.CultureInfo.CurrentCulture.EnglishName;
            // Takes the text inside the parentheses, e.g. "English (United States)" gives "United
            // States". A name without parentheses holds no country.
            if (country.IndexOf('(') < 0)
            {
                return "";
            }
            // Takes the first '(' and the last ')', so nested parentheses stay in the result. For
            // example, "A (B (C))" gives "B (C)".
            return country.Substring(country.IndexOf('(') + 1, country.LastIndexOf(')') - country.IndexOf('(') - 1);
        }

    }
}
