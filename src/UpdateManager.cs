/*
 * Checks whether a game install is behind the server and brings it up to date. It does this either
 * by downloading and unpacking a full zip package, or by diffing per-file MD5 lists and fetching
 * only the files that changed. Version checks go through RemoteVersionService when it applies for
 * the game, fall back to a CDN version.json, and compare three numeric version parts. StartUpdate
 * runs one update coroutine at a time; the full and incremental paths share the progress object
 * and updateAborted, and each failure path clears isUpdating and raises OnUpdateComplete itself.
 * Both paths write version.json last through a temp file, so UpdateCoroutine treats its presence
 * as proof the install finished.
 */
using UnityEngine;
using UnityEngine.Networking;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Diagnostics;

public class UpdateManager : MonoBehaviour
{
    /// 全量更新的总进度里，下载阶段占的比例（剩余0.3归解压）。
    private const float DownloadPhaseWeight = 0.7f;
    /// <summary>
    /// Name of the root version file. In a full package it is the entry held back and committed
    /// last. In an incremental update it is both the local file list and the version marker.
    /// </summary>
    private const string VersionFileName = "version.json";

    /// 增量更新的变更清单。
    private List<FileChange> changes = new List<FileChange>();
    /// <summary>
    /// One mutable instance re-sent on every OnProgressChanged call. FullUpdate swaps in a fresh
    /// instance; the incremental path keeps mutating the existing one.
    /// </summary>
    private UpdateProgress progress = new UpdateProgress();

    /// <summary>
    /// Set in Awake, so when several instances wake, the last one to wake is what Instance returns.
    /// </summary>
    private static UpdateManager instance;
    public static UpdateManager Instance
    {
        get { return instance; }
    }
    
    /// <summary>
    /// currentGameId and currentGame are captured by StartUpdate and read by the coroutines for the
    /// rest of that update.
    /// </summary>
    private string currentGameId;
    private GameInfo currentGame;
    private string tempPath;
    /// <summary>
    /// True from StartUpdate until a coroutine reaches a success or failure exit. While it is set,
    /// further StartUpdate calls are rejected.
    /// </summary>
    private bool isUpdating;
    private bool updateAborted;   // 最近一次更新是否已放弃，让UpdateCoroutine不再报告成功

    public event Action<UpdateProgress> OnProgressChanged;
    public event Action<bool, string> OnUpdateComplete;

    void Awake()
    {
        instance = this;
        // Staging folder beside the Unity data folder. The full package zip is downloaded here
        // before it is unpacked into the game folder.
        tempPath = Path.Combine(Application.dataPath, "..", "TempUpdate");
    }

    void Start()
    {
        // Runs after Awake has fixed tempPath, so the staging folder exists before any update
        // downloads into it.
        if (!Directory.Exists(tempPath))
        {
            Directory.CreateDirectory(tempPath);
        }
    }
    
    /// <summary>
    /// Reads the local version, stores it on the game object, then resolves the server version
    /// asynchronously. onComplete receives (hasUpdate, serverVersion), or (false, "") when no
    /// usable server version arrives.
    /// </summary>
    public void CheckForUpdate(GameInfo game, Action<bool, string> onComplete)
    {
        string localVersion = GetLocalVersion(game.path);
        game.localVersion = localVersion; //更新game对象的本地版本
        UnityEngine.Debug.Log("[CheckUpdate] 目标: " + game.id + ", 本地版本: " + localVersion);

        // Only games the remote service claims use it; any error from it drops to the CDN path
        // instead of failing the check.
        if (RemoteVersionService.ShouldUseFor(game.id))
        {
            RemoteVersionService.Fetch(
                version => CompleteCheck(game, localVersion, version, onComplete),
                error =>
                {
                    // 接口挂了不影响玩游戏，回落到原来的CDN清单。
                    UnityEngine.Debug.LogWarning("[CheckUpdate] 版本接口不可用，回落到CDN version.json: " + error);
                    CheckFromCdn(game, localVersion, onComplete);
                });
            return;
        }

        CheckFromCdn(game, localVersion, onComplete);
    }

    /// 原来的做法：请求CDN上的version.json清单。
    private void CheckFromCdn(GameInfo game, string localVersion, Action<bool, string> onComplete)
    {
        string baseUrl = ConfigManager.Instance.GetServerUrl();
        string url = baseUrl + "/" + game.id + "/version.json";
        UnityEngine.Debug.Log("[CheckUpdate] 请求URL: " + url);

        var requestSw = Stopwatch.StartNew();
        // On a request error the callback gets (false, "") but game.hasUpdate is left as it was,
        // unlike the empty-response branch, which clears it.
        NetworkManager.Instance.Get(url, json =>
        {
            requestSw.Stop();
            UpdateReport.Current?.AddRequest(requestSw.ElapsedMilliseconds);

            if (string.IsNullOrEmpty(json))
            {
                UnityEngine.Debug.LogError("[CheckUpdate] 返回为空: " + url);
                game.hasUpdate = false;
                onComplete?.Invoke(false, "");
                return;
            }

            // Only the version field of the parsed result is used here; if it cannot be found it
            // comes back as "0.0.0", which is non-empty and so goes on to comparison.
            var serverInfo = ParseServerVersion(json);

            CompleteCheck(game, localVersion, serverInfo.version, onComplete);
        }, error =>
        {
            requestSw.Stop();
            UpdateReport.Current?.AddRequest(requestSw.ElapsedMilliseconds);

            UnityEngine.Debug.LogError("[CheckUpdate] 请求失败: " + url + ", 错误: " + error);
            onComplete?.Invoke(false, "");
        });
    }

