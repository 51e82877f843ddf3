/*
 * Downloads an Android package and its build report into the local install folder, then records
 * the install and rescans local builds. Both files land in install
 * folder/channelVersionFolder/appFolderName, the package named appExeName and the report named
 * BuildReport.json. Each download runs as a nested coroutine through DownloadFile. The
 * install-completed handler fires once, whether both steps succeed or a failed download stops
 * them.
 */
using System.Collections;
using CalsaNor.Installer.Runtime.Utility;
using CalsaNor.Installer.UserData;

namespace CalsaNor.Installer.Model
{
    public static class Download_AndroidAPK
    {
        public static IEnumerator downloadAndroidFile(PackageData_Remote remotePackageData,
            string downloadToken, DownloadProgressUpdatedEventHandler downloadProgressEventHandler,
            DownloadCompletedEventHandler downloadCompletedEventHandler,
            InstallCompletedEventHandler installCompletedEventHandler)
        {
            string destinationFolderPath = PathExtensions.platformSafeCombine(UserSettings.AppInstallFolder,
                remotePackageData.buildReport.channelVersionFolder,
                remotePackageData.buildReport.appFolderName);

            string remotePackagePath = PathExtensions.platformSafeCombine(remotePackageData.domainURL,
                remotePackageData.remotePackageURLSlug);
            string destinationExePath =
                PathExtensions.platformSafeCombine(destinationFolderPath, remotePackageData.buildReport.appExeName);

            // One result object serves both downloads; the second call overwrites the first
            // outcome.
            DownloadFile.DownloadResult downloadResult = new DownloadFile.DownloadResult();
            yield return DownloadFile.downloadFile(remotePackagePath, destinationExePath,
                downloadToken, downloadProgressEventHandler, downloadCompletedEventHandler, downloadResult);

            if (!downloadResult.didSucceed)
            {
                // Fires on failure too, so this handler marks the end of the attempt, not success;
                // no install entry is recorded.
                installCompletedEventHandler?.Invoke(downloadToken);
                yield break;
            }

            string remoteBuildReportPath = PathExtensions.platformSafeCombine(remotePackageData.domainURL,
                remotePackageData.remoteBuildReportURLSlug);
            string destinationBuildReportPath =
                PathExtensions.platformSafeCombine(destinationFolderPath, "BuildReport.json");

            // Passing null for the completed handler means the download-completed event fires only
            // for the package file.
            yield return DownloadFile.downloadFile(remoteBuildReportPath, destinationBuildReportPath,
                downloadToken, downloadProgressEventHandler, null, downloadResult);

            if (!downloadResult.didSucceed)
            {
                installCompletedEventHandler?.Invoke(downloadToken);
                yield break;
            }
            
            installCompletedEventHandler?.Invoke(downloadToken);
            
            InstalledAppsList.addInstalledAppPath(new InstalledAppSpec()
            {
                appExePath = destinationExePath,
                buildReportPath = destinationBuildReportPath,
                parentFolderPath = destinationFolderPath
            });
            
            // Rereads every recorded install, dropping ones missing on disk, and raises the local
            // channel events.
            GatherLocalBuilds.gatherLocalBuilds();
        }
    }
}
