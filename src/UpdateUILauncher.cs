/*
 * Runs a launcher screen for one hard-coded game. On start it loads or creates the game's config
 * entry, asks UpdateManager for the server version and starts an IP location lookup at the same
 * time. When the main program is behind, a permission check waits up to five seconds for the
 * location and then decides whether the update panel appears; otherwise built-in modules are
 * checked and either patched on their own or skipped. An update runs the main program first and
 * then the modules, while a report session records versions and any failure stage; a failed main
 * update stays on screen, and a finished module pass commits the remote version on success,
 * uploads the report and launches the game, which quits the launcher. The flags isChecking,
 * isCheckingPermission, isUpdating and launched are shared state that RefreshButtons reads to
 * choose which buttons show.
 */
using System.IO;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 启动器 | 硬编码单个游戏
/// </summary>
public class UpdateUILauncher : MonoBehaviour
{
    /// <summary>
    /// Key for the ConfigManager lookup and for the default install path; GameName holds the same
    /// text but is only used as the display name in the popup and status messages.
    /// </summary>
    public const string GameId = "蔚蓝穿越-VR飞行工坊";
    private const string GameName = "蔚蓝穿越-VR飞行工坊";

    [SerializeField] private Text versionText;           //启动前检查 | 获取版本 
    [SerializeField] private TMPro.TMP_Text versionInfoText;      //更新内容 
    [SerializeField] private Button updateButton;        //立即更新 
    [SerializeField] private Button launchButton;        //自动启动跳过更新 
    [SerializeField] private GameObject launcherPanel;
    [SerializeField] private UpdateProgressPopup progressPopup;
    /// <summary>
    /// When this is unassigned, the up-to-date branch launches without a module check, and a
    /// finished main update commits and launches without a module pass.
    /// </summary>
    [SerializeField] private BuiltinModulePanel builtinModulePanel;
    [SerializeField] private Button quitButton;					  // 退出按钮,关闭项目		

    private GameInfo game;
    /// <summary>
    /// Set only by the update-check callback; empty means the version list could not be fetched,
    /// which RefreshButtons and RefreshVersionText both treat as "cannot connect".
    /// </summary>
    private string serverVersion;
    /// <summary>
    /// True from the start of either update path until its completion callback; while set, both
    /// click handlers and AutoLaunch do nothing.
    /// </summary>
    private bool isUpdating = false;
    /// <summary>
    /// Set once by LaunchGame so that later callbacks or clicks cannot start the game a second
    /// time.
    /// </summary>
    private bool launched = false;

    // IP 定位最多等这么久
    private const float IpLocationWaitSeconds = 5f;

    // 更新权限检查
    private EligibilityState permission = EligibilityState.Unknown;   // 检查权限
    private bool isCheckingPermission = false;    // 检查中标志
    private string deviceId;                      // 匿名设备ID
    private IpLocationInfo location;              // IP反查的地理位置
    private bool locationResolved = false;        // IP反查流程是否已有结论
    /// <summary>
    /// Created by either update path and finished either in OnUpdateFinished on failure or in
    /// ReportThenLaunch; it stays null when no update ran.
    /// </summary>
    private UpdateReport.Session reportSession;        // 更新这次的信息
    /// <summary>
    /// Tells ReportThenLaunch to report RemoteVersionService.LastVersion as the after-version
    /// instead of reading the installed version again.
    /// </summary>
    private bool versionCommitted = false;	      // 已手动更改本地版本号        
    /// <summary>
    /// Tells OnAllModulesUpdated to mark the report successful itself, since no main-program
    /// completion did so; it is reset after every module pass.
    /// </summary>
    private bool modulesOnlyUpdate = false;       // 主程序已是最新，只补内置模块
    void Start()
    {
        // The game entry must exist before RefreshButtons and CheckUpdate read game and game.path.
        EnsureGameRegistered();

        // Falls back to a scene search by name when the field is unassigned; the panel starts
        // hidden and is shown only when the permission check returns Eligible.
        if (launcherPanel == null)
        {
            launcherPanel = GameObject.Find("LauncherPanel");
        }
        if (launcherPanel != null)
        {
            launcherPanel.SetActive(false);
        }
        updateButton.onClick.AddListener(OnUpdateClick);
        launchButton.onClick.AddListener(OnLaunchClick);
		quitButton.onClick.AddListener(() => Application.Quit());
        RefreshVersionText();
        RefreshButtons();
        CheckUpdate();

        // 权限检查用的设备ID
        deviceId = DeviceIdentifier.DeviceId;     
        Debug.Log("[Launcher] 设备ID: " + deviceId);

        // IP 反查起跑
        IpGeoLocation.GetLocation(
            info => { location = info; locationResolved = true;
                Debug.Log("[Launcher] IP: " + info.ip + " " + info.province + " " + info.city + " 地域: " + info.region); },
            err => { location = null; locationResolved = true;
                Debug.LogError("[Launcher] IP: " + err); });
    }

