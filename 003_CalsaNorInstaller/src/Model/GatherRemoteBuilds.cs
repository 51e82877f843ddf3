/*
 * Fetches the list of available builds from every URL in the active config pack, one server after
 * another, keeps those that can run here and groups them into channels by name. Each response is a
 * JSON array that is stripped of a UTF-8 byte order mark and then parsed. Packages are stamped
 * with their server's download root before filtering. Once all servers have been tried, a status
 * line is posted and the channels are raised through CentralEvents.remotesReceived, even if some
 * or all requests failed.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CalsaNor.Installer.CentralService;
using CalsaNor.Installer.InstallerConfig;
using CalsaNor.Installer.UserData;
using UnityEngine;
using UnityEngine.Networking;


namespace CalsaNor.Installer.Model{
	
	public static class GatherRemoteBuilds {
		public static IEnumerator gatherRemoteDownloadsData(){

			var urlSpecs = InstallerConfigSingleton.singleton.activeConfigPack.urlsToCheck;
			
			var allRemotePackages = new List<PackageData_Remote>();
			var channels = new Dictionary<string, ChannelData_Remote>();
			string failedServerStatus = null;

			foreach(var nextURLSpec in urlSpecs){
				CentralEvents.statusUpdate?.Invoke("Getting apps from " + nextURLSpec.clientDownloadRootURL);
				
				using UnityWebRequest jsonRequest = new UnityWebRequest(nextURLSpec.availableDownloadsFullURL, UnityWebRequest.kHttpVerbGET);
				jsonRequest.downloadHandler = new DownloadHandlerBuffer();
				
				// Yielding the request suspends the coroutine until the response arrives, so
				// servers are queried in sequence.
				yield return jsonRequest.SendWebRequest();
				if (jsonRequest.result != UnityWebRequest.Result.Success)
				{
					failedServerStatus = jsonRequest.url + ": " + jsonRequest.error;
					CentralEvents.statusUpdate(failedServerStatus);
					Debug.LogError(failedServerStatus);
					// A failing server is skipped, so the builds of the others are still published.
					continue;
				}

				string contentString = jsonRequest.downloadHandler.text;
				// The byte order mark decodes to one character; when it is present, the raw bytes
				// are decoded again from offset 3, skipping the three bytes of the UTF-8 preamble.
				var byteOrderMarkUtf8 = Encoding.UTF8.GetString (Encoding.UTF8.GetPreamble ());
				if (contentString.StartsWith(byteOrderMarkUtf8, System.StringComparison.Ordinal)) {
					contentString = Encoding.UTF8.GetString(jsonRequest.downloadHandler.data, 3, jsonRequest.downloadHandler.data.Length - 3);
				}
			
				// JsonUtility cannot read a top-level array, so the array is wrapped in an object
				// whose field matches RootJson; for example, [ ... ] becomes {"availablePackages":
				// [ ... ] }.
				RootJson rootJson = JsonUtility.FromJson<RootJson>("{\"availablePackages\": " + contentString + " }");

				foreach (var remotePackage in rootJson.availablePackages) {
					// Records the download root of the server each package came from, before any
					// filtering.
					remotePackage.domainURL = nextURLSpec.clientDownloadRootURL;
				}

				foreach (var remotePackage in rootJson.availablePackages){
					if (shouldMakeAvailable(remotePackage)){
						allRemotePackages.Add(remotePackage);
					}
				}

			}
			
			foreach (var remotePackage in allRemotePackages) {
				var channelName = remotePackage.runtimeBuildReportData.channelName;

				ChannelData_Remote existingChannelData;
				// Packages with the same channel name from different servers end up in one
				// channel.
				if (channels.TryGetValue(channelName, out existingChannelData)) {
					existingChannelData.addPackage(remotePackage);
				}
				else{
					var newChannelData = new ChannelData_Remote(channelName);
					newChannelData.addPackage(remotePackage);
					channels.Add(channelName, newChannelData);
				}
			}

			// A server that failed keeps its error in the status bar in place of the count.
			CentralEvents.statusUpdate?.Invoke(failedServerStatus ?? $"{allRemotePackages.Count} {(allRemotePackages.Count == 1 ? "App" : "Apps")} " + $"found locally on {channels.Count} {(channels.Count == 1 ? "Channel" : "Channels")}");
			
			CentralEvents.remotesReceived?.Invoke(channels.Values.ToArray());
		}
		
		private static bool shouldMakeAvailable(PackageData_Remote remotePackage){
			var platform = remotePackage.buildReport.exePlatformName;
			
			// A platform name that is not a RunTimeExePlatform member reads as Unknown, which is
			// not made available.
			System.Enum.TryParse(platform, out RunTimeExePlatform exePlatform);
			switch (exePlatform) {
				case RunTimeExePlatform.Windows:
				case RunTimeExePlatform.WindowsServer:
					// Desktop builds are offered only when the installer runs on the matching OS,
					// as a player or in the editor; Android builds depend on the ShowQuestApps
					// user setting instead.
					return Application.platform == RuntimePlatform.WindowsPlayer 
					       || Application.platform == RuntimePlatform.WindowsEditor;
				case RunTimeExePlatform.Linux:
				case RunTimeExePlatform.LinuxServer:
					return Application.platform == RuntimePlatform.LinuxPlayer
					       || Application.platform == RuntimePlatform.LinuxEditor;
				case RunTimeExePlatform.MacOS:
				case RunTimeExePlatform.MacOSServer:
					return Application.platform == RuntimePlatform.OSXPlayer
					       || Application.platform == RuntimePlatform.OSXEditor;
				case RunTimeExePlatform.Android:
					return UserSettings.ShowQuestApps;
				default: return false;
			}

		}
		
		[System.Serializable]
		class RootJson {
			public PackageData_Remote[] availablePackages;
		}
	}
}
