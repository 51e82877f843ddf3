/*
 * Fills the content panel with either the settings menu or one row per package of a channel. Each
 * package's platform name picks the Android or the standalone row prefab, and setPackageData is
 * called straight after instantiation so each row starts with its state set. The old contents are
 * cleared first.
 */
using System;
using CalsaNor.Installer.Model;
using CalsaNor.Installer.Menu.UnityUI.Settings;
using UnityEngine;

namespace CalsaNor.Installer.Menu.UnityUI
{
    public class DownloadArea : MonoBehaviour
    {
        [SerializeField] private RectTransform downloadsContentPanel;
        [SerializeField] private AppItemUI_Android downloadItemPrefab_Android;
        [SerializeField] private AppItemUI_Standalone downloadItemPrefab_StandAlone;

        [SerializeField] private SettingsMenu settingsMenuPrefab;

        public void showSettings()
        {
            clearDownloadAreaContents();
            // Old children are removed with Destroy, which is deferred, so they sit beside the new
            // content until the frame ends.
            Instantiate(settingsMenuPrefab, downloadsContentPanel);
        }

        public void showChannel(ChannelData_Linked linkedChannelData)
        {
            clearDownloadAreaContents();
            // Each package gets at most one row, in the order the channel returns them.
            foreach (PackageData_Linked packageData in linkedChannelData.getPackages())
            {
                AppItemUI_Base newButton;

                // A platform name that is not recognised reads as Unknown, and a package of an
                // Unknown platform gets no row, so the rest of the list is still built.
                Enum.TryParse(packageData.buildReport.exePlatformName, out RunTimeExePlatform platform);
                switch (platform)
                {
                    case RunTimeExePlatform.Windows:
                    case RunTimeExePlatform.WindowsServer:
                    case RunTimeExePlatform.Linux:
                    case RunTimeExePlatform.LinuxServer:
                    case RunTimeExePlatform.MacOS:
                    case RunTimeExePlatform.MacOSServer:
                        newButton = Instantiate(downloadItemPrefab_StandAlone, downloadsContentPanel);
                        break;
                    case RunTimeExePlatform.Android:
                        newButton = Instantiate(downloadItemPrefab_Android, downloadsContentPanel);
                        break;
                    case RunTimeExePlatform.Unknown:
                    default:
                        continue;
                }

                newButton.setPackageData(packageData);
            }
        }

        /// <summary>
        /// Destroy is deferred, so the loop can go through the children without the collection
        /// changing under it.
        /// </summary>
        private void clearDownloadAreaContents()
        {
            foreach (Transform child in downloadsContentPanel)
            {
                Destroy(child.gameObject);
            }
        }
    }
}
