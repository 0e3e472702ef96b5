/*
 * Runs the single-DLC update tool as a separate dotnet process against a throwaway install built
 * by World. It then checks what the tool prints, which module files and version.json it leaves,
 * which reports reach World.Reports and whether the main program was started. Dlc lays out
 * Game/Game.exe with Game_Data/PATH holding the tool folder and the Basictraining module at 1.0.0.
 * Each test then publishes a server version, writes a target file or changes eligibility before
 * calling Run. Run starts the process in the tool folder, so the tool finds its config and
 * singledlc_target.json there, and keeps typing "show" on its standard input until it exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

/// <summary>
/// The single-DLC tool reads its own command line, so it runs as the example program in a process of its
/// own, from the main game's Game_Data/PATH/SingleDLCUpdateTool folder; "show" is typed while it runs.
/// </summary>
public class DlcToolTests
{
    /// <summary>
    /// Serves as program id, DLC code and the module's folder name under PATH, so one value ties
    /// the command line, the server path and the installed files together.
    /// </summary>
    private const string Module = "Basictraining";

    /// <summary>
    /// Disposable layout for one test: the constructor writes the main exe, the tool folder with a
    /// config pointing at the local server, the module installed at 1.0.0 and an eligible region;
    /// Dispose hands cleanup to World.
    /// </summary>
    private sealed class Dlc : IDisposable
    {
        public readonly World World = new World();
        public string GameDir => Path.Combine(World.Dir, "Game");
        public string PathDir => Path.Combine(GameDir, "Game_Data", "PATH");
        public string ToolDir => Path.Combine(PathDir, "SingleDLCUpdateTool");
        public string ModuleDir => Path.Combine(PathDir, Module);

        public Dlc()
        {
            World.Write(Path.Combine(GameDir, "Game.exe"), World.Exe);
            Directory.CreateDirectory(ToolDir);
            World.WriteConfig(ToolDir, World.Server.Url);
            World.Install(ModuleDir, "1.0.0", Files("1.0.0"));
            // Grants update permission for this region by default; the permission test calls
            // Eligible with no region to take it away again.
            World.Eligible("广东深圳");
        }

        /// <summary>
        /// One file whose content carries the version, e.g. Files("1.0.5") gives m.txt = "m 1.0.5",
        /// so reading m.txt shows which release landed.
        /// </summary>
        public static Dictionary<string, string> Files(string version) => new Dictionary<string, string> { ["m.txt"] = "m " + version };

        public string Run(params string[] args)
        {
            // The working directory is the tool folder because the tool locates its config, its
            // target file and the main program from where it runs.
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = ToolDir, RedirectStandardOutput = true, RedirectStandardInput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "example.dll"));
            // The first argument selects the example program's single-DLC entry; the test's own
            // arguments follow unchanged.
            start.ArgumentList.Add("SingleDLCUpdateTool");
            foreach (string a in args) start.ArgumentList.Add(a);
            using (Process p = Process.Start(start))
            {
                // Writes "show" every 300 ms for as long as the process lives; once the process
                // has closed its input the write throws IOException, which just ends the thread.
                var typing = new Thread(() =>
                {
                    try { while (!p.HasExited) { p.StandardInput.WriteLine("show"); Thread.Sleep(300); } }
                    catch (IOException) { }
                }) { IsBackground = true };
                typing.Start();
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // stdout pipe; the 30 s wait then only guards against a hung tool.
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(30000));
                // Joined so the typing thread has stopped before the Process is disposed.
                typing.Join();
                return output;
            }
        }

        public void Dispose() => World.Dispose();
    }

    /// <summary>
    /// With neither arguments nor singledlc_target.json the tool prints that no program was named,
    /// still takes at least two seconds to exit and does not start Game.exe.
    /// </summary>
    [Fact]
    public void Without_a_target_it_says_so_starts_nothing_and_quits_after_two_seconds()
    {
        using (var dlc = new Dlc())
        {
            var sw = Stopwatch.StartNew();
            string output = dlc.Run();
            Assert.Contains("StatusText \"未指定要更新的程序: ", output);
            Assert.True(sw.Elapsed.TotalSeconds >= 2);
            Assert.False(World.Started(dlc.GameDir, 300));
        }
    }

    [Fact]
    public void A_failed_version_request_ends_without_launching()
    {
        using (var dlc = new Dlc())
        {
            // Nothing is published for the module, so the version request gets a 404 and the tool
            // stops there.
            string output = dlc.Run("--program=" + Module, "--dlccode=" + Module);
            Assert.Contains("StatusText \"获取服务器版本失败: code=404\"", output);
            Assert.False(World.Started(dlc.GameDir, 300));
        }
    }

    [Fact]
    public void Up_to_date_starts_the_main_program()
    {
        using (var dlc = new Dlc())
        {
            // Server and installed module are both at 1.0.0: the tool reports it is current,
            // starts the game and sends no report.
            dlc.World.Publish(Module, "1.0.0", Dlc.Files("1.0.0"));
            string output = dlc.Run("--program=" + Module, "--dlccode=" + Module);
            Assert.Contains("StatusText \"已是最新 (1.0.0)\"", output);
            Assert.True(World.Started(dlc.GameDir));
            Assert.Empty(dlc.World.Reports);
        }
    }

    [Fact]
    public void A_newer_version_without_permission_is_not_installed()
    {
        using (var dlc = new Dlc())
        {
            // Eligible() with no region leaves the device without permission, so the newer 1.0.5
            // is refused with isUpdate=0 and m.txt keeps its 1.0.0 content; the output also
            // carries the dlcCode as JSON.
            dlc.World.Eligible();
            dlc.World.Publish(Module, "1.0.5", Dlc.Files("1.0.5"));
            string output = dlc.Run("--program=" + Module, "--dlccode=" + Module);
            Assert.Contains("StatusText \"无更新权限: isUpdate=0\"", output);
            Assert.Contains("\"dlcCode\":\"" + Module + "\"", output);
            Assert.Equal("m 1.0.0", File.ReadAllText(Path.Combine(dlc.ModuleDir, "m.txt")));
            Assert.False(World.Started(dlc.GameDir, 300));
        }
    }

    [Fact]
    public void A_newer_version_is_installed_reported_under_the_program_name_and_the_main_program_started()
    {
        using (var dlc = new Dlc())
        {
            dlc.World.Publish(Module, "1.0.5", Dlc.Files("1.0.5"));
            // Here the target comes only from the JSON file; its programName, not the module id,
            // must show up as softwareName in the single report.
            File.WriteAllText(Path.Combine(dlc.ToolDir, "singledlc_target.json"),
                "{\"programId\":\"" + Module + "\",\"programName\":\"基础训练\",\"dlcCode\":\"" + Module + "\"}");
            string output = dlc.Run();
            Assert.Contains("StatusText \"更新完成 1.0.5\"", output);
            Assert.Equal("m 1.0.5", File.ReadAllText(Path.Combine(dlc.ModuleDir, "m.txt")));
            Assert.StartsWith("{\"version\": \"1.0.5\"", File.ReadAllText(Path.Combine(dlc.ModuleDir, "version.json")));
            string report = Assert.Single(dlc.World.Reports);
            Assert.Contains("\"softwareName\":\"基础训练\",\"versionBefore\":\"1.0.0\",\"versionAfter\":\"1.0.5\"", report);
            Assert.Contains("\"updateStatus\":1", report);
            Assert.True(World.Started(dlc.GameDir));
        }
    }

    [Fact]
    public void A_running_main_program_is_closed_first()
    {
        using (var dlc = new Dlc())
        {
            dlc.World.Publish(Module, "1.0.0", Dlc.Files("1.0.0"));
            // A symlink named Game pointing at /bin/sleep gives a live process with the main
            // program's name; started with 60 it would outlast the run unless the tool kills it,
            // so it must be gone within a second of the run.
            Directory.CreateDirectory(Path.Combine(dlc.World.Dir, "bin"));
            File.CreateSymbolicLink(Path.Combine(dlc.World.Dir, "bin", "Game"), "/bin/sleep");
            using (Process running = Process.Start(Path.Combine(dlc.World.Dir, "bin", "Game"), "60"))
            {
                string output = dlc.Run("--program=" + Module, "--dlccode=" + Module);
                Assert.Contains("关闭已运行的主程序进程: Game (pid=" + running.Id + ")", output);
                Assert.True(running.WaitForExit(1000));
                Assert.True(World.Started(dlc.GameDir));
            }
        }
    }

    [Theory]
    [InlineData("-program", Module, "-dlccode=" + Module)]
    [InlineData("--program", Module, "--dlccode", Module)]
    [InlineData("-program=" + Module, "-dlccode", Module)]
    public void Every_argument_form_names_the_target_and_wins_over_the_json_file(params string[] args)
    {
        using (var dlc = new Dlc())
        {
            File.WriteAllText(Path.Combine(dlc.ToolDir, "singledlc_target.json"),
                "{\"programId\":\"Hangar_UG\",\"programName\":\"机库\",\"versionMode\":\"fetchFromCdn\",\"dlcCode\":\"H\"}");
            string output = dlc.Run(args);
            Assert.Contains("[SingleDLC] 目标程序: " + Module + " (name=" + Module + ", mode=remote, dlcCode=" + Module + ")", output);
        }
    }

    [Theory]
    [InlineData("remote", "[SingleDLC VersionService] POST ")]
    [InlineData("fetchFromCdn", "[SingleDLC VersionService] GET ")]
    public void The_version_mode_chooses_the_version_API_or_the_CDN(string mode, string request)
    {
        using (var dlc = new Dlc())
        {
            // Both sides are at 1.0.0, so either path ends with the up-to-date status; only the
            // logged request verb tells which source was asked, POST for remote and GET for
            // fetchFromCdn.
            dlc.World.Publish(Module, "1.0.0", Dlc.Files("1.0.0"));
            World.Compact(dlc.ModuleDir);
            World.Compact(Path.Combine(dlc.World.ServerRoot, Module));
            File.WriteAllText(Path.Combine(dlc.ToolDir, "singledlc_target.json"),
                "{\"programId\":\"" + Module + "\",\"versionMode\":\"" + mode + "\",\"dlcCode\":\"" + Module + "\"}");
            string output = dlc.Run();
            Assert.Contains(request, output);
            Assert.Contains("StatusText \"已是最新 (1.0.0)\"", output);
        }
    }

    [Fact]
    public void The_main_program_is_the_exe_beside_the_nearest_data_folder_not_the_tool_itself()
    {
        using (var dlc = new Dlc())
        {
            dlc.World.Publish(Module, "1.0.0", Dlc.Files("1.0.0"));
            // A runnable copy named after the tool sits in the tool folder; the tool must pass it
            // over and start Game.exe beside Game_Data, and the test takes a started.txt appearing
            // in the tool folder as a sign that this copy ran.
            World.Write(Path.Combine(dlc.ToolDir, "SingleDLCUpdateTool.exe"), World.Exe);
            dlc.Run("--program=" + Module, "--dlccode=" + Module);
            Assert.True(World.Started(dlc.GameDir));
            Assert.False(File.Exists(Path.Combine(dlc.ToolDir, "started.txt")));
        }
    }
}
