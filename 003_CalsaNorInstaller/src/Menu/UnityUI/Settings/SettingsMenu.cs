/*
 * Settings screen that shows and edits UserSettings: the app install folder, whether Quest apps
 * are shown, and the adb executable path. Awake loads the saved values into the controls, and the
 * adb status text follows whether a file exists at the stored path. Changing the Quest setting
 * toggles the adb area and starts a new gather of remote downloads. Installing adb downloads the
 * platform-tools zip for the current OS into the install folder, unpacks it with a shell command,
 * deletes the archive folder, then stores and shows the new exe path.
 */
using System;
using System.Collections;
using System.IO;
using CalsaNor.Installer.Model;
using CalsaNor.Installer.Runtime.Utility;
using CalsaNor.Installer.UserData;
using TMPro;
using UnityEngine;
using UnityEngine.UI;


namespace CalsaNor.Installer.Menu.UnityUI.Settings {
	public class SettingsMenu:MonoBehaviour {
		[SerializeField]
		private Button fileBrowserButton;
		
		[SerializeField]
		private TMP_InputField appInstallLocationInput;

		[SerializeField] private Toggle showQuestApps;

		[SerializeField]
		private RectTransform adbArea;
		[SerializeField]
		private TMP_InputField adbPathTextInput;
		[SerializeField]
		private TMP_Text adbStatus;
		[SerializeField]
		private Button installAdbButton;
		[SerializeField]
		private Button fileBrowseForAdbButton;
		
		
		/// <summary>
		/// The WithoutNotify setters keep saved values from firing the controls' change events
		/// while they load.
		/// </summary>
		private void Awake() {
			displayAppInstallLocation();
			showQuestApps.SetIsOnWithoutNotify(UserSettings.ShowQuestApps );
			adbArea.gameObject.SetActive(UserSettings.ShowQuestApps );
			adbPathTextInput.SetTextWithoutNotify(UserSettings.AdbExePath );
			
			displayAndroidStatus();
			
			
			//file browser isn't implemented yet...
			Destroy(fileBrowserButton.gameObject );
			Destroy(fileBrowseForAdbButton.gameObject );

		}

		void displayAppInstallLocation() {
			// A null folder shows as an empty field.
			appInstallLocationInput.text = UserSettings.AppInstallFolder ?? "";

		}

		public void selectDownloadLocationPressed() {
		}

		public void setShowQuestApps( bool isOn ) {
			UserSettings.ShowQuestApps  = isOn;
			adbArea.gameObject.SetActive(UserSettings.ShowQuestApps );

			// Remote build data is gathered again once the setting has changed.
			StartCoroutine(GatherRemoteBuilds.gatherRemoteDownloadsData() );
		}

		void displayAndroidStatus() {
			
			if( validateAdb() ) {
				adbStatus.text = "Installed";
				return;
			}
			
			adbStatus.text = "Not found";
		} 
		
		public void setAdbExePath( string path ) {
			UserSettings.AdbExePath  = path;
			displayAndroidStatus();
		}
		
		/// <summary>
		/// Only checks that a file exists at the path and never runs it; a null or empty path gives
		/// false.
		/// </summary>
		bool validateAdb() {
			if( File.Exists(UserSettings.AdbExePath ) ) {
				
				return true;
			}
			return false;
		}
		
		public void installAdb() {
			StartCoroutine(installAdbProcess() );
		}

		/// <summary>
		/// Ends the single-quoted string, adds an escaped quote and reopens it, so it's becomes
		/// it'\''s and paths with apostrophes pass to the shell intact.
		/// </summary>
		static string escapeSingleQuoted( string value ) {
			return value.Replace("'", "'\\''" );
		}

		IEnumerator installAdbProcess() {
			// Nothing is installed before an app install folder is set, so the button stays ready.
			if( UserSettings.AppInstallFolder == null ) {
				yield break;
			}

			// The button stays disabled while the install runs, so a second press can't start
			// another download into the same folder.
			installAdbButton.interactable = false;
			TMP_Text installButtonText = installAdbButton.GetComponentInChildren<TMP_Text>();
			installButtonText.text = "Installing";

			string adbFolderPath = Path.Combine(UserSettings.AppInstallFolder, "adb" ) ;
			string adbDestinationTempFolderPath = Path.Combine(adbFolderPath, "Compressed" );

			
			string adbCompressedPath = Path.Combine(adbDestinationTempFolderPath, "adb.zip");
			string downloadURL;
			string uncompressCommand;
			string adbExePath;
			// Each platform gets its own archive, unpack command and exe name. Any other platform
			// throws before a folder is created or a download starts.
			switch( Application.platform ) {
				case RuntimePlatform.WindowsEditor:
				case RuntimePlatform.WindowsPlayer:
					downloadURL = "https://dl.google.com/android/repository/platform-tools-latest-windows.zip";
					uncompressCommand = $"tar -xf \"{adbCompressedPath}\" -C \"{adbFolderPath}\"";

					adbExePath = Path.Combine(adbFolderPath, "platform-tools", "adb.exe" );
					break;
				case RuntimePlatform.OSXEditor:
				case RuntimePlatform.OSXPlayer:
					downloadURL = "https://dl.google.com/android/repository/platform-tools-latest-darwin.zip";
					uncompressCommand = $"tar -xf '{escapeSingleQuoted(adbCompressedPath)}' -C '{escapeSingleQuoted(adbFolderPath)}'";
					adbExePath = Path.Combine(adbFolderPath, "platform-tools", "adb" );
					break;
				case RuntimePlatform.LinuxEditor:
				case RuntimePlatform.LinuxPlayer:
					downloadURL = "https://dl.google.com/android/repository/platform-tools-latest-linux.zip";
					// GNU tar reads no zip, so Linux unpacks with unzip.
					uncompressCommand = $"unzip -o '{escapeSingleQuoted(adbCompressedPath)}' -d '{escapeSingleQuoted(adbFolderPath)}'";
					adbExePath = Path.Combine(adbFolderPath, "platform-tools", "adb" );
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}
			
			// CreateDirectory also makes the parent adb folder when it is missing.
			if( Directory.Exists( adbDestinationTempFolderPath ) == false ) {
				Directory.CreateDirectory(adbDestinationTempFolderPath );
			}


			yield return DownloadFile.downloadFile(downloadURL, adbCompressedPath, "adb");
			// Runs after the download has been awaited, so the archive is on disk before it is
			// unpacked.
			TerminalRunner.runTerminalCommand(uncompressCommand );
			// Removes only the Compressed folder and its zip, so the unpacked platform-tools stay
			// in the adb folder.
			Directory.Delete(adbDestinationTempFolderPath, true);
			
			// The stored path points where the archive's platform-tools folder should land, e.g.
			// <install folder>/adb/platform-tools/adb.exe on Windows.
			UserSettings.AdbExePath  = adbExePath;
			adbPathTextInput.SetTextWithoutNotify(UserSettings.AdbExePath );
			displayAndroidStatus();
			installButtonText.text = "Install";
			installAdbButton.interactable = true;
			
		}
		
		

		public void selectAdbLocation() {
		}

	}
}