    /// <summary>
    /// Shared tail of both check paths. CompareVersions returns positive when the server is newer,
    /// e.g. local "1.2.0" and server "1.3.0" gives 1, so hasUpdate becomes true and "1.3.0" is
    /// passed on.
    /// </summary>
    private void CompleteCheck(GameInfo game, string localVersion, string serverVersion, Action<bool, string> onComplete)
    {
        if (string.IsNullOrEmpty(serverVersion))
        {
            UnityEngine.Debug.LogError("[CheckUpdate] 拿不到服务器版本号: " + game.id);
            game.hasUpdate = false;
            onComplete?.Invoke(false, "");
            return;
        }

        int cmp = CompareVersions(localVersion, serverVersion);
        UnityEngine.Debug.Log("[CheckUpdate] 服务器版本: " + serverVersion + ", 比对结果: " + cmp);
        game.hasUpdate = (cmp > 0);
        onComplete?.Invoke(game.hasUpdate, serverVersion);
    }

    /// 把本地version.json写成接口返回的版本号，让下一次查询能正确判断是否已最新。
    public bool OverwriteLocalVersion(string gamePath, string version)
    {
        // An empty version never touches disk and reports false, so callers can tell nothing was
        // written.
        if (string.IsNullOrEmpty(version))
        {
            return false;
        }
        bool ok = VersionManager.WriteLocalVersion(gamePath, version);
        UnityEngine.Debug.Log(ok
            ? "[UpdateManager] 本地版本已对齐接口版本: " + version
            : "[UpdateManager] 本地版本对齐失败, 路径: " + gamePath);
        return ok;
    }
    
    /// 只把下一次更新的结果交给onFinished；没有进度弹窗转交完成回调时使用。
    public void NotifyNextComplete(Action<bool> onFinished)
    {
        // The handler is declared first and assigned after so the lambda can refer to itself and
        // unsubscribe. That makes it fire for exactly one OnUpdateComplete, success or failure.
        Action<bool, string> handler = null;
        handler = (success, message) =>
        {
            OnUpdateComplete -= handler;
            onFinished(success);
        };
        OnUpdateComplete += handler;
    }

    public void StartUpdate(GameInfo game, bool fullUpdate = false)
    {
        // A second request while one is running is only logged. OnUpdateComplete is not raised for
        // it, so a NotifyNextComplete waiter sees the running update's result instead.
        if (isUpdating)
        {
            UnityEngine.Debug.LogError("[UpdateManager] 上一次更新尚未结束，忽略本次请求: " + game.id);
            return;
        }

        currentGame = game;
        currentGameId = game.id;
        isUpdating = true;
        // Reset so that a failure left over from an earlier run does not suppress this run's
        // success report.
        updateAborted = false;
        progress.isFullPackagePhase = false;

        // All further work is asynchronous. Completion arrives only through OnUpdateComplete,
        // raised either by a failing sub-coroutine or at the end of UpdateCoroutine.
        StartCoroutine(UpdateCoroutine(fullUpdate));
    }
    
    /// <summary>
    /// Runs the chosen update path, then finalizes. If the path aborted, it has already reported
    /// failure, so this returns silently. Otherwise version.json must exist, and its version, a
    /// timestamp and hasUpdate=false are saved through ConfigManager.
    /// </summary>
    IEnumerator UpdateCoroutine(bool fullUpdate)
    {
        string baseUrl = ConfigManager.Instance.GetServerUrl();
        string gameUrl = baseUrl + "/" + currentGameId;
        string gamePath = currentGame.path;
        
        if (fullUpdate)
        {
            yield return StartCoroutine(FullUpdate(gameUrl, gamePath));
        }
        else
        {
            yield return StartCoroutine(IncrementalUpdate(gameUrl, gamePath));
        }

        if (updateAborted)
        {
            yield break;
        }

        string versionPath = Path.Combine(gamePath, VersionFileName);
        if (!File.Exists(versionPath))
        {
            // Distinguishes a folder that ended up empty or missing from one that has files but no
            // version.json, so the failure reason is more specific.
            string missingReason = (!Directory.Exists(gamePath) || Directory.GetFileSystemEntries(gamePath).Length == 0)
                ? "下载后目录仍为空"
                : "下载的文件中没有version.json";
            UnityEngine.Debug.LogError("[UpdateManager] " + missingReason + ", 路径: " + versionPath);
            UpdateReport.Current?.SetFailure("install", missingReason);
            isUpdating = false;
            OnUpdateComplete?.Invoke(false, missingReason);
            yield break;
        }

        // version.json was committed last by both paths, so reading it here gives the version that
        // was just installed.
        string newVersion = ReadVersionFromLocalFile(gamePath);
        currentGame.localVersion = newVersion;
        currentGame.lastUpdated = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        currentGame.hasUpdate = false;

        ConfigManager.Instance.UpdateGameInfo(currentGame);

        isUpdating = false;
        OnUpdateComplete?.Invoke(true, "更新完成");
    }
    
