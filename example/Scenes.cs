// The host's part: each scene's objects built in code as the scene file would hold them, managers first,
// every [SerializeField] field set to its object, list rows and the detail panel kept as prefabs.
using System;
using System.Collections.Generic;
using System.Reflection;
using SingleDLCUpdateTool;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Builds each scene's objects directly, one method per scene, with managers created before the
/// canvas and the scripts that are bound to them.
/// </summary>
public static class Scenes
{
    /// <summary>
    /// Program.Main accepts only these names as its first argument, so a scene that is registered
    /// in Start but missing here can never be chosen from the command line.
    /// </summary>
    public static readonly List<string> Names = new List<string> { "Launcher", "Main", "Settings", "AddGame", "SingleDLCUpdateTool" };

    /// <summary>Resets the world for the scene's product, registers every scene and loads the first one.</summary>
    public static void Start(string scene, string workingDirectory)
    {
        // Only the DLC tool runs under its own product name, and every other scene uses Launcher.
        // Under the engine stub that name sets Application.dataPath: working directory /w gives
        // /w/Launcher_Data, which ConfigManager uses for default game paths.
        Host.Reset(scene == "SingleDLCUpdateTool" ? "SingleDLCUpdateTool" : "Launcher", workingDirectory);
        // Registration comes before LoadScene, and the names match the entries in Names.
        Host.RegisterScene("Launcher", Launcher);
        Host.RegisterScene("Main", MainScene);
        Host.RegisterScene("Settings", Settings);
        Host.RegisterScene("AddGame", AddGame);
        Host.RegisterScene("SingleDLCUpdateTool", DlcTool);
        Host.LoadScene(scene);
    }

    private static void Launcher()
    {
        Managers(true, true, true);
        Transform canvas = Canvas();
        Text versionText = Label("VersionText", canvas, "");
        Button update = Button("UpdateButton", canvas, "立即更新");
        Button launch = Button("LaunchButton", canvas, "启动");
        Button quit = Button("QuitButton", canvas, "退出");
        GameObject launcherPanel = Node("LauncherPanel", canvas);
        TMP_Text versionInfo = Node("VersionInfoText", launcherPanel.transform).AddComponent<TMP_Text>();

        // A single popup is created here and bound to both BuiltinModulePanel and UpdateUILauncher
        // below, so both refer to the same instance.
        UpdateProgressPopup popup = Popup(canvas);
        GameObject launcher = Node("UpdateUILauncher", canvas);
        GameObject modules = Node("BuiltinModulePanel", canvas);
        Text header = Label("HeaderText", modules.transform, "");
        GameObject list = Node("ModuleList", modules.transform);
        // The row template sits under the module panel rather than under ModuleList. It is
        // deactivated only after its fields are bound, so the template itself stays hidden. Unlike
        // the other scenes, this template does not go through Host.Prefab.
        GameObject row = Node("ModuleRow", modules.transform);
        Bind(row.AddComponent<BuiltinModuleItemView>(),
            ("nameText", Label("NameText", row.transform, "")),
            ("versionText", Label("VersionText", row.transform, "")),
            ("statusText", Label("StatusText", row.transform, "")),
            ("updateButton", Button("UpdateButton", row.transform, "更新")));
        row.SetActive(false);
        BuiltinModulePanel modulePanel = Bind(modules.AddComponent<BuiltinModulePanel>(),
            ("listContainer", list.transform), ("itemPrefab", row), ("headerText", header), ("progressPopup", popup));

        Bind(launcher.AddComponent<UpdateUILauncher>(),
            ("versionText", versionText), ("versionInfoText", versionInfo), ("updateButton", update),
            ("launchButton", launch), ("launcherPanel", launcherPanel), ("progressPopup", popup),
            ("builtinModulePanel", modulePanel), ("quitButton", quit));
    }

