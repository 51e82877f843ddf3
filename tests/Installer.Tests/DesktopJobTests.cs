/*
 * Drives the launcher's desktop flow through its scene: starting settings and channels, server
 * lists that fail or carry unknown platforms, and downloading, running, showing, deleting and
 * forgetting Linux builds. Server lists are swapped by setting ConfigPack.urlsToCheck and clicking
 * Refresh. Each test checks row statuses, the status bar, files under InstallFolder and the
 * InstalledApps.json record.
 */
using System.IO;
using System.Linq;
using System.Net;
using CalsaNor.Installer.CentralService;
using CalsaNor.Installer.InstallerConfig;
using CalsaNor.Installer.Model;
using CalsaNor.Installer.UserData;
using UnityEngine;
using Xunit;

namespace Installer.Tests
{
    public class DesktopJobTests : LauncherTest
    {
        private string installedApps => File.ReadAllText(Path.Combine(Application.persistentDataPath, "InstalledApps.json"));

        [Fact]
        public void StartCreatesTheDefaultSettingsAndShowsTheLaunchersNameAndVersion()
        {
            var settings = File.ReadAllText(Path.Combine(Application.persistentDataPath, "UserSettings.json"));
            // Compared as JSON text, so the saved file must match JsonUtility's output for these
            // defaults field for field, with the adb path under the install folder.
            Assert.Equal(JsonUtility.ToJson(new UserSettings { appInstallFolder = InstallFolder, showQuestApps = true, adbExePath = InstallFolder + "/adb/adb" }), settings);
            Assert.Equal("CalsaNor Launcher", Text("AppName"));
            Assert.Equal(Application.version, Text("Version"));
        }

        [Fact]
        public void RemoteBuildsAreThoseOfThisPlatformAndAndroidGroupedByChannel()
        {
            // Main lists the Android build before the Linux ones, newest Linux version first; no
            // Windows build is shown.
            Assert.Equal("4 Apps found locally on 2 Channels", Text("StatusBar"));
            Select("Main");
            Assert.Equal(new[] { "Android 1.1.0", "Linux 1.1.0", "Linux 1.0.0" }, Rows());
        }

        [Fact]
        public void AServerThatFailsPutsItsUrlAndErrorInTheStatusBarAndTheOthersStillShow()
        {
            ConfigPack.urlsToCheck = new InstallerConfigPack.UrlSpec[0];
            Click("Refresh");
            // The first entry's address on port 9 is expected to refuse the request; its URL and
            // error lead the status bar while the second server's channels still show.
            ConfigPack.urlsToCheck = new[] { new InstallerConfigPack.UrlSpec { availableDownloadsFullURL = "http://127.0.0.1:9/builds.json" }, Server(ServerURL) };
            Click("Refresh");
            Assert.StartsWith("http://127.0.0.1:9/builds.json: ", Text("StatusBar"));
            Assert.Equal(new[] { "Beta", "Main", "Settings" }, Channels().Select(Label));
        }

        [Fact]
        public void BuildsOfAnUnknownPlatformAreLeftOutAndTheOthersShown()
        {
            var served = Path.Combine(Temp, "build-server");
            // Copies the server's list with every Windows platform renamed Quest3, which the
            // launcher does not know; the refresh then finds the same four apps as before.
            File.WriteAllText(served + "/unknown.json", File.ReadAllText(served + "/builds.json").Replace("\"Windows\"", "\"Quest3\""));
            ConfigPack.urlsToCheck = new[] { new InstallerConfigPack.UrlSpec { clientDownloadRootURL = ServerURL, availableDownloadsFullURL = ServerURL + "/unknown.json" } };
            Click("Refresh");
            Assert.Equal("4 Apps found locally on 2 Channels", Text("StatusBar"));

            // A local Quest3 build is also recorded and gathered, and it too is left out of Main.
            var folder = Directory.CreateDirectory(InstallFolder + "/Main/9.0.0/Sample_Quest").FullName;
            File.WriteAllText(folder + "/BuildReport.json", "{\"channelName\":\"Main\",\"productVersion\":\"9.0.0\",\"buildGUID\":\"quest\",\"exePlatformName\":\"Quest3\"}");
            File.WriteAllText(folder + "/Sample", "");
            InstalledAppsList.addInstalledAppPath(new InstalledAppSpec { appExePath = folder + "/Sample", buildReportPath = folder + "/BuildReport.json", parentFolderPath = folder });
            GatherLocalBuilds.gatherLocalBuilds();
            Player.RunUntilIdle();
            Select("Main");
            Assert.Equal(new[] { "Android 1.1.0", "Linux 1.1.0", "Linux 1.0.0" }, Rows());
        }

