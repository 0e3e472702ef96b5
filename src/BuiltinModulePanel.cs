/*
 * Lists a fixed set of built-in module folders, checks each one against the server through
 * UpdateManager, and updates them one at a time from the row buttons or all in sequence through
 * AutoUpdateAll. Reload rescans the folders under ModulesRootPath and starts a check round.
 * CheckAll counts the outstanding replies, and a generation number discards replies from older
 * rounds. When a round ends, callers waiting in EnsureChecked get the number of pending updates;
 * during a batch, the modules that need it are queued and each finish callback starts the next.
 * readOnly, autoUpdating and updatingItem together decide whether row buttons respond.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 内置模块管理面板。
/// </summary>
public class BuiltinModulePanel : MonoBehaviour
{
    private const string RootName = "PATH";
    private const string LauncherDataDir = "蔚蓝穿越-VR飞行工坊_Data";
    /// <summary>
    /// Longest an EnsureChecked caller waits before being answered with whatever is known; it uses
    /// realtime, so it still runs out while the time scale is zero.
    /// </summary>
    private const float CheckWaitTimeoutSeconds = 20f;

    [SerializeField] private Transform listContainer;
    [SerializeField] private GameObject itemPrefab;
    [SerializeField] private Text headerText;
    [SerializeField] private UpdateProgressPopup progressPopup;
    [SerializeField] private bool startReadOnly;
    /// <summary>
    /// Module names containing this keyword are left out of the scan; an empty keyword leaves none
    /// out.
    /// </summary>
    [SerializeField] private string excludeKeyword = "CompetitionSimulation";

    /// <summary>
    /// These folders are listed whether they exist or not; a missing folder reads as version 0.0.0
    /// and so gets a full update.
    /// </summary>
    private static readonly string[] FixedModuleNames = new[]
    {
        "Basictraining",
        "EditorRace2D",
        "AircraftBuilding",
        "EditorRace",
        "SimpleStunt",
        "SimpleThroughHoopsRace",
        "Hangar_UG",
        "SingleDLCUpdateTool",
    };

    /// <summary>
    /// serverVersion stays null until a check reply arrives; an empty value after a reply is shown
    /// as a connection failure.
    /// </summary>
    public class BuiltinModuleItem
    {
        public string name;
        public string path;
        public string localVersion = "0.0.0";
        public string serverVersion;
        public bool hasUpdate;
        public BuiltinModuleItemView view;
    }

    private readonly List<BuiltinModuleItem> items = new List<BuiltinModuleItem>();
    /// <summary>
    /// Modules with hasUpdate from the last completed round, updated one at a time in queue order.
    /// </summary>
    private readonly Queue<BuiltinModuleItem> autoQueue = new Queue<BuiltinModuleItem>();
    /// <summary>
    /// Each callback is removed before it is called, so it is answered either by the round's end or
    /// by its timeout, never both.
    /// </summary>
    private readonly List<Action<int>> pendingCheckCallbacks = new List<Action<int>>();
    /// <summary>
    /// Non-null while an update runs; it blocks row clicks and tells the finish callbacks which row
    /// to refresh.
    /// </summary>
    private BuiltinModuleItem updatingItem;
    private bool readOnly;
    private bool autoUpdating;
    /// <summary>
    /// Replies still expected in the current round; reaching zero ends the round.
    /// </summary>
    private int pendingAutoChecks;
    private Action<bool> onAutoUpdateAllFinished;
    private bool autoFailed;
    /// <summary>
    /// Offset added to this batch's total and done counts in the popup, so a caller that already
    /// finished some programs can show one overall count.
    /// </summary>
    private int programBase;
    private int autoTotal;
    private int autoDone;
    private bool checkCompleted;
    /// <summary>
    /// Incremented by each round; a reply carries the value from its request and is ignored once
    /// the value has moved on.
    /// </summary>
    private int checkGeneration;

    /// <summary>
    /// Prefers the data folder inside the registered game's install path; without ConfigManager or
    /// that game entry it falls back to a folder under Application.dataPath.
    /// </summary>
    private static string ModulesRootPath
    {
        get
        {
            GameInfo game = ConfigManager.Instance != null
                ? ConfigManager.Instance.GetGame("蔚蓝穿越-VR飞行工坊")
                : null;
            if (game != null && !string.IsNullOrEmpty(game.path))
                return Path.Combine(game.path, LauncherDataDir, RootName);
            return Path.Combine(Application.dataPath, RootName);
        }
    }

    void Start()
    {
        // Only the root is created; missing module folders are left missing and read as version
        // 0.0.0.
        if (!Directory.Exists(ModulesRootPath))
            Directory.CreateDirectory(ModulesRootPath);
        readOnly = startReadOnly;
        Reload();
    }

    /// <summary>
    /// Rebuilds every row, dropping the old views, then starts a new round; replies still running
    /// from an earlier round are discarded by the generation check.
    /// </summary>
    public void Reload()
    {
        ScanInstalledModules();
        CheckAll();
    }

    public void SetReadOnly(bool enabled)
    {
        readOnly = enabled;
        RefreshAllItemButtons();
    }

    public void AutoUpdateAll(Action<bool> onFinished = null)
    {
        AutoUpdateAll(0, onFinished);
    }

    /// <summary>
    /// A call while a batch is running is answered with false at once and does not replace the
    /// first caller's callback. Read-only is lifted for the batch, and queueing happens when the
    /// round started by Reload completes.
    /// </summary>
    public void AutoUpdateAll(int completedProgramsBase, Action<bool> onFinished)
    {
        if (autoUpdating)
        {
            Debug.LogWarning("[BuiltinModule] 上一轮批量更新尚未结束，忽略本次 AutoUpdateAll");
            onFinished?.Invoke(false);
            return;
        }
        autoUpdating = true;
        autoFailed = false;
        readOnly = false;
        // A negative base is clamped to 0.
        programBase = Mathf.Max(0, completedProgramsBase);
        autoTotal = 0;
        autoDone = 0;
        onAutoUpdateAllFinished = onFinished;
        Reload();
    }

    public int GetPendingUpdateCount()
    {
        int count = 0;
        foreach (var item in items)
        {
            // A module counts only once a reply has given it a server version; rows still checking
            // or that failed are not counted.
            if (item.hasUpdate && !string.IsNullOrEmpty(item.serverVersion))
                count++;
        }
        return count;
    }

    /// <summary>
    /// Answers at once if the last round has finished, otherwise at the round's end or after
    /// CheckWaitTimeoutSeconds, whichever comes first; a null callback is ignored.
    /// </summary>
    public void EnsureChecked(Action<int> onChecked)
    {
        if (onChecked == null) return;
        if (checkCompleted)
        {
            onChecked(GetPendingUpdateCount());
            return;
        }
        pendingCheckCallbacks.Add(onChecked);
        StartCoroutine(EnsureCheckedTimeout(onChecked));
    }

    private IEnumerator EnsureCheckedTimeout(Action<int> onChecked)
    {
        yield return new WaitForSecondsRealtime(CheckWaitTimeoutSeconds);
        // Remove fails when NotifyCheckCompleted already answered this callback, which prevents a
        // second call.
        if (!pendingCheckCallbacks.Remove(onChecked)) yield break;
        Debug.LogWarning("[BuiltinModule] 模块检查超时，按当前已知结果放行");
        onChecked(GetPendingUpdateCount());
    }

    private void NotifyCheckCompleted()
    {
        if (pendingCheckCallbacks.Count == 0) return;
        // The list is copied and cleared first, so a callback that changes pendingCheckCallbacks
        // cannot disturb this loop.
        var callbacks = new List<Action<int>>(pendingCheckCallbacks);
        pendingCheckCallbacks.Clear();
        int pending = GetPendingUpdateCount();
        foreach (var callback in callbacks) callback?.Invoke(pending);
    }

    private void ApplyProgramScope()
    {
        if (progressPopup == null) return;
        // Example: base 2, total 3 and done 1 show the popup a total of 5 and 3 done.
        progressPopup.SetProgramScope(programBase + autoTotal, programBase + autoDone);
    }

    private void RefreshAllItemButtons()
    {
        foreach (var item in items)
        {
            if (item.view != null)
                item.view.SetButtonInteractable(!readOnly && !autoUpdating);
        }
    }

    private void ScanInstalledModules()
    {
        // Items and their views are cleared together, so no item keeps a view from an earlier
        // scan.
        items.Clear();
        foreach (Transform child in listContainer)
        {
            if (child != null) Destroy(child.gameObject);
        }

        foreach (string folderName in FixedModuleNames)
        {
            if (string.IsNullOrEmpty(folderName)) continue;
            if (!string.IsNullOrEmpty(excludeKeyword) && folderName.Contains(excludeKeyword)) continue;

            string folder = Path.Combine(ModulesRootPath, folderName);
            var item = new BuiltinModuleItem
            {
                name = folderName,
                path = folder,
                localVersion = ReadLocalVersion(folder)
            };
            CreateItem(item);
            items.Add(item);
        }

        if (headerText != null)
            headerText.text = "内置模块: " + items.Count + " 个";
    }

    private void CreateItem(BuiltinModuleItem item)
    {
        // Without a prefab, a container or a view component, the item is still listed but has no
        // view, and every UI refresh skips it.
        if (itemPrefab == null || listContainer == null) return;
        GameObject go = Instantiate(itemPrefab, listContainer);
        go.SetActive(true);
        var view = go.GetComponent<BuiltinModuleItemView>();
        if (view == null) return;
        item.view = view;
        // The lambda captures this item, so each button acts on its own row.
        view.Bind(item.name, () => OnItemButtonClick(item));
        view.SetVersionText("本地版本: " + VersionManager.ExtractVersionNumber(item.localVersion));
        view.SetStatusText("检查中...");
        // The button stays disabled until the row's first check reply arrives.
        view.SetButtonInteractable(false);
        view.SetButtonText("检查中");
    }

    /// <summary>
    /// An empty list finishes the round at once and ends a pending batch, so the batch callback
    /// still runs.
    /// </summary>
    private void CheckAll()
    {
        checkCompleted = false;
        checkGeneration++;
        if (items.Count == 0)
        {
            checkCompleted = true;
            NotifyCheckCompleted();
            if (autoUpdating)
            {
                autoUpdating = false;
                InvokeAutoUpdateFinished();
            }
            return;
        }

        // Set before any check starts, so an early reply cannot bring the count to zero before all
        // checks are issued.
        pendingAutoChecks = items.Count;
        foreach (var item in items)
            CheckItem(item, true);
    }

    /// <summary>
    /// countsForRound is true only from CheckAll; retries and rechecks use the default false.
    /// </summary>
    private void CheckItem(BuiltinModuleItem item, bool countsForRound = false)
    {
        int generation = checkGeneration;
        UpdateManager.Instance.CheckForUpdate(MakeGameInfo(item), (hasUpdate, server) =>
        {
            // A reply from an earlier round, after a Reload, changes nothing, not even its row.
            if (generation != checkGeneration) return;
            item.hasUpdate = hasUpdate;
            item.serverVersion = server;
            RefreshItemUI(item);
            // Only the round's own checks count down; a retry or the recheck after a single update
            // must not finish the round early.
            if (countsForRound) OnItemChecked();
        });
    }

    private void OnItemChecked()
    {
        pendingAutoChecks--;
        if (pendingAutoChecks > 0) return;
        checkCompleted = true;
        // Read before NotifyCheckCompleted, because the callbacks run there could change
        // autoUpdating.
        bool wasAutoUpdating = autoUpdating;
        NotifyCheckCompleted();
        if (wasAutoUpdating)
        {
            EnqueueAutoUpdates();
        }
        else if (readOnly)
        {
            RefreshAllItemButtons();
        }
    }

    private void EnqueueAutoUpdates()
    {
        if (!checkCompleted)
        {
            Debug.LogWarning("[BuiltinModule] 检查尚未完成就尝试入队，已忽略");
            return;
        }

        autoQueue.Clear();
        foreach (var item in items)
        {
            // A module with no server version cannot be judged, so the batch is marked failed, but
            // the other modules still update.
            if (string.IsNullOrEmpty(item.serverVersion))
            {
                Debug.LogWarning("[BuiltinModule] 模块无法确认版本, 视为未更新完: " + item.name);
                autoFailed = true;
                continue;
            }
            if (item.hasUpdate) autoQueue.Enqueue(item);
        }

        autoTotal = autoQueue.Count;
        autoDone = 0;
        Debug.Log($"[BuiltinModule] 本轮待更新模块: {autoTotal} 个");

        // If nothing needs updating, the batch ends here and reports failure only when a version
        // was unknown.
        autoUpdating = autoTotal > 0;
        if (!autoUpdating)
        {
            RefreshAllItemButtons();
            InvokeAutoUpdateFinished();
            return;
        }

        ApplyProgramScope();
        ProcessAutoUpdateQueue();
    }

    /// <summary>
    /// Starts one update and returns; the finish callback calls back in, so the queue is worked
    /// through one module at a time.
    /// </summary>
    private void ProcessAutoUpdateQueue()
    {
        if (autoQueue.Count == 0)
        {
            autoUpdating = false;
            RefreshAllItemButtons();
            InvokeAutoUpdateFinished();
            return;
        }

        BuiltinModuleItem item = autoQueue.Dequeue();
        updatingItem = item;
        foreach (var row in items)
        {
            if (row.view != null) row.view.SetButtonInteractable(false);
        }

        // Without a popup, the finish callback is registered with UpdateManager directly; either
        // way it is set up before StartUpdate.
        if (progressPopup != null)
        {
            progressPopup.Show(item.name, item.localVersion, item.serverVersion, OnAutoUpdateFinished);
            ApplyProgramScope();
        }
        else
        {
            UpdateManager.Instance.NotifyNextComplete(OnAutoUpdateFinished);
        }
        UpdateManager.Instance.StartUpdate(MakeGameInfo(item), ShouldFullUpdate(item));
    }

    /// <summary>
    /// A failure is recorded but does not stop the queue; the row is reread from disk and marked up
    /// to date either way, with no recheck during a batch.
    /// </summary>
    private void OnAutoUpdateFinished(bool success)
    {
        BuiltinModuleItem item = updatingItem;
        updatingItem = null;
        autoDone++;

        if (!success)
        {
            autoFailed = true;
            Debug.LogError("[BuiltinModule] 模块更新失败: " + (item != null ? item.name : "未知"));
        }

        if (item != null)
        {
            item.localVersion = ReadLocalVersion(item.path);
            item.hasUpdate = false;
            RefreshItemUI(item);
        }

        ProcessAutoUpdateQueue();
    }

    /// <summary>
    /// Resets the progress counts and clears the stored callback before calling it, so it runs once
    /// and may start a new batch.
    /// </summary>
    private void InvokeAutoUpdateFinished()
    {
        programBase = 0;
        autoTotal = 0;
        autoDone = 0;

        var callback = onAutoUpdateAllFinished;
        onAutoUpdateAllFinished = null;
        callback?.Invoke(!autoFailed);
    }

    private void RefreshItemUI(BuiltinModuleItem item)
    {
        BuiltinModuleItemView view = item.view;
        if (view == null) return;

        string local = VersionManager.ExtractVersionNumber(item.localVersion);
        string server = VersionManager.ExtractVersionNumber(item.serverVersion);

        view.SetVersionText(string.IsNullOrEmpty(server)
            ? "本地版本: " + local
            : "本地版本: " + local + "    服务器版本: " + server);

        // An empty server version after a reply is treated as unreachable, and the button becomes
        // a retry.
        if (string.IsNullOrEmpty(server))
        {
            view.SetStatusText("无法连接服务器");
            view.SetButtonInteractable(CanInteract(true));
            view.SetButtonText("重试");
            return;
        }

        if (!item.hasUpdate)
        {
            view.SetStatusText("已是最新");
            view.SetButtonInteractable(false);
            view.SetButtonText("已是最新");
            return;
        }

        // Full when nothing is installed or the major or minor part differs; otherwise only the
        // patch differs and the update is optional.
        bool full = ShouldFullUpdate(item);
        view.SetStatusText(full ? "大版本不同,必须更新" : "小版本更新(可选)");
        view.SetButtonInteractable(CanInteract(true));
        view.SetButtonText("更新");
    }

    private bool CanInteract(bool wouldBeEnabled)
    {
        if (autoUpdating) return false;
        if (readOnly) return false;
        return wouldBeEnabled;
    }

    private void OnItemButtonClick(BuiltinModuleItem item)
    {
        // Clicks are ignored while any update runs.
        if (updatingItem != null) return;
        if (autoUpdating || readOnly) return;
        if (item.view == null) return;

        // A row without a server version gets a fresh check that does not count toward a round.
        if (string.IsNullOrEmpty(item.serverVersion))
        {
            item.view.SetStatusText("检查中...");
            item.view.SetButtonText("检查中");
            item.view.SetButtonInteractable(false);
            CheckItem(item);
            return;
        }

        if (!item.hasUpdate) return;

        updatingItem = item;
        foreach (var row in items)
        {
            if (row.view != null) row.view.SetButtonInteractable(false);
        }

        if (progressPopup != null)
            progressPopup.Show(item.name, item.localVersion, item.serverVersion, OnUpdateFinished);
        else
            UpdateManager.Instance.NotifyNextComplete(OnUpdateFinished);
        UpdateManager.Instance.StartUpdate(MakeGameInfo(item), ShouldFullUpdate(item));
    }

    /// <summary>
    /// The success flag is not read: the row is reread from disk, shown as current, then rechecked
    /// so the server decides whether it still needs an update. The other rows are refreshed to
    /// re-enable their buttons.
    /// </summary>
    private void OnUpdateFinished(bool success)
    {
        BuiltinModuleItem item = updatingItem;
        updatingItem = null;
        if (item != null) item.localVersion = ReadLocalVersion(item.path);

        foreach (var row in items)
        {
            if (row.view == null) continue;
            if (row == item)
            {
                row.hasUpdate = false;
                RefreshItemUI(row);
                CheckItem(row);
            }
            else
            {
                RefreshItemUI(row);
            }
        }
    }

    private GameInfo MakeGameInfo(BuiltinModuleItem item)
    {
        return new GameInfo
        {
            id = item.name,
            name = item.name,
            path = item.path,
            localVersion = item.localVersion,
            hasUpdate = item.hasUpdate,
        };
    }

    /// <summary>
    /// Example: 1.2.3 against 1.2.9 is a partial update, while 1.2.3 against 1.3.0, an empty folder
    /// or an unknown server version is a full one.
    /// </summary>
    private bool ShouldFullUpdate(BuiltinModuleItem item)
    {
        if (item.localVersion == "0.0.0") return true;
        if (!Directory.Exists(item.path) || Directory.GetFileSystemEntries(item.path).Length == 0)
            return true;
        if (string.IsNullOrEmpty(item.serverVersion)) return true;
        return HasCoreDifference(item.localVersion, item.serverVersion);
    }

    private static bool HasCoreDifference(string local, string server)
    {
        int[] loc = ParseVersionParts(local);
        int[] srv = ParseVersionParts(server);
        return loc[0] != srv[0] || loc[1] != srv[1];
    }

    /// <summary>
    /// After ExtractVersionNumber, parts that are missing or not numeric become 0 and any part past
    /// the third is ignored.
    /// </summary>
    private static int[] ParseVersionParts(string version)
    {
        string clean = VersionManager.ExtractVersionNumber(version);
        int[] parts = new[] { 0, 0, 0 };
        if (string.IsNullOrEmpty(clean)) return parts;
        string[] split = clean.Split('.');
        for (int i = 0; i < 3 && i < split.Length; i++)
            int.TryParse(split[i], out parts[i]);
        return parts;
    }

    /// <summary>
    /// Scans for quotes around the first "version" key instead of parsing JSON; a missing file, key
    /// or value, or any read error, gives 0.0.0.
    /// </summary>
    private static string ReadLocalVersion(string dir)
    {
        string versionFile = Path.Combine(dir, "version.json");
        if (!File.Exists(versionFile)) return "0.0.0";
        try
        {
            string json = File.ReadAllText(versionFile);
            int idx = json.IndexOf("\"version\"");
            if (idx < 0) return "0.0.0";
            // The value starts after the first quote behind the key's colon, so "version":"1.0.0"
            // and "version": "1.0.0" both read as 1.0.0.
            int start = json.IndexOf('"', json.IndexOf(':', idx)) + 1;
            // Covers a quote that is the file's last character, which leaves no room for a value.
            if (start >= json.Length) return "0.0.0";
            int end = json.IndexOf('"', start);
            if (end < 0) return "0.0.0";
            return json.Substring(start, end - start);
        }
        catch { return "0.0.0"; }
    }
}
