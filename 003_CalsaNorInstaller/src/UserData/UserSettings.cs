/*
 * Holds the user's install folder, the Quest apps toggle and the adb path, persisted as
 * UserSettings.json in Unity's persistent data folder. loadSettings runs before the first scene
 * and either reads the file into a single static instance or builds defaults and saves them at
 * once. Static properties read that instance, and each setter writes the whole file again.
 */
using System;
using System.IO;
using CalsaNor.Installer.InstallerConfig;
using UnityEngine;
using UnityEngine.Profiling;

namespace CalsaNor.Installer.UserData
{
    public class UserSettings
    {
        private const string userSettingsFileName = "UserSettings.json";
        
        private static string userSettingsFilePath
            = Path.Combine(Application.persistentDataPath, userSettingsFileName);

        /// <summary>
        /// Public fields so JsonUtility serializes them into the settings file.
        /// </summary>
        public string appInstallFolder;
        public bool showQuestApps;
        public string adbExePath;


        private static UserSettings singleInstance;

        /// <summary>
        /// Reading any property before loadSettings has run dereferences a null instance.
        /// </summary>
        public static string AppInstallFolder
        {
            get => singleInstance.appInstallFolder;
            set
            {
                singleInstance.appInstallFolder = value;
                saveSettings();
            }
        }

        public static bool ShowQuestApps
        {
            get => singleInstance.showQuestApps;
            set
            {
                singleInstance.showQuestApps = value;
                saveSettings();
            }
        }
        
        public static string AdbExePath
        {
            get => singleInstance.adbExePath;
            set
            {
                singleInstance.adbExePath = value;
                saveSettings();
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        public static void loadSettings()
        {
            Debug.Log($"Using Data path: " + Application.persistentDataPath);
            if (File.Exists(userSettingsFilePath))
            {
                var incomingSettingsString = File.ReadAllText(userSettingsFilePath);
                singleInstance = JsonUtility.FromJson<UserSettings>(incomingSettingsString);
                
            }
            else
            {
                singleInstance = createDefaultSettings();
                // immediately save to file, so there is a settings file that user can edit
                saveSettings();
            }
        }

        /// <summary>
        /// Defaults to the local application data folder plus the configured folder name, with adb
        /// expected in an adb subfolder there, e.g. install folder/adb/adb.exe on Windows and
        /// install folder/adb/adb on Linux and macOS.
        /// </summary>
        private static UserSettings createDefaultSettings()
        {
            var userSettings = new UserSettings();
            var defaultAppPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Needs InstallerConfigSingleton.singleton and its activeConfigPack set by the time
            // this runs before the first scene.
            var appFolderName = InstallerConfigSingleton.singleton.activeConfigPack.installedAppsFolderName;
            userSettings.appInstallFolder = Path.Combine(defaultAppPath, appFolderName);
            userSettings.showQuestApps = true;
            switch (Application.platform)
            {
                case RuntimePlatform.LinuxEditor:
                case RuntimePlatform.LinuxPlayer:
                    userSettings.adbExePath = Path.Combine(userSettings.appInstallFolder, "adb", "adb");
                    break;
                case RuntimePlatform.WindowsEditor:
                case RuntimePlatform.WindowsPlayer:
                    userSettings.adbExePath = Path.Combine(userSettings.appInstallFolder, "adb", "adb.exe");
                    break;
                case RuntimePlatform.OSXEditor:
                case RuntimePlatform.OSXPlayer:
                    userSettings.adbExePath = Path.Combine(userSettings.appInstallFolder, "adb", "adb");
                    break;
                default:
                    // Other platforms get an empty adb path rather than an error.
                    userSettings.adbExePath = "";
                    break;
            }

            return userSettings;
        }

        private static void saveSettings()
        {
            var json = JsonUtility.ToJson(singleInstance);
            File.WriteAllText(userSettingsFilePath, json);
        }

        /// <summary>
        /// Reloading after the delete builds the defaults again and writes them straight back to
        /// disk.
        /// </summary>
        public static void clearSettings()
        {
            if (File.Exists(userSettingsFilePath))
            {
                File.Delete(userSettingsFilePath);
            }

            loadSettings();
        }
    }
}
