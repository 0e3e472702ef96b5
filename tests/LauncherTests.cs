/*
 * Runs the Launcher scene end to end against a local server built by World. InstallAll puts the
 * main game and its modules at a version, Publish puts a release on the server, Eligible grants
 * update permission for a region, and World.RunUntilQuit pumps frames until the launcher quits.
 * The tests cover starting when current, ineligible devices, full, incremental and module updates
 * with the progress popup, skipping, unreachable servers, broken packages and per-module retry
 * rows. Each checks the labels shown, files on disk, reports sent and whether the game was
 * started.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class LauncherTests
{
    [Fact]
    public void Up_to_date_starts_the_game_and_quits()
    {
        using (var world = new World())
        {
            world.InstallAll("1.2.0");
            // Every module, locally and on the server, and the main game folder go through
            // World.Compact, so nothing differs and the launcher starts the game without a report.
            foreach (string dir in World.Modules.SelectMany(m => new[] { world.ModulePath(m), Path.Combine(world.ServerRoot, m) }).Append(world.GamePath))
                World.Compact(dir);
            world.Start("Launcher");
            Assert.True(World.RunUntilQuit());
            Assert.Equal("已是最新,正在启动 " + World.MainId + "...", World.Text("VersionText"));
            Assert.True(World.Started(world.GamePath));
            Assert.Empty(world.Reports);
        }
    }

    [Fact]
    public void Newer_version_for_an_ineligible_device_starts_the_game_without_the_panel()
    {
        using (var world = new World())
        {
            world.InstallAll("1.2.0");
            // No Eligible call, so the newer 1.2.1 is not offered: no panel appears and the game
            // starts on its 1.2.0 files.
            world.Publish(World.MainId, "1.2.1", World.Game("1.2.1"));
            world.Start("Launcher");
            Assert.True(World.RunUntilQuit());
            Assert.StartsWith("当前版本暂未开放更新", World.Text("VersionText"));
            Assert.Null(GameObject.Find("LauncherPanel"));
            Assert.True(World.Started(world.GamePath));
            Assert.Equal("a 1.2.0", File.ReadAllText(Path.Combine(world.GamePath, "data/a.txt")));
        }
    }

    [Fact]
    public void Eligible_first_install_runs_the_full_update_then_the_modules_reports_and_starts()
    {
        using (var world = new World())
        {
            // The release notes carry an escaped newline and a <br>; both must come out as line
            // breaks in VersionInfoText.
            world.Publish(World.MainId, "1.2.0", World.Game("1.2.0"), "第一行\\\\n第二行<br>第三行");
            foreach (string m in World.Modules) world.Publish(m, "1.0.0", new Dictionary<string, string> { ["m.txt"] = m });
            world.Eligible("广东深圳");
            world.Start("Launcher");
            Assert.True(World.Run(World.PanelShown));
            Assert.Equal("第一行\n第二行\n第三行", GameObject.Find("VersionInfoText").GetComponent<TMPro.TMP_Text>().text);
            // Nothing is installed yet, so only 立即更新 is offered and there is no skip button.
            Assert.Equal("立即更新", World.Label("UpdateButton"));
            Assert.Null(GameObject.Find("LaunchButton"));

            Assert.True(Host.Click("立即更新"));
            // The progress popup shows 0.0.0 to 1.2.0 and an ETA at once, then fills in the notes
            // within 5 and leaves its "准备中..." status.
            GameObject popup = GameObject.Find("Panel");
            Assert.Equal("0.0.0  →  1.2.0", World.Child(popup, "VersionText").GetComponent<Text>().text);
            Assert.StartsWith("预计剩余: ", World.Child(popup, "EtaText").GetComponent<Text>().text);
            Assert.True(World.Run(() => World.Child(popup, "DescText").GetComponent<Text>().text.StartsWith("更新内容: 第一行"), 5));
            Assert.NotEqual("准备中...", World.Child(popup, "StatusText").GetComponent<Text>().text);
            Assert.True(World.RunUntilQuit());
            Assert.True(World.Started(world.GamePath));
            Assert.Equal("a 1.2.0", File.ReadAllText(Path.Combine(world.GamePath, "data/a.txt")));
            // After the main game the modules are installed too, but only one report is sent,
            // marked success and carrying the region.
            foreach (string m in World.Modules) Assert.Equal(m, File.ReadAllText(Path.Combine(world.ModulePath(m), "m.txt")));
            string report = Assert.Single(world.Reports);
            Assert.Contains("\"updateStatus\":1", report);
            Assert.Contains("\"versionAfter\":\"1.2.0\"", report);
            Assert.Contains("\"region\":\"广东深圳\"", report);
        }
    }

    [Fact]
    public void Eligible_patch_update_is_incremental_and_offers_skipping()
    {
        using (var world = new World())
        {
            world.InstallAll("1.2.0");
            World.Write(Path.Combine(world.GamePath, "old.txt"), "old");
            // old.txt is listed in the installed version.json but not in 1.2.1, so the incremental
            // update must delete it and add new.txt; the report has updateType 2.
            File.WriteAllText(Path.Combine(world.GamePath, "version.json"),
                World.VersionJson("1.2.0", new Dictionary<string, string>(World.Game("1.2.0")) { ["old.txt"] = "old" }));
            var files = World.Game("1.2.1");
            files["new.txt"] = "new";
            world.Publish(World.MainId, "1.2.1", files, zip: false);
            world.Eligible("广东深圳");
            world.Start("Launcher");
            Assert.True(World.Run(World.PanelShown));
            // A patch difference adds the 暂不更新 skip button.
            Assert.Equal("暂不更新", World.Label("LaunchButton"));

            Host.Click("立即更新");
            Assert.True(World.RunUntilQuit());
            Assert.Equal("a 1.2.1", File.ReadAllText(Path.Combine(world.GamePath, "data/a.txt")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(world.GamePath, "new.txt")));
            Assert.False(File.Exists(Path.Combine(world.GamePath, "old.txt")));
            Assert.StartsWith("{\"version\": \"1.2.1\"", File.ReadAllText(Path.Combine(world.GamePath, "version.json")));
            Assert.Contains("\"updateType\":2", Assert.Single(world.Reports));
            Assert.True(World.Started(world.GamePath));
        }
    }

    [Fact]
    public void Skip_starts_the_game_without_updating()
    {
        using (var world = new World())
        {
            world.InstallAll("1.2.0");
            world.Publish(World.MainId, "1.2.1", World.Game("1.2.1"));
            world.Eligible("广东深圳");
            world.Start("Launcher");
            Assert.True(World.Run(World.PanelShown));
            // Skipping starts the old files within 2 and sends no report.
            Assert.True(Host.Click("暂不更新"));
            Assert.True(World.RunUntilQuit(2));
            Assert.True(World.Started(world.GamePath));
            Assert.Equal("a 1.2.0", File.ReadAllText(Path.Combine(world.GamePath, "data/a.txt")));
            Assert.Empty(world.Reports);
        }
    }

    [Fact]
    public void Only_modules_behind_are_updated_with_the_popup_then_the_game_starts()
    {
        using (var world = new World())
        {
            world.InstallAll("1.2.0");
            // Only Hangar_UG is behind and there is no Eligible call, yet the module update still
            // runs with the popup; the popup is captured while it exists and read after the quit.
            world.Publish("Hangar_UG", "1.0.1", new Dictionary<string, string> { ["m.txt"] = "hangar 1.0.1" });
            World.Compact(world.ModulePath("Hangar_UG"));
            World.Compact(Path.Combine(world.ServerRoot, "Hangar_UG"));
            world.Start("Launcher");
            GameObject popup = null;
            Assert.True(World.Run(() => (popup = GameObject.Find("Panel")) != null));
            Assert.True(World.RunUntilQuit());
            Assert.Equal("1.0.0  →  1.0.1", World.Child(popup, "VersionText").GetComponent<Text>().text);
            Assert.Equal("hangar 1.0.1", File.ReadAllText(Path.Combine(world.ModulePath("Hangar_UG"), "m.txt")));
            string report = Assert.Single(world.Reports);
            Assert.Contains("\"updateType\":2", report);
            Assert.Contains("\"updateStatus\":1", report);
            Assert.True(World.Started(world.GamePath));
        }
    }

    [Fact]
    public void A_retried_module_check_does_not_end_the_check_round_before_the_other_modules_answer()
    {
        using (var world = new World())
        {
            world.InstallAll("1.2.0");
            // SimpleStunt's server version.json is removed so its first check fails; Hangar_UG is
            // published at 1.0.1 and its version.json becomes a named pipe, so its check is held
            // open.
            string stunt = Path.Combine(world.ServerRoot, "SimpleStunt", "version.json");
            string stuntJson = File.ReadAllText(stunt);
            File.Delete(stunt);
            world.Publish("Hangar_UG", "1.0.1", new Dictionary<string, string> { ["m.txt"] = "hangar 1.0.1" });
            // Hangar_UG's version.json becomes a pipe: the server answers its check only once the test writes it.
            string hangar = Path.Combine(world.ServerRoot, "Hangar_UG", "version.json");
            string hangarJson = File.ReadAllText(hangar);
            File.Delete(hangar);
            // mkfifo is a POSIX tool, so this test needs a Unix host.
            System.Diagnostics.Process.Start("mkfifo", hangar).WaitForExit();
            world.Start("Launcher");
            Host.Frame();
            GameObject row = GameObject.Find("ModuleList").transform.Cast<Transform>().Select(t => t.gameObject)
                .First(r => World.Child(r, "NameText").GetComponent<Text>().text == "SimpleStunt");
            Text status = World.Child(row, "StatusText").GetComponent<Text>();
            // While Hangar_UG waits, the main version line reads ": 1.2.0" and SimpleStunt shows
            // 无法连接服务器.
            Assert.True(World.Run(() => status.text == "无法连接服务器" && World.Text("VersionText") == ": 1.2.0"));

            File.WriteAllText(stunt, stuntJson);
            Button button = World.Child(row, "UpdateButton").GetComponent<Button>();
            Assert.True(button.interactable);
            // Retrying SimpleStunt after restoring its file answers 已是最新, and the launcher must
            // not quit while Hangar_UG's check is still open.
            button.onClick.Invoke();
            Assert.True(World.Run(() => status.text == "已是最新"));
            Assert.False(Host.Quit);

            // Opening the pipe for writing blocks until the server's read has it open. The fifo is
            // then replaced by a regular file for later reads, and closing the writer after the
            // content gives the pending read its end of file.
            using (var pipe = new StreamWriter(hangar))
            {
                File.Delete(hangar);
                File.WriteAllText(hangar, hangarJson);
                pipe.Write(hangarJson);
            }
            Assert.True(World.RunUntilQuit());
            // Hangar_UG then updates to 1.0.1 and the game starts.
            Assert.Equal("hangar 1.0.1", File.ReadAllText(Path.Combine(world.ModulePath("Hangar_UG"), "m.txt")));
            Assert.True(World.Started(world.GamePath));
        }
    }

    [Fact]
    public void Unreachable_servers_offer_start_only_with_an_installed_exe_and_quit()
    {
        using (var world = new World())
        {
            // A loopback port from World.FreePort with no server behind it makes every request
            // fail.
            World.WriteConfig(world.LauncherDir, "http://127.0.0.1:" + World.FreePort());
            world.Start("Launcher");
            Assert.True(World.Run(() => World.Text("VersionText") == "服务器版本访问失败" && World.Label("UpdateButton") == "无法连接服务器"));
            // With no exe installed the launch button stays disabled and only 退出 remains.
            Assert.False(World.Interactable("LaunchButton"));
            Assert.True(Host.Click("退出"));
            Assert.True(World.RunUntilQuit(1));

            // Once the game is installed, the same failure offers 启动, which starts it.
            World.Install(world.GamePath, "1.2.0", World.Game("1.2.0"));
            world.Start("Launcher");
            Assert.True(World.Run(() => World.Label("UpdateButton") == "无法连接服务器"));
            Assert.Equal("启动", World.Label("LaunchButton"));
            Assert.True(Host.Click("启动"));
            Assert.True(World.RunUntilQuit(1));
            Assert.True(World.Started(world.GamePath));
        }
    }

    [Fact]
    public void A_missing_or_truncated_package_reports_the_failure_and_starts_nothing()
    {
        using (var world = new World())
        {
            // Published without a full zip, a first install has no package to fetch: the report
            // shows status 2 at the download stage, the launcher stays open with update still
            // clickable, and nothing starts.
            world.Publish(World.MainId, "1.2.0", World.Game("1.2.0"), zip: false);
            world.Eligible("广东深圳");
            world.StartUpdate();
            Assert.True(World.Run(() => world.Reports.Length == 1));
            string report = world.Reports[0];
            Assert.Contains("\"updateStatus\":2", report);
            Assert.Contains("\"failStage\":\"下载\"", report);
            Assert.Contains("\"errorReason\":\"全量包下载失败\"", report);
            Assert.False(Host.Quit);
            Assert.True(World.Interactable("UpdateButton"));
            Assert.False(World.Started(world.GamePath, 200));

            world.Publish(World.MainId, "1.2.0", World.Game("1.2.0"));
            string zip = Path.Combine(world.ServerRoot, World.MainId, World.MainId + "_full.zip");
            // Cutting the zip to its first 100 bytes makes extraction fail at the install stage,
            // and the downloaded TempUpdate/full.zip is removed afterwards.
            File.WriteAllBytes(zip, File.ReadAllBytes(zip).Take(100).ToArray());
            world.StartUpdate();
            Assert.True(World.Run(() => world.Reports.Length == 2));
            Assert.Contains("\"failStage\":\"安装\",\"errorReason\":\"全量包解压失败\"", world.Reports[1]);
            Assert.False(File.Exists(Path.Combine(world.LauncherDir, "TempUpdate", "full.zip")));
            Assert.False(World.Started(world.GamePath, 200));
        }
    }

    [Fact]
    public void Module_rows_retry_a_failed_check_and_update_one_module()
    {
        using (var world = new World())
        {
            // Modules are not on the server, so each module row's check fails and offers 重试; the
            // main game is behind and eligible, so the panel keeps the launcher open.
            world.InstallAll("1.2.0", modulesOnServer: false);
            world.Publish(World.MainId, "1.2.1", World.Game("1.2.1"));
            world.Eligible("广东深圳");
            world.Start("Launcher");
            Assert.True(World.Run(World.PanelShown));
            GameObject row = GameObject.Find("ModuleList").transform.Cast<Transform>().Select(t => t.gameObject)
                .First(r => World.Child(r, "NameText").GetComponent<Text>().text == "SimpleStunt");
            Button button = World.Child(row, "UpdateButton").GetComponent<Button>();
            Assert.True(World.Run(() => World.Child(row, "StatusText").GetComponent<Text>().text == "无法连接服务器"));
            Assert.Equal("重试", button.GetComponentInChildren<Text>().text);

            // Once SimpleStunt is published at 1.0.1, a retry turns the row to 更新 with 小版本更新(可选).
            world.Publish("SimpleStunt", "1.0.1", new Dictionary<string, string> { ["m.txt"] = "stunt 1.0.1" });
            Assert.True(button.interactable);
            button.onClick.Invoke();
            Assert.True(World.Run(() => button.GetComponentInChildren<Text>().text == "更新" && button.interactable));
            Assert.Equal("小版本更新(可选)", World.Child(row, "StatusText").GetComponent<Text>().text);

            // The second click updates just this module; EditorRace keeps its m.txt and the
            // launcher stays open.
            button.onClick.Invoke();
            Assert.True(World.Run(() => World.Child(row, "StatusText").GetComponent<Text>().text == "已是最新"));
            Assert.Equal("stunt 1.0.1", File.ReadAllText(Path.Combine(world.ModulePath("SimpleStunt"), "m.txt")));
            Assert.Equal("m.txt", Path.GetFileName(Directory.GetFiles(world.ModulePath("EditorRace")).First(f => f.EndsWith("m.txt"))));
            Assert.False(Host.Quit);
        }
    }
}