        [Fact]
        public void ChannelsShowEachChannelThenSettingsAndKeepTheSelectionWhenRebuilt()
        {
            // Beta comes first and is selected at start, and Settings comes last; after Refresh
            // the selection stays on Main.
            Assert.Equal(new[] { "Beta", "Main", "Settings" }, Channels().Select(Label));
            Assert.True(Channels()[0].isOn);
            Assert.Equal(new[] { "Linux 2.0.0" }, Rows());

            Select("Main");
            Click("Refresh");
            Assert.Equal(new[] { false, true, false }, Channels().Select(toggle => toggle.isOn));
            Assert.Equal(3, Rows().Length);
        }

        [Fact]
        public void DownloadUnpacksTheBuildRecordsItAndMakesItReadyToRun()
        {
            var row = Row("Linux", "2.0.0");
            var shown = new System.Collections.Generic.List<string>();
            // The press is not waited on, and the status is sampled on every poll until the player
            // is idle, so the passing Installing status can be caught.
            ConsoleScreen.Press(Find("DownloadButton", row).GetComponent<UnityEngine.UI.Button>());
            WaitFor(() =>
            {
                shown.Add(Text("Status", row));
                return !Player.busy;
            });
            Assert.Contains("Installing", shown);
            row = Row("Linux", "2.0.0");
            Assert.Equal("Ready to run", Text("Status", row));
            // A downloaded build offers only Run, Show and Delete among its buttons, in that
            // order.
            Assert.Equal(new[] { "RunButton", "ShowButton", "DeleteButton" }, Shown(row).Where(o => o.name.EndsWith("Button")).Select(o => o.name));
            var folder = InstallFolder + "/Beta/2.0.0/Sample_Linux";
            Assert.True(File.Exists(folder + "/Sample") && File.Exists(folder + "/BuildReport.json"));
            Assert.Contains($"\"parentFolderPath\":\"{folder}\"", installedApps);
            Assert.False(Directory.Exists(InstallFolder + "/Beta/2.0.0/Compressed"));
        }

        [Fact]
        public void AFailedDownloadShowsItsError()
        {
            ConfigPack.urlsToCheck = new[] { Server(ServerURL + "/missing") };
            Click("Refresh");
            Click("DownloadButton", Row("Linux", "2.0.0"));
            Assert.Contains("404", Text("Status", Row("Linux", "2.0.0")));
        }

        [Fact]
        public void RunStartsTheExecutableWithALogFileBesideIt()
        {
            Click("DownloadButton", Row("Linux", "2.0.0"));
            Click("RunButton", Row("Linux", "2.0.0"));
            var log = InstallFolder + "/Beta/2.0.0/Sample_Linux/Player.log";
            // The build runs as its own process and writes its arguments to the log, so the test
            // waits for the log to fill; its one argument is -logFile with the log beside the
            // executable.
            WaitFor(() => File.Exists(log) && File.ReadAllText(log).Length > 0);
            Assert.Equal($"Sample started with: -logFile {log}\n", File.ReadAllText(log));
        }

