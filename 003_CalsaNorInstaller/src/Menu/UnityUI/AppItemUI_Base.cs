/*
 * Holds the row behaviour that every platform shares. setPackageData stores the linked package,
 * fills the title, version and platform labels, and calls setButtonState. setButtonState picks the
 * visible buttons from the download progress or, when no download is running, from the package
 * state. downloadPressed hands the download to the subclass's requestDownload, while deletePressed
 * removes the local build and its empty parent folders and then gathers local builds again. Every
 * member reads linkedPackageData, so setPackageData must be called first.
 */
using System.IO;
using System.Linq;
using CalsaNor.Installer.Model;
using CalsaNor.Installer.Runtime.Utility;
using CalsaNor.Installer.UserData;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CalsaNor.Installer.Menu.UnityUI
{
    public abstract class AppItemUI_Base : MonoBehaviour
    {
        [SerializeField] private TMP_Text appTitle;
        [SerializeField] private TMP_Text appVersion;
        [SerializeField] private TMP_Text appPlatform;
        [SerializeField] protected Button runButton;
        [SerializeField] protected Button showButton;
        [SerializeField] protected Button deleteButton;
        [SerializeField] protected Button downloadButton;
        [SerializeField] protected TMP_Text statusText;

        /// <summary>
        /// Set only by setPackageData. The other methods read it, including OnDisable.
        /// </summary>
        protected PackageData_Linked linkedPackageData;

        protected abstract void requestDownload();

        public abstract void runPressed();

        public virtual void setPackageData(PackageData_Linked linkedPackageData)
        {
            this.linkedPackageData = linkedPackageData;

            appTitle.text = linkedPackageData.buildReport.appExeName;
            appVersion.text = linkedPackageData.buildReport.productVersion;
            appPlatform.text = linkedPackageData.buildReport.exePlatformName;
            setButtonState();
        }

        protected virtual void OnDisable()
        {
            DataController.deregisterForDownloadProgressUpdates(linkedPackageData.guid);
        }

        /// <summary>
        /// A running download takes priority over the package state. The row registers for progress
        /// so the status text keeps updating while the buttons stay hidden.
        /// </summary>
        protected virtual void setButtonState()
        {
            if (DataController.isDownloading(linkedPackageData.guid, out string progressUpdate))
            {
                statusText.text = progressUpdate;
                runButton.gameObject.SetActive(false);
                deleteButton.gameObject.SetActive(false);
                showButton.gameObject.SetActive(false);
                downloadButton.gameObject.SetActive(false);
                DataController.registerForDownloadProgressUpdates(linkedPackageData.guid, downloadProgressUpdated);
            }
            else
            {
                // LocalNotPresentOnRemote offers delete and show. RemoteNotPresentLocally offers
                // only download. LocalAndRemoteSynced offers run, delete and show. Unknown or any
                // other value hides all four buttons and shows an error.
                switch (linkedPackageData.state)
                {
                    case LinkedPackageState.LocalNotPresentOnRemote:
                        statusText.text = $"No longer Supported";
                        runButton.gameObject.SetActive(false);
                        deleteButton.gameObject.SetActive(true);
                        showButton.gameObject.SetActive(true);
                        downloadButton.gameObject.SetActive(false);
                        break;
                    case LinkedPackageState.RemoteNotPresentLocally:
                        statusText.text = $"Ready for download";
                        runButton.gameObject.SetActive(false);
                        deleteButton.gameObject.SetActive(false);
                        showButton.gameObject.SetActive(false);
                        downloadButton.gameObject.SetActive(true);
                        break;
                    case LinkedPackageState.LocalAndRemoteSynced:
                        statusText.text = $"Ready to run";
                        runButton.gameObject.SetActive(true);
                        deleteButton.gameObject.SetActive(true);
                        showButton.gameObject.SetActive(true);
                        downloadButton.gameObject.SetActive(false);
                        break;
                    case LinkedPackageState.Unknown:
                    default:
                        statusText.text = $"Error with file";
                        runButton.gameObject.SetActive(false);
                        deleteButton.gameObject.SetActive(false);
                        showButton.gameObject.SetActive(false);
                        downloadButton.gameObject.SetActive(false);
                        break;
                }
            }
        }

        /// <summary>
        /// The buttons are hidden before the request so the download can't be started twice.
        /// Progress registration comes first so that early updates reach the status text. The show
        /// button is left as it was.
        /// </summary>
        public void downloadPressed()
        {
            runButton.gameObject.SetActive(false);
            deleteButton.gameObject.SetActive(false);
            downloadButton.gameObject.SetActive(false);
            DataController.registerForDownloadProgressUpdates(linkedPackageData.guid, downloadProgressUpdated);

            requestDownload();
        }

        /// <summary>
        /// Does nothing when the folder is already gone. Otherwise the folder is deleted
        /// recursively, removed from the installed list, and the local builds are gathered again.
        /// </summary>
        public virtual void deletePressed()
        {
            if (Directory.Exists(linkedPackageData.localPackage.executableFolderPath))
            {
                Directory.Delete(linkedPackageData.localPackage.executableFolderPath, true);
                deleteEmptyParentFolders(linkedPackageData.localPackage.executableFolderPath);
                InstalledAppsList.removeInstalledAppPath(linkedPackageData.localPackage.executableFolderPath);
                GatherLocalBuilds.gatherLocalBuilds();
            }
        }

        public void showPressed()
        {
            if (Directory.Exists(linkedPackageData.localPackage.executableFolderPath))
            {
                TerminalRunner.openFolderInExplorer(linkedPackageData.localPackage.executableFolderPath);
            }
        }

        /// <summary>
        /// Walks upward, removing each parent that is now empty, and stops at the first parent that
        /// still holds entries or at the install folder. For example, after Install/Chan/App/1.0 is
        /// deleted, App is removed if empty, then Chan, and the walk stops at Install. The stop
        /// test is exact string equality, so the paths must be formatted the same way.
        /// </summary>
        private void deleteEmptyParentFolders(string deletedParentPath)
        {
            string currentPath = deletedParentPath.getPlatformSafeParentFolderPath();
            while (currentPath != UserSettings.AppInstallFolder &&
                   !Directory.EnumerateFileSystemEntries(currentPath).Any())
            {
                Directory.Delete(currentPath);
                currentPath = currentPath.getPlatformSafeParentFolderPath();
            }
        }

        /// <summary>
        /// The callback registered for download progress. Subclasses may override it.
        /// </summary>
        protected virtual void downloadProgressUpdated(string progressUpdate)
        {
            statusText.text = progressUpdate;
        }
    }
}
