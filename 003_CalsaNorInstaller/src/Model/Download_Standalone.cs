/*
 * Downloads a compressed desktop build, unpacks it with tar into the install folder, and records
 * the result as an installed app. The archive goes first to a Compressed folder under the channel
 * version folder, then a platform-specific tar call extracts it into a folder chosen by whether
 * the file ends in .tgz or .zip. After extraction the archive, and the Compressed folder if left
 * empty, are removed, the install is added to InstalledAppsList and local builds are rescanned.
 * The install-completed handler fires both when the download fails and when the install finishes.
 */
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using CalsaNor.Installer.Runtime.Utility;
using CalsaNor.Installer.UserData;
using UnityEngine;

namespace CalsaNor.Installer.Model
{
    public static class Download_Standalone
    {
        public static IEnumerator downloadStandaloneFile(PackageData_Remote remotePackageData,
            string downloadToken,
            DownloadProgressUpdatedEventHandler downloadProgressEventHandler,
            DownloadCompletedEventHandler downloadCompletedEventHandler,
            InstallCompletedEventHandler installCompletedEventHandler)
        {
            string remotePackagePath = PathExtensions.platformSafeCombine(remotePackageData.domainURL,
                remotePackageData.remotePackageURLSlug);

            // Text after the last slash of the URL, e.g. a/b/Game.tgz gives Game.tgz; its
            // extension picks the extraction branch below.
            var remotePackageFileName = PathExtensions.getPlatformSafeFileName(remotePackagePath);
            string compressedFolder = "Compressed";
            
            // need to download compressed file, since it could be a .zip or .tgz
            string tempCompressedFilePath =
                PathExtensions.platformSafeCombine(UserSettings.AppInstallFolder,
                    remotePackageData.buildReport.channelVersionFolder, 
                    compressedFolder, 
                    remotePackageFileName);

            DownloadFile.DownloadResult downloadResult = new DownloadFile.DownloadResult();
            yield return DownloadFile.downloadFile(remotePackagePath, tempCompressedFilePath,
                downloadToken, downloadProgressEventHandler, downloadCompletedEventHandler, downloadResult);
            
            if (!downloadResult.didSucceed)
            {
                installCompletedEventHandler?.Invoke(downloadToken);
                yield break;    
            }

            // --- Installing
            downloadProgressEventHandler?.Invoke(downloadToken, "Installing");

            // Lets one frame pass after reporting Installing, because the extraction below blocks
            // the coroutine until tar exits.
            yield return null;
            
            // The installed app ends up in install folder/channelVersionFolder/appFolderName
            // whichever archive branch is taken.
            string uncompressedDestination =
                PathExtensions.platformSafeCombine(UserSettings.AppInstallFolder,
                    remotePackageData.buildReport.channelVersionFolder, 
                    remotePackageData.buildReport.appFolderName);
            
            string expandedFolderPath;
            // windows/linux get compressed file that has the folder inside, need to expand into version folder
            if (tempCompressedFilePath.EndsWith(".tgz"))
            {
                expandedFolderPath =
                    PathExtensions.platformSafeCombine(UserSettings.AppInstallFolder,
                        remotePackageData.buildReport.channelVersionFolder); 
            }
            // mac has compressed data that includes folder, that is where we want to end up
            else if (tempCompressedFilePath.EndsWith(".zip"))
            {
                expandedFolderPath =
                    PathExtensions.platformSafeCombine(UserSettings.AppInstallFolder,
                        remotePackageData.buildReport.channelVersionFolder, 
                        remotePackageData.buildReport.appFolderName);
            }
            else
            {
                // Thrown after the download, so an archive with another extension stays in the
                // Compressed folder.
                throw new System.NotImplementedException("Need to define folder location for expanding format " +
                                                         Path.GetExtension(tempCompressedFilePath));
            }

            if (!Directory.Exists(expandedFolderPath) )
            {
                Directory.CreateDirectory(expandedFolderPath);
            }

            string terminalCommand;
            switch (Application.platform)
            {
                case RuntimePlatform.LinuxEditor:
                case RuntimePlatform.LinuxPlayer:
                    // Paths are wrapped in single quotes for bash, with escapeSingleQuotes
                    // handling any quotes inside them.
                    terminalCommand = "tar -xf '" + escapeSingleQuotes(tempCompressedFilePath) + "' -C '" + escapeSingleQuotes(expandedFolderPath) + "'";
                    break;
                case RuntimePlatform.WindowsEditor:
                case RuntimePlatform.WindowsPlayer:
                    // Windows calls tar.exe directly rather than through CMD; leaving
                    // terminalCommand null skips the shell step below.
                    terminalCommand = null;
                    TerminalRunner.runProgram("tar.exe",
                        "-xf " + quoteWindowsArgument(tempCompressedFilePath) + " -C " + quoteWindowsArgument(expandedFolderPath));
                    break;
                case RuntimePlatform.OSXEditor:
                case RuntimePlatform.OSXPlayer:
                    terminalCommand = "tar -xf '" + escapeSingleQuotes(tempCompressedFilePath) + "' -C '" + escapeSingleQuotes(expandedFolderPath) + "'";
                    break;
                default:
                    throw new System.ArgumentOutOfRangeException();
            }
            
            if (terminalCommand != null)
            {
                TerminalRunner.runTerminalCommand(terminalCommand);
            }

            File.Delete(tempCompressedFilePath);

            var compressedFolderPath =
                PathExtensions.getPlatformSafeParentFolderPath(tempCompressedFilePath);
            
            // if no folders or files inside, remove it
            if (!Directory.EnumerateFileSystemEntries(compressedFolderPath).Any ())
            {
                Directory.Delete(compressedFolderPath);
            }
            
            
            // BuildReport is at the root of build folder, only exe is in a sub-folder
            
            string exePath = 
                PathExtensions.platformSafeCombine(uncompressedDestination,
                remotePackageData.buildReport.appExeName);
            
            // Both paths come from build report fields under the app folder, not from what tar
            // produced.
            string destinationBuildReportPath =
                PathExtensions.platformSafeCombine(uncompressedDestination, "BuildReport.json");

            installCompletedEventHandler?.Invoke(downloadToken);
            
            InstalledAppsList.addInstalledAppPath(new InstalledAppSpec()
            {
                appExePath = exePath,
                buildReportPath = destinationBuildReportPath,
                parentFolderPath = uncompressedDestination
            });

            GatherLocalBuilds.gatherLocalBuilds();
        }

        /// <summary>
        /// Makes a path usable inside bash single quotes by closing the quote, adding an escaped
        /// quote and reopening: it's becomes it'\''s.
        /// </summary>
        private static string escapeSingleQuotes(string path)
        {
            return path.Replace("'", "'\\''");
        }

        /// <summary>
        /// Quotes one argument for the Windows command-line parser. Backslashes stay literal unless
        /// a quote follows, in which case they are doubled and one more escapes the quote; trailing
        /// backslashes are doubled so they don't escape the closing quote. Example: C:\dir\ becomes
        /// "C:\dir\\" and a"b becomes "a\"b".
        /// </summary>
        private static string quoteWindowsArgument(string arg)
        {
            var sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in arg)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                // Here backslashes holds the run just before c; e.g. two backslashes then a quote
                // emit five backslashes followed by the quote.
                sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                sb.Append(c);
            }

            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }
    }
}
