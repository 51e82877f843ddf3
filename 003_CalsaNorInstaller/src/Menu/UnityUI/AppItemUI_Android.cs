/*
 * Drives one list row for an Android (Quest) build, adding device work over the shared row logic
 * in the base class. setButtonState first hides or disables the device buttons when Quest apps are
 * switched off in settings, when adb is missing, or when the build is not synced. setAndroidState
 * then asks RuntimeAdbBridge whether a device is connected and whether the app is installed and
 * running, and it sets the labels and which buttons can be pressed. Install and removal run as
 * coroutines that raise a static event, so every other enabled Android row queries the device
 * again. The connected device ID is static and shared by all rows, and each adb connection check
 * overwrites it.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using CalsaNor.Installer.CentralService;
using CalsaNor.Installer.Model;
using CalsaNor.Installer.Model.Adb;
using CalsaNor.Installer.Runtime.Utility;
using CalsaNor.Installer.UserData;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using InstallerConfigSingleton = CalsaNor.Installer.InstallerConfig.InstallerConfigSingleton;

namespace CalsaNor.Installer.Menu.UnityUI
{
    public class AppItemUI_Android : AppItemUI_Base
    {
        [SerializeField] private Button connectedDeviceButton;
        [SerializeField] private Button installToDeviceButton;

        /// <summary>
        /// Shared by every Android row. It is null when the last connection check found no device,
        /// and any row's checkIfDeviceConnected call replaces it through its out parameter.
        /// </summary>
        private static string cachedConnectedDeviceID = null;
        private bool isThisAppInstalledOnQuest;
        private bool isThisAppRunningOnQuest;

        /// <summary>
        /// Each enabled row subscribes in OnEnable. The row that caused the change raises it, and
        /// the others refresh their own state.
        /// </summary>
        private static Action<AppItemUI_Android> deviceInstallationUpdated; //to remove button state on others

        /// <summary>
        /// There are three branches: Quest apps switched off, a synced build with no adb
        /// executable, and otherwise the base state with Android limits added. Because the cached
        /// device ID is static, the run button may be left pressable from a connection check made
        /// by another row.
        /// </summary>
        protected override void setButtonState()
        {
            if (!UserSettings.ShowQuestApps)
            {
                statusText.text = "Quest Apps have been switched off in settings";
                runButton.gameObject.SetActive(false);
                // Delete stays available while a local copy exists, so the user can still remove
                // it. In other states the delete button keeps whatever visibility it had before.
                if (linkedPackageData.state == LinkedPackageState.LocalAndRemoteSynced ||
                    linkedPackageData.state == LinkedPackageState.LocalNotPresentOnRemote)
                {
                    deleteButton.gameObject.SetActive(true);
                }

                downloadButton.gameObject.SetActive(false);
                installToDeviceButton.gameObject.SetActive(false);
                connectedDeviceButton.gameObject.SetActive(false);
            }
            else if (linkedPackageData.state == LinkedPackageState.LocalAndRemoteSynced && !adbIsAvailable())
            {
                statusText.text = "Please set up Adb in settings";
                runButton.gameObject.SetActive(false);
                if (linkedPackageData.state == LinkedPackageState.LocalAndRemoteSynced ||
                    linkedPackageData.state == LinkedPackageState.LocalNotPresentOnRemote)
                {
                    deleteButton.gameObject.SetActive(true);
                }

                downloadButton.gameObject.SetActive(false);
                installToDeviceButton.gameObject.SetActive(false);
                connectedDeviceButton.gameObject.SetActive(false);
            }
            else
            {
                base.setButtonState();

                if (!UserSettings.ShowQuestApps)
                {
                    installToDeviceButton.gameObject.SetActive(false);
                    connectedDeviceButton.gameObject.SetActive(false);
                }

                // A build that is not synced has nothing to push to the device, so the install
                // button is hidden and the device button can't be pressed.
                if (linkedPackageData.state != LinkedPackageState.LocalAndRemoteSynced)
                {
                    installToDeviceButton.gameObject.SetActive(false);
                    connectedDeviceButton.interactable = false;
                    installToDeviceButton.interactable = false;
                }

                if (cachedConnectedDeviceID == null)
                {
                    runButton.interactable = false;
                }
            }
        }

        private void OnEnable()
        {
            deviceInstallationUpdated += onDeviceInstallationUpdated;
        }

        /// <summary>
        /// The sender is skipped because it has already set its own labels during the install or
        /// removal.
        /// </summary>
        private void onDeviceInstallationUpdated(AppItemUI_Android sender)
        {
            if (sender != this)
            {
                setAndroidState();
            }
        }

        /// <summary>
        /// When DownloadArea creates the row, setPackageData has already applied the base state in
        /// the same frame. Start then runs later and refines it with the device query.
        /// </summary>
        private void Start()
        {
            setAndroidState();
        }

        /// <summary>
        /// The event is static, so it would keep a reference to this row after the row is gone if
        /// it were not unsubscribed here.
        /// </summary>
        protected override void OnDisable()
        {
            deviceInstallationUpdated -= onDeviceInstallationUpdated;
            base.OnDisable();
            DataController.deregisterForDownloadComplete(linkedPackageData.guid);
        }

        /// <summary>
        /// Adb counts as available only when a file exists at the configured path. The file is not
        /// run or tested here.
        /// </summary>
        private bool adbIsAvailable()
        {
            if (File.Exists(UserSettings.AdbExePath))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Queries the device and rewrites the device, install and run labels. When no device is
        /// found, the label reads "Not Connected" and returns to "Connect" after 0.5 seconds. When
        /// adb is missing, both device buttons are hidden and nothing is queried.
        /// </summary>
        private void setAndroidState()
        {
            if (!adbIsAvailable())
            {
                installToDeviceButton.gameObject.SetActive(false);
                connectedDeviceButton.gameObject.SetActive(false);
            }
            else
            {
                // The out argument updates the static cache for every row, not just this one.
                if (RuntimeAdbBridge.checkIfDeviceConnected(out cachedConnectedDeviceID, errorHandler))
                {
                    connectedDeviceButton.GetComponentInChildren<TMP_Text>().text = cachedConnectedDeviceID;
                }
                else
                {
                    connectedDeviceButton.GetComponentInChildren<TMP_Text>().text = "Not Connected";
                    Invoke(nameof(resetConnectedAndroidText), 0.5f);
                }

                if (cachedConnectedDeviceID != null)
                {
                    // The identifier comes from the active config pack rather than from this row's
                    // package data, so every Android row queries the same application identifier.
                    isThisAppInstalledOnQuest =
                        RuntimeAdbBridge.checkIfAppIsInstalled(
                            InstallerConfigSingleton.singleton.activeConfigPack.androidApplicationIdentifier,
                            errorHandler);
                    isThisAppRunningOnQuest =
                        RuntimeAdbBridge.checkIfAppIsRunning(
                            InstallerConfigSingleton.singleton.activeConfigPack.androidApplicationIdentifier,
                            errorHandler);
                    installToDeviceButton.interactable = true;
                }
                else
                {
                    isThisAppInstalledOnQuest = false;
                    isThisAppRunningOnQuest = false;
                    installToDeviceButton.interactable = false;
                }

                // The install and run buttons may be hidden here, as for a build not yet downloaded,
                // so their labels are looked up among inactive objects too.
                if (isThisAppInstalledOnQuest)
                {
                    // Run can be pressed only when the app is on the device. Its Start/Stop label
                    // follows the running flag below.
                    installToDeviceButton.GetComponentInChildren<TMP_Text>(true).text = "Remove from Quest";
                    runButton.interactable = true;
                }
                else
                {
                    installToDeviceButton.GetComponentInChildren<TMP_Text>(true).text = "Install on Quest";
                    runButton.interactable = false;
                }

                if (isThisAppRunningOnQuest)
                {
                    runButton.GetComponentInChildren<TMP_Text>(true).text = "Stop";
                }
                else
                {
                    runButton.GetComponentInChildren<TMP_Text>(true).text = "Start";
                }
            }
        }


        /// <summary>
        /// Lets the user re-check the device by hand, for example after plugging one in.
        /// </summary>
        public void connectedDeviceClicked()
        {
            setAndroidState();
        }

        public void resetConnectedAndroidText()
        {
            connectedDeviceButton.GetComponentInChildren<TMP_Text>().text = "Connect";
        }

        /// <summary>
        /// Checks the connection again before acting. If no device is found, nothing happens apart
        /// from the cache being cleared. Whether to install or remove is chosen from the last known
        /// installed flag, not from a new query.
        /// </summary>
        public void installToQuestPressed()
        {
            if (RuntimeAdbBridge.checkIfDeviceConnected(out cachedConnectedDeviceID, errorHandler))
            {
                if (isThisAppInstalledOnQuest)
                {
                    StartCoroutine(removeFromQuest());
                }
                else
                {
                    StartCoroutine(installOnQuest());
                }
            }
        }

        /// <summary>
        /// The single yield lets the "Installing" label show for a frame before the adb call runs
        /// on the next frame.
        /// </summary>
        private IEnumerator installOnQuest()
        {
            installToDeviceButton.GetComponentInChildren<TMP_Text>().text = "Installing";

            yield return null;

            // Pushes the downloaded package file at the local executable path to the connected
            // device.
            RuntimeAdbBridge.installApplicationToConnectedDevice(linkedPackageData.localPackage.executablePath,
                errorHandler);
            isThisAppInstalledOnQuest = true;

            installToDeviceButton.GetComponentInChildren<TMP_Text>().text = "Remove from Quest";
            runButton.interactable = true;

            deviceInstallationUpdated?.Invoke(this);
        }

        /// <summary>
        /// The run state is reset before the yield, so during removal the row already shows the app
        /// as stopped and not installed.
        /// </summary>
        private IEnumerator removeFromQuest()
        {
            installToDeviceButton.GetComponentInChildren<TMP_Text>().text = "Deleting";

            runButton.GetComponentInChildren<TMP_Text>().text = "Start";
            isThisAppRunningOnQuest = false;
            runButton.interactable = false;
            isThisAppInstalledOnQuest = false;

            yield return null;

            RuntimeAdbBridge.removeApplicationFromConnectedDevice(
                InstallerConfigSingleton.singleton.activeConfigPack.androidApplicationIdentifier, errorHandler);

            installToDeviceButton.GetComponentInChildren<TMP_Text>().text = "Install on Quest";

            deviceInstallationUpdated?.Invoke(this);
        }

        /// <summary>
        /// The completion callback queries the device again, so a freshly downloaded build picks up
        /// the right install and run states.
        /// </summary>
        protected override void requestDownload()
        {
            DataController.downloadAndroidApp(linkedPackageData.remotePackage, () => { setAndroidState(); });
        }

        /// <summary>
        /// Chooses start or stop from the local running flag, not from a new device query. The
        /// label and flag change right after the adb call.
        /// </summary>
        public override void runPressed()
        {
            if (RuntimeAdbBridge.checkIfDeviceConnected(out cachedConnectedDeviceID, errorHandler))
            {
                if (isThisAppRunningOnQuest)
                {
                    RuntimeAdbBridge.stopAppOnDevice(
                        InstallerConfigSingleton.singleton.activeConfigPack.androidApplicationIdentifier,
                        errorHandler);
                    isThisAppRunningOnQuest = false;
                    runButton.GetComponentInChildren<TMP_Text>().text = "Start";
                }
                else
                {
                    RuntimeAdbBridge.startAppOnDevice(
                        InstallerConfigSingleton.singleton.activeConfigPack.androidApplicationIdentifier,
                        errorHandler);
                    isThisAppRunningOnQuest = true;
                    runButton.GetComponentInChildren<TMP_Text>().text = "Stop";
                }
            }
        }

        /// <summary>
        /// The base method removes the local folder first. With adb present, the app is also
        /// uninstalled from any connected device, and the device state is queried again.
        /// </summary>
        public override void deletePressed()
        {
            base.deletePressed();

            if (adbIsAvailable())
            {
                if (RuntimeAdbBridge.checkIfDeviceConnected(out cachedConnectedDeviceID, errorHandler))
                {
                    RuntimeAdbBridge.removeApplicationFromConnectedDevice(
                        InstallerConfigSingleton.singleton.activeConfigPack.androidApplicationIdentifier, errorHandler);
                }

                setAndroidState();
            }
            else
            {
                installToDeviceButton.gameObject.SetActive(false);
                connectedDeviceButton.gameObject.SetActive(false);
            }
        }
        
        
        /// <summary>
        /// Passed to every RuntimeAdbBridge call. It matches the adb output line against "device
        /// unauthorized" to tell the user to enable developer mode. Other output lines get a
        /// general adb status message. Both cases log a warning with the command that failed.
        /// </summary>
        private void errorHandler(object sender, DataReceivedEventArgs e, string originalCommand)
        {
            if (e.Data.Contains("device unauthorized"))
            {
                UnityEngine.Debug.LogWarning($"Error: [{originalCommand}] : [{e.Data}]");
                connectedDeviceButton.GetComponentInChildren<TMP_Text>().text = "Enable dev mode";
                // CentralEvents.statusUpdate is the text StatusBar listens to, so this message
                // appears at the bottom of the window.
                CentralEvents.statusUpdate("Enable Dev mode on Quest, see web for help");
            }
            else
            {
                UnityEngine.Debug.LogWarning($"Error: [{originalCommand}] : [{e.Data}]");
                CentralEvents.statusUpdate($"Issue with ADB, try to locate and use existing adb application (Unity Editor, Android Studio, Meta Quest Developer Hub)");
            }
        }
    }
}