    /// <summary>
    /// Downloads the game's full zip to the staging folder, wipes the game folder except the
    /// protected data path, then unpacks. Download accounts for the first 70% of progress and
    /// extraction for the remaining 30%.
    /// </summary>
    IEnumerator FullUpdate(string gameUrl, string gamePath)
    {
        // 全量包在 gameUrl 下（<游戏ID>_full.zip）
        string fullZipUrl = gameUrl + "/" + currentGameId + "_full.zip";
        string zipPath = Path.Combine(tempPath, "full.zip");
        progress = new UpdateProgress
        {
            totalFiles = 1,
            completedFiles = 0,
            currentFile = "下载全量包",
            isFullPackagePhase = true
        };
        OnProgressChanged?.Invoke(progress);

        // 下载全量包
        bool downloadComplete = false;
        bool downloadSuccess = false;
        var downloadSw = Stopwatch.StartNew();
        NetworkManager.Instance.DownloadFile(fullZipUrl, zipPath, success =>
        {
            downloadSw.Stop();
            UpdateReport.Current?.AddDownload(downloadSw.ElapsedMilliseconds);
            downloadSuccess = success;
            downloadComplete = true;
        }, p =>
        {
            // p is the download fraction reported by NetworkManager; it is scaled into the first
            // DownloadPhaseWeight share of overall progress.
            progress.downloadedBytes = (long)(p * 1_000_000);
            progress.progress = p * DownloadPhaseWeight;
            OnProgressChanged?.Invoke(progress);
        });

        // Polls once per frame until the download callback flips the flag. Both flags are set from
        // that callback, so downloadSuccess is final once the loop exits.
        while (!downloadComplete)
        {
            yield return null;
        }

        if (!downloadSuccess)
        {
            string downloadError = "全量包下载失败";
            UnityEngine.Debug.LogError("[FullUpdate] 下载失败，取消更新");
            UpdateReport.Current?.SetFailure("download", downloadError);
            progress.currentFile = "下载失败";
            OnProgressChanged?.Invoke(progress);
            isUpdating = false;
            updateAborted = true;
            OnUpdateComplete?.Invoke(false, downloadError);
            yield break;
        }

        // 格式化本地状态
        progress.currentFile = "解压中";
        progress.isFullPackagePhase = false;
        progress.progress = DownloadPhaseWeight;
        OnProgressChanged?.Invoke(progress);

        // This folder survives the wipe below. Everything else under gamePath, including the old
        // version.json, is removed before extraction.
        string protectedDataPath = Path.Combine(gamePath, "蔚蓝穿越-VR飞行工坊_Data", "PATH");
        var localCleanupSw = Stopwatch.StartNew();
        try
        {
            // The wipe happens only after a successful download, so a failed download leaves the
            // existing install untouched.
            if (Directory.Exists(gamePath))
            {
                DeleteGameContentsExcept(gamePath, protectedDataPath);
            }
            else
            {
                // 全新安装时没有目录，直接创建。
                Directory.CreateDirectory(gamePath);
            }
            localCleanupSw.Stop();
            UpdateReport.Current?.AddInstall(localCleanupSw.ElapsedMilliseconds);
        }
        catch (Exception e)
        {
            localCleanupSw.Stop();
            UpdateReport.Current?.AddInstall(localCleanupSw.ElapsedMilliseconds);
            string extractError = "解压准备失败: " + e.Message;
            UnityEngine.Debug.LogError("[FullUpdate] " + extractError);
            UpdateReport.Current?.SetFailure("install", extractError);
            progress.currentFile = "解压失败";
            OnProgressChanged?.Invoke(progress);
            isUpdating = false;
            updateAborted = true;
            OnUpdateComplete?.Invoke(false, extractError);
            yield break;
        }

        bool extractSuccess = true;
        var extractSw = Stopwatch.StartNew();
        // ExtractZip cannot return a value as a coroutine, so it reports failure through this
        // callback, which clears the local flag.
        yield return StartCoroutine(ExtractZip(zipPath, gamePath, () => extractSuccess = false));
        extractSw.Stop();
        UpdateReport.Current?.AddInstall(extractSw.ElapsedMilliseconds);

        // The zip is removed whether or not extraction succeeded, so a retry always downloads it
        // again.
        if (File.Exists(zipPath))
        {
            File.Delete(zipPath);
        }

        if (!extractSuccess)
        {
            string extractError = "全量包解压失败";
            UpdateReport.Current?.SetFailure("install", extractError);
            isUpdating = false;
            updateAborted = true;
            OnUpdateComplete?.Invoke(false, extractError);
        }
        else
        {
            // On success, isUpdating and OnUpdateComplete are left for UpdateCoroutine, which
            // reports after checking version.json.
            progress.completedFiles = progress.totalFiles;
            progress.progress = 1f;
            OnProgressChanged?.Invoke(progress);
        }
    }

