/*
 * Rebuilds the list of locally installed builds from the persisted install records and publishes
 * it grouped by channel. Each record whose executable or build report is missing is collected and
 * removed from InstalledAppsList after the loop; the rest have their BuildReport.json parsed into
 * a PackageData_Local. Packages are grouped in a dictionary keyed by channelName, then a status
 * line and the array of channels are raised through CentralEvents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CalsaNor.Installer.CentralService;
using CalsaNor.Installer.Runtime.Utility;
using CalsaNor.Installer.UserData;
using UnityEngine;

namespace CalsaNor.Installer.Model
{
    public static class GatherLocalBuilds
    {
        public static void gatherLocalBuilds()
        {
            var channelsDict = new Dictionary<string, ChannelData_Local>();

            List<InstalledAppSpec>
                appsToRemove = new List<InstalledAppSpec>(); // any that no longer exist on disk, remove them

            foreach (var installedApp in InstalledAppsList.InstalledAppPaths)
            {
                // The executable path may be a file or a folder, so either passes; a missing
                // report fails the record.
                if ((!File.Exists(installedApp.appExePath) && !Directory.Exists(installedApp.appExePath))
                    || !File.Exists(installedApp.buildReportPath))
                {
                    appsToRemove.Add(installedApp);
                    continue;
                }

                var incomingString = File.ReadAllText(installedApp.buildReportPath);
                var runtimeBuildReport = JsonUtility.FromJson<RuntimeBuildReport>(incomingString);

                // A platform name that is missing or not recognised reads as Unknown.
                Enum.TryParse(runtimeBuildReport.exePlatformName, out RunTimeExePlatform runTimeExePlatform);
                
                var executablePath = installedApp.appExePath;
                
                // A MacOS record points at the .app bundle and the binary sits inside it, e.g.
                // /x/Game.app becomes /x/Game.app/Contents/MacOS/Game.
                if (runTimeExePlatform == RunTimeExePlatform.MacOS)
                {
                    var appName = PathExtensions.getPlatformSafeFileNameNoExtension(executablePath);
                    executablePath = PathExtensions.platformSafeCombine(executablePath, "Contents", "MacOS", appName);
                }

                // A MacOSServer record points at a folder whose binary shares its name minus
                // extension: /x/Server becomes /x/Server/Server.
                if (runTimeExePlatform == RunTimeExePlatform.MacOSServer)
                {
                    var appName = PathExtensions.getPlatformSafeFileNameNoExtension(executablePath);
                    executablePath = PathExtensions.platformSafeCombine(executablePath, appName);
                }

                var packageData = new PackageData_Local()
                {
                    executablePath = executablePath,
                    executableFolderPath = installedApp.parentFolderPath,
                    runtimeBuildReport = runtimeBuildReport
                };

                string channel = runtimeBuildReport.channelName;
                // A report with a null channelName makes TryGetValue throw, since dictionary keys
                // cannot be null.
                if (channelsDict.TryGetValue(channel, out var foundChannel))
                {
                    foundChannel.addPackage(packageData);
                }
                else
                {
                    var data = new ChannelData_Local(channel);
                    data.addPackage(packageData);
                    channelsDict.Add(channel, data);
                }
            }

            foreach (var app in appsToRemove)
            {
                InstalledAppsList.removeInstalledApp(app);
            }

            // Counts are taken after removals, e.g. three apps on two channels reads 3 Apps found
            // locally on 2 Channels.
            CentralEvents.statusUpdate?.Invoke(
                $"{InstalledAppsList.InstalledAppPaths.Length} {(InstalledAppsList.InstalledAppPaths.Length == 1 ? "App" : "Apps")} " +
                $"found locally on {channelsDict.Count} {(channelsDict.Count == 1 ? "Channel" : "Channels")}");

            CentralEvents.localsParsed?.Invoke(channelsDict.Values.ToArray());
        }
    }
}
