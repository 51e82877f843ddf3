/*
 * Clears the installed-apps record, then gathers the local builds and, in a coroutine, the remote
 * builds again.
 */
using CalsaNor.Installer.Model;
using CalsaNor.Installer.UserData;
using UnityEngine;

namespace CalsaNor.Installer.Menu.UnityUI
{
    public class ClearDownloadedApps : MonoBehaviour
    {
        public void clearDownloadedAppsPressed()
        {
            InstalledAppsList.clearSettings();
            GatherLocalBuilds.gatherLocalBuilds();
            StartCoroutine(GatherRemoteBuilds.gatherRemoteDownloadsData());
        }
    }
}
