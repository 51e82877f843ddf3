/*
 * Keeps the installer's view of remote and locally installed builds, merges them into linked
 * channels, and tracks downloads in progress. Start launches remote gathering as a coroutine and
 * local gathering directly. The results come back through CentralEvents, and each arrival stores
 * its array and tries to rebuild the linked channels. That rebuild only happens once both sides
 * have arrived, and it is then redone from scratch on every later update. Download methods are
 * static and go through the singleton set in Awake; they keep per-guid progress text and optional
 * progress and completion callbacks, which the download coroutines drive.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CalsaNor.Installer.CentralService;
using UnityEngine;


namespace CalsaNor.Installer.Model
{
    /// <summary>
    /// Maintains the data model of all builds and downloads
    /// </summary>
    public class DataController : MonoBehaviour
    {
        //Data Model
        
        private ChannelData_Remote[] currentRemoteChannels;
        private ChannelData_Local[] currentLocalChannels;
        private ChannelData_Linked[] currentLinkedChannels;
        /// <summary>
        /// Progress text per build guid; an entry exists from the start of a download until
        /// internalApplicationInstalled removes it, and isDownloading reports exactly that.
        /// </summary>
        private Dictionary<string, string> downloadProgressDict = new Dictionary<string, string>();
        /// <summary>
        /// One progress callback per guid; registering again replaces the previous one rather than
        /// adding to it.
        /// </summary>
        private Dictionary<string, Action<string>> downloadProgressListeners = new Dictionary<string, Action<string>>();
        private Dictionary<string, Action> downloadCompleteListeners = new Dictionary<string, Action>();

        /// <summary>
        /// Set in Awake; every static method dereferences it, so they can only be used after an
        /// instance has woken up, and a second instance would replace the first.
        /// </summary>
        private static DataController singleton;
    
        private void Awake(){
            singleton = this;
        }

        /// <summary>
        /// Subscribing here, before Start triggers the gathering, means results raised during Start
        /// are not missed.
        /// </summary>
        private void OnEnable(){
            CentralEvents.remotesReceived += remotesUpdated;
            CentralEvents.localsParsed += localsUpdated;
        }

        private void OnDisable(){
            CentralEvents.remotesReceived -= remotesUpdated;
            CentralEvents.localsParsed -= localsUpdated;
        }

        private void Start(){
            gatherRemoteBuilds();
            gatherLocalBuilds();
        }

        private void gatherRemoteBuilds(){
            StartCoroutine(GatherRemoteBuilds.gatherRemoteDownloadsData());
        }
    
        private void gatherLocalBuilds(){
            GatherLocalBuilds.gatherLocalBuilds();
        }
    
        private void remotesUpdated(ChannelData_Remote[] channelDataItems){
            currentRemoteChannels = channelDataItems;
            linkChannelsIfPossible();
        }
    
        private void localsUpdated(ChannelData_Local[] channelDataItems){
            currentLocalChannels = channelDataItems;
            linkChannelsIfPossible();
        }

        private void linkChannelsIfPossible(){
            // Both arrays must have arrived, in either order; until then nothing is published.
            if (currentLocalChannels == null || currentRemoteChannels == null) return;

            var linkedChannels = new List<ChannelData_Linked>();
            // Locals are merged first, so each local package starts as a linked entry with no
            // remote side; remotes then either complete those entries or add their own.
            foreach (var channel in currentLocalChannels) {
            
                //Take all the local builds, add them to a linked channel
                ChannelData_Linked linkedChannel;
                if (!tryGetLinkedChannelWithName(channel.channelName, linkedChannels, out linkedChannel)) {
                    linkedChannel = new ChannelData_Linked(channel.channelName);
                    linkedChannels.Add(linkedChannel);
                }

                var localPackages = channel.getPackages();
                foreach (var localPackage in localPackages) {
                    // Each linked package is built from the local package's build report and
                    // starts with no remote side.
                    var linkedPackage = new PackageData_Linked(localPackage.buildReport.copy()) {
                        localPackage = localPackage,
                        remotePackage = null
                    };
                    linkedChannel.addPackage(linkedPackage);
                }
            }



            //For each remote channel
            foreach (var channel in currentRemoteChannels) {
                //Get the corresponding linked channel and add packages to it
                ChannelData_Linked linkedChannel;
                if (!tryGetLinkedChannelWithName(channel.channelName, linkedChannels, out linkedChannel)) {
                    linkedChannel = new ChannelData_Linked(channel.channelName);
                    linkedChannels.Add(linkedChannel);
                }

            
                //For each Package
                var remotePackages = channel.getPackages();
                foreach (var remotePackage in remotePackages) {
                    //If already in the linked channel, due to a matching local package, then update it's corresponding remote package
                    PackageData_Linked linkedPackage;
                    // Matching is by guid within the same channel name. For example, a local Beta
                    // package X plus remote Beta packages X and Y give one Beta channel, holding X
                    // with both sides and Y with only the remote.
                    if (tryGetLinkedPackageWithGuid(remotePackage.guid, linkedChannel.getPackages(), out linkedPackage)) {
                        linkedPackage.remotePackage = remotePackage;
                    }
                    //Or Add it to thge linked channel
                    else{
                        var newLinkedPackage = new PackageData_Linked(remotePackage.buildReport.copy()) {
                            localPackage = null,
                            remotePackage = remotePackage
                        };
                        linkedChannel.addPackage(newLinkedPackage);
                    }
                }
            }

            // Replaces the previous linked set wholesale and passes the new array to listeners.
            currentLinkedChannels = linkedChannels.ToArray();
            CentralEvents.linkedChannelsUpdated?.Invoke(currentLinkedChannels);
        }
    
        /// <summary>
        /// Linear search returning the first channel with an equal name, so the same name from
        /// local and remote data lands in one linked channel.
        /// </summary>
        private static bool tryGetLinkedChannelWithName(string channelName, IEnumerable<ChannelData_Linked> channelList, out ChannelData_Linked existingChannel){
            foreach (var item in channelList) {
                if (item.channelName == channelName) {
                    existingChannel = item;
                    return true;
                }
            }
            existingChannel = null;
            return false;
        }
        
        private static bool tryGetLinkedPackageWithGuid(string guid, IEnumerable<PackageData_Linked> linkedPackageList, out PackageData_Linked existingPackageLinked){
            foreach (var item in linkedPackageList) {
                if (item.guid == guid) {
                    existingPackageLinked = item;
                    return true;
                }
            }
            existingPackageLinked = null;
            return false;
        }
        
        /// <summary>
        /// Marks the guid as downloading before the coroutine starts, so isDownloading is true at
        /// once; the coroutine reports back through the three internal callbacks keyed by that
        /// guid.
        /// </summary>
        public static void downloadStandaloneApp(PackageData_Remote remotePackageData){
            singleton.downloadProgressDict[remotePackageData.guid] = "Starting Download";
            singleton.StartCoroutine(
                Download_Standalone.downloadStandaloneFile(
                    remotePackageData, 
                    remotePackageData.guid,
                    internalDownloadProgressUpdated,
                    internalDownloadFinished, 
                    internalApplicationInstalled));
        }

        /// <summary>
        /// A non-null downloadFinishedAction replaces any completion listener already registered
        /// for this guid; a null one leaves an existing listener in place.
        /// </summary>
        public static void downloadAndroidApp(PackageData_Remote remotePackageData, Action downloadFinishedAction = null){
            singleton.downloadProgressDict[remotePackageData.guid] = "Starting Download";
            if (downloadFinishedAction != null) {
                singleton.downloadCompleteListeners[remotePackageData.guid] = downloadFinishedAction;
            }
            singleton.StartCoroutine(
                Download_AndroidAPK.downloadAndroidFile(
                    remotePackageData, 
                    remotePackageData.guid,
                    internalDownloadProgressUpdated,
                    internalDownloadFinished, 
                    internalApplicationInstalled));
        }
        
        /// <summary>
        /// Stores the latest text even when no listener exists, so a view opened mid-download can
        /// still read it through isDownloading.
        /// </summary>
        private static void internalDownloadProgressUpdated(string downloadToken, string progressUpdate){
            singleton.downloadProgressDict[downloadToken] = progressUpdate;
            if (singleton.downloadProgressListeners.ContainsKey(downloadToken)) {
                singleton.downloadProgressListeners[downloadToken]?.Invoke(progressUpdate);
            }
        }

        /// <summary>
        /// Only reports errors: a WebException message goes to the status bar alone, while other
        /// errors are also logged. The progress entry is not touched here, so it stays until
        /// internalApplicationInstalled removes it.
        /// </summary>
        private static void internalDownloadFinished(string downloadToken, AsyncCompletedEventArgs completedArgs){ 
            if (completedArgs.Error != null){
                if (completedArgs.Error is System.Net.WebException webException){
                    CentralEvents.statusUpdate?.Invoke(webException.Message);
                    return;
                }
                CentralEvents.statusUpdate?.Invoke(completedArgs.Error.Message);
                Debug.LogError(completedArgs.Error);
            }
        }
		
        /// <summary>
        /// Clears the progress entry and progress listener first, then runs and drops the
        /// completion listener, so the build no longer reads as downloading when that callback
        /// runs.
        /// </summary>
        private static void internalApplicationInstalled(string downloadToken){
            singleton.downloadProgressDict.Remove(downloadToken);
            singleton.downloadProgressListeners.Remove(downloadToken);
            if (singleton.downloadCompleteListeners.ContainsKey(downloadToken)) {
                singleton.downloadCompleteListeners[downloadToken]?.Invoke();
            }
            singleton.downloadCompleteListeners.Remove(downloadToken);
        }

        /// <summary>
        /// Returns true whenever a progress entry exists for the guid, along with its latest text,
        /// such as "Starting Download" right after a download call.
        /// </summary>
        public static bool isDownloading(string buildGuid, out string downloadStatus){
            if (!singleton.downloadProgressDict.TryGetValue(buildGuid, out downloadStatus)) {
                downloadStatus = null;
                return false;
            }

            return true;
        }

        public static void registerForDownloadProgressUpdates(string buildGuid, Action<string> progressUpdate){
            singleton.downloadProgressListeners[buildGuid] = progressUpdate;
        }
		
        public static void deregisterForDownloadProgressUpdates(string buildGuid){
            singleton.downloadProgressListeners.Remove(buildGuid);
        }
        
        public static void registerForDownloadComplete(string buildGuid, Action downloadFinishedAction){
        
            singleton.downloadCompleteListeners[buildGuid] = downloadFinishedAction;
        }
		
        public static void deregisterForDownloadComplete(string buildGuid){
            singleton.downloadCompleteListeners.Remove(buildGuid);
        }
    }
}
