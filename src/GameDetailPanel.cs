/*
 * Shows one game's details and runs its update, launch and uninstall actions. Initialize fills the
 * labels and sets a provisional button state from the disk. It then asks UpdateManager for the
 * server version, and the callback's ApplyCheckResult decides whether the update is forced by
 * comparing major version numbers. Clicking update picks a full or incremental download, locks the
 * buttons, subscribes to UpdateManager's progress and completion events and starts the update;
 * OnUpdateComplete unsubscribes, refreshes the labels and re-runs the check. Uninstall deletes the
 * game folder and its backup zip, removes the config record and reloads the Main scene.
 */
using System.IO;
using UnityEngine;
using UnityEngine.UI;

public class GameDetailPanel : MonoBehaviour
{
    [SerializeField] private Text nameText;
    [SerializeField] private Text versionText;
    [SerializeField] private Text lastUpdatedText;
    [SerializeField] private Text descriptionText;
    [SerializeField] private Button updateButton;
    [SerializeField] private Button launchButton;
    [SerializeField] private Button uninstallButton;
    [SerializeField] private Button backButton;
    [SerializeField] private GameObject updateProgressPanel;
    [SerializeField] private Text progressText;
    [SerializeField] private Slider progressSlider;
    
    /// <summary>
    /// Set by Initialize and read by every other method, so Initialize must run before any click or
    /// update callback; ApplyCheckResult writes hasUpdate back onto this shared object.
    /// </summary>
    private GameInfo currentGame;
    /// <summary>
    /// Set in StartUpdateProcess and cleared only in OnUpdateComplete; OnUpdateClick ignores clicks
    /// while it is true.
    /// </summary>
    private bool isUpdating = false;
    /// <summary>
    /// Null until the first check returns; IsForcedUpdate and ShouldFullUpdate treat null or empty
    /// as an unknown server version.
    /// </summary>
    private string serverVersion = null;
    /// <summary>
    /// Result of IsForcedUpdate at the last check; OnLaunchClick refuses to launch while it is
    /// true.
    /// </summary>
    private bool isForceUpdate = false;
    
    public void Initialize(GameInfo game)
    {
        currentGame = game;
        
        nameText.text = game.name;
        versionText.text = "版本: " + game.localVersion;
        lastUpdatedText.text = "更新时间: " + game.lastUpdated;
        descriptionText.text = "游戏描述...";
        
        updateProgressPanel.SetActive(false);
        
        // Runs before the asynchronous check, so the update button stays disabled and grey until
        // ApplyCheckResult replaces that state.
        RefreshButtonStates();
        
        updateButton.onClick.AddListener(OnUpdateClick);
        launchButton.onClick.AddListener(OnLaunchClick);
        uninstallButton.onClick.AddListener(OnUninstallClick);
        backButton.onClick.AddListener(OnBackClick);
        
        // The log reads the serverVersion field rather than sv; they hold the same value once
        // ApplyCheckResult has stored it.
        UpdateManager.Instance.CheckForUpdate(game, delegate(bool hasUpdate, string sv) {
            ApplyCheckResult(hasUpdate, sv);
            Debug.Log(string.Format("[GameDetail] 更新检查完成: hasUpdate={0}, 服务器版本={1}", hasUpdate, serverVersion));
        });
    }

    // 根据更新检查结果与本地游戏状态设置按钮
    private void ApplyCheckResult(bool hasUpdate, string sv)
    {
        // Stored first because IsForcedUpdate, called two lines below, reads this field.
        serverVersion = sv;
        currentGame.hasUpdate = hasUpdate;
        isForceUpdate = IsForcedUpdate();

        // Here installed means the folder exists and has at least one entry; it only chooses the
        // update button's label, while launch depends on an .exe being found anywhere below the
        // folder.
        bool installed = Directory.Exists(currentGame.path) && Directory.GetFileSystemEntries(currentGame.path).Length > 0;
        bool hasExe = CheckHasExe(currentGame.path);

        // Cases in priority order: a major mismatch enables update and blocks launch even when an
        // .exe exists; a plain update keeps launch available; no update disables the update
        // button. Each branch sets the colour back to white, undoing the grey from
        // RefreshButtonStates.
        if (isForceUpdate)
        {
            updateButton.interactable = true;
            updateButton.GetComponent<Image>().color = Color.white;
            updateButton.GetComponentInChildren<Text>().text = installed ? "必须更新" : "下载";
            launchButton.interactable = false;
            launchButton.GetComponentInChildren<Text>().text = hasExe ? "版本过低" : "未安装";
        }
        else if (hasUpdate)
        {
            updateButton.interactable = true;
            updateButton.GetComponent<Image>().color = Color.white;
            updateButton.GetComponentInChildren<Text>().text = installed ? "更新" : "下载";
            launchButton.interactable = hasExe;
            launchButton.GetComponentInChildren<Text>().text = hasExe ? "启动" : "未安装";
        }
        else
        {
            updateButton.interactable = false;
            updateButton.GetComponent<Image>().color = Color.white;
            updateButton.GetComponentInChildren<Text>().text = "已最新";
            launchButton.interactable = hasExe;
            launchButton.GetComponentInChildren<Text>().text = hasExe ? "启动" : "未安装";
        }
    }

