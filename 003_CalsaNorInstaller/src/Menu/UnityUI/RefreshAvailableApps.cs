/*
 * Starts a coroutine that gathers the remote build data again.
 */
using CalsaNor.Installer.Model;
using UnityEngine;

namespace CalsaNor.Installer.Menu.UnityUI
{
    public class RefreshAvailableApps : MonoBehaviour
    {
        public void refreshPressed()
        {
            StartCoroutine(GatherRemoteBuilds.gatherRemoteDownloadsData());
        }
    }
}