    /// <summary>
    /// The component sits on the outer object and every widget sits under the inner Panel. Only
    /// Panel is deactivated, so the component's object stays active while the visible part starts
    /// out hidden.
    /// </summary>
    private static UpdateProgressPopup Popup(Transform canvas)
    {
        GameObject popup = Node("UpdateProgressPopup", canvas);
        GameObject panel = Node("Panel", popup.transform);
        Slider slider = Node("ProgressSlider", panel.transform).AddComponent<Slider>();
        UpdateProgressPopup component = Bind(popup.AddComponent<UpdateProgressPopup>(),
            ("panel", panel), ("titleText", Label("TitleText", panel.transform, "")),
            ("versionText", Label("VersionText", panel.transform, "")), ("descText", Label("DescText", panel.transform, "")),
            ("progressSlider", slider), ("progressText", Label("ProgressText", panel.transform, "")),
            ("statusText", Label("StatusText", panel.transform, "")), ("etaText", Label("EtaText", panel.transform, "")));
        panel.SetActive(false);
        return component;
    }

    private static void MainScene()
    {
        Managers(true, true, true);
        Transform canvas = Canvas();
        GameObject panel = Node("GameListPanel", canvas);
        GameObject list = Node("GameList", panel.transform);

        // Prefab roots are created with no parent, not under the canvas, and their children are
        // added to the object that Host.Prefab returns.
        GameObject item = Host.Prefab(Node("GameItem", null));
        GameObject indicator = Node("UpdateIndicator", item.transform);
        // The Image is added here and fetched again with GetComponent when the updateIndicator
        // field is bound.
        indicator.AddComponent<Image>();
        Label("Text", indicator.transform, "有更新");
        Bind(item.AddComponent<GameListItem>(),
            ("icon", Node("Icon", item.transform).AddComponent<Image>()), ("nameText", Label("NameText", item.transform, "")),
            ("versionText", Label("VersionText", item.transform, "")), ("updateIndicator", indicator.GetComponent<Image>()));

        GameObject detail = Host.Prefab(Node("GameDetailPanel", null));
        GameObject progress = Node("UpdateProgressPanel", detail.transform);
        // The progress text and slider are children of UpdateProgressPanel, so that one object
        // holds both.
        Bind(detail.AddComponent<GameDetailPanel>(),
            ("nameText", Label("NameText", detail.transform, "")), ("versionText", Label("VersionText", detail.transform, "")),
            ("lastUpdatedText", Label("LastUpdatedText", detail.transform, "")),
            ("descriptionText", Label("DescriptionText", detail.transform, "")),
            ("updateButton", Button("UpdateButton", detail.transform, "更新")),
            ("launchButton", Button("LaunchButton", detail.transform, "启动")),
            ("uninstallButton", Button("UninstallButton", detail.transform, "卸载")),
            ("backButton", Button("BackButton", detail.transform, "返回")),
            ("updateProgressPanel", progress), ("progressText", Label("ProgressText", progress.transform, "")),
            ("progressSlider", Node("ProgressSlider", progress.transform).AddComponent<Slider>()));

        Bind(panel.AddComponent<GameListPanel>(),
            ("content", list.transform), ("gameItemPrefab", item),
            ("settingsButton", Button("SettingsButton", panel.transform, "设置")),
            ("addGameButton", Button("AddGameButton", panel.transform, "添加游戏")),
            ("quitButton", Button("QuitButton", panel.transform, "退出")), ("detailPanelPrefab", detail));
    }

    private static void Settings()
    {
        // Settings creates ConfigManager only, and the other four managers do not exist in this
        // scene.
        Managers(false, false, false);
        GameObject panel = Node("SettingsPanel", Canvas());
        Bind(panel.AddComponent<SettingsPanel>(),
            ("serverUrlInput", Node("ServerUrlInput", panel.transform).AddComponent<InputField>()),
            ("saveButton", Button("SaveButton", panel.transform, "保存")),
            ("backButton", Button("BackButton", panel.transform, "返回")));
    }

