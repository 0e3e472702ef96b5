/*
 * Checks rules of the launcher's update code, both directly and through short Launcher runs. It
 * covers how versions compare and are read from version.json, how a full update treats stale files
 * and module folders, and how paths escaping the game folder are refused. It also covers how file
 * downloads are retried and how UpdateReport sums durations and keeps the first failure. Tests
 * that use VersionManager.Instance start the Main scene first; the static helpers are called
 * without it.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine;
using Xunit;

public class LauncherRulesTests
{
    [Fact]
    public void Versions_compare_part_by_part_after_the_last_underscore()
    {
        using (var world = new World())
        {
            world.Start("Main");
            // CompareVersionNumbers gives 1 when the second version is newer and -1 when the first
            // is; a prefix up to the last underscore is dropped and missing parts count as zero,
            // so "1753_1.2" equals "1.2.0".
            var versions = global::VersionManager.Instance;
            Assert.Equal(1, versions.CompareVersionNumbers("1.2.9", "1.3.0"));
            Assert.Equal(-1, versions.CompareVersionNumbers("2.0.0", "1.9.9"));
            Assert.Equal(0, versions.CompareVersionNumbers("1753_1.2", "1.2.0"));
            Assert.Equal("0.0.00", global::VersionManager.ExtractVersionNumber("1753_0.0.00"));
            // Here "x" follows the underscore, and the whole string comes back unchanged.
            Assert.Equal("1.2_x", global::VersionManager.ExtractVersionNumber("1.2_x"));
        }
    }

    [Fact]
    public void Version_json_is_read_and_only_its_version_value_replaced()
    {
        string json = World.VersionJson("1.2.0", new Dictionary<string, string> { ["a.txt"] = "a" });
        // Only the quoted version value changes and the rest of the JSON stays as it was; with no
        // version key the call returns false and hands back its input.
        Assert.True(global::VersionManager.TryReplaceVersionValue(json, "1.3.0", out string replaced));
        Assert.Equal(json.Replace("\"1.2.0\"", "\"1.3.0\""), replaced);
        Assert.False(global::VersionManager.TryReplaceVersionValue("{\"files\": {}}", "1.3.0", out string same));
        Assert.Equal("{\"files\": {}}", same);

        using (var world = new World())
        {
            world.Start("Main");
            World.Install(world.GamePath, "1.2.0", World.Game("1.2.0"));
            // WriteLocalVersion edits the installed version.json and GetLocalVersion reads it
            // back; world.Dir gives 0.0.0.
            Assert.True(global::VersionManager.WriteLocalVersion(world.GamePath, "1.2.7"));
            Assert.Equal("1.2.7", global::VersionManager.Instance.GetLocalVersion(world.GamePath));
            Assert.Equal("0.0.0", global::VersionManager.Instance.GetLocalVersion(world.Dir));
        }
    }

    [Fact]
    public void A_minor_difference_runs_the_full_update_and_keeps_the_data_PATH_folder()
    {
        using (var world = new World())
        {
            world.InstallAll("1.2.0");
            World.Write(Path.Combine(world.GamePath, "stale.txt"), "stale");
            // 1.2.0 to 1.3.0 with a full zip: the panel shows no skip button and the full install
            // drops stale.txt. Yet the Hangar_UG module under the data PATH folder keeps its
            // files, and the report has updateType 1.
            world.Publish(World.MainId, "1.3.0", World.Game("1.3.0"), zip: true);
            world.Eligible("广东深圳");
            world.Start("Launcher");
            Assert.True(World.Run(World.PanelShown));
            Assert.Null(GameObject.Find("LaunchButton"));
            Host.Click("立即更新");
            Assert.True(World.RunUntilQuit());
            Assert.False(File.Exists(Path.Combine(world.GamePath, "stale.txt")));
            Assert.Equal("a 1.3.0", File.ReadAllText(Path.Combine(world.GamePath, "data/a.txt")));
            Assert.Equal("Hangar_UG", File.ReadAllText(Path.Combine(world.ModulePath("Hangar_UG"), "m.txt")));
            Assert.Contains("\"updateType\":1", Assert.Single(world.Reports));
        }
    }

    [Fact]
    public void Zip_entries_and_listed_files_outside_the_game_folder_are_refused()
    {
        using (var world = new World())
        {
            world.Publish(World.MainId, "1.2.0", World.Game("1.2.0"));
            // Appends an entry named ../evil.txt to the published full zip; extraction must fail
            // at the install stage and write nothing outside the game folder, leaving no
            // version.json.
            using (ZipArchive zip = ZipFile.Open(Path.Combine(world.ServerRoot, World.MainId, World.MainId + "_full.zip"), ZipArchiveMode.Update))
            using (var w = new StreamWriter(zip.CreateEntry("../evil.txt").Open())) w.Write("evil");
            world.Eligible("广东深圳");
            world.StartUpdate();
            Assert.True(World.Run(() => world.Reports.Length == 1));
            Assert.Contains("\"failStage\":\"安装\",\"errorReason\":\"全量包解压失败\"", world.Reports[0]);
            Assert.False(File.Exists(Path.Combine(world.Dir, "evil.txt")));
            Assert.False(File.Exists(Path.Combine(world.GamePath, "version.json")));

            World.Install(world.GamePath, "1.2.0", World.Game("1.2.0"));
            // A file list naming ../evil.txt fails at the download stage with the path in the
            // reason, and the file never appears outside the game folder.
            world.Publish(World.MainId, "1.2.1", new Dictionary<string, string>(World.Game("1.2.1")) { ["../evil.txt"] = "evil" }, zip: false);
            world.StartUpdate();
            Assert.True(World.Run(() => world.Reports.Length == 2));
            Assert.Contains("\"failStage\":\"下载\",\"errorReason\":\"文件路径超出游戏目录: ../evil.txt\"", world.Reports[1]);
            Assert.False(File.Exists(Path.Combine(world.Dir, "evil.txt")));
        }
    }

    [Fact]
    public void A_failed_or_altered_file_download_is_retried_three_times_then_given_up()
    {
        using (var world = new World())
        {
            world.InstallAll("1.2.0");
            world.Publish(World.MainId, "1.2.1", World.Game("1.2.1"), zip: false);
            // With a.txt gone from the server, the download is tried until the log reaches [重试
            // 3/3] and no fourth try is logged; the report names the file and version.json stays
            // at 1.2.0.
            File.Delete(Path.Combine(world.ServerRoot, World.MainId, "files", "data", "a.txt"));
            world.Eligible("广东深圳");
            world.StartUpdate();
            Assert.True(World.Run(() => world.Reports.Length == 1));
            Assert.True(World.HasLog("[重试 3/3] 下载失败: data/a.txt"));
            Assert.False(World.HasLog("[重试 4/3]"));
            Assert.Contains("\"errorReason\":\"文件下载失败: data/a.txt\"", world.Reports[0]);
            Assert.StartsWith("{\"version\": \"1.2.0\"", File.ReadAllText(Path.Combine(world.GamePath, "version.json")));

            // Content differing from what was published fails the same way, and the game folder
            // ends without data/a.txt.
            World.Write(Path.Combine(world.ServerRoot, World.MainId, "files", "data", "a.txt"), "altered");
            world.StartUpdate();
            Assert.True(World.Run(() => world.Reports.Length == 2));
            Assert.Contains("\"errorReason\":\"文件下载失败: data/a.txt\"", world.Reports[1]);
            Assert.False(File.Exists(Path.Combine(world.GamePath, "data", "a.txt")));
            Assert.StartsWith("{\"version\": \"1.2.0\"", File.ReadAllText(Path.Combine(world.GamePath, "version.json")));
        }
    }

    [Fact]
    public void The_report_sends_the_first_failure_stage_in_Chinese_and_the_sum_of_the_durations()
    {
        using (var world = new World())
        {
            world.Start("Main");
            // Worked example: durations 10 + 200 + 30 give 240, so the negative check time adds
            // nothing and the install time added after Finish is ignored. The first SetFailure
            // wins, its stage reported as 校验, and Finish clears Current; an unknown stage passes
            // through ToStageValue unchanged.
            UpdateReport.Session session = UpdateReport.Begin("1.0.0", "1.1.0", UpdateReport.UpdateTypeOptional, "广东深圳");
            session.AddRequest(10);
            session.AddDownload(200);
            session.AddCheck(-5);
            session.AddInstall(30);
            session.SetFailure(UpdateReport.StageCheck, "校验失败");
            session.SetFailure(UpdateReport.StageInstall, "later");
            session.Finish();
            session.AddInstall(1000);
            UpdateReportPayload payload = session.BuildPayload();
            Assert.Equal("校验", payload.failStage);
            Assert.Equal("校验失败", payload.errorReason);
            Assert.Equal(UpdateReport.StatusFailed, payload.updateStatus);
            Assert.Equal(240, payload.totalDuration);
            Assert.Null(UpdateReport.Current);
            Assert.Equal("unknown", UpdateReport.ToStageValue("unknown"));
        }
    }
}