    /// <summary>
    /// 启动器 | "蔚蓝穿越-VR飞行工坊" 
    /// </summary>
    private void EnsureGameRegistered()
    {
        // On first run a new entry is created with its default folder and whatever version is
        // found on disk; an existing entry whose version is empty or "0.0.0" has it read again
        // from disk.
        game = ConfigManager.Instance.GetGame(GameId);

        if (game == null)
        {
            string path = ConfigManager.Instance.GetDefaultGamePath(GameId);
            // CreateDirectory does nothing if the folder already exists, so a new entry always
            // points at a real directory.
            Directory.CreateDirectory(path);

            game = new GameInfo
            {
                id = GameId,
                name = GameName,
                path = path,
                localVersion = GetInstalledVersion(path),
                lastUpdated = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                hasUpdate = false
            };

            ConfigManager.Instance.AddGame(game);
        }
        else if (string.IsNullOrEmpty(game.localVersion) || game.localVersion == "0.0.0")
        {
            game.localVersion = GetInstalledVersion(game.path);
        }
    }

    /// <summary>
    /// 启动器 | 本地游戏版本号
    /// </summary>
    private string GetInstalledVersion()
    {
        // Reads from game.path; with no game it passes null and gets "0.0.0".
        return GetInstalledVersion(game != null ? game.path : null);
    }

    /// <summary>
    /// Returns VersionManager's version for the path, or "0.0.0" when the path is empty,
    /// VersionManager is missing or it reports nothing; ShouldFullUpdate and OnUpdateFinished test
    /// for that value.
    /// </summary>
    private static string GetInstalledVersion(string path)
    {
        if (!string.IsNullOrEmpty(path) && VersionManager.Instance != null)
        {
            string version = VersionManager.Instance.GetLocalVersion(path);
            if (!string.IsNullOrEmpty(version))
            {
                return version;
            }
        }

        return "0.0.0";
    }

/// <summary>
    /// 检查更新
    /// </summary>
    private void CheckUpdate()
    {
        // Buttons show the checking state until the callback clears this flag.
        isChecking = true;
        RefreshButtons();

        UpdateManager.Instance.CheckForUpdate(game, (hasUpdate, server) =>
        {
            isChecking = false;
            serverVersion = server;
            RefreshVersionText();
            // An empty server string means the version list fetch failed; the branches below read
            // game.hasUpdate, not the callback's hasUpdate argument.
            bool versionListOk = !string.IsNullOrEmpty(server);

            // There are three outcomes: a newer version goes to the permission check, an
            // up-to-date version goes to the module check or a launch, and an unreachable server
            // leaves the user to launch by hand.
            if (versionListOk && game.hasUpdate)
            {
                // 主程序有新版 → 交给权限检查，由 OnPermissionResolved 决定是否弹面板
                BeginPermissionCheck();
                return;
            }

            if (versionListOk)
            {
                // 主程序已是最新，但内置模块可能有独立于主程序的更新
                if (builtinModulePanel != null)
                {
                    // The panel calls back with the pending module count: zero leads to a normal
                    // launch, and more starts a modules-only update.
                    builtinModulePanel.EnsureChecked(OnModulesCheckedWhileUpToDate);
                    return;
                }
                LaunchWithoutUpdate();
                return;
            }
            // 连版本列表都没连上 -- 刷新按钮(显示"无法连接服务器"),隐藏面板,由用户手动启动
            RefreshButtons();
            if (launcherPanel != null) launcherPanel.SetActive(false);  
        });
    }

