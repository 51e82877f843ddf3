/*
 * Tests the launcher's model layer without building any UI, so the constructor passes buildScene
 * false. Small helpers build build reports and local and remote channel data. The tests push these
 * through CentralEvents and capture what listeners receive, removing each listener in finally
 * because the events are static and outlive a test. The remaining tests cover the installed-apps
 * list across a reload, a file-name helper, and a terminal command whose output arrives after the
 * call returns.
 */
using System;
using System.IO;
using System.Linq;
using CalsaNor.Installer.CentralService;
using CalsaNor.Installer.Model;
using CalsaNor.Installer.Runtime.Utility;
using CalsaNor.Installer.UserData;
using UnityEngine;
using Xunit;

namespace Installer.Tests
{
    public class ModelTests : LauncherTest
    {
        public ModelTests() : base(buildScene: false)
        {
        }

        /// <summary>
        /// Every report claims the Linux platform; the guid is what the linking test matches on.
        /// </summary>
        private static RuntimeBuildReport report(string channel, string guid, string version = "1.0.0")
        {
            return new RuntimeBuildReport { channelName = channel, buildGUID = guid, productVersion = version, exePlatformName = "Linux" };
        }

        /// <summary>
        /// Generic so that the caller gets back the concrete channel type it passed in.
        /// </summary>
        private static T channel<T>(T channelData, params RuntimeBuildReport[] reports) where T : ChannelData<PackageData_Local>
        {
            foreach (var buildReport in reports) channelData.addPackage(new PackageData_Local { runtimeBuildReport = buildReport });
            return channelData;
        }

        private static ChannelData_Remote remote(string name, params RuntimeBuildReport[] reports)
        {
            var channelData = new ChannelData_Remote(name);
            // Remote packages hold the report in runtimeBuildReportData, not runtimeBuildReport.
            foreach (var buildReport in reports) channelData.addPackage(new PackageData_Remote { runtimeBuildReportData = buildReport });
            return channelData;
        }

        [Fact]
        public void DataControllerLinksBuildsByGuidWithinAChannelAndRelinksWhenEitherSideChanges()
        {
            // The test relies on the controller reacting to CentralEvents once it exists; it is
            // destroyed in finally.
            var controller = new GameObject("DataController").AddComponent<DataController>();
            ChannelData_Linked[] linked = null;
            Action<ChannelData_Linked[]> listener = channels => linked = channels;
            CentralEvents.linkedChannelsUpdated += listener;
            try
            {
                CentralEvents.localsParsed(new[] { channel(new ChannelData_Local("Main"), report("Main", "a"), report("Main", "local")) });
                // Local channels alone raise no linked update.
                Assert.Null(linked);

                CentralEvents.remotesReceived(new[] { remote("Main", report("Main", "a"), report("Main", "remote")), remote("Beta", report("Beta", "a")) });
                // states lists a channel's packages sorted by guid, for example
                // "a:LocalAndRemoteSynced,local:LocalNotPresentOnRemote".
                string states(string name) => string.Join(",", linked.Single(c => c.channelName == name).getPackages()
                    .OrderBy(p => p.guid).Select(p => p.guid + ":" + p.state));
                // Traced: guid a is on both sides, so it is synced; "local" is only local and
                // "remote" only remote. Beta has no local side, so its a is remote-only.
                Assert.Equal("a:LocalAndRemoteSynced,local:LocalNotPresentOnRemote,remote:RemoteNotPresentLocally", states("Main"));
                Assert.Equal("a:RemoteNotPresentLocally", states("Beta"));

                // An empty remote list relinks: Main keeps just its two local builds as
                // not-on-remote, and Beta disappears.
                CentralEvents.remotesReceived(new ChannelData_Remote[0]);
                Assert.Equal("a:LocalNotPresentOnRemote,local:LocalNotPresentOnRemote", states("Main"));
                Assert.Single(linked);
                CentralEvents.localsParsed(new ChannelData_Local[0]);
                // With neither side left, listeners get an empty array, not null.
                Assert.Empty(linked);
            }
            finally
            {
                CentralEvents.linkedChannelsUpdated -= listener;
                UnityEngine.Object.DestroyImmediate(controller.gameObject);
            }
        }

        [Fact]
        public void GatherLocalBuildsDropsAnInstalledAppWhoseFilesAreGone()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Temp, "local", "Kept")).FullName;
            File.WriteAllText(Path.Combine(folder, "BuildReport.json"), JsonUtility.ToJson(report("Main", "kept")));
            File.WriteAllText(Path.Combine(folder, "Sample"), "");
            var kept = new InstalledAppSpec { appExePath = Path.Combine(folder, "Sample"), buildReportPath = Path.Combine(folder, "BuildReport.json"), parentFolderPath = folder };
            // This entry points at paths that do not exist, while the kept one has real files
            // under the per-test Temp/local.
            InstalledAppsList.addInstalledAppPath(new InstalledAppSpec { appExePath = "/gone/Sample", buildReportPath = "/gone/BuildReport.json", parentFolderPath = "/gone" });
            InstalledAppsList.addInstalledAppPath(kept);
            ChannelData_Local[] locals = null;
            Action<ChannelData_Local[]> listener = channels => locals = channels;
            CentralEvents.localsParsed += listener;
            try
            {
                // The assertions below assume localsParsed was raised before this call returned.
                GatherLocalBuilds.gatherLocalBuilds();
            }
            finally
            {
                CentralEvents.localsParsed -= listener;
            }

            Assert.Equal("kept", Assert.Single(Assert.Single(locals).getPackages()).guid);
            // The missing app is also dropped from the stored list, not just left out of the
            // parsed channel.
            Assert.Equal(new[] { kept }, InstalledAppsList.InstalledAppPaths);
        }

        [Fact]
        public void AnAppRegisteredAgainAfterARestartIsListedOnce()
        {
            InstalledAppSpec spec() => new InstalledAppSpec { appExePath = "/apps/Sample", buildReportPath = "/apps/BuildReport.json", parentFolderPath = "/apps" };
            InstalledAppsList.addInstalledAppPath(spec());
            // Reloading settings stands for a restart; adding an equal but separately built spec
            // afterwards must not create a second entry.
            InstalledAppsList.loadSettings();
            InstalledAppsList.addInstalledAppPath(spec());
            Assert.Single(InstalledAppsList.InstalledAppPaths);
        }

        [Fact]
        public void AFileNameLosesItsExtensionWithOrWithoutAFolder()
        {
            Assert.Equal("Sample", PathExtensions.getPlatformSafeFileNameNoExtension("/apps/Sample.app"));
            Assert.Equal("Sample", PathExtensions.getPlatformSafeFileNameNoExtension("Sample.app"));
        }

        [Fact]
        public void ATerminalCommandNotWaitedForStillHandsOnItsOutput()
        {
            var output = new System.Collections.Concurrent.ConcurrentQueue<string>();
            // With waitForProcessEnd false the call can return before echo prints, so the handler
            // may run on another thread; a concurrent queue holds the lines, and WaitFor polls for
            // "ready".
            TerminalRunner.runTerminalCommand("echo ready", (sender, args) => output.Enqueue(args.Data), waitForProcessEnd: false);
            WaitFor(() => output.Contains("ready"));
        }
    }
}