        [Fact]
        public void ShowOpensTheBuildsFolderInTheFileBrowser()
        {
            var browser = Directory.CreateDirectory(Path.Combine(Temp, "browser")).FullName;
            // This xdg-open script writes the path it is given into a file named opened beside
            // itself; putting its folder first on PATH makes Show run it, and PATH is restored in
            // finally because it belongs to the whole process.
            File.WriteAllText(browser + "/xdg-open", "#!/bin/sh\necho \"$1\" > \"$(dirname \"$0\")/opened\"\n");
            File.SetUnixFileMode(browser + "/xdg-open", UnixFileMode.UserRead | UnixFileMode.UserExecute);
            var path = System.Environment.GetEnvironmentVariable("PATH");
            System.Environment.SetEnvironmentVariable("PATH", browser + ":" + path);
            try
            {
                Click("DownloadButton", Row("Linux", "2.0.0"));
                Click("ShowButton", Row("Linux", "2.0.0"));
                WaitFor(() => File.Exists(browser + "/opened"));
                Assert.Equal(InstallFolder + "/Beta/2.0.0/Sample_Linux\n", File.ReadAllText(browser + "/opened"));
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void DeleteRemovesTheBuildAndItsEmptyParentsThenTheRowIsReadyForDownloadOrGone()
        {
            Select("Main");
            Click("DownloadButton", Row("Linux", "1.0.0"));
            Click("DownloadButton", Row("Linux", "1.1.0"));
            // Deleting 1.0.0 also removes the now empty Main/1.0.0, but Main stays for 1.1.0, and
            // the 1.0.0 row stays, ready for download.
            Click("DeleteButton", Row("Linux", "1.0.0"));
            Assert.False(Directory.Exists(InstallFolder + "/Main/1.0.0"));
            Assert.True(Directory.Exists(InstallFolder + "/Main/1.1.0/Sample_Linux"));
            Assert.Equal("Ready for download", Text("Status", Row("Linux", "1.0.0")));
            Assert.DoesNotContain("Main/1.0.0", installedApps);

            // With no servers the downloaded 1.1.0 is marked No longer Supported; deleting it
            // removes Main but keeps the install folder, and only Settings is left.
            ConfigPack.urlsToCheck = new InstallerConfigPack.UrlSpec[0];
            Click("Refresh");
            Assert.Equal("No longer Supported", Text("Status", Row("Linux", "1.1.0")));
            Click("DeleteButton", Row("Linux", "1.1.0"));
            Assert.False(Directory.Exists(InstallFolder + "/Main"));
            Assert.True(Directory.Exists(InstallFolder));
            Assert.Equal(new[] { "Settings" }, Channels().Select(Label));
        }

        [Fact]
        public void RefreshReadsTheServerListsAgain()
        {
            ConfigPack.urlsToCheck = new InstallerConfigPack.UrlSpec[0];
            Click("Refresh");
            Assert.Equal(new[] { "Settings" }, Channels().Select(Label));
            // The count covers listed apps, not only downloaded ones: zero with no servers,
            // against 4 on 2 channels with the test server.
            Assert.Equal("0 Apps found locally on 0 Channels", Text("StatusBar"));
        }

        [Fact]
        public void ClearDownloadedAppsForgetsEveryInstalledApp()
        {
            Click("DownloadButton", Row("Linux", "2.0.0"));
            Click("ClearDownloadedApps");
            Assert.Empty(InstalledAppsList.InstalledAppPaths);
            // Forgetting deletes the record file rather than leaving an empty list, and the
            // downloaded build's row goes back to Ready for download.
            Assert.False(File.Exists(Path.Combine(Application.persistentDataPath, "InstalledApps.json")));
            Assert.Equal("Ready for download", Text("Status", Row("Linux", "2.0.0")));
        }

        [Fact]
        public void SettingsShowTheInstallFolderAndSaveTheQuestToggleAndTheAdbPath()
        {
            Select("Settings");
            Assert.Equal(InstallFolder, Find("InstallFolder").GetComponent<TMPro.TMP_InputField>().text);
            // Not found for the default adb path under the install folder; Installed once the
            // Stubs adb path is typed, which is also saved to UserSettings.
            Assert.Equal("Not found", Text("AdbStatus"));

            Type("AdbPath", Stubs + "/adb");
            Assert.Equal("Installed", Text("AdbStatus"));
            Assert.Equal(Stubs + "/adb", UserSettings.AdbExePath);

            Click("ShowQuestApps");
            Assert.False(UserSettings.ShowQuestApps);
            // Switching Quest apps off hides the adb area in Settings and the Android row in Main.
            Assert.Null(Find("AdbArea"));
            Select("Main");
            Assert.Equal(new[] { "Linux 1.1.0", "Linux 1.0.0" }, Rows());
        }

        [Fact]
        public void InstallAdbEndsInNotFoundWhenTheDownloadFails()
        {
            Select("Settings");
            var proxy = WebRequest.DefaultWebProxy;
            // Requests that use the default proxy now go to port 9, so the adb download is
            // expected to fail; the proxy is global and is restored in finally.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:9");
            try
            {
                Click("InstallAdbButton");
            }
            finally
            {
                WebRequest.DefaultWebProxy = proxy;
            }

            Assert.Equal("Not found", Text("AdbStatus"));
            Assert.Equal("Install", Text("Label", Find("InstallAdbButton")));
            // The failed install leaves the setting at the platform-tools path it would have
            // unpacked to, while the status says Not found.
            Assert.Equal(InstallFolder + "/adb/platform-tools/adb", UserSettings.AdbExePath);
        }

        [Fact]
        public void InstallAdbWaitsForAnInstallFolder()
        {
            // With no install folder the Install click starts nothing: the label stays Install and
            // the button stays interactable.
            UserSettings.AppInstallFolder = null;
            Select("Settings");
            Click("InstallAdbButton");
            Assert.Equal("Install", Text("Label", Find("InstallAdbButton")));
            Assert.True(Find("InstallAdbButton").GetComponent<UnityEngine.UI.Button>().interactable);
        }

        [Fact]
        public void TheStatusBarShowsTheLatestStatusMessage()
        {
            CentralEvents.statusUpdate("first");
            CentralEvents.statusUpdate("latest");
            Assert.Equal("latest", Text("StatusBar"));
        }
    }
}