    /// <summary>
    /// 启动器 | 游戏版本已是最新
    /// </summary>
    private void LaunchWithoutUpdate()
    {
        RefreshButtons();
        if (launcherPanel != null) launcherPanel.SetActive(false);
        // This guard stops a late callback from launching during an update or launching a second
        // time.
        if (!launched && !isUpdating) AutoLaunch();
    }

    /// <summary>
    /// 版本无更新但还有模块待更新 -- 模块独立于游戏版本管理
    /// </summary>
    private void OnModulesCheckedWhileUpToDate(int pendingModuleCount)
    {
        if (pendingModuleCount > 0)
        {
            Debug.Log($"[Launcher] 主程序已是最新，但还有 {pendingModuleCount} 个内置模块待更新，先补完模块");
            StartModulesOnlyUpdate(pendingModuleCount);
            return;
        }
        LaunchWithoutUpdate();
    }

    /// <summary>
    /// 启动器 | 版本无更新但模块有更新
    /// </summary>
    private void StartModulesOnlyUpdate(int pendingModuleCount)
    {
        isUpdating = true;
        // Both buttons are disabled so neither handler can start a second update or a launch
        // during the module pass.
        SetButtonInteractable(updateButton, false);
        SetButtonInteractable(launchButton, false);

        string localVer = GetInstalledVersion();
        // The update is optional because the main program is unchanged.
        reportSession = UpdateReport.Begin(localVer, serverVersion, UpdateReport.UpdateTypeOptional, GetRegionForReport());

        if (progressPopup != null)
        {
            // No completion callback is passed to the popup here; completion comes through
            // AutoUpdateAll's callback, and the program scope counts only modules, with zero done.
            progressPopup.Show(GameName, localVer, serverVersion, null);
            progressPopup.SetProgramScope(pendingModuleCount, 0);
            progressPopup.SetKeepVisibleOnComplete(true);
        }
        modulesOnlyUpdate = true;
        // The first argument is 0 here and 1 after a main update, matching the number of programs
        // the popup already counts as complete.
        builtinModulePanel.AutoUpdateAll(0, OnAllModulesUpdated);
    }

    /// <summary>
    /// 版本有更新后的权限检查
    /// </summary>
    private void BeginPermissionCheck()
    {
        // Resetting to Unknown and refreshing puts both buttons into the checking state until
        // OnPermissionResolved runs.
        isCheckingPermission = true;
        permission = EligibilityState.Unknown;
        RefreshButtons();
        StartCoroutine(WaitForLocationThenCheck());
    }

    /// <summary>
    /// Polls once per frame using unscaled time, so the five-second cap holds even when
    /// Time.timeScale is 0; at 60 fps the loop runs about 300 frames before it gives up.
    /// </summary>
    private System.Collections.IEnumerator WaitForLocationThenCheck()
    {
        // 最多等几秒IP定位
        if (location == null && !locationResolved)
        {
            float waited = 0f;
            while (!locationResolved && waited < IpLocationWaitSeconds)
            {
                waited += Time.unscaledDeltaTime;
                yield return null;
            }
        }

        // 检查更新仍在进行中 -- 不做权限检查
        if (isChecking) yield break;

        // Region and IP fall back to empty strings when the lookup failed or timed out.
        UpdatePermission.Check(
            deviceId,
            location != null ? location.RegionName : "",
            location != null ? location.ip : "",
            OnPermissionResolved);
    }