    // 是否为强制更新 (大版本不一致)
    private bool IsForcedUpdate()
    {
        // With no server version nothing is forced, so launch is governed by the .exe check alone.
        if (string.IsNullOrEmpty(serverVersion))
        {
            return false;
        }
        int localMajor = GetMajorNum(currentGame.localVersion);
        int serverMajor = GetMajorNum(serverVersion);
        return localMajor != serverMajor;
    }

    /// <summary>
    /// Returns the first dot-separated number of the numeric part from
    /// VersionManager.ExtractVersionNumber, e.g. 2.3.1 gives 2; an empty result or a non-integer
    /// first part gives 0, so two unparseable versions compare equal.
    /// </summary>
    private static int GetMajorNum(string version)
    {
        string numeric = VersionManager.ExtractVersionNumber(version);
        if (string.IsNullOrEmpty(numeric))
        {
            return 0;
        }
        string[] parts = numeric.Split('.');
        int major;
        if (parts.Length > 0 && int.TryParse(parts[0], out major))
        {
            return major;
        }
        return 0;
    }
    
    /// <summary>
    /// Uninstall is enabled only when the folder has at least one entry; ApplyCheckResult never
    /// touches the uninstall button, so this state stays until an update completes.
    /// </summary>
    private void RefreshButtonStates()
    {
        string gamePath = currentGame.path;
        bool installed = Directory.Exists(gamePath);
        bool hasExe = CheckHasExe(gamePath);
        bool dirHasFiles = installed && Directory.GetFileSystemEntries(gamePath).Length > 0;

        updateButton.interactable = false;
        updateButton.GetComponentInChildren<Text>().text = "检查中...";
        updateButton.GetComponent<Image>().color = Color.gray;

        launchButton.interactable = hasExe;
        launchButton.GetComponentInChildren<Text>().text = hasExe ? "启动" : "未安装";

        uninstallButton.interactable = dirHasFiles;
        uninstallButton.GetComponentInChildren<Text>().text = dirHasFiles ? "卸载" : "无内容";
    }
    
    /// <summary>
    /// True when any .exe file exists at any depth under path, false for a missing folder; the
    /// recursive search runs again on every call.
    /// </summary>
    private bool CheckHasExe(string path)
    {
        if (!Directory.Exists(path))
        {
            return false;
        }
        return Directory.GetFiles(path, "*.exe", SearchOption.AllDirectories).Length > 0;
    }
    
    private void OnUpdateClick()
    {
        // A second guard besides the disabled button, so a repeated click cannot start a parallel
        // update.
        if (isUpdating) return;
        
        bool fullUpdate = ShouldFullUpdate();
        StartUpdateProcess(fullUpdate);
    }
    
    // 判断是否需要全量下载: 首次安装 / 版本损坏 / 版本为空 / 大版本不同
    private bool ShouldFullUpdate()
    {
        // 0.0.0 = 本地无版本记录 (首次安装或损坏) → 全量下载
        if (currentGame.localVersion == "0.0.0")
        {
            Debug.Log("[ShouldFullUpdate] 首次安装(版本0.0.0)，全量下载");
            return true;
        }
        // 本地目录不存在或为空
        if (!Directory.Exists(currentGame.path) || Directory.GetFileSystemEntries(currentGame.path).Length == 0)
        {
            Debug.Log("[ShouldFullUpdate] 目录为空，全量下载");
            return true;
        }
        // 没有服务器版本信息 → 无法增量对比，全量
        if (string.IsNullOrEmpty(serverVersion))
        {
            Debug.Log("[ShouldFullUpdate] 无服务器版本，全量下载");
            return true;
        }
        // Same major comparison as IsForcedUpdate, so a major mismatch that forced the update also
        // selects a full download, e.g. local major 1 against server major 2 gives full=true.
        int localMajor = GetMajorNum(currentGame.localVersion);
        int serverMajor = GetMajorNum(serverVersion);
        bool full = localMajor != serverMajor;
        Debug.Log(string.Format("[ShouldFullUpdate] localMajor={0}, serverMajor={1}, 全量={2}", localMajor, serverMajor, full));
        return full;
    }
    
    private void StartUpdateProcess(bool fullUpdate)
    {
        // The flag and all three buttons are locked before StartUpdate so no second update, launch
        // or uninstall can begin mid-update.
        isUpdating = true;
        updateProgressPanel.SetActive(true);
        
        updateButton.interactable = false;
        launchButton.interactable = false;
        uninstallButton.interactable = false;
        
        // Subscribed only for this one update and removed in OnUpdateComplete, or in OnDestroy when
        // the panel is closed first, so a later panel never gets a stale handler.
        UpdateManager.Instance.OnProgressChanged += OnProgressChanged;
        UpdateManager.Instance.OnUpdateComplete += OnUpdateComplete;
        
        // 传入是否需要全量下载判断
        UpdateManager.Instance.StartUpdate(currentGame, fullUpdate);
    }
    