    private static void AddGame()
    {
        // AddGame creates ConfigManager and NetworkManager only.
        Managers(true, false, false);
        GameObject panel = Node("AddGamePanel", Canvas());
        GameObject item = Host.Prefab(Node("ServerGameItem", null));
        Bind(item.AddComponent<ServerGameItem>(),
            ("nameText", Label("NameText", item.transform, "")), ("descText", Label("DescText", item.transform, "")),
            ("installButton", Button("InstallButton", item.transform, "安装")));
        Bind(panel.AddComponent<AddGamePanel>(),
            ("listContainer", Node("GameList", panel.transform).transform),
            ("backButton", Button("BackButton", panel.transform, "返回")), ("itemPrefab", item));
    }

    private static void DlcTool()
    {
        // The DLC tool gets ConfigManager, NetworkManager and UpdateManager but no VersionManager
        // or GameLauncher.
        Managers(true, false, true);
        Transform canvas = Canvas();
        // The class is named with its namespace because the bare name SingleDLCUpdateTool refers
        // to the imported namespace in this file.
        Bind(Node("SingleDLCUpdateTool", canvas).AddComponent<SingleDLCUpdateTool.SingleDLCUpdateTool>(),
            ("progressSlider", Node("ProgressSlider", canvas).AddComponent<Slider>()),
            ("statusText", Label("StatusText", canvas, "")));
    }

    /// <summary>The managers come first, so they are awake before the scripts that use them.</summary>
    private static void Managers(bool network, bool launcher, bool update)
    {
        // ConfigManager is always created and always first. The flags only add the rest in a fixed
        // order, so Launcher and Main get all five: Config, Network, Version, Update, then
        // GameLauncher.
        Node("ConfigManager", null).AddComponent<ConfigManager>();
        if (network) Node("NetworkManager", null).AddComponent<NetworkManager>();
        // global:: names the top-level VersionManager explicitly, whatever types the using
        // directives bring in.
        if (launcher) Node("VersionManager", null).AddComponent<global::VersionManager>();
        if (update) Node("UpdateManager", null).AddComponent<UpdateManager>();
        if (launcher) Node("GameLauncher", null).AddComponent<GameLauncher>();
    }

    private static Transform Canvas()
    {
        GameObject canvas = Node("Canvas", null);
        canvas.AddComponent<Canvas>();
        return canvas.transform;
    }

    /// <summary>
    /// Every node carries a RectTransform, as UI objects in a scene file do. SetParent with
    /// worldPositionStays false keeps the local values, and a null parent leaves the object at the
    /// scene root, which is where managers, canvases and prefab roots are placed.
    /// </summary>
    private static GameObject Node(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go;
    }

    private static Text Label(string name, Transform parent, string text)
    {
        Text label = Node(name, parent).AddComponent<Text>();
        label.text = text;
        return label;
    }

    /// <summary>
    /// A button has three parts: its object with an Image, a child named Text that holds the
    /// caption, and the Button component. Only the Button is returned for binding.
    /// </summary>
    private static Button Button(string name, Transform parent, string text)
    {
        GameObject go = Node(name, parent);
        go.AddComponent<Image>();
        Label("Text", go.transform, text);
        return go.AddComponent<Button>();
    }

    /// <summary>Sets [SerializeField] fields as the scene file would.</summary>
    private static T Bind<T>(T component, params (string field, object value)[] values)
    {
        foreach (var (field, value) in values)
        {
            // Each name is looked up on the static type T, public or not. A name that is not an
            // instance field visible on T leaves f null, and private fields of a base class are
            // not visible this way; SetValue on a null f then throws NullReferenceException and
            // stops the scene build. A value that does not fit the field's type makes SetValue
            // throw ArgumentException.
            FieldInfo f = typeof(T).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            f.SetValue(component, value);
        }
        return component;
    }
}
