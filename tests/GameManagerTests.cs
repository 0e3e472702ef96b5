/*
 * Drives the launcher's game-manager scenes in process. Each test writes a config holding a
 * GameInfo, starts the Main or AddGame scene through World, and pumps frames with World.Run until
 * a condition holds. It clicks buttons by their label with Host.Click and checks texts of named
 * objects, files in the game folder and ConfigManager's saved games. The helpers below build the
 * demo game and read the instantiated GameDetailPanel; OpenDetail chains config, scene start,
 * click and wait, so a test begins on a detail panel whose version check has answered.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class GameManagerTests
{
    /// <summary>
    /// The hasUpdate value lets the Main test start from a stale flag and watch it being refreshed
    /// from the server.
    /// </summary>
    private static GameInfo Demo(World world, string version, bool hasUpdate = false) => new GameInfo
    {
        id = "DemoGame", name = "DemoGame", path = Path.Combine(world.Dir, "DemoGame"), localVersion = version,
        lastUpdated = "2026-01-01 00:00:00", hasUpdate = hasUpdate
    };

    /// <summary>
    /// An exe so the game can be launched, plus b.txt whose content names the version, e.g. "b
    /// 1.1.0".
    /// </summary>
    private static Dictionary<string, string> DemoFiles(string version) => new Dictionary<string, string>
    {
        ["DemoGame.exe"] = World.Exe,
        ["b.txt"] = "b " + version
    };

    /// <summary>
    /// Unity appends "(Clone)" to the names of instantiated prefabs, so this finds the open detail
    /// panel.
    /// </summary>
    private static GameObject Detail(string child) => World.Child(GameObject.Find("GameDetailPanel(Clone)"), child);
    private static string DetailText(string child) => Detail(child).GetComponentInChildren<Text>().text;
    /// <summary>
    /// True once the detail panel exists and its update button has left the "检查中..." label, i.e.
    /// the version check has answered; the null test comes first so DetailText is never asked about
    /// a missing panel.
    /// </summary>
    private static bool Checked() => GameObject.Find("GameDetailPanel(Clone)") != null && DetailText("UpdateButton") != "检查中...";

    private static void OpenDetail(World world, GameInfo game)
    {
        World.WriteConfig(world.LauncherDir, world.Server.Url, game);
        world.Start("Main");
        // The condition never holds, so this only lets frames run up to the 0.1 limit for the game
        // list to appear; the result is ignored.
        World.Run(() => false, 0.1f);
        Assert.True(Host.Click(game.name));
        Assert.True(World.Run(Checked));
    }

    [Fact]
    public void Main_lists_saved_games_refreshes_their_update_flag_and_navigates()
    {
        using (var world = new World())
        {
            World.Install(Path.Combine(world.Dir, "DemoGame"), "1.0.0", DemoFiles("1.0.0"));
            world.Publish("DemoGame", "1.0.0", DemoFiles("1.0.0"));
            // The saved flag says an update exists while server and folder both hold 1.0.0, so the
            // indicator shows at first and must vanish once the check runs, after which the saved
            // config must hold hasUpdate false.
            GameInfo game = Demo(world, "1.0.0", hasUpdate: true);
            game.iconPath = Path.Combine(world.Dir, "icon.png");
            File.WriteAllBytes(game.iconPath, new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R', 0, 0, 0, 64, 0, 0, 0, 32 });
            World.WriteConfig(world.LauncherDir, world.Server.Url, game);
            world.Start("Main");
            Host.Frame();
            Assert.Equal("DemoGame", World.Text("NameText"));
            Assert.Equal("1.0.0", World.Text("VersionText"));
            Assert.NotNull(GameObject.Find("UpdateIndicator"));

            Assert.True(World.Run(() => GameObject.Find("UpdateIndicator") == null));
            Image icon = GameObject.Find("Icon").GetComponent<Image>();
            // The icon is loaded after the first frames, so the test waits for the sprite before
            // checking its size.
            Assert.True(World.Run(() => icon.sprite != null));
            Assert.Equal(64, icon.sprite.texture.width);
            Assert.Equal(32, icon.sprite.texture.height);
            Assert.Contains("\"hasUpdate\":false", File.ReadAllText(Path.Combine(world.LauncherDir, "PersistentData", "config.json")));

            // Each panel's back button must bring the list back, and 退出 must quit within 1.
            Host.Click("设置");
            Assert.True(World.SceneUp<SettingsPanel>());
            Host.Click("返回");
            Assert.True(World.SceneUp<GameListPanel>());
            Host.Click("添加游戏");
            Assert.True(World.SceneUp<AddGamePanel>());
            Host.Click("返回");
            Assert.True(World.SceneUp<GameListPanel>());
            Host.Click("退出");
            Assert.True(World.RunUntilQuit(1));
        }
    }

    [Fact]
    public void Detail_downloads_a_new_game_in_full_then_launches_it()
    {
        using (var world = new World())
        {
            // An empty folder and version 0.0.0 mean nothing is installed: the detail offers 下载,
            // launch is disabled as 未安装 and uninstall reads 无内容.
            world.Publish("DemoGame", "2.0.0", DemoFiles("2.0.0"));
            Directory.CreateDirectory(Path.Combine(world.Dir, "DemoGame"));
            OpenDetail(world, Demo(world, "0.0.0"));
            Assert.Equal("DemoGame", Detail("NameText").GetComponent<Text>().text);
            Assert.Equal("版本: 0.0.0", Detail("VersionText").GetComponent<Text>().text);
            Assert.Equal("更新时间: 2026-01-01 00:00:00", Detail("LastUpdatedText").GetComponent<Text>().text);
            Assert.Equal("下载", DetailText("UpdateButton"));
            Assert.Equal("未安装", DetailText("LaunchButton"));
            Assert.False(Detail("LaunchButton").GetComponent<Button>().interactable);
            Assert.Equal("无内容", DetailText("UninstallButton"));

            // The download brings the panel to 已最新 and 2.0.0 and turns on launch and uninstall.
            Assert.True(Host.Click("下载"));
            Assert.True(World.Run(() => DetailText("UpdateButton") == "已最新"));
            Assert.Equal("版本: 2.0.0", Detail("VersionText").GetComponent<Text>().text);
            Assert.Equal("启动", DetailText("LaunchButton"));
            Assert.Equal("卸载", DetailText("UninstallButton"));
            Assert.True(Host.Click("启动"));
            Assert.True(World.Started(Path.Combine(world.Dir, "DemoGame")));
        }
    }

    [Fact]
    public void A_major_difference_is_forced_and_full_while_a_minor_one_is_optional_and_incremental()
    {
        using (var world = new World())
        {
            string path = Path.Combine(world.Dir, "DemoGame");
            World.Install(path, "1.0.0", DemoFiles("1.0.0"));
            World.Write(Path.Combine(path, "stale.txt"), "stale");
            // Published without a full zip, so the 1.0.0 to 1.1.0 step can only go file by file;
            // launch stays allowed for this minor difference, and the incremental install leaves
            // stale.txt alone.
            world.Publish("DemoGame", "1.1.0", DemoFiles("1.1.0"), zip: false);
            OpenDetail(world, Demo(world, "1.0.0"));
            Assert.Equal("更新", DetailText("UpdateButton"));
            Assert.True(Detail("LaunchButton").GetComponent<Button>().interactable);
            Host.Click("更新");
            Assert.True(World.Run(() => DetailText("UpdateButton") == "已最新"));
            Assert.Equal("b 1.1.0", File.ReadAllText(Path.Combine(path, "b.txt")));
            Assert.True(File.Exists(Path.Combine(path, "stale.txt")));

            // 1.1.0 to 2.0.0 changes the major number: update becomes 必须更新, launch shows 版本过低 and
            // cannot be clicked, and the full install removes stale.txt.
            world.Publish("DemoGame", "2.0.0", DemoFiles("2.0.0"));
            OpenDetail(world, Demo(world, "1.1.0"));
            Assert.Equal("必须更新", DetailText("UpdateButton"));
            Assert.Equal("版本过低", DetailText("LaunchButton"));
            Assert.False(Host.Click("版本过低"));
            Host.Click("必须更新");
            Assert.True(World.Run(() => DetailText("UpdateButton") == "已最新"));
            Assert.Equal("b 2.0.0", File.ReadAllText(Path.Combine(path, "b.txt")));
            Assert.False(File.Exists(Path.Combine(path, "stale.txt")));
            Assert.Equal("启动", DetailText("LaunchButton"));
        }
    }

    [Fact]
    public void Back_during_an_update_closes_the_detail_and_the_update_still_finishes()
    {
        using (var world = new World())
        {
            string path = Path.Combine(world.Dir, "DemoGame");
            World.Install(path, "1.0.0", DemoFiles("1.0.0"));
            world.Publish("DemoGame", "1.1.0", DemoFiles("1.1.0"), zip: false);
            OpenDetail(world, Demo(world, "1.0.0"));
            // The update is started and the panel closed straight after; the config's localVersion
            // reaching 1.1.0 within 10 shows the work went on without the panel.
            Assert.True(Host.Click("更新"));
            Assert.True(Host.Click("返回"));
            Assert.True(World.Run(() => ConfigManager.Instance.GetGame("DemoGame").localVersion == "1.1.0", 10));
            Assert.Null(GameObject.Find("GameDetailPanel(Clone)"));
            Assert.Equal("b 1.1.0", File.ReadAllText(Path.Combine(path, "b.txt")));
        }
    }

    [Fact]
    public void Uninstall_deletes_the_folder_and_backup_and_back_closes_the_detail()
    {
        using (var world = new World())
        {
            string path = Path.Combine(world.Dir, "DemoGame");
            World.Install(path, "1.0.0", DemoFiles("1.0.0"));
            // A file named after the game folder plus _backup.zip must be deleted along with the
            // folder.
            File.WriteAllText(path + "_backup.zip", "backup");
            world.Publish("DemoGame", "1.0.0", DemoFiles("1.0.0"));
            OpenDetail(world, Demo(world, "1.0.0"));
            // Back first returns to the list, with the game still listed, before the detail is
            // opened again for the uninstall.
            Host.Click("返回");
            Assert.True(World.Run(() => GameObject.Find("GameDetailPanel(Clone)") == null, 1));
            Assert.Equal("DemoGame", World.Text("NameText"));

            Host.Click("DemoGame");
            Assert.True(World.Run(Checked));
            Assert.True(Host.Click("卸载"));
            // After the uninstall the list panel returns with no game items, and the config holds
            // no games.
            Assert.True(World.Run(() => Object.FindObjectOfType<GameListPanel>() != null && GameObject.Find("GameItem(Clone)") == null, 3));
            Assert.False(Directory.Exists(path));
            Assert.False(File.Exists(path + "_backup.zip"));
            Assert.Empty(ConfigManager.Instance.GetGamesData().games);
        }
    }

    [Fact]
    public void AddGame_lists_games_not_installed_and_installs_one_into_its_detail()
    {
        using (var world = new World())
        {
            // The server list offers DemoGame and Other; Other is already in the config, so only
            // Item_DemoGame must appear, with its description.
            File.WriteAllText(Path.Combine(world.ServerRoot, "games.json"),
                "{\"games\":[{\"id\":\"DemoGame\",\"name\":\"DemoGame\",\"description\":\"演示\"},{\"id\":\"Other\",\"name\":\"Other\",\"description\":\"\"}]}");
            world.Publish("DemoGame", "2.0.0", DemoFiles("2.0.0"));
            var other = new GameInfo { id = "Other", name = "Other", path = Path.Combine(world.Dir, "Other") };
            World.WriteConfig(world.LauncherDir, world.Server.Url, other);
            world.Start("AddGame");
            Assert.True(World.Run(() => GameObject.Find("Item_DemoGame") != null));
            Assert.Null(GameObject.Find("Item_Other"));
            Assert.Equal("演示", World.Child(GameObject.Find("Item_DemoGame"), "DescText").GetComponent<Text>().text);

            // Installing adds DemoGame to the config at 0.0.0 with a folder under world.Dir,
            // creates that folder and opens its detail offering 下载.
            Assert.True(Host.Click("安装"));
            Assert.True(World.Run(Checked));
            Assert.Equal("DemoGame", Detail("NameText").GetComponent<Text>().text);
            Assert.Equal("下载", DetailText("UpdateButton"));
            GameInfo added = ConfigManager.Instance.GetGame("DemoGame");
            Assert.Equal("0.0.0", added.localVersion);
            Assert.Equal(Path.Combine(world.Dir, "DemoGame"), added.path);
            Assert.True(Directory.Exists(added.path));
        }
    }

    /// <summary>
    /// Other is the only configured game here. A list of just Other means all are installed, while
    /// an empty list or a non-JSON body counts as nothing offered. Without games.json the request
    /// fails and the server address is blamed.
    /// </summary>
    [Theory]
    [InlineData("{\"games\":[{\"id\":\"Other\",\"name\":\"Other\"}]}", "所有游戏已安装")]
    [InlineData("{\"games\":[]}", "服务器暂无可安装的游戏")]
    [InlineData("<html>error</html>", "服务器暂无可安装的游戏")]
    [InlineData(null, "无法获取游戏列表，请检查服务器地址")]
    public void AddGame_says_why_nothing_is_offered(string gamesJson, string message)
    {
        using (var world = new World())
        {
            if (gamesJson != null) File.WriteAllText(Path.Combine(world.ServerRoot, "games.json"), gamesJson);
            World.WriteConfig(world.LauncherDir, world.Server.Url, new GameInfo { id = "Other", name = "Other", path = world.Dir });
            world.Start("AddGame");
            Assert.True(World.Run(() => World.Text("Info") == message, 5));
        }
    }
}