    private void OnProgressChanged(UpdateProgress progress)
    {
        // Shows the current file and completed/total file counts; the Slider clamps
        // progress.progress to its own min and max.
        progressText.text = string.Format("正在更新: {0}\n{1}/{2}", progress.currentFile, progress.completedFiles, progress.totalFiles);
        progressSlider.value = progress.progress;
    }
    
    private void OnUpdateComplete(bool success, string message)
    {
        // Runs on failure too, so the panel unlocks either way; the recheck below re-enables the
        // update and launch buttons.
        isUpdating = false;
        updateProgressPanel.SetActive(false);
        
        UpdateManager.Instance.OnProgressChanged -= OnProgressChanged;
        UpdateManager.Instance.OnUpdateComplete -= OnUpdateComplete;
        
        // Uninstall follows what is on disk after a failure too; the recheck only sets update and launch.
        bool installed = Directory.Exists(currentGame.path) && Directory.GetFileSystemEntries(currentGame.path).Length > 0;
        uninstallButton.interactable = installed;
        uninstallButton.GetComponentInChildren<Text>().text = installed ? "卸载" : "无内容";

        if (success)
        {
            // Only on success are the labels reread from the shared currentGame and the game list
            // rebuilt, so both follow any change the update made to that object.
            versionText.text = "版本: " + currentGame.localVersion;
            lastUpdatedText.text = "更新时间: " + currentGame.lastUpdated;

            GameListPanel listPanel = FindObjectOfType<GameListPanel>();
            if (listPanel != null)
            {
                listPanel.RefreshList();
            }
        }
        
        Debug.Log(message);
        // 更新完成后重新检查,刷新按钮状态
        UpdateManager.Instance.CheckForUpdate(currentGame, delegate(bool hasUpdate, string sv) {
            ApplyCheckResult(hasUpdate, sv);
        });
    }
    
    private void OnLaunchClick()
    {
        // 强更状态(大版本不一致)下不允许直接启动
        if (isForceUpdate)
        {
            Debug.LogWarning("[GameDetail] 大版本不一致，必须更新后才能启动");
            return;
        }
        // The disk is checked again at click time, since the folder may have changed after the
        // buttons were set.
        if (!CheckHasExe(currentGame.path))
        {
            Debug.LogError("[GameDetail] 没有游戏文件，无法启动");
            return;
        }
        GameLauncher.Instance.LaunchGame(currentGame);
    }
    
    private void OnUninstallClick()
    {
        string gamePath = currentGame.path;
        
        // A missing or empty folder skips the coroutine: only the backup zip beside it and the
        // config record are removed before Main loads.
        if (!Directory.Exists(gamePath) || Directory.GetFileSystemEntries(gamePath).Length == 0)
        {
            // The backup path is the folder path with _backup.zip appended, e.g. Games/Foo gives
            // Games/Foo_backup.zip.
            string backupPath = gamePath + "_backup.zip";
            if (File.Exists(backupPath))
            {
                File.Delete(backupPath);
            }
            
            Debug.LogWarning("[GameDetail] 目录已空，直接移除记录");
            ConfigManager.Instance.RemoveGame(currentGame.id);
            UnityEngine.SceneManagement.SceneManager.LoadScene("Main");
            return;
        }
        
        StartCoroutine(UninstallCoroutine());
    }
    
    /// <summary>
    /// Both deletions run synchronously on the coroutine's first step, the folder recursively; an
    /// IO exception there ends the coroutine before RemoveGame. The half-second wait comes after
    /// the record is removed, just before Main loads.
    /// </summary>
    private System.Collections.IEnumerator UninstallCoroutine()
    {
        if (Directory.Exists(currentGame.path))
        {
            Directory.Delete(currentGame.path, true);
        }
        
        string backupPath = currentGame.path + "_backup.zip";
        if (File.Exists(backupPath))
        {
            File.Delete(backupPath);
        }
        
        ConfigManager.Instance.RemoveGame(currentGame.id);
        
        yield return new WaitForSeconds(0.5f);
        
        UnityEngine.SceneManagement.SceneManager.LoadScene("Main");
    }
    
    private void OnDestroy()
    {
        // 更新中返回时面板被销毁，不能再收到 UpdateManager 的事件
        UpdateManager.Instance.OnProgressChanged -= OnProgressChanged;
        UpdateManager.Instance.OnUpdateComplete -= OnUpdateComplete;
    }

    private void OnBackClick()
    {
        GameListPanel listPanel = FindObjectOfType<GameListPanel>();
        if (listPanel != null)
        {
            listPanel.RefreshList();
        }
        // Destroying the panel runs OnDestroy, which detaches any UpdateManager handlers still
        // attached.
        Destroy(gameObject);
    }
}