    /// <summary>
    /// 权限检查吐结论 → 要显示的或者不显示面板
    /// </summary>
    private void OnPermissionResolved(EligibilityState state, string reason, string updateContent)
    {
        isCheckingPermission = false;
        permission = state;

        // Any state other than Eligible is handled as "no update": hasUpdate is cleared so
        // RefreshButtons hides both buttons, and the game launches automatically with a status
        // message.
        if (state != EligibilityState.Eligible)
        {
            // 本次不显示 → 按"没有更新"处理 
            Debug.Log($"[Launcher] 无更新资格({permission}): {reason}，直接启动管理器");
            game.hasUpdate = false;
            RefreshVersionText(); //上半部当前版本说"已ok无更新"
            RefreshButtons(); // 立即刷新按钮,避免停在"立即更新"状态
            if (launcherPanel != null) launcherPanel.SetActive(false);
            if (!launched && !isUpdating) AutoLaunch("当前版本暂未开放更新,正在启动 蔚蓝穿越-VR飞行工坊...");
            return;
        }

        // 恢复面板
        ApplyUpdateContent(updateContent);
        RefreshButtons();
        if (launcherPanel != null) launcherPanel.SetActive(true);
    }

    /// <summary>
    /// 更新版本内容上屏  (处理换行符>>><br> + 强制换行 + 调试日志)
    /// Dashboard里写的时候还是带`\n`换行符
    /// </summary>
    private void ApplyUpdateContent(string content)
    {
        if (versionInfoText == null)
        {
            Debug.LogWarning("[Launcher] versionInfoText 未绑定，跳过更新内容显示");
            return;
        }
        ForceVersionInfoWrapping();

        // 还是\\n  <br>转换
        string shown = string.IsNullOrEmpty(content) ? "" : content.Replace("\\n", "\n").Replace("<br>", "\n");
        versionInfoText.text = shown;
        Debug.Log("[Launcher] 更新内容: [" + shown + "]");
    }

    /// <summary>
    /// 自动启动游戏
    /// </summary>
    private void AutoLaunch(string message = null)
    {
        if (versionText != null)
        {
            // Uses the default up-to-date message when none is given; LaunchGame still runs only
            // if no update is in progress.
            versionText.text = message ?? "已是最新,正在启动 " + GameName + "...";
        }

        if (!isUpdating)
        {
            LaunchGame();  // 启动
        }
    }

    /// <summary>
    /// 按钮刷新.有则显示.没有则隐藏.
    /// 自定义函数"ShowButton"
    /// </summary>
    private void RefreshButtons()
    {
        if (updateButton == null || launchButton == null)
        {
            return;
        }

        string localStr = VersionManager.ExtractVersionNumber(this.GetInstalledVersion());		// 本机版本
        string serverStr = string.IsNullOrEmpty(serverVersion) ? "" : VersionManager.ExtractVersionNumber(serverVersion);// 服务器版本
        // Any .exe anywhere under the install folder counts; this decides whether "Launch" or
        // "Skip update" can be clicked.
        bool hasExe = CheckHasExe(game.path);				// 本地是否有可执行文件
        // Both buttons start disabled and each branch enables only what it needs; the first
        // matching state wins, in this order: version check, permission check, no server version,
        // up to date, update available.
        SetButtonInteractable(updateButton, false);
        SetButtonInteractable(launchButton, false);


        // 1 检查中（兜底，理论上不会显示菜单）
        if (isChecking)
        {
            SetButtonText(updateButton, "检查中...");
            SetButtonText(launchButton, "检查中...");
            ShowButton(updateButton, true);
            ShowButton(launchButton, true);
            return;
        }
        // 2 权限检查中
        if (isCheckingPermission)
        {
            SetButtonText(updateButton, "检查中...");
            SetButtonText(launchButton, "检查中...");
            ShowButton(updateButton, true);
            ShowButton(launchButton, true);
            return;
        }

        // 3  连不上 → 显示“无法连接服务器”和“启动”, 不显示“立即更新”
        if (string.IsNullOrEmpty(serverStr))
        {
            // The update button becomes a status label that cannot be clicked, because its
            // interactable flag stays false.
            SetButtonText(updateButton, "无法连接服务器");
            SetButtonText(launchButton, "启动");
            SetButtonInteractable(launchButton, hasExe);
            ShowButton(updateButton, true);
            ShowButton(launchButton, true);
            return;
        }

        // 4 是最新 → 隐藏两个按钮
        if (!game.hasUpdate)
        {
            // This branch is also reached after a non-Eligible permission result, since that
            // result clears hasUpdate.
            SetButtonText(updateButton, "已是最新");
            SetButtonText(launchButton, "启动");
            ShowButton(updateButton, false);
            ShowButton(launchButton, false);
            return;
        }

        // 5 有更新且权限决定显示 → 根据差异决定是否显示“暂不更新”  (立即更新提示.)
        bool coreDiff = HasCoreDifference(localStr, serverStr);
        SetButtonText(updateButton, "立即更新");
        SetButtonInteractable(updateButton, true);
        ShowButton(updateButton, true);

        if (coreDiff)
        {
            ShowButton(launchButton, false);
        }
        else
        {
            SetButtonText(launchButton, "暂不更新");
            SetButtonInteractable(launchButton, hasExe);
            ShowButton(launchButton, true);
        }
    }

