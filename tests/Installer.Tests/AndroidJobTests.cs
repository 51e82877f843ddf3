/*
 * Drives the launcher's Android rows against the adb found under Stubs and a headset kept as
 * folders, where a package counts as installed or running while a file named after it sits in the
 * matching subfolder. AndroidJobTests work through the scene, setting the adb path on the Settings
 * channel and clicking buttons in the Android 1.1.0 row of Main. AdbBridgeTests skip the scene and
 * call RuntimeAdbBridge directly. The headset's state file, written before adb is set, decides how
 * the device answers.
 */
using System;
using System.IO;
using CalsaNor.Installer.Model.Adb;
using CalsaNor.Installer.UserData;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Installer.Tests
{
    public class AndroidJobTests : LauncherTest
    {
        private const string package = "com.calsanor.sample";

        /// <summary>
        /// True when the headset holds a file for the sample package under the given state folder,
        /// such as Headset/installed/com.calsanor.sample after an install.
        /// </summary>
        private bool onHeadset(string state) => File.Exists($"{Headset}/{state}/{package}");

        /// <summary>
        /// Reads the Label text inside a button of the Android 1.1.0 row; the row switches it, for
        /// example from Start to Stop once the app runs.
        /// </summary>
        private static string buttonLabel(string button) => Text("Label", Find(button, Row("Android", "1.1.0")));

        /// <summary>
        /// The adb path is set before returning to Main, so the download below ends with adb usable
        /// and the row ready for the headset.
        /// </summary>
        private static void downloadWithAdb()
        {
            Select("Settings");
            Type("AdbPath", Stubs + "/adb");
            Select("Main");
            Click("DownloadButton", Row("Android", "1.1.0"));
        }

        [Fact]
        public void AnAndroidBuildDownloadsThenGoesOnTheHeadsetStartsStopsAndIsRemoved()
        {
            Select("Main");
            Click("DownloadButton", Row("Android", "1.1.0"));
            Assert.True(File.Exists(InstallFolder + "/Main/1.1.0/Sample_Android/Sample.apk"));
            Assert.True(File.Exists(InstallFolder + "/Main/1.1.0/Sample_Android/BuildReport.json"));
            // Without adb the download still unpacks the APK and its report, but the row asks for
            // adb; typing the path alone then turns it to Ready to run.
            Assert.Equal("Please set up Adb in settings", Text("Status", Row("Android", "1.1.0")));

            Select("Settings");
            Type("AdbPath", Stubs + "/adb");
            Select("Main");
            Assert.Equal("Ready to run", Text("Status", Row("Android", "1.1.0")));
            Assert.Equal("STANDIN0001", buttonLabel("ConnectButton"));
            Click("InstallButton", Row("Android", "1.1.0"));
            Assert.True(onHeadset("installed"));
            Assert.Equal("Remove from Quest", buttonLabel("InstallButton"));
            Click("RunButton", Row("Android", "1.1.0"));
            Assert.True(onHeadset("running"));
            Assert.Equal("Stop", buttonLabel("RunButton"));
            Click("RunButton", Row("Android", "1.1.0"));
            Assert.False(onHeadset("running"));
            Assert.Equal("Start", buttonLabel("RunButton"));
            Click("InstallButton", Row("Android", "1.1.0"));
            Assert.False(onHeadset("installed"));
            Assert.Equal("Install on Quest", buttonLabel("InstallButton"));
        }

        [Fact]
        public void AFailedAndroidDownloadShowsItsErrorAndRecordsNothing()
        {
            // After this refresh the row is still listed, but its download fails with 404 and
            // InstalledAppPaths stays empty.
            ConfigPack.urlsToCheck = new[] { Server(ServerURL + "/missing") };
            Click("Refresh");
            Select("Main");
            Click("DownloadButton", Row("Android", "1.1.0"));
            Assert.Contains("404", Text("Status", Row("Android", "1.1.0")));
            Assert.Empty(InstalledAppsList.InstalledAppPaths);
        }

        [Fact]
        public void InstallAdbUnpacksThePlatformToolsThatThenReachTheHeadset()
        {
            Select("Settings");
            // The label is read as Installing before RunUntilIdle runs the install through to its
            // end.
            ConsoleScreen.Press(Find("InstallAdbButton").GetComponent<Button>());
            Assert.Equal("Installing", Text("Label", Find("InstallAdbButton")));
            Player.RunUntilIdle();
            Assert.Equal(InstallFolder + "/adb/platform-tools/adb", Find("AdbPath").GetComponent<TMP_InputField>().text);
            Assert.Equal("Installed", Text("AdbStatus"));
            Assert.Equal("Install", Text("Label", Find("InstallAdbButton")));
            Assert.False(Directory.Exists(InstallFolder + "/adb/Compressed"));

            Select("Main");
            // The path the install stored is the one adb runs from, so the APK reaches the headset
            // with no path typed.
            Click("DownloadButton", Row("Android", "1.1.0"));
            Click("InstallButton", Row("Android", "1.1.0"));
            Assert.True(onHeadset("installed"));
        }

        [Fact]
        public void DeleteAlsoRemovesTheAppFromTheHeadset()
        {
            downloadWithAdb();
            Click("InstallButton", Row("Android", "1.1.0"));
            Click("DeleteButton", Row("Android", "1.1.0"));
            Assert.False(Directory.Exists(InstallFolder + "/Main/1.1.0/Sample_Android"));
            Assert.False(onHeadset("installed"));
            Assert.Equal("Ready for download", Text("Status", Row("Android", "1.1.0")));
        }

        [Fact]
        public void ConnectShowsNotConnectedThenConnectWithoutADevice()
        {
            // State none means no device: the label shows Not Connected first, and WaitFor polls
            // until it falls back to Connect.
            File.WriteAllText(Headset + "/state", "none");
            downloadWithAdb();
            Click("ConnectButton", Row("Android", "1.1.0"));
            Assert.Equal("Not Connected", buttonLabel("ConnectButton"));
            WaitFor(() => buttonLabel("ConnectButton") == "Connect");
        }

        [Fact]
        public void AnUnauthorizedDeviceAsksForDevModeInTheRowAndTheStatusBar()
        {
            // State unauthorized shows without any click, in both the row's connect label and the
            // status bar.
            File.WriteAllText(Headset + "/state", "unauthorized");
            downloadWithAdb();
            Assert.Equal("Enable dev mode", buttonLabel("ConnectButton"));
            Assert.Equal("Enable Dev mode on Quest, see web for help", Text("StatusBar"));
        }

        [Fact]
        public void WithQuestAppsOffADownloadedAndroidBuildSaysSo()
        {
            downloadWithAdb();
            Select("Settings");
            // Clicking ShowQuestApps switches Quest apps off, so the downloaded Android row drops
            // its install button and says why.
            Click("ShowQuestApps");
            Select("Main");
            Assert.Equal("Quest Apps have been switched off in settings", Text("Status", Row("Android", "1.1.0")));
            Assert.Null(Find("InstallButton", Row("Android", "1.1.0")));
        }
    }

    public class AdbBridgeTests : LauncherTest
    {
        private const string package = "com.calsanor.sample";

        /// <summary>
        /// No scene is built. xUnit makes a new instance per test, so each test starts with the adb
        /// path set and the sample APK installed.
        /// </summary>
        public AdbBridgeTests() : base(buildScene: false)
        {
            UserSettings.AdbExePath = Stubs + "/adb";
            RuntimeAdbBridge.installApplicationToConnectedDevice(Stubs + "/build-server/builds/Main/1.1.0-Android/Sample.apk", null);
        }

        [Fact]
        public void RuntimeAdbBridgeDrivesTheHeadsetAndHandsArgumentsOnWhole()
        {
            Assert.True(RuntimeAdbBridge.checkIfDeviceConnected(out var device, null));
            Assert.Equal("STANDIN0001", device);
            Assert.True(RuntimeAdbBridge.checkIfAppIsInstalled(package, null));

            // Single quotes and an apostrophe reach the headset as one unchanged string; double
            // quotes make the call throw, and Assert.Throws needs the type to be exactly
            // Exception.
            RuntimeAdbBridge.startAppOnDeviceWithCommandLineArgs(package, "-level 'big room' it's", null);
            Assert.True(RuntimeAdbBridge.checkIfAppIsRunning(package, null));
            Assert.Equal("-level 'big room' it's", File.ReadAllText($"{Headset}/args/{package}"));
            Assert.Throws<Exception>(() => RuntimeAdbBridge.startAppOnDeviceWithCommandLineArgs(package, "say \"hi\"", null));

            RuntimeAdbBridge.stopAppOnDevice(package, null);
            Assert.False(RuntimeAdbBridge.checkIfAppIsRunning(package, null));
            RuntimeAdbBridge.startAppOnDevice(package, null);
            Assert.True(RuntimeAdbBridge.checkIfAppIsRunning(package, null));
            RuntimeAdbBridge.removeApplicationFromConnectedDevice(package, null);
            Assert.False(RuntimeAdbBridge.checkIfAppIsInstalled(package, null));
        }

        [Fact]
        public void AnUnsafeApplicationIdentifierSendsNothingToTheHeadset()
        {
            RuntimeAdbBridge.startAppOnDevice(package, null);
            // A semicolon in the identifier makes stop send nothing, so the app started above is
            // still running.
            RuntimeAdbBridge.stopAppOnDevice(package + ";true", null);
            Assert.True(File.Exists($"{Headset}/running/{package}"));
        }
    }
}
