/*
 * Keeps the list of installed apps in memory and mirrors it to InstalledApps.json in Unity's
 * persistent data folder. loadSettings runs before the first scene loads and fills a single static
 * instance from the file, or with an empty list when there is none; every static member after that
 * reads or changes that instance. Each add or remove rewrites the whole file at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace CalsaNor.Installer.UserData
{
    public class InstalledAppsList
    {
        private const string installedAppsFileName = "InstalledApps.json";
        private static string installedAppsFilePath = Path.Combine(Application.persistentDataPath, installedAppsFileName);
        /// <summary>
        /// Returns a copy of the list holding the same spec objects, so callers may remove entries
        /// while iterating it.
        /// </summary>
        public static InstalledAppSpec[] InstalledAppPaths => singleInstance.installedAppPaths.ToArray();
        /// <summary>
        /// Public so JsonUtility writes and reads it.
        /// </summary>
        public List<InstalledAppSpec> installedAppPaths;
        private static InstalledAppsList singleInstance;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        public static void loadSettings()
        {
            if (File.Exists(installedAppsFilePath))
            {
                var incomingSettingsString = File.ReadAllText(installedAppsFilePath);
                singleInstance = JsonUtility.FromJson<InstalledAppsList>(incomingSettingsString);
            }
            else
            {
                // A missing file gives an empty list that is not written until the first change.
                singleInstance = new InstalledAppsList();
                singleInstance.installedAppPaths = new List<InstalledAppSpec>();
            }
        }

        public static void addInstalledAppPath(InstalledAppSpec installedAppSpec)
        {
            // Matched by path, as a spec loaded from the file is never the same object as a new one.
            if (!singleInstance.installedAppPaths.Exists(appSpec => appSpec.appExePath == installedAppSpec.appExePath))
            {
                singleInstance.installedAppPaths.Add(installedAppSpec);
                saveSettings();
            }
        }

        /// <summary>
        /// Matches parent folders by exact string and removes only the first match.
        /// </summary>
        public static void removeInstalledAppPath(string folderPathToRemove)
        {
            InstalledAppSpec toRemove = null;
            foreach (var appSpec in singleInstance.installedAppPaths )
            {
                if (appSpec.parentFolderPath == folderPathToRemove )
                {
                    toRemove = appSpec;
                    break;
                }
            }
            
            if (toRemove != null)
            {
                singleInstance.installedAppPaths.Remove(toRemove);
                saveSettings();
            }
        }
        
        /// <summary>
        /// List.Remove compares references here, since the spec does not override Equals, so the
        /// argument must be an object taken from the list, such as one from InstalledAppPaths.
        /// </summary>
        public static void removeInstalledApp(InstalledAppSpec installedAppSpec)
        {
            if (installedAppSpec != null)
            {
                singleInstance.installedAppPaths.Remove(installedAppSpec);
                saveSettings();
            }
        }

        private static void saveSettings()
        {
            string json = JsonUtility.ToJson(singleInstance);
            File.WriteAllText(installedAppsFilePath, json);
        }

        private static void logDownloadedApps()
        {
            Debug.Log($"Locally Installed apps:");
            foreach (var appSpec in singleInstance.installedAppPaths)
            {
                Debug.Log(appSpec.parentFolderPath);
            }
        }
        
        /// <summary>
        /// After deleting the file, reloading finds none and starts from an empty list.
        /// </summary>
        public static void clearSettings()
        {
            if (File.Exists(installedAppsFilePath))
            {
                File.Delete(installedAppsFilePath);
            }

            loadSettings();
        }
    }

    [Serializable]
    public class InstalledAppSpec : IComparer<InstalledAppSpec>
    {
        public string appExePath;
        public string buildReportPath;
        public string parentFolderPath;
        /// <summary>
        /// Orders specs by exe path ordinally, with null before any spec.
        /// </summary>
        public int Compare(InstalledAppSpec x, InstalledAppSpec y)
        {
            if (ReferenceEquals(x, y)) return 0;
            if (ReferenceEquals(null, y)) return 1;
            if (ReferenceEquals(null, x)) return -1;
            return string.Compare(x.appExePath, y.appExePath, StringComparison.Ordinal);
        }

      
    }


}