    /// <summary>
    /// Starts true so the first RefreshButtons call in Start shows the checking state;
    /// WaitForLocationThenCheck also exits while it is true.
    /// </summary>
    private bool isChecking = true;

    private void RefreshVersionText()
    {
        if (versionText == null)
        {
            return;
        }

        if (string.IsNullOrEmpty(serverVersion))
        {
            versionText.text = "服务器版本访问失败";
            return;
        }

        // Shows only the numeric part returned by ExtractVersionNumber, after a colon prefix.
        versionText.text = ": " + VersionManager.ExtractVersionNumber(serverVersion);
    }

    private void ForceVersionInfoWrapping()
    {
        if (versionInfoText == null) return;
        versionInfoText.enableWordWrapping = true;
        versionInfoText.overflowMode = TMPro.TextOverflowModes.Overflow;
        var rt = versionInfoText.rectTransform;
        if (rt != null)
        {
            rt.anchorMin = new UnityEngine.Vector2(0.5f, 0.5f);
            rt.anchorMax = new UnityEngine.Vector2(0.5f, 0.5f);
            var size = rt.sizeDelta;
            // Widths of zero or less, or above 900, become 780, so 1200 gives 780 while 600 stays;
            // the mesh update after this applies the wrap at once.
            if (size.x <= 0f || size.x > 900f) size.x = 780f;
            rt.sizeDelta = size;
        }
        versionInfoText.ForceMeshUpdate(true);
    }

    /// <summary>
    /// Chooses a full update when the local version is "0.0.0", the install folder is missing or
    /// empty, the server version is unknown, or major or minor differ; only a patch-level
    /// difference with existing files gives an incremental update.
    /// </summary>
    private bool ShouldFullUpdate()
    {
        string local = this.GetInstalledVersion();

        if (local == "0.0.0")
        {
            return true;
        }

        if (!Directory.Exists(game.path) || Directory.GetFileSystemEntries(game.path).Length == 0)
        {
            return true;
        }

        if (string.IsNullOrEmpty(serverVersion))
        {
            return true;
        }

        return HasCoreDifference(local, serverVersion);
    }

    // "立即更新"按钮
    private void OnUpdateClick()
    {
        // Ignored during an update or when the button is not in its enabled "update now" state.
        if (isUpdating || !updateButton.interactable)
        {
            return;
        }

        StartLauncherUpdate();
    }



    /// <summary>
    /// 启动器 | 更新逻辑
    /// </summary>
    private void StartLauncherUpdate()
    {
        isUpdating = true;
        SetButtonInteractable(updateButton, false);
        SetButtonInteractable(launchButton, false);

        string localVer = this.GetInstalledVersion();
        // A major or minor change is forced and a patch-level change is optional, as in the
        // modules-only case.
        int outcome = HasCoreDifference(localVer, serverVersion)
            ? UpdateReport.UpdateTypeForced
            : UpdateReport.UpdateTypeOptional;
        reportSession = UpdateReport.Begin(localVer, serverVersion, outcome, GetRegionForReport());

        if (progressPopup != null)
        {
            // The popup receives OnUpdateFinished as its completion callback; without a popup the
            // same callback is handed to UpdateManager instead.
            progressPopup.Show(GameName, game.localVersion, serverVersion, OnUpdateFinished);
            // Scope is the main program plus the pending modules, for example 1 + 3 = 4, with none
            // done yet.
            progressPopup.SetProgramScope(1 + GetPendingModuleCount(), 0);
            progressPopup.SetKeepVisibleOnComplete(true);
        }
        else
        {
            UpdateManager.Instance.NotifyNextComplete(OnUpdateFinished);
        }

        UpdateManager.Instance.StartUpdate(game, ShouldFullUpdate());
    }

