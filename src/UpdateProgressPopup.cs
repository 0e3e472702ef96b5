/*
 * Shows download progress and a remaining-time estimate for an update run by UpdateManager, with
 * its event handlers attached only while the component is enabled. Show resets per-run counters
 * and fetches the update description; callers may then set the program scope, completed count or a
 * status override. Each progress event updates the slider and status line and adds a sample to a
 * rolling window of time and local progress. UpdateEta fits a slope to that window and adds the
 * mean duration of finished programs for those still to come. OnUpdateComplete hides the popup
 * unless told to stay and invokes the finish callback once.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

// 通用更新进度弹窗: 独立于 UpdateManager, 订阅其进度事件 + ETA 估算。
public class UpdateProgressPopup : MonoBehaviour
{
    [SerializeField] private GameObject panel;
    [SerializeField] private Text titleText;
    [SerializeField] private Text versionText;
    [SerializeField] private Text descText;
    [SerializeField] private Slider progressSlider;
    [SerializeField] private Text progressText;
    [SerializeField] private Text statusText;

    /// <summary>
    /// Cleared before it is invoked in OnUpdateComplete, so each Show's callback runs at most once.
    /// </summary>
    private System.Action<bool> onFinished;
    /// <summary>
    /// Keeps OnEnable and OnDisable from attaching or detaching the handlers twice.
    /// </summary>
    private bool subscribed = false;
    private int totalPrograms = 0;
    private int completedPrograms = 0;
    private bool lastFullPackagePhase = false;
    private int lastCompletedFiles = 0;
    private int lastTotalFiles = 0;
    private string lastCurrentFile = "准备中...";
    private string statusOverride = null;
    private bool keepVisibleOnComplete = false;
    [SerializeField] private Text etaText;

    /// <summary>
    /// Seconds taken by each program finished in this batch; their mean is the per-program time T
    /// in UpdateEta.
    /// </summary>
    private readonly List<float> programDurations = new List<float>();
    private float lastSampleTime = -10f;

    // 当前大件滚动窗口 (<=8s)
    private readonly List<float> curST = new List<float>();
    private readonly List<float> curSP = new List<float>();

    /// <summary>
    /// True from the first Show until Hide; a Show while it is true keeps the learned durations.
    /// </summary>
    private bool batchActive = false;
    private float currentProgStart = 0f;
    /// <summary>
    /// The completedPrograms value at the previous event, so each increase is counted once.
    /// </summary>
    private float lastCompletedSeen = 0f;
    private float lastEtaShownT = -10f;
    /// <summary>
    /// Latest progress.progress, treated as the fraction done of the current program.
    /// </summary>
    private float currentLocal = 0f;

    private void OnEnable() { Subscribe(); }
    private void OnDisable() { Unsubscribe(); }

    // 展示弹窗并订阅更新引擎
    public void Show(string gameId, string localVersion, string serverVersion, System.Action<bool> onFinished)
    {
        this.onFinished = onFinished;
        if (panel != null) panel.SetActive(true);
        if (titleText != null) titleText.text = "正在更新...";
        if (versionText != null)
        {
            versionText.text = string.IsNullOrEmpty(serverVersion)
                ? VersionManager.ExtractVersionNumber(localVersion)
                : VersionManager.ExtractVersionNumber(localVersion) + "  →  " + VersionManager.ExtractVersionNumber(serverVersion);
        }
        if (progressSlider != null) progressSlider.value = 0f;
        if (progressText != null) progressText.text = "0%";
        // 重试/继续批次: 保留已学 ETA, 只重置大件局部
        if (!batchActive)
        {
            batchActive = true;
            programDurations.Clear();
            lastCompletedSeen = 0f;
            currentProgStart = Time.time;
        }
        // Per-run counters and the sample window are reset on every Show, unlike the learned
        // durations.
        totalPrograms = 0;
        completedPrograms = 0;
        lastCurrentFile = "准备中...";
        lastFullPackagePhase = false;
        lastCompletedFiles = 0;
        lastTotalFiles = 0;
        statusOverride = null;
        curST.Clear(); curSP.Clear();
        currentLocal = 0f;
        // Setting this to now makes ProgramActive true right after Show.
        lastSampleTime = Time.time;
        if (statusText != null) statusText.text = "准备中...";
        if (descText != null) descText.text = "正在获取更新内容...";
        if (etaText != null) etaText.text = "预计剩余: 计算中...";
        FetchDescription(gameId);
    }

    public void Hide()
    {
        keepVisibleOnComplete = false;
        statusOverride = null;
        batchActive = false;
        programDurations.Clear();
        curST.Clear(); curSP.Clear();
        currentLocal = 0f;
        if (panel != null) panel.SetActive(false);
    }

    // 下载面板（GameDetail）希望在完成后仍保留弹窗，由调用方显式 Hide
    public void SetKeepVisibleOnComplete(bool keep) { keepVisibleOnComplete = keep; }

    // 设定本次整包更新总项数，用于更贴近下载 48/120 这类统计
    public void SetProgramScope(int total, int completed)
    {
        // A negative total becomes 0 and completed is clamped into 0..total, e.g. (120, 150) gives
        // 120/120.
        totalPrograms = Mathf.Max(0, total);
        completedPrograms = Mathf.Clamp(completed, 0, totalPrograms);
        RefreshStatusText();
    }

    public void SetCompletedPrograms(int completed)
    {
        // Clamped against the current total, so before SetProgramScope any value becomes 0.
        completedPrograms = Mathf.Clamp(completed, 0, totalPrograms);
        RefreshStatusText();
    }

    public void SetStatusOverride(string text)
    {
        statusOverride = text;
        RefreshStatusText();
    }

    private void Subscribe()
    {
        if (subscribed) return;
        UpdateManager.Instance.OnProgressChanged += OnProgressChanged;
        UpdateManager.Instance.OnUpdateComplete += OnUpdateComplete;
        subscribed = true;
    }

    private void Unsubscribe()
    {
        if (!subscribed) return;
        UpdateManager.Instance.OnProgressChanged -= OnProgressChanged;
        UpdateManager.Instance.OnUpdateComplete -= OnUpdateComplete;
        subscribed = false;
    }

    private void OnProgressChanged(UpdateProgress progress)
    {
        if (progressSlider != null) progressSlider.value = progress.progress;
        if (progressText != null) progressText.text = Mathf.RoundToInt(progress.progress * 100f).ToString() + "%";

        // UM 文件切换: 当前大件完成(按最终完成数)，即一次真正的大件大小切换
        if (batchActive && completedPrograms > lastCompletedSeen)
        {
            float dur = lastSampleTime - currentProgStart;
            if (dur > 0.1f) programDurations.Add(dur);
            currentProgStart = Time.time;
            curST.Clear(); curSP.Clear();
        }
        lastCompletedSeen = completedPrograms;

        // 局部速度 (当前大件) - 最小二乘拟合
        currentLocal = progress.progress;
        lastSampleTime = Time.time;
        PushWindow(curST, curSP, lastSampleTime, currentLocal);

        lastCurrentFile = progress.currentFile;
        lastFullPackagePhase = progress.isFullPackagePhase;
        lastCompletedFiles = progress.completedFiles;
        lastTotalFiles = progress.totalFiles;
        // Any progress event clears an override, so it shows only until the next event.
        statusOverride = null;
        RefreshStatusText();
        UpdateEta();
    }

    // 文本以"整个包"总进度为主
    private void RefreshStatusText()
    {
        if (statusText == null) return;
        if (!string.IsNullOrEmpty(statusOverride))
        {
            statusText.text = statusOverride;
            return;
        }
        // In the full-package phase with a known total, the count shows programs rather than
        // files, e.g. 48/120.
        bool useProgramProgress = lastFullPackagePhase && totalPrograms > 0;
        int currentCompleted = useProgramProgress ? completedPrograms : lastCompletedFiles;
        int currentTotal = useProgramProgress ? totalPrograms : lastTotalFiles;
        statusText.text = lastCurrentFile + "  (" + currentCompleted.ToString() + "/" + currentTotal.ToString() + ")";
    }

    private void UpdateEta()
    {
        if (etaText == null) return;
        // The running program is left out while samples arrive, since R covers its remainder, e.g.
        // total 5, completed 2 and active gives 2.
        int remainingProgs = Mathf.Max(0, totalPrograms - completedPrograms - (ProgramActive() ? 1 : 0));

        // T（历史 UM 时长）= 已完成 UM 的时长均值；当前大件无历史时用已用时 ÷ 已完成比例 预估（均匀速度假设）
        float T;
        if (programDurations.Count > 0)
        {
            float sum = 0f;
            foreach (float d in programDurations) sum += d;
            T = sum / programDurations.Count;
        }
        else
        {
            // Progress is clamped to at least 0.02 so an early sample cannot divide by near zero,
            // e.g. 10s elapsed at 0.25 gives T = 40s.
            float frac = Mathf.Clamp(currentLocal, 0.02f, 1f);
            T = Mathf.Max(0.1f, (Time.time - currentProgStart)) / frac;
        }

        // R（当前大件剩余）= (1 − 局部进度) ÷ 局部速度；总剩余 = R + 剩余整 UM × T
        float R;
        float dY_dt = FitSlope(curST, curSP);
        // Slopes of 0.0001 per second or less, including the 0 FitSlope returns for under four
        // samples, use the fallback below.
        if (dY_dt > 0.0001f)
        {
            // E.g. progress 0.4 rising 0.02 per second gives R = 0.6 / 0.02 = 30s.
            R = (1f - currentLocal) / dY_dt;
        }
        else
        {
            // 精度不够(测速不准/采样过少): 用 已用时 ÷ 当前进度 × (1 − 当前进度) 兜底
            float frac = Mathf.Clamp(currentLocal, 0.02f, 1f);
            R = Mathf.Max(0.1f, (Time.time - currentProgStart)) / frac * (1f - currentLocal);
        }
        // E.g. R = 30s plus two remaining programs at a mean of 40s gives 110s.
        float eta = R + remainingProgs * T;

        // 节流: 约每 0.5s 刷新一次, 临近完成时立即刷新
        if (Time.time - lastEtaShownT >= 0.5f || eta < 5f)
        {
            etaText.text = "预计剩余: " + FormatEta(eta);
            lastEtaShownT = Time.time;
        }
    }

    // 当前大件是否在推进(最近 4s 内有采样)
    private bool ProgramActive()
    {
        // Four seconds without a progress event counts as stalled; Update then replaces the
        // estimate with a dash.
        return (Time.time - lastSampleTime) < 4f;
    }

    // 推入采样 (~150ms 节流)
    private static void PushWindow(List<float> t, List<float> p, float now, float val)
    {
        // Samples within 0.15s of the last one are dropped; samples older than 8s leave from the
        // front, but at least two always stay.
        if (t.Count > 0 && (now - t[t.Count - 1]) < 0.15f) return;
        t.Add(now); p.Add(val);
        while (t.Count > 2 && (now - t[0]) > 8f) { t.RemoveAt(0); p.RemoveAt(0); }
    }

    // 最小二乘拟合 slope (y vs t), 时间取相对首个采样。
    // 斜率 = (nΣty − ΣtΣy) / (nΣt² − (Σt)²)
    private static float FitSlope(List<float> t, List<float> p)
    {
        int n = t.Count;
        // Fewer than four samples give 0. E.g. samples (0,0.1), (1,0.2), (2,0.3), (3,0.4) give
        // (4·2.0 − 6·1.0) / (4·14 − 36) = 0.1 per second.
        if (n < 4) return 0f;
        float t0 = t[0];
        float st = 0f, sy = 0f, stt = 0f, sty = 0f;
        for (int i = 0; i < n; i++)
        {
            float T = t[i] - t0;
            st += T; sy += p[i]; stt += T * T; sty += T * p[i];
        }
        // A near-zero denominator, as when all samples share one time, also gives 0.
        float den = n * stt - st * st;
        return Mathf.Abs(den) < 1e-6f ? 0f : ((n * sty - st * sy) / den);
    }

    private static string FormatEta(float seconds)
    {
        // Under 5s shows a near-done message; 42.3s gives 43s; 75.4s gives 1 min 15 s; 3725s gives
        // 1 h 02 min, dropping seconds.
        if (seconds < 5f) return "即将完成";
        if (seconds < 60f) return Mathf.CeilToInt(seconds).ToString() + "秒";
        int m = Mathf.FloorToInt(seconds / 60f);
        int s = Mathf.FloorToInt(seconds % 60f);
        if (m < 60) return m.ToString() + "分" + s.ToString("D2") + "秒";
        int h = m / 60; m = m % 60;
        return h.ToString() + "小时" + m.ToString("D2") + "分";
    }

    private void Update()
    {
        if (!batchActive || etaText == null) return;
        // 推进中: 只展示已学 ETA, 不计算
        if (ProgramActive()) return;
        // 停滞中: 若距上次刷新超过 1s 则提示
        if ((Time.time - lastEtaShownT) > 1f)
            etaText.text = "预计剩余: —";
    }

    private void OnUpdateComplete(bool success, string message)
    {
        // 下载面板要求完成后仍保留弹窗(由面板 Hide / 继续更新启动界面)
        if (!success || !keepVisibleOnComplete) Hide();
        var cb = onFinished;
        onFinished = null;
        if (cb != null) cb(success);
    }

    // 拉取更新说明: GET <server>/<gameId>/version.json 取 Desc
    private void FetchDescription(string gameId)
    {
        string url = ConfigManager.Instance.GetServerUrl() + "/" + gameId + "/version.json";
        // Both the error callback and an empty Desc fall back to the same no-description text.
        NetworkManager.Instance.Get(url, delegate(string json)
        {
            string desc = ExtractJsonField(json, "Desc");
            if (descText != null)
                descText.text = string.IsNullOrEmpty(desc) ? "暂无更新说明" : "更新内容: " + desc;
        }, delegate(string error)
        {
            if (descText != null) descText.text = "暂无更新说明";
        }, 0);
    }

    // 简单字段提取: "field": "value" (值不含反斜杠转义符)
    private string ExtractJsonField(string json, string field)
    {
        // Returns the text between the first two quotes after the colon that follows the first
        // occurrence of the quoted key, e.g. {"Desc": "Fix"} gives Fix; null when any step finds
        // nothing.
        if (string.IsNullOrEmpty(json)) return null;
        string key = "\"" + field + "\"";
        int idx = json.IndexOf(key);
        if (idx < 0) return null;
        int colon = json.IndexOf(':', idx + key.Length);
        if (colon < 0) return null;
        int q1 = json.IndexOf('"', colon);
        if (q1 < 0) return null;
        int q2 = json.IndexOf('"', q1 + 1);
        if (q2 < 0) return null;
        return json.Substring(q1 + 1, q2 - q1 - 1);
    }
}
