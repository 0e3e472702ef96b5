/*
 * Drives a one-shot update of a single program as a Unity component. Start resolves the target
 * from command-line arguments or a JSON file beside the tool, closes the running main program,
 * then looks up location before checking versions. The version check, the permission check and the
 * update run as a chain of callbacks; failures end in Finish(1), and an up-to-date or successful
 * run ends in Finish(0). UpdateManager reports through events subscribed in StartUpdate and
 * removed in OnUpdateComplete, which also files an update report. Finish records the exit code,
 * relaunches the main program on code 0 and quits after two seconds, while OnGUI draws a fallback
 * panel when UI controls are missing.
 */
using System;
using System.Collections;
using Diagnostics = System.Diagnostics;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace SingleDLCUpdateTool
{
    /// <summary>
    /// 单 DLC 更新工具。
    /// 独立目录启动后自定位目标程序：
    ///   优先读取 --program=<id> 参数（工具以 exe 形式被主程序调起时传入），
    ///   否则读取工具目录下的 singledlc_target.json。
    /// 为每个步骤 Debug.Log，末尾 Finish 会按退出码启动目标主程序、
    /// 先杀掉正在运行的主程序，再退出自身进程。
    /// </summary>
    public class SingleDLCUpdateTool : MonoBehaviour
    {
        /// <summary>
        /// Optional scene controls; when either one is unassigned, OnGUI draws its own panel
        /// instead.
        /// </summary>
        [SerializeField]
        private Slider progressSlider;

        [SerializeField]
        private Text statusText;

        /// <summary>
        /// Set only from singledlc_target.json. Any value other than "remote" (any letter case)
        /// makes VersionService read version.json from the server, and it skips the local version
        /// overwrite after a successful update.
        /// </summary>
        private string versionMode = "remote";
        private GameInfo game;
        private string serverVersion;
        private string programId;
        private string programName;
        /// <summary>
        /// Shown by both UI paths and overwritten at each step, so it always holds the latest step
        /// or the final result.
        /// </summary>
        private string status = "初始化...";
        private string dlcCode;

        /// <summary>
        /// Stays null when the location lookup fails; region and ip are then sent as empty strings.
        /// </summary>
        private IpLocationInfo location;

        private bool running;
        /// <summary>
        /// Read by OnGUI together with exitCode to show the closing message.
        /// </summary>
        private bool finished;
        private int exitCode;
        /// <summary>
        /// Last value reported by UpdateManager; OnGUI clamps it to 0..1 before drawing the bar.
        /// </summary>
        private float progress;

        /// <summary>
        /// Created only in StartUpdate, so it stays null on every path that ends before an update
        /// starts.
        /// </summary>
        private UpdateReport.Session reportSession;

        private void Start()
        {
            string targetError;
            // Without a target nothing else can run; Finish(1) still schedules the quit, so the
            // tool never waits for input.
            if (!ResolveTarget(out targetError))
            {
                status = "未指定要更新的程序: " + targetError;
                Debug.LogError("[SingleDLC] " + status);
                Finish(1);
                return;
            }
            Debug.Log("[SingleDLC] 目标程序: " + programId + " (name=" + programName + ", mode=" + versionMode + ", dlcCode=" + dlcCode + ")");

            // 更新前先关闭正在运行的主程序，释放文件锁
            KillLauncherProcess();

            // The install folder is created up front so later directory checks see an existing
            // path; with no version.json there, the local version reads as "0.0.0".
            string path = ConfigManager.Instance.GetDefaultGamePath(programId);
            Directory.CreateDirectory(path);

            game = new GameInfo
            {
                id = programId,
                name = programName,
                path = path,
                localVersion = VersionManager.Instance.GetLocalVersion(path),
                hasUpdate = false
            };

            Debug.Log("[SingleDLC] 设备ID: " + DeviceIdentifier.DeviceId);

            // Both the success and the error callback continue to CheckUpdate, so a failed lookup
            // never blocks the update and only leaves location null.
            IpGeoLocation.GetLocation(
                info =>
                {
                    location = info;
                    CheckUpdate();
                },
                err =>
                {
                    location = null;
                    CheckUpdate();
                });
        }

        private bool ResolveTarget(out string error)
        {
            error = "";

            // Every argument is scanned, so a later --program or --dlccode overrides an earlier
            // one. The spaced form takes the following argument, which is then also scanned on its
            // own. For example, "--program=abc" and "-program abc" both set programId to "abc".
            string[] argv = Environment.GetCommandLineArgs();
            for (int i = 0; i < argv.Length; i++)
            {
                string arg = argv[i];
                if (arg.StartsWith("--program="))
                {
                    programId = arg.Substring("--program=".Length).Trim();
                }
                else if (arg.StartsWith("-program="))
                {
                    programId = arg.Substring("-program=".Length).Trim();
                }
                else if ((arg == "--program" || arg == "-program") && i + 1 < argv.Length)
                {
                    programId = argv[i + 1].Trim();
                }
                else if (arg.StartsWith("--dlccode="))
                {
                    dlcCode = arg.Substring("--dlccode=".Length).Trim();
                }
                else if (arg.StartsWith("-dlccode="))
                {
                    dlcCode = arg.Substring("-dlccode=".Length).Trim();
                }
                else if ((arg == "--dlccode" || arg == "-dlccode") && i + 1 < argv.Length)
                {
                    dlcCode = argv[i + 1].Trim();
                }
            }

            // The file is read only when no program argument was given. When it supplies a
            // programId, it also replaces dlcCode, including one given on the command line, and
            // sets versionMode, which has no argument form.
            if (string.IsNullOrEmpty(programId))
            {
                string specPath = Path.Combine(Application.dataPath, "..", "singledlc_target.json");
                if (File.Exists(specPath))
                {
                    try
                    {
                        SingleDLCTargetSpec spec = JsonUtility.FromJson<SingleDLCTargetSpec>(File.ReadAllText(specPath));
                        if (spec != null && !string.IsNullOrEmpty(spec.programId))
                        {
                            programId = spec.programId;
                            programName = spec.programName ?? spec.programId;
                            versionMode = string.IsNullOrEmpty(spec.versionMode) ? "remote" : spec.versionMode;
                            dlcCode = spec.dlcCode;
                        }
                    }
                    catch (Exception e)
                    {
                        // A malformed file is only logged; the empty programId check below then
                        // reports the failure.
                        Debug.LogWarning("[SingleDLC] 读取目标配置失败: " + e.Message);
                    }
                }
            }

            if (string.IsNullOrEmpty(programId))
            {
                error = "既无 --program 参数，也无 singledlc_target.json";
                return false;
            }

            // The name falls back to the id so that logs, the GUI title and the report always have
            // a name.
            if (string.IsNullOrEmpty(programName))
            {
                programName = programId;
            }

            return true;
        }

        private void CheckUpdate()
        {
            status = "检查版本...";
            running = true;

            VersionService.Fetch(programId, versionMode, dlcCode,
                version =>
                {
                    serverVersion = version;
                    // The local version is read again here rather than taken from Start, so the
                    // comparison uses the file as it is when the server answers.
                    game.localVersion = VersionManager.Instance.GetLocalVersion(game.path);

                    // CompareVersionNumbers returns 1 only when the server is higher. Local 1.2.3
                    // against server 1.2.9 gives 1 and an update, while equal versions or a newer
                    // local version give 0 or -1 and end here.
                    int cmp = VersionManager.Instance.CompareVersionNumbers(game.localVersion, serverVersion);
                    game.hasUpdate = cmp > 0;

                    Debug.Log(string.Format("[SingleDLC] 本地: {0}, 服务器: {1}, hasUpdate={2}",
                        game.localVersion, serverVersion, game.hasUpdate));

                    if (!game.hasUpdate)
                    {
                        status = "已是最新 (" + VersionManager.ExtractVersionNumber(serverVersion) + ")";
                        Debug.Log("[SingleDLC] 无需更新");
                        // Finish(0) relaunches the main program even though nothing was installed.
                        Finish(0);
                        return;
                    }

                    // Permission is requested only after an update is known to exist.
                    BeginPermissionCheck();
                },
                err =>
                {
                    status = "获取服务器版本失败: " + err;
                    Debug.LogError("[SingleDLC] " + status);
                    Finish(1);
                });
        }

        // ------------------------------------------------------------------
        // 权限与更新
        // ------------------------------------------------------------------

        private void BeginPermissionCheck()
        {
            status = "校验更新权限...";
            Debug.Log("[SingleDLC] 权限校验 device=" + DeviceIdentifier.DeviceId
                + " region=" + (location != null ? location.RegionName : "")
                + " ip=" + (location != null ? location.ip : "")
                + " dlcCode=" + dlcCode);

            // The result comes back asynchronously through OnPermissionResolved, which decides
            // whether the update starts.
            UpdatePermission.Check(
                DeviceIdentifier.DeviceId,
                location != null ? location.RegionName : "",
                location != null ? location.ip : "",
                dlcCode,
                OnPermissionResolved);
        }

        private void OnPermissionResolved(EligibilityState state, string reason, string updateContent)
        {
            Debug.Log("[SingleDLC] 权限结果: " + state + ", " + reason);
            // Only Eligible continues; Unknown, Ineligible and RequestFailed all end with exit
            // code 1 and show the reason.
            if (state != EligibilityState.Eligible)
            {
                status = "无更新权限: " + reason;
                Debug.Log("[SingleDLC] 无权限，结束");
                Finish(1);
                return;
            }

            StartUpdate();
        }

        private void StartUpdate()
        {
            status = "开始更新...";

            string localVersion = VersionManager.Instance.GetLocalVersion(game.path);
            // Forced when the major or minor number differs and optional when only the third part
            // differs. For example, 1.2.3 to 1.3.0 is forced, and 1.2.3 to 1.2.9 is optional.
            int updateType = HasCoreDifference(localVersion, serverVersion)
                ? UpdateReport.UpdateTypeForced
                : UpdateReport.UpdateTypeOptional;
            // The report session is opened before the event handlers are subscribed, so completion
            // can record into it.
            reportSession = UpdateReport.Begin(
                programName,
                localVersion,
                serverVersion,
                updateType,
                GetRegion());

            // Handlers go onto the shared UpdateManager singleton and are removed in
            // OnUpdateComplete; otherwise they would stay attached to it.
            UpdateManager.Instance.OnProgressChanged += OnProgress;
            UpdateManager.Instance.OnUpdateComplete += OnUpdateComplete;

            // The full-or-incremental choice uses the version just read from disk.
            bool fullUpdate = ShouldFullUpdate(localVersion);
            UpdateManager.Instance.StartUpdate(game, fullUpdate);
        }

        private void OnProgress(UpdateProgress p)
        {
            progress = p.progress;
            // Shows the current file and, when a total is known, a count such as "data.pak
            // (3/10)"; with totalFiles 0, only the file name is shown.
            status = p.currentFile + (p.totalFiles > 0 ? string.Format(" ({0}/{1})", p.completedFiles, p.totalFiles) : "");

            if (progressSlider != null)
                progressSlider.value = p.progress;
            if (statusText != null)
                statusText.text = status;
        }

        private void OnUpdateComplete(bool success, string message)
        {
            // Unsubscribing first means no further progress events reach this component after
            // completion.
            UpdateManager.Instance.OnProgressChanged -= OnProgress;
            UpdateManager.Instance.OnUpdateComplete -= OnUpdateComplete;

            if (reportSession != null)
            {
                if (success)
                    reportSession.MarkSuccess();
                else
                    reportSession.SetFailure("install", message);

                // The after-version is read from disk before the overwrite below, so in remote
                // mode it records what the installed version.json holds, not serverVersion.
                reportSession.SetVersionAfter(VersionManager.Instance.GetLocalVersion(game.path));
                reportSession.Finish();
                // The upload runs as a coroutine on this component, which Finish quits two seconds
                // later.
                StartCoroutine(UpdateReport.Upload(reportSession));
            }

            if (success)
            {
                // Only remote mode stamps the server version into version.json; other modes keep
                // whatever the update wrote.
                if (string.Equals(versionMode, "remote", StringComparison.OrdinalIgnoreCase))
                {
                    UpdateManager.Instance.OverwriteLocalVersion(game.path, serverVersion);
                }
                status = "更新完成 " + VersionManager.ExtractVersionNumber(serverVersion);
                Debug.Log("[SingleDLC] 更新成功");
                Finish(0);
            }
            else
            {
                status = "更新失败: " + message;
                Debug.LogError("[SingleDLC] 更新失败: " + message);
                Finish(1);
            }
        }

        private void Finish(int code)
        {
            // The flags are set first so that OnGUI shows the closing message on its next pass.
            finished = true;
            exitCode = code;
            running = false;
            if (statusText != null)
                statusText.text = status;

            // Only success relaunches the main program; on failure the tool just exits.
            if (code == 0)
            {
                LaunchMainProgram();
            }

            // The delay keeps the final status on screen before the process quits.
            StartCoroutine(DelayQuit(2f));
        }

        private IEnumerator DelayQuit(float sec)
        {
            yield return new WaitForSeconds(sec);
            // Application.Quit has no effect in the editor, so the tool keeps running there.
            Application.Quit();
        }

        // ------------------------------------------------------------------
        // 版本逻辑
        // ------------------------------------------------------------------

        private bool HasCoreDifference(string local, string server)
        {
            // ParseVersionPartsSafe always returns three numbers, so indexing parts 0 and 1 cannot
            // fail, and prefixes such as "1753_" are stripped first; 1.2.3 against 1.3.0 is true,
            // and against 1.2.9 it is false.
            int[] lp = VersionManager.Instance.ParseVersionPartsSafe(local);
            int[] sp = VersionManager.Instance.ParseVersionPartsSafe(server);
            return lp[0] != sp[0] || lp[1] != sp[1];
        }

        private bool ShouldFullUpdate(string local)
        {
            // Each early return forces a full download. "0.0.0" is what a missing or unreadable
            // version.json reads as, an empty folder has nothing to patch, and without a server
            // version no difference can be judged. Otherwise local 1.2.3 against server 1.3.0 is
            // full, and against 1.2.9 it is incremental.
            if (local == "0.0.0") return true;
            if (!Directory.Exists(game.path) || Directory.GetFileSystemEntries(game.path).Length == 0) return true;
            if (string.IsNullOrEmpty(serverVersion)) return true;
            return HasCoreDifference(local, serverVersion);
        }

        private string GetRegion()
        {
            // The live lookup wins, the cache covers a failed lookup, and an empty string is used
            // when neither exists.
            if (location != null && !string.IsNullOrEmpty(location.RegionName))
                return location.RegionName;
            IpLocationInfo cached = IpGeoLocation.TryGetCached();
            return cached != null ? cached.RegionName : "";
        }

        // ------------------------------------------------------------------
        // 主程序进程管理
        // ------------------------------------------------------------------

        /// <summary>
        /// 从本 exe 所在目录向上逐级寻找 *_Data 目录，其同级同名 exe 即主程序（排除本 exe 自身）。
        /// </summary>
        private string FindLauncherExecutable()
        {
            string dlcDir = Application.dataPath;

            // 本 exe 自身路径：所在目录下的 <_Data 前缀名>.exe，查找时排除
            string exeDir = Path.GetFullPath(Path.Combine(dlcDir, ".."));
            string dataName = Path.GetFileName(dlcDir);
            string prefix = dataName.EndsWith("_Data", StringComparison.OrdinalIgnoreCase)
                ? dataName.Substring(0, dataName.Length - "_Data".Length)
                : dataName;
            string ownExe = Path.Combine(exeDir, prefix + ".exe");

            // 向上寻找 *_Data 目录，其同级同名 exe 即主程序
            DirectoryInfo dir = new DirectoryInfo(exeDir);
            // Example: with dataPath Launcher_Data/Tools/DLC/DLC_Data, ownExe is
            // Tools/DLC/DLC.exe; the walk starts at Tools/DLC, passes DLC and Tools, and at
            // Launcher_Data returns Launcher.exe beside it if that file exists. The loop stops
            // before the root, which is never tested, and null means no match.
            while (dir != null && dir.Parent != null)
            {
                if (dir.Name.EndsWith("_Data", StringComparison.OrdinalIgnoreCase))
                {
                    string launcherPrefix = dir.Name.Substring(0, dir.Name.Length - "_Data".Length);
                    string exePath = Path.Combine(dir.Parent.FullName, launcherPrefix + ".exe");
                    // The tool's own exe is excluded so it is never taken for the main program.
                    if (File.Exists(exePath) && !string.Equals(exePath, ownExe, StringComparison.OrdinalIgnoreCase))
                        return exePath;
                }
                dir = dir.Parent;
            }

            return null;
        }

        private void KillLauncherProcess()
        {
            if (Application.isEditor)
            {
                Debug.Log("[SingleDLC] 编辑器模式不关闭主程序进程（仅在发布后的 exe 中生效）");
                return;
            }

            string launcherExe = FindLauncherExecutable();
            if (string.IsNullOrEmpty(launcherExe))
            {
                Debug.LogWarning("[SingleDLC] 未找到主程序 exe，无法关闭其进程");
                return;
            }

            // Processes are matched by the exe name without its extension, so every running
            // instance with that name is closed.
            string launcherName = Path.GetFileNameWithoutExtension(launcherExe);
            int selfId = Diagnostics.Process.GetCurrentProcess().Id;

            Diagnostics.Process[] processes = Diagnostics.Process.GetProcessesByName(launcherName);
            foreach (Diagnostics.Process p in processes)
            {
                try
                {
                    // The tool's own process is skipped in case it carries the same name.
                    if (p.Id == selfId) continue;
                    if (p.HasExited) continue;

                    Debug.Log("[SingleDLC] 关闭已运行的主程序进程: " + p.ProcessName + " (pid=" + p.Id + ")");
                    p.Kill();
                    // Waits up to three seconds per process, then moves on without checking again.
                    p.WaitForExit(3000);
                }
                catch (Exception e)
                {
                    // A failure on one process is logged, and the loop continues with the rest.
                    Debug.LogWarning("[SingleDLC] 关闭主程序进程失败(pid=" + p.Id + "): " + e.Message);
                }
                finally
                {
                    // Each Process handle is disposed whether or not the kill succeeded.
                    p.Dispose();
                }
            }
        }

        private void LaunchMainProgram()
        {
            if (Application.isEditor)
            {
                Debug.Log("[SingleDLC] 编辑器模式不启动主程序（仅在发布后的 exe 中生效）");
                return;
            }

            string launcherExe = FindLauncherExecutable();
            if (string.IsNullOrEmpty(launcherExe))
            {
                Debug.LogWarning("[SingleDLC] 未找到主程序 exe（向上寻找 蔚蓝穿越-VR飞行工坊.exe 失败），跳过启动");
                return;
            }

            // 先杀掉可能存在的旧进程
            KillLauncherProcess();

            try
            {
                Debug.Log("[SingleDLC] 启动主程序: " + launcherExe);
                // A start failure is only logged; Finish still quits the tool afterward.
                Diagnostics.Process.Start(launcherExe);
            }
            catch (Exception e)
            {
                Debug.LogError("[SingleDLC] 启动主程序失败: " + e.Message);
            }
        }

        private void OnGUI()
        {
            // This immediate-mode panel is a fallback, drawn only when the slider or the text
            // control is missing.
            if (progressSlider != null && statusText != null)
                return;

            int width = 460;
            int height = 130;
            int x = (Screen.width - width) / 2;
            int y = (Screen.height - height) / 2;

            GUILayout.BeginArea(new Rect(x, y, width, height), GUI.skin.box);
            GUILayout.Label("SingleDLCUpdateTool — " + (programName ?? programId ?? ""));
            GUILayout.Label(status);

            // The outer box spans the row, and the inner box is scaled by progress clamped to
            // 0..1; for progress 0.456, the label reads 46%.
            Rect r = GUILayoutUtility.GetRect(width - 20, 18);
            GUI.Box(r, "");
            GUI.Box(new Rect(r.x, r.y, r.width * Mathf.Clamp01(progress), r.height), "");
            GUILayout.Label(Mathf.RoundToInt(progress * 100) + "%");

            if (finished)
            {
                GUILayout.Label(exitCode == 0 ? "完成，即将退出" : "失败，即将退出");
            }
            GUILayout.EndArea();
        }
    }
}
