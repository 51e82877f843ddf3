/*
 * Shared setup for every launcher test. The static constructor runs once per test process: it
 * moves user data, the install folder and the headset folder into one temporary tree, starts the
 * build-server and download-host Python scripts from the stubs folder on loopback ports, and
 * points the HTTPS proxy and certificate check at the download host. Each test's constructor then
 * clears the scene and those folders, loads the config pack with its URL list replaced by the
 * local build server, boots it and, unless told not to, builds the scene. The helpers find objects
 * by name across all scene roots, read their TMP text, press or type through ConsoleScreen, and
 * then run the player until idle so that assertions see a settled UI. Test parallelization is off
 * because the folders, environment variables, events and scene are shared by all tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using CalsaNor.Installer.InstallerConfig;
using CalsaNor.Installer.Menu.UnityUI;
using InstallerHost;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Installer.Tests
{
    /// <summary>
    /// Boots the launcher as the host example does, against the build-server and download-host
    /// stand-ins on free ports, each test with fresh user data, install folder and headset; clicks go
    /// through the console screen's input.
    /// </summary>
    public abstract class LauncherTest
    {
        /// <summary>
        /// findRoot walks up from the test binaries' folder until it reaches a directory that
        /// contains a "stubs" folder.
        /// </summary>
        protected static readonly string Stubs = Path.Combine(findRoot(), "stubs");
        /// <summary>
        /// One temporary folder serves the whole process, and the exit handler deletes it.
        /// </summary>
        protected static readonly string Temp = Directory.CreateTempSubdirectory("launcher-tests-").FullName;
        protected static readonly string InstallFolder = Path.Combine(Temp, "local", "CalsaNorApps");
        protected static readonly string Headset = Path.Combine(Temp, "headset");
        protected static readonly string ServerURL;
        protected readonly InstallerConfigPack ConfigPack;

        static LauncherTest()
        {
            // XDG_DATA_HOME is Temp/local, so InstallFolder (Temp/local/CalsaNorApps) lies beneath
            // it; the variables are set before anything reads them.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Temp, "local"));
            Environment.SetEnvironmentVariable("STANDIN_HEADSET_DIR", Headset);
            Application.persistentDataPath = Path.Combine(Temp, "data");
            // freePort returns a port that was free a moment ago; the script binds it later.
            int port = freePort();
            var server = start("build-server", port);
            // Install adb reaches the download host's stand-in as its proxy, and trusts the stand-in's
            // certificate and no other, in this process alone.
            int hostPort = freePort();
            var downloadHost = start("download-host", hostPort);
            Environment.SetEnvironmentVariable("HTTPS_PROXY", $"http://127.0.0.1:{hostPort}");
            // start returns only after the script prints its first line, so the certificate is
            // read from the download host's --out folder after that point.
            var certificate = X509CertificateLoader.LoadCertificateFromFile($"{Temp}/download-host/cert.pem");
#pragma warning disable SYSLIB0014
            ServicePointManager.ServerCertificateValidationCallback = (sender, presented, chain, errors) => certificate.Equals(presented);
#pragma warning restore SYSLIB0014
            // On process exit both server processes are killed, then the whole temporary tree is
            // removed.
            AppDomain.CurrentDomain.ProcessExit += (sender, args) =>
            {
                server.Kill();
                downloadHost.Kill();
                Directory.Delete(Temp, true);
            };
            ServerURL = $"http://127.0.0.1:{port}";
        }

        private static Process start(string standIn, int port)
        {
            var process = Process.Start(new ProcessStartInfo("python3",
                $"{Stubs}/{standIn}/serve.py --port {port} --out {Temp}/{standIn}") { RedirectStandardOutput = true });
            // The first line of output is used as a readiness signal; if the script exits without
            // printing, ReadLine returns null and start returns anyway.
            process.StandardOutput.ReadLine();
            return process;
        }

        protected LauncherTest(bool buildScene = true)
        {
            // ToList copies the roots first, so destroying them doesn't change the collection
            // being enumerated.
            foreach (var root in Player.sceneRoots.ToList()) UnityEngine.Object.DestroyImmediate(root);
            // Each test starts with empty folders; Temp/local also holds the install folder and
            // anything written there by an earlier test.
            foreach (var folder in new[] { Path.Combine(Temp, "local"), Application.persistentDataPath, Headset })
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
                Directory.CreateDirectory(folder);
            }

            ConfigPack = InstallerScene.LoadConfigPack(Path.Combine(AppContext.BaseDirectory, "InstallerConfig.json"));
            // The configured URLs are replaced by a single entry for the local build server.
            ConfigPack.urlsToCheck = new[] { Server(ServerURL) };
            InstallerScene.Boot(ConfigPack);
            // With buildScene false the launcher is booted but no UI exists; ModelTests relies on
            // this.
            if (!buildScene) return;
            InstallerScene.Build();
            Player.RunUntilIdle();
        }

        protected static InstallerConfigPack.UrlSpec Server(string url)
        {
            // availableDownloadsFullURL always points at the local server's builds.json, whatever
            // url is passed; only the download root varies.
            return new InstallerConfigPack.UrlSpec { clientDownloadRootURL = url, availableDownloadsFullURL = ServerURL + "/builds.json" };
        }

        protected static IEnumerable<GameObject> Shown(GameObject within = null)
        {
            // GetComponentsInChildren includes the root itself, so a search within an object can
            // match that object.
            var roots = within == null ? Player.sceneRoots.ToList() : new List<GameObject> { within };
            return roots.SelectMany(root => root.GetComponentsInChildren<Transform>()).Select(transform => transform.gameObject);
        }

        protected static GameObject Find(string name, GameObject within = null)
        {
            // The first match in depth-first order wins; the result is null when no object has the
            // name.
            return Shown(within).FirstOrDefault(shown => shown.name == name);
        }

        protected static string Text(string name, GameObject within = null)
        {
            // The result is null when no object has the name.
            return Find(name, within)?.GetComponent<TMP_Text>().text;
        }

        /// <summary>
        /// The row of the selected channel for a build's platform and version.
        /// </summary>
        protected static GameObject Row(string platform, string version)
        {
            // A row is any object carrying an AppItemUI_Base whose descendants named Platform and
            // Version show the given texts.
            return Shown().FirstOrDefault(shown => shown.GetComponent<AppItemUI_Base>() != null
                                                   && Text("Platform", shown) == platform && Text("Version", shown) == version);
        }

        protected static string[] Rows()
        {
            // Each row is rendered as "platform version", for example "Linux 1.0.0", in scene
            // order.
            return Shown().Where(shown => shown.GetComponent<AppItemUI_Base>() != null)
                .Select(row => Text("Platform", row) + " " + Text("Version", row)).ToArray();
        }

        /// <summary>
        /// A channel toggle, or Settings, by its label, in the order shown.
        /// </summary>
        protected static Toggle[] Channels()
        {
            return Find("ChannelContent").GetComponentsInChildren<Toggle>();
        }

        protected static string Label(Toggle toggle) => Text("Label", toggle.gameObject);

        protected static void Click(string name, GameObject within = null)
        {
            // Find returns null when nothing matches, so a missing name fails here rather than
            // later.
            ConsoleScreen.Press(Find(name, within).GetComponent<Selectable>());
            Player.RunUntilIdle();
        }

        protected static void Select(string channel)
        {
            // First throws when no toggle has that label.
            ConsoleScreen.Press(Channels().First(toggle => Label(toggle) == channel));
            Player.RunUntilIdle();
        }

        protected static void Type(string name, string text)
        {
            ConsoleScreen.Type(Find(name).GetComponent<TMP_InputField>(), text);
            Player.RunUntilIdle();
        }

        protected static string Screen()
        {
            var screen = new StringWriter();
            // The console rendering of the current screen is captured as a string so tests can
            // assert on it.
            ConsoleScreen.Print(screen);
            return screen.ToString();
        }

        protected static void WaitFor(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            // Runs a frame about every 10 ms for up to ten seconds, then checks the condition once
            // more. A condition that turns true at the last moment therefore still passes.
            while (!condition() && clock.Elapsed.TotalSeconds < 10)
            {
                Player.RunFrame();
                Thread.Sleep(10);
            }

            Assert.True(condition());
        }

        private static int freePort()
        {
            // Port 0 makes the OS choose a free port; stopping the listener frees it again for the
            // script to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string findRoot()
        {
            var folder = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(folder, "stubs"))) folder = Path.GetDirectoryName(folder);
            return folder;
        }
    }
}