    private int GetPendingModuleCount()
    {
        if (builtinModulePanel == null) return 0;
        return builtinModulePanel.GetPendingUpdateCount();
    }

    private string GetRegionForReport()
    {
        // Uses the live lookup's region first, then a cached lookup, and otherwise an empty
        // string.
        if (location != null && !string.IsNullOrEmpty(location.RegionName)) return location.RegionName;
        IpLocationInfo cached = IpGeoLocation.TryGetCached();
        return cached != null ? cached.RegionName : "";
    }

    /// <summary>
    /// 主程序更新完成后的状态判断  
    /// </summary>
    private void OnUpdateFinished(bool success)
    {
        isUpdating = false;
        // Reloads the entry from ConfigManager so later steps use its stored state after the
        // update; a missing entry stops here without launching.
        game = ConfigManager.Instance.GetGame(GameId);
        if (game == null) return;

        if (reportSession != null)
        {
            string afterVer = this.GetInstalledVersion();
            // If the installed version still reads empty or "0.0.0", the server version is
            // recorded as the after-version.
            reportSession.SetVersionAfter(string.IsNullOrEmpty(afterVer) || afterVer == "0.0.0" ? serverVersion : afterVer);
            if (success) reportSession.MarkSuccess();
            else
            {
                // Keeps any more specific failure stage already recorded and fills in a generic
                // install failure only when none exists.
                if (string.IsNullOrEmpty(reportSession.FailStage)) reportSession.SetFailure("install", "更新未完成");
                reportSession.Finish();
            }
        }

        RefreshVersionText();

        // On failure the report is uploaded and the launcher stays open with refreshed buttons,
        // and no launch happens.
        if (!success)
        {
            RefreshButtons();
            StartCoroutine(UpdateReport.Upload(reportSession));
            return;
        }

        if (progressPopup != null)
        {
            progressPopup.SetCompletedPrograms(1);
            progressPopup.SetStatusOverride("主程序更新完成，正在检查内置模块...");
        }

        //  → 模块先于撤弹窗 → 别让弹窗名字一闪又被模块的覆盖
        if (builtinModulePanel != null)
        {
            // Commit, report and launch are all left to OnAllModulesUpdated.
            builtinModulePanel.AutoUpdateAll(1, OnAllModulesUpdated);
            return;
        }

        CloseProgressPopup();
        CommitRemoteVersion();
        StartCoroutine(ReportThenLaunch());
    }

    /// <summary>
    /// 启动器 | 直接关弹窗
    /// </summary>
    private void CloseProgressPopup()
    {
        if (progressPopup == null) return;
        progressPopup.SetKeepVisibleOnComplete(false);
        progressPopup.Hide();
    }

    /// <summary>
    /// 启动器 | 内置模块更新完成
    /// </summary>
    private void OnAllModulesUpdated(bool allOk)
    {
        // The game launches whatever the module outcome; only the version commit depends on allOk.
        CloseProgressPopup();
        isUpdating = false;
        RefreshButtons();

        if (allOk)
        {
            if (modulesOnlyUpdate) reportSession?.MarkSuccess();
            CommitRemoteVersion();
        }
        else
        {
            Debug.LogWarning("[Launcher] 内置模块未全部更新完成，本次不提交版本号");
            // Only changes a report that has already been marked successful.
            if (reportSession != null && reportSession.Success) reportSession.SetFailure("install", "内置模块未全部更新完成");
        }

        modulesOnlyUpdate = false;
        StartCoroutine(ReportThenLaunch());
    }

