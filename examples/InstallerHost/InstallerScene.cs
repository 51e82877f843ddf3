// Host example: does Unity's part for the launcher and no more. It loads the installer config pack,
// boots the player, builds in code the scene and prefabs that the scripts expect, with the fields set
// and the events wired as Unity's inspector sets them, then runs the player loop on the console screen.
using System;
using System.IO;
using System.Reflection;
using CalsaNor.Automation.PlayerScripts;
using CalsaNor.Automation.PlayerScripts.IMGUI;
using CalsaNor.Automation.Utility.BuiltPlayerUtils;
using CalsaNor.Installer.InstallerConfig;
using CalsaNor.Installer.Menu.UnityUI;
using CalsaNor.Installer.Menu.UnityUI.Settings;
using CalsaNor.Installer.Model;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace InstallerHost
{
    public static class InstallerScene
    {
        public static void Main()
        {
            // A missing InstallerConfig.json beside the executable makes File.ReadAllText throw,
            // and Main ends before anything is built. Build follows Boot because it reads
            // InstallerConfigSingleton.singleton. Run comes last because it runs the frames and
            // reads the console's commands.
            Boot(LoadConfigPack(Path.Combine(AppContext.BaseDirectory, "InstallerConfig.json")));
            Build();
            ConsoleScreen.Run(Console.In, Console.Out);
        }

        /// <summary>
        /// The config pack asset in its plainest form: a JSON file of its fields.
        /// </summary>
        public static InstallerConfigPack LoadConfigPack(string path)
        {
            // Only the pack's public and [SerializeField] fields are filled, matched to JSON keys
            // by exact name. Keys that match no field are skipped, and fields with no key keep
            // their initial values.
            return JsonUtility.FromJson<InstallerConfigPack>(File.ReadAllText(path));
        }

        /// <summary>
        /// Preloads the config singleton asset holding the pack, then runs the BeforeSceneLoad
        /// methods.
        /// </summary>
        public static void Boot(InstallerConfigPack configPack)
        {
            // This is set before anything reads Application.persistentDataPath, which builds its
            // folder from productName once and keeps it.
            Application.productName = configPack.installerProductName;
            // The instance itself is not kept here. CreateInstance has already sent OnEnable when
            // activeConfigPack is assigned, so OnEnable sees the field still unset.
            ScriptableObject.CreateInstance<InstallerConfigSingleton>().activeConfigPack = configPack;
            Player.Boot(typeof(DataController).Assembly);
        }

        /// <summary>
        /// Builds the scene under an inactive root, so every field is set before Awake runs, then
        /// activates it. Prefabs stay under an inactive root of their own.
        /// </summary>
        public static GameObject Build()
        {
            // Every prefab node stays activeSelf, and only this root is inactive. So nothing below
            // it wakes, and the console screen never prints it. A copy made by Instantiate comes
            // out active under its new parent.
            var prefabs = new GameObject("Prefabs");
            prefabs.SetActive(false);
            var launcher = new GameObject("Launcher", typeof(RectTransform));
            launcher.SetActive(false);

            // Each script sits on its label's own object and gets that TMP_Text through set, by
            // the name of its serialized field.
            var appName = label("AppName", launcher);
            set(appName.gameObject.AddComponent<AppInfo>(), ("appName", appName));
            var version = label("Version", launcher);
            set(version.gameObject.AddComponent<DisplayVersion>(), ("versionText", version));
            var status = label("StatusBar", launcher);
            set(status.gameObject.AddComponent<StatusBar>(), ("statusText", status));
            var controller = node("DataController", launcher, typeof(DataController));
            // InstallerConfigRef's field is public, so it is assigned directly instead of through
            // set.
            controller.AddComponent<InstallerConfigRef>().installerConfigSingleton = InstallerConfigSingleton.singleton;
            var refresh = button("Refresh", launcher, "Refresh");
            refresh.onClick.AddListener(refresh.gameObject.AddComponent<RefreshAvailableApps>().refreshPressed);
            var clear = button("ClearDownloadedApps", launcher, "Clear downloaded apps");
            clear.onClick.AddListener(clear.gameObject.AddComponent<ClearDownloadedApps>().clearDownloadedAppsPressed);

            var channels = node("Channels", launcher, typeof(ToggleGroup));
            var channelContent = node("ChannelContent", channels);
            // DownloadArea is made before ChannelArea is set, because ChannelArea's downloadArea
            // field points at it. The prefabs it holds are built under the inactive Prefabs root.
            var downloads = node("Downloads", launcher);
            var downloadArea = downloads.AddComponent<DownloadArea>();
            set(channels.AddComponent<ChannelArea>(), ("channelContentPanel", channelContent.transform),
                ("channelButtonPrefab", channelButton(prefabs)), ("settingsButtonPrefab", settingsButton(prefabs)),
                ("downloadArea", downloadArea));
            // The Android row is finished in two steps. First appItem fills the fields both row
            // types share. Then set adds the two device buttons before the row goes to
            // DownloadArea as its Android prefab.
            var android = appItem<AppItemUI_Android>("AppItem_Android", prefabs);
            set(android, ("connectedDeviceButton", button("ConnectButton", android.gameObject, "Connect", android.connectedDeviceClicked)),
                ("installToDeviceButton", button("InstallButton", android.gameObject, "Install on Quest", android.installToQuestPressed)));
            set(downloadArea, ("downloadsContentPanel", node("DownloadsContent", downloads).transform),
                ("downloadItemPrefab_Android", android),
                ("downloadItemPrefab_StandAlone", appItem<AppItemUI_Standalone>("AppItem_Standalone", prefabs)),
                ("settingsMenuPrefab", settingsMenu(prefabs)));

            node("PlayerScripts", launcher, typeof(ShowCompileStatus), typeof(PlayerScriptRunner),
                typeof(DisplayPlayerScriptsInPlayer_IMGUI), typeof(DontDestroyOnSceneChange));
            // This is a legacy UI Text rather than a TMP_Text; the console screen prints the text
            // of both.
            var appVersion = node("AppVersion", launcher, typeof(Text)).GetComponent<Text>();
            set(appVersion.gameObject.AddComponent<DisplayAppVersion>(), ("appVersionText", appVersion));

            // Main ignores the returned root; the console screen reaches it through Player.roots.
            launcher.SetActive(true);
            return launcher;
        }

        private static ChannelButton channelButton(GameObject prefabs)
        {
            // The Label child is what channelName points at. The Toggle sits on the button's own
            // object and passes each new isOn value to channelSelected.
            var channelButton = node("ChannelButton", prefabs).AddComponent<ChannelButton>();
            set(channelButton, ("channelName", label("Label", channelButton.gameObject)));
            channelButton.gameObject.AddComponent<Toggle>().onValueChanged.AddListener(channelButton.channelSelected);
            return channelButton;
        }

        private static SettingsButton settingsButton(GameObject prefabs)
        {
            var settingsButton = node("SettingsButton", prefabs).AddComponent<SettingsButton>();
            label("Label", settingsButton.gameObject, "Settings");
            settingsButton.gameObject.AddComponent<Toggle>().onValueChanged.AddListener(settingsButton.settingsSelected);
            return settingsButton;
        }

        private static T appItem<T>(string name, GameObject prefabs) where T : AppItemUI_Base
        {
            // set looks up each name from T's type down through its base types, so these fields
            // may be private ones declared in AppItemUI_Base.
            var row = node(name, prefabs).AddComponent<T>();
            var item = row.gameObject;
            return set(row, ("appTitle", label("Title", item)), ("appVersion", label("Version", item)),
                ("appPlatform", label("Platform", item)), ("statusText", label("Status", item)),
                ("runButton", button("RunButton", item, "Run", row.runPressed)),
                ("showButton", button("ShowButton", item, "Show", row.showPressed)),
                ("deleteButton", button("DeleteButton", item, "Delete", row.deletePressed)),
                ("downloadButton", button("DownloadButton", item, "Download", row.downloadPressed)));
        }

        private static SettingsMenu settingsMenu(GameObject prefabs)
        {
            var menu = node("SettingsMenu", prefabs).AddComponent<SettingsMenu>();
            var item = menu.gameObject;
            // The install folder input gets no listener here. The adb path's onEndEdit, by
            // contrast, passes the typed text to setAdbExePath.
            var installFolder = node("InstallFolder", item).AddComponent<TMP_InputField>();
            var showQuestApps = node("ShowQuestApps", item).AddComponent<Toggle>();
            showQuestApps.onValueChanged.AddListener(menu.setShowQuestApps);
            label("Label", showQuestApps.gameObject, "Show Quest apps");
            // The adb path input, the status label and both adb buttons are children of AdbArea,
            // whose transform is handed to the menu as adbArea.
            var adbArea = node("AdbArea", item);
            var adbPath = node("AdbPath", adbArea).AddComponent<TMP_InputField>();
            adbPath.onEndEdit.AddListener(menu.setAdbExePath);
            return set(menu, ("appInstallLocationInput", installFolder),
                ("fileBrowserButton", button("BrowseButton", item, "Browse", menu.selectDownloadLocationPressed)),
                ("showQuestApps", showQuestApps), ("adbArea", adbArea.transform), ("adbPathTextInput", adbPath),
                ("adbStatus", label("AdbStatus", adbArea)),
                ("installAdbButton", button("InstallAdbButton", adbArea, "Install", menu.installAdb)),
                ("fileBrowseForAdbButton", button("BrowseForAdbButton", adbArea, "Browse", menu.selectAdbLocation)));
        }

        private static GameObject node(string name, GameObject parent, params Type[] components)
        {
            // The new object starts active at the scene root, so it is parented before components
            // are added. If they were added first, they would wake at once instead of waiting for
            // the inactive root above.
            var gameObject = new GameObject(name, typeof(RectTransform));
            gameObject.transform.SetParent(parent.transform);
            foreach (var component in components) gameObject.AddComponent(component);
            return gameObject;
        }

        private static TMP_Text label(string name, GameObject parent, string text = "")
        {
            var label = node(name, parent).AddComponent<TMP_Text>();
            label.text = text;
            return label;
        }

        private static Button button(string name, GameObject parent, string text, UnityAction onClick = null)
        {
            var button = node(name, parent).AddComponent<Button>();
            label("Label", button.gameObject, text);
            // With no onClick the button is left without a listener. The Refresh and Clear buttons
            // are made this way and get theirs after their script is added.
            if (onClick != null) button.onClick.AddListener(onClick);
            return button;
        }

        /// <summary>
        /// Sets serialized fields by name, private ones of base classes included, as the inspector
        /// does.
        /// </summary>
        private static T set<T>(T component, params (string field, object value)[] fields)
        {
            foreach (var (field, value) in fields)
            {
                var type = component.GetType();
                FieldInfo info;
                // GetField with NonPublic finds private fields declared on the type itself only,
                // hence the walk up through BaseType. A name found nowhere runs type to null, and
                // the next GetField throws NullReferenceException.
                while ((info = type.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) == null)
                {
                    type = type.BaseType;
                }

                // SetValue throws ArgumentException when the value's type does not fit the field,
                // such as a Transform given for a TMP_Text field.
                info.SetValue(component, value);
            }

            return component;
        }
    }
}