    /// 格式化全量包时只清空业务文件，受保护的数据目录必须保留。
    private static void DeleteGameContentsExcept(string gamePath, string protectedPath)
    {
        // Normalized to a full path without a trailing separator, so it can be compared exactly
        // against each entry's full path.
        string protectedFull = Path.GetFullPath(protectedPath)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        foreach (var entry in Directory.GetFileSystemEntries(gamePath))
        {
            DeleteEntryExcept(entry, protectedFull);
        }
    }

    /// <summary>
    /// Files are always deleted. A directory equal to the protected path is kept. A directory that
    /// is not an ancestor of it is deleted outright. An ancestor is descended into, e.g. with
    /// protected Game/X_Data/PATH, Game/X_Data is walked, so its other children go and PATH stays.
    /// </summary>
    private static void DeleteEntryExcept(string entry, string protectedFull)
    {
        if (File.Exists(entry))
        {
            File.Delete(entry);
            return;
        }

        if (!Directory.Exists(entry))
        {
            return;
        }

        string entryFull = Path.GetFullPath(entry).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (string.Equals(entryFull, protectedFull, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Appending the separator stops a sibling such as Game/X_Data2 from matching as a prefix
        // of Game/X_Data/PATH.
        if (!protectedFull.StartsWith(entryFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            Directory.Delete(entry, true);
            return;
        }

        foreach (var child in Directory.GetFileSystemEntries(entry))
        {
            DeleteEntryExcept(child, protectedFull);
        }
    }
    
    /// <summary>
    /// Unpacks every archive entry into gamePath, holding the root version.json back until all
    /// other files succeed. It then writes that file through a temp file. Any failure logs, updates
    /// progress and calls onError once.
    /// </summary>
    IEnumerator ExtractZip(string zipPath, string gamePath, Action onError)
    {
        bool failed = false;
        string errorMsg = null;

        ZipArchive opened;
        try
        {
            // 截断或损坏的全量包在打开时就会抛异常，按解压失败处理
            opened = ZipFile.OpenRead(zipPath);
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError("[FullUpdate] 解压失败: " + e.Message);
            progress.currentFile = "解压失败";
            OnProgressChanged?.Invoke(progress);
            onError?.Invoke();
            yield break;
        }

        using (var archive = opened)
        {
            // 版本文件必须是最后完成的提交点。只有全部业务文件成功解压后，
            // 才会用version.json表达该版本已经可用；中途失败时保持旧版本。
            var fileEntries = new List<ZipArchiveEntry>();
            ZipArchiveEntry versionEntry = null;
            foreach (var entry in archive.Entries)
            {
                // Directory entries have an empty Name. They are skipped because ExtractToFile
                // needs a file, and parent folders are created per file anyway.
                if (string.IsNullOrEmpty(entry.Name))  //跳过文件夹
                {
                    continue;
                }
                // Only the first entry whose full path is exactly version.json, case-insensitive,
                // is held back. A version.json inside a subfolder is extracted as an ordinary
                // file.
                if (versionEntry == null && IsRootVersionEntry(entry))
                {
                    versionEntry = entry;
                    continue;
                }
                fileEntries.Add(entry);
            }
            // Counts the version file as one extra unit when present, so completedFiles reaches
            // total only after it is committed.
            int total = fileEntries.Count + (versionEntry != null ? 1 : 0);
            progress.totalFiles = total;
            progress.completedFiles = 0;

            long totalBytes = 0;
            foreach (var e in fileEntries)
            {
                totalBytes += e.Length;
            }
            if (versionEntry != null)
            {
                totalBytes += versionEntry.Length;
            }
            long extractedBytes = 0;
            progress.totalBytes = totalBytes;
            progress.downloadedBytes = 0;

            var sw = new Stopwatch();
            sw.Start();

            // 业务文件全部解压时不写版本文件；全部成功后再提交版本文件。
            for (int i = 0; i < fileEntries.Count; i++)
            {
                var entry = fileEntries[i];   //业务文件

                try
                {
                    string destPath = Path.Combine(gamePath, entry.FullName);
                    // Rejects entries whose path, once combined and normalized, leaves gamePath
                    // (for example through ".." segments). The exception is caught just below and
                    // ends extraction.
                    if (!IsInsideFolder(gamePath, destPath))
                    {
                        throw new IOException("解压路径超出游戏目录: " + entry.FullName);
                    }
                    string dir = Path.GetDirectoryName(destPath);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                    entry.ExtractToFile(destPath, true);  //第二个参数是是否覆盖同名文件
                }
                catch (Exception e)
                {
                    failed = true;
                    errorMsg = e.Message;
                    break;
                }

                extractedBytes += entry.Length;
                // Byte-weighted when sizes are known. For example, entries of 100, 200 and 700
                // bytes give 0.1 after the first, so overall progress is 0.7 + 0.3 × 0.1 = 0.73.
                // With all-zero sizes it falls back to file counts.
                float fileProgress = totalBytes > 0
                    ? (float)extractedBytes / totalBytes
                    : (total > 0 ? (float)(i + 1) / total : 1f);
                progress.completedFiles = i + 1;
                progress.downloadedBytes = extractedBytes;
                progress.currentFile = "解压中";
                progress.progress = DownloadPhaseWeight + (1f - DownloadPhaseWeight) * fileProgress;
                OnProgressChanged?.Invoke(progress);

                // 超过时间预算就让出一帧，避免更新界面卡在固定百分比。
                if (sw.ElapsedMilliseconds >= 30)
                {
                    sw.Restart();
                    yield return null;
                }
            }

            // 只有业务文件全部成功时才提交版本文件；失败提前退出则保留旧版本。
            if (!failed && versionEntry != null)
            {
                progress.currentFile = "写入版本信息";
                OnProgressChanged?.Invoke(progress);

                try
                {
                    // 先写为临时文件，再替换提交
                    string versionDest = Path.Combine(gamePath, VersionFileName);
                    string versionTemp = versionDest + ".tmp";

                    // A stale temp file from an earlier interrupted run is removed first.
                    if (File.Exists(versionTemp))
                    {
                        File.Delete(versionTemp);
                    }

                    versionEntry.ExtractToFile(versionTemp, true);
                    CommitFileAtomically(versionTemp, versionDest);

                    extractedBytes += versionEntry.Length;
                    progress.downloadedBytes = extractedBytes;
                    progress.completedFiles = total;
                    UnityEngine.Debug.Log("[FullUpdate] 全量包解压完成，版本文件已最后提交");
                }
                catch (Exception e)
                {
                    failed = true;
                    errorMsg = e.Message;
                }
            }

            sw.Stop();
        }

        if (failed)
        {
            UnityEngine.Debug.LogError("[FullUpdate] 解压失败: " + errorMsg);
            progress.currentFile = "解压失败";
            OnProgressChanged?.Invoke(progress);
            onError?.Invoke();
        }
    }

    /// <summary>
    /// True when path resolves inside baseFolder. The trailing separator added to the base keeps
    /// "Game2/x" from counting as inside "Game". An empty base means the current directory, and
    /// path errors count as outside.
    /// </summary>
    private static bool IsInsideFolder(string baseFolder, string path)
    {
        try
        {
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static bool IsRootVersionEntry(ZipArchiveEntry entry)
    {
        return string.Equals(
            entry.FullName,
            VersionFileName,
            StringComparison.OrdinalIgnoreCase);
    }

    // 用临时文件替换原有版本文件；目标不存在时回落到普通Move，
    // 替换失败时回落到复制，最后清理临时文件。
    private static void CommitFileAtomically(string tempPath, string destPath)
    {
        try
        {
            if (File.Exists(destPath))
            {
                File.Replace(tempPath, destPath, null);
            }
            else
            {
                File.Move(tempPath, destPath);
            }
        }
        catch (Exception)
        {
            if (!File.Exists(tempPath))
            {
                throw;
            }
            File.Copy(tempPath, destPath, true);
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot hide the outcome of the commit above.
            if (File.Exists(tempPath))
            {
                try { File.Delete(tempPath); }
                catch (Exception) { }
            }
        }
    }
    
    /// <summary>
    /// Fetches the server's version.json and diffs its file→MD5 map against the local one, then
    /// downloads or deletes each changed file. Downloads are verified by MD5 with up to three
    /// attempts. Finally the server version.json is fetched again and committed locally.
    /// </summary>
    IEnumerator IncrementalUpdate(string gameUrl, string gamePath)
    {
        string serverUrl = ConfigManager.Instance.GetServerUrl();
        string versionUrl = serverUrl + "/" + currentGameId + "/version.json";
        
        progress.currentFile = "获取版本信息";
        OnProgressChanged?.Invoke(progress);
        
        string serverVersionJson = null;
        bool done = false;
        var requestSw = Stopwatch.StartNew();
        NetworkManager.Instance.Get(versionUrl, result =>
        {
            requestSw.Stop();
            UpdateReport.Current?.AddRequest(requestSw.ElapsedMilliseconds);
            serverVersionJson = result;
            done = true;
        }, error =>
        {
            requestSw.Stop();
            UpdateReport.Current?.AddRequest(requestSw.ElapsedMilliseconds);
            done = true;
        });

        while (!done)
        {
            yield return null;
        }
        
        // Both a request error and an empty body leave serverVersionJson null or empty, so both
        // abort here.
        if (string.IsNullOrEmpty(serverVersionJson))
        {
            string versionError = "获取版本信息失败";
            UnityEngine.Debug.LogError("[IncrementalUpdate] " + versionError + ", URL: " + versionUrl);
            UpdateReport.Current?.SetFailure("download", versionError);
            progress.currentFile = versionError;
            OnProgressChanged?.Invoke(progress);
            isUpdating = false;
            updateAborted = true;
            OnUpdateComplete?.Invoke(false, versionError);
            yield break;
        }
        var serverFiles = ParseVersionJson(serverVersionJson);

        // 找差异
        var localFiles = LoadLocalVersionFiles(gamePath);
        changes.Clear();

        int totalChanges = 0;
        
        foreach (var kvp in serverFiles)
        {
            // A path counts as changed when it is missing locally or its stored hash string
            // differs. The comparison is exact, so a hash differing only in letter case also
            // triggers a download.
            if (!localFiles.ContainsKey(kvp.Key) || localFiles[kvp.Key] != kvp.Value)
            {
                changes.Add(new FileChange
                {
                    relativePath = kvp.Key,
                    serverMd5 = kvp.Value,
                    type = FileChange.ChangeType.Add
                });
                totalChanges++;
            }
        }
        
        // Local-only paths are queued for deletion after all Adds, so downloads run before
        // removals.
        foreach (var kvp in localFiles)
        {
            if (!serverFiles.ContainsKey(kvp.Key))
            {
                changes.Add(new FileChange
                {
                    relativePath = kvp.Key,
                    type = FileChange.ChangeType.Delete
                });
                totalChanges++;
            }
        }

        //数据下载处理
        progress.totalFiles = totalChanges;
        progress.completedFiles = 0;

        int completed = 0;

        foreach (var change in changes)
        {
            progress.currentFile = change.relativePath;
            progress.completedFiles = completed;
            // Progress is the share of changes finished before this one; with zero changes it is
            // reported as complete.
            progress.progress = totalChanges > 0 ? (float)completed / totalChanges : 1f;
            OnProgressChanged?.Invoke(progress);

            if (change.type == FileChange.ChangeType.Delete)
            {
                string filePath = Path.Combine(gamePath, change.relativePath);
                // An out-of-folder delete is only skipped with a warning, whereas an out-of-folder
                // download below aborts the whole update.
                if (!IsInsideFolder(gamePath, filePath))
                {
                    UnityEngine.Debug.LogWarning("[IncrementalUpdate] 路径超出游戏目录，跳过删除: " + change.relativePath);
                }
                else if (File.Exists(filePath))
                {
                    var localDeleteSw = Stopwatch.StartNew();
                    File.Delete(filePath);
                    localDeleteSw.Stop();
                    UpdateReport.Current?.AddInstall(localDeleteSw.ElapsedMilliseconds);
                }
            }
            else
            {
                string fileUrl = serverUrl + "/" + currentGameId + "/files/" + change.relativePath;
                string filePath = Path.Combine(gamePath, change.relativePath);

                if (!IsInsideFolder(gamePath, filePath))
                {
                    string pathError = "文件路径超出游戏目录: " + change.relativePath;
                    UnityEngine.Debug.LogError("[更新失败] " + pathError);
                    UpdateReport.Current?.SetFailure("download", pathError);
                    isUpdating = false;
                    updateAborted = true;
                    OnUpdateComplete?.Invoke(false, pathError);
                    yield break;
                }

                string directory = Path.GetDirectoryName(filePath);
                // filePath was checked to lie inside gamePath, so this directory is gamePath or
                // one of its subfolders.
                Directory.CreateDirectory(directory);

                // 下载失败时重试3次后放弃
                bool downloadSuccess = false;
                // Each attempt resets done and waits for its own callback. A failed or mismatched
                // file is deleted, and the loop waits one second before the next attempt,
                // including after the third.
                for (int retry = 0; retry < 3; retry++)
                {
                    done = false;
                    var fileDownloadSw = Stopwatch.StartNew();
                    NetworkManager.Instance.DownloadFile(fileUrl, filePath, success =>
                    {
                        fileDownloadSw.Stop();
                        UpdateReport.Current?.AddDownload(fileDownloadSw.ElapsedMilliseconds);
                        if (success)
                        {
                            var checkSw = Stopwatch.StartNew();
                            string md5 = CalculateMD5(filePath);
                            checkSw.Stop();
                            UpdateReport.Current?.AddCheck(checkSw.ElapsedMilliseconds);
                            if (md5 != change.serverMd5)
                            {
                                UnityEngine.Debug.LogWarning("文件MD5不匹配: " + change.relativePath);
                                UpdateReport.Current?.MarkCheckMismatch(change.relativePath);
                            }
                            // MD5不匹配按下载失败处理：删掉文件重试，不会装上错误的文件
                            downloadSuccess = md5 == change.serverMd5;
                        }
                        done = true;
                    }, fileProgress =>
                    {
                        progress.currentFile = change.relativePath;
                        progress.completedFiles = completed;
                        // Adds the current file's fraction to the finished count, e.g. 1 of 4 done
                        // and this file at 0.5 gives (1 + 0.5) / 4 = 0.375.
                        progress.progress = totalChanges > 0 ? (completed + fileProgress) / totalChanges : 1f;
                        OnProgressChanged?.Invoke(progress);
                    });

                    while (!done)
                    {
                        yield return null;
                    }

                    if (downloadSuccess)
                    {
                        break;
                    }

                    // 删掉半下载文件，然后重试
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                    UnityEngine.Debug.LogWarning("[重试 " + (retry + 1) + "/3] 下载失败: " + change.relativePath);
                    yield return new WaitForSeconds(1f);
                }

                if (!downloadSuccess)
                {
                    // 下载彻底失败：放弃更新，不再继续foreach
                    string error = "文件下载失败: " + change.relativePath;
                    UnityEngine.Debug.LogError("[更新失败] " + error);
                    UpdateReport.Current?.SetFailure("download", error);
                    isUpdating = false;
                    updateAborted = true;
                    OnUpdateComplete?.Invoke(false, error);
                    yield break;
                }
            }
            // Counts deletes, skipped deletes and verified downloads alike, matching totalChanges.
            completed++;
        }
        // 增量更新成功后下载 version.json —— version.json 写到 gamePath 下（不在 files/ 子目录）

        // 所有文件下载成功才下载 version.json
        progress.currentFile = "下载版本文件";
        OnProgressChanged?.Invoke(progress);

        bool versionDone = false;
        bool versionSuccess = false;
        string remoteVersionUrl = serverUrl + "/" + currentGameId + "/version.json";
        var versionSw = Stopwatch.StartNew();
        // Requested again rather than reusing serverVersionJson, and written only after every file
        // is in place. An empty body or an error leaves versionSuccess false.
        NetworkManager.Instance.Get(remoteVersionUrl, versionJson =>
        {
            versionSw.Stop();
            UpdateReport.Current?.AddRequest(versionSw.ElapsedMilliseconds);
            if (string.IsNullOrEmpty(versionJson))
            {
                UnityEngine.Debug.LogError("[IncrementalUpdate] 版本文件内容为空，放弃提交");
                UpdateReport.Current?.SetFailure("download", "版本文件内容为空");
                versionDone = true;
                return;
            }

            var installSw = Stopwatch.StartNew();
            WriteVersionJsonAtomically(gamePath, versionJson);
            installSw.Stop();
            UpdateReport.Current?.AddInstall(installSw.ElapsedMilliseconds);
            versionSuccess = true;
            versionDone = true;
        }, error =>
        {
            versionSw.Stop();
            UpdateReport.Current?.AddRequest(versionSw.ElapsedMilliseconds);
            string versionError = "版本文件下载失败: " + error;
            UnityEngine.Debug.LogError("[IncrementalUpdate] " + versionError);
            UpdateReport.Current?.SetFailure("download", versionError);
            versionDone = true;
        });

        while (!versionDone)
        {
            yield return null;
        }

        if (!versionSuccess)
        {
            isUpdating = false;
            updateAborted = true;
            OnUpdateComplete?.Invoke(false, "版本文件下载失败");
        }
        else
        {
            // As in FullUpdate, the success report itself is left to UpdateCoroutine.
            progress.completedFiles = totalChanges;
            progress.progress = 1f;
            OnProgressChanged?.Invoke(progress);
        }
    }

    /// <summary>
    /// Creates the folder if needed, writes the text to a .tmp sibling, then commits it over
    /// version.json.
    /// </summary>
    private static void WriteVersionJsonAtomically(string gamePath, string json)
    {
        string versionPath = Path.Combine(gamePath, VersionFileName);
        string tempPath = versionPath + ".tmp";
        string dir = Path.GetDirectoryName(versionPath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        File.WriteAllText(tempPath, json);
        CommitFileAtomically(tempPath, versionPath);
    }
    
    /// <summary>
    /// Pulls the quoted value after the first "version" key and its colon, e.g. {"version":
    /// "1.2.3"} gives 1.2.3. A missing file, missing key or unterminated value yields "0.0.0"; a
    /// missing key makes IndexOf(':', -1) throw, which the catch absorbs.
    /// </summary>
    string ReadVersionFromLocalFile(string gamePath)
    {
        string versionPath = Path.Combine(gamePath, VersionFileName);
        if (!File.Exists(versionPath))
        {
            UnityEngine.Debug.LogWarning("[UpdateManager] 本地版本文件不存在: " + versionPath);
            return "0.0.0";
        }

        string content = File.ReadAllText(versionPath);
        try
        {
            int versionStart = content.IndexOf("\"", content.IndexOf(':', content.IndexOf("\"version\""))) + 1;
            int versionEnd = content.IndexOf("\"", versionStart);
            return content.Substring(versionStart, versionEnd - versionStart);
        }
        catch
        {
            return "0.0.0";
        }
    }
    
    /// <summary>
    /// Same extraction as ReadVersionFromLocalFile, without the warning log, and used by
    /// CheckForUpdate.
    /// </summary>
    string GetLocalVersion(string gamePath)
    {
        string versionPath = Path.Combine(gamePath, "version.json");
        if (File.Exists(versionPath))
        {
            string content = File.ReadAllText(versionPath);
            try
            {
                int versionStart = content.IndexOf("\"", content.IndexOf(':', content.IndexOf("\"version\""))) + 1;
                int versionEnd = content.IndexOf("\"", versionStart);
                return content.Substring(versionStart, versionEnd - versionStart);
            }
            catch
            {
                return "0.0.0";
            }
        }
        return "0.0.0";
    }
    
    /// <summary>
    /// Returns an empty map when the local version.json is absent, so every server file is then
    /// treated as new.
    /// </summary>
    Dictionary<string, string> LoadLocalVersionFiles(string gamePath)
    {
        var versions = new Dictionary<string, string>();
        string versionPath = Path.Combine(gamePath, VersionFileName);
        if (File.Exists(versionPath))
        {
            string content = File.ReadAllText(versionPath);
            versions = ParseVersionJson(content);
        }
        return versions;
    }
    
    /// <summary>
    /// Scans the text from just past "files" to the last closing brace, reading alternating quoted
    /// strings as key then value. Each pair is stored, with later duplicates overwriting earlier
    /// ones; a missing "files" key gives IndexOf -1 + 9 = 8, caught by the &lt; 9 check.
    /// </summary>
    Dictionary<string, string> ParseVersionJson(string json)
    {
        var versions = new Dictionary<string, string>();
        int filesStart = json.IndexOf("\"files\"") + 9;
        int filesEnd = json.LastIndexOf("}");
        
        if (filesStart < 9 || filesEnd < 0)
        {
            return versions;
        }
        
        string filesSection = json.Substring(filesStart, filesEnd - filesStart);
        int pos = 0;
        
        while (pos < filesSection.Length)
        {
            int keyStart = filesSection.IndexOf("\"", pos);
            if (keyStart < 0) break;
            
            int keyEnd = filesSection.IndexOf("\"", keyStart + 1);
            if (keyEnd < 0) break;
            
            string key = filesSection.Substring(keyStart + 1, keyEnd - keyStart - 1);
            
            // Searching from keyEnd + 2 skips the closing quote and the next character before the
            // value's opening quote is looked for.
            int valueStart = filesSection.IndexOf("\"", keyEnd + 2);
            if (valueStart < 0) break;
            
            int valueEnd = filesSection.IndexOf("\"", valueStart + 1);
            if (valueEnd < 0) break;
            
            string value = filesSection.Substring(valueStart + 1, valueEnd - valueStart - 1);
            
            versions[key] = value;
            pos = valueEnd + 1;
        }
        
        return versions;
    }
    
    /// <summary>
    /// Fills the file map and the version string from the same JSON. The version falls back to
    /// "0.0.0" on any parse exception.
    /// </summary>
    ServerVersionInfo ParseServerVersion(string json)
    {
        var info = new ServerVersionInfo();
        info.files = ParseVersionJson(json);
        try
        {
            // 找 "version" 的值
            int versionStart = json.IndexOf("\"", json.IndexOf(':', json.IndexOf("\"version\""))) + 1;
            int versionEnd = json.IndexOf("\"", versionStart);
            info.version = json.Substring(versionStart, versionEnd - versionStart);
        }
        catch
        {
            info.version = "0.0.0";
        }
        return info;
    }
    
    /// <summary>
    /// Compares major, minor and patch in order and returns the first difference. Positive means
    /// the server is newer, e.g. local 1.4.9 and server 1.5.0 returns 1 at the minor part.
    /// </summary>
    int CompareVersions(string local, string server)
    {
        var localParts = ParseVersionParts(local);
        var serverParts = ParseVersionParts(server);
        
        if (serverParts[0] > localParts[0]) return 1;
        if (serverParts[0] < localParts[0]) return -1;
        if (serverParts[1] > localParts[1]) return 1;
        if (serverParts[1] < localParts[1]) return -1;
        if (serverParts[2] > localParts[2]) return 1;
        if (serverParts[2] < localParts[2]) return -1;
        
        return 0;
    }
    
    /// <summary>
    /// Always returns three ints. Missing parts stay 0 and non-numeric parts are set to 0 by
    /// TryParse, so "2.1" gives [2, 1, 0] and parts beyond the third are ignored.
    /// </summary>
    int[] ParseVersionParts(string version)
    {
        string[] parts = VersionManager.ExtractVersionNumber(version)
            .Split(new char[] { '.' }, StringSplitOptions.None);
        int[] result = new int[3];
        
        for (int i = 0; i < 3 && i < parts.Length; i++)
        {
            int.TryParse(parts[i], out result[i]);
        }
        
        return result;
    }
    
    /// <summary>
    /// Hashes the file's full contents and formats them as lowercase hex without dashes. That is
    /// the form compared against the server's hash string.
    /// </summary>
    string CalculateMD5(string filePath)
    {
        using (var md5 = MD5.Create())
        {
            using (var stream = File.OpenRead(filePath))
            {
                byte[] hash = md5.ComputeHash(stream);
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