    /// <summary>
    /// 启动器 | 覆盖本地版本号
    /// </summary>
    private void CommitRemoteVersion()
    {
        // Uses RemoteVersionService.LastVersion, not serverVersion; the game entry and config are
        // updated even if overwriting the version file fails, while versionCommitted records only
        // a successful overwrite.
        string remote = RemoteVersionService.LastVersion;
        if (string.IsNullOrEmpty(remote))
        {
            Debug.Log("[Launcher] 没有拿到接口版本号，跳过版本对齐");
            return;
        }
        if (UpdateManager.Instance != null && UpdateManager.Instance.OverwriteLocalVersion(game.path, remote))
        {
            versionCommitted = true;
        }
        game.localVersion = remote;
        game.hasUpdate = false;
        game.lastUpdated = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        ConfigManager.Instance.UpdateGameInfo(game);
        RefreshVersionText();
    }

    private System.Collections.IEnumerator ReportThenLaunch()
    {
        if (reportSession != null)
        {
            // After a successful overwrite the remote version is reported; otherwise the installed
            // version is read again.
            string afterVer = versionCommitted ? RemoteVersionService.LastVersion : this.GetInstalledVersion();
            if (!string.IsNullOrEmpty(afterVer)) reportSession.SetVersionAfter(afterVer);
            reportSession.Finish();
            // Waits for the upload to finish before launching, because LaunchGame quits the
            // application.
            yield return StartCoroutine(UpdateReport.Upload(reportSession));
        }
        LaunchGame();
    }

    // "立即启动"按钮
    private void OnLaunchClick()
    {
        if (isUpdating || launched)
        {
			return;
        }

        // A disabled launch button, for example with no exe present, ignores the click.
        if (!launchButton.interactable)
        {
            return;
        }

        LaunchGame();
    }

    /// <summary>
    /// 启动游戏并退出启动器.
    /// </summary>
    private void LaunchGame()
    {
        if (launched)
        {
            return;
        }

        // The flag is set before the launch call, so any re-entry returns early; Application.Quit
        // then closes the launcher and has no effect in the editor.
        launched = true;
        GameLauncher.Instance.LaunchGame(game);
        Application.Quit();
    }

    private void ShowButton(Button button, bool show)
    {
        // Toggles the button only when its active state differs from the requested one.
        if (button != null && button.gameObject.activeSelf != show)
        {
            button.gameObject.SetActive(show);
        }
    }

    private void SetButtonInteractable(Button button, bool interactable)
    {
        if (button != null)
        {
            button.interactable = interactable;
        }
    }

    private void SetButtonText(Button button, string text)
    {
        // Looks for a legacy UI Text child; a button with a TMP label keeps its text unchanged.
        var label = button != null ? button.GetComponentInChildren<Text>() : null;
        if (label != null)
        {
            label.text = text;
        }
    }

    private bool HasCoreDifference(string local, string server)
    {
        // Only major and minor count as a core difference. "1.2.3" against "1.2.9" gives false,
        // while "1.2.9" against "1.3.0" gives true. This decides whether the report says forced or
        // optional, whether "暂不更新" is offered, and whether a full update runs.
        int[] l = ParseVersionParts(local);
        int[] s = ParseVersionParts(server);
        // Missing or unparsable parts count as 0, so an empty server string compares as 0.0.
        return l[0] != s[0] || l[1] != s[1];
    }

    /// <summary>
    /// 按"."来拆分三段数字
    /// </summary>
    private int[] ParseVersionParts(string version)
    {
        string clean = VersionManager.ExtractVersionNumber(version);
        int[] parts = new int[3];

        if (string.IsNullOrEmpty(clean))
        {
            return parts;
        }

        string[] segs = clean.Split('.');
        for (int i = 0; i < 3 && i < segs.Length; i++)
        {
            if (!int.TryParse(segs[i], out parts[i]))
            {
                Debug.LogWarning($"[Launcher] 版本号第 {i + 1} 段不是数字: {clean}");
            }
        }

        return parts;
    }

    private bool CheckHasExe(string path)
    {
        if (!Directory.Exists(path))
        {
            return false;
        }
        // Searches every subfolder, so an exe at any depth counts; a missing folder returns false
        // before any search.
        return Directory.GetFiles(path, "*.exe", SearchOption.AllDirectories).Length > 0;
    }
}
