/*
 * Collects the timing and outcome of one update attempt and posts them as JSON to the report
 * endpoint. Begin creates a Session and stores it as Current. The updater then adds per-phase
 * milliseconds, marks success or failure, and calls Finish, which freezes the session and clears
 * Current if it still points to it. Upload is a coroutine that builds the payload from a session,
 * logs it, posts it, and then polls each frame until a callback fires or 15 seconds of unscaled
 * time pass.
 */
using System.Collections;
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 更新统计上报。
/// 失败阶段粒度：阶段级（download/check/install）
/// </summary>
public static class UpdateReport
{
    // 后端入库的 softwareName
    public const string SoftwareName = "蔚蓝穿越-VR飞行工坊";

    // updateType 取值
    public const int UpdateTypeForced = 1;
    public const int UpdateTypeOptional = 2;

    // updateStatus 取值
    public const int StatusSuccess = 1;
    public const int StatusFailed = 2;

    // failStage 取值
    public const string StageDownload = "download";
    public const string StageCheck = "check";
    public const string StageInstall = "install";

    // failStage 上报时使用的中文文案
    public const string StageDownloadCn = "下载";
    public const string StageCheckCn = "校验";
    public const string StageInstallCn = "安装";

    // 上报 failStage 时使用中文阶段文案
    public const bool UploadStageInChinese = true;

    /// <summary>
    /// 正式上报接口超时时间（秒）。
    /// </summary>
    const int UploadTimeoutSeconds = 10;

    public const bool DryRunOnlyLog = false;

    public const bool UseNumericVersionOnly = false;

    public const bool TreatCheckMismatchAsFailure = true;

    // reportTime 固定格式
    public const string ReportTimeFormat = "yyyy-MM-dd HH:mm:ss";

    /// <summary>
    /// Maps the English stage codes to their Chinese labels; null, empty and unknown values pass
    /// through unchanged. For example, "install" becomes 安装 while "network" stays "network".
    /// </summary>
    public static string ToStageValue(string stage)
    {
        if (string.IsNullOrEmpty(stage))
            return stage;

        switch (stage)
        {
            case StageDownload: return StageDownloadCn;
            case StageCheck: return StageCheckCn;
            case StageInstall: return StageInstallCn;
            default: return stage;
        }
    }

    /// <summary>
    /// Holds at most one session; calling Begin again replaces it without finishing the earlier
    /// one.
    /// </summary>
    static Session current;
    public static Session Current => current;

    public static Session Begin(string versionBefore, string versionAfter, int updateType, string region)
    {
        current = new Session(versionBefore, versionAfter, updateType, region);
        Debug.Log($"[UpdateReport] 开始统计: deviceId={DeviceIdentifier.DeviceId} " +
                  $"versionBefore={versionBefore} updateType={updateType}({(updateType == UpdateTypeForced ? "强制" : "可选")}) " +
                  $"region='{region}'");
        return current;
    }

    /// <summary>
    /// 单 DLC 工具用：softwareName 上报为传入的程序名
    /// </summary>
    public static Session Begin(string softwareName, string versionBefore, string versionAfter, int updateType, string region)
    {
        // Delegates to the four-argument Begin, so this session also becomes Current, and then
        // overrides the default software name.
        Session session = Begin(versionBefore, versionAfter, updateType, region);
        session.softwareName = softwareName;
        return session;
    }

    public static void End(Session session)
    {
        // Clears Current only for the session it holds, so finishing an older session after a
        // newer Begin leaves the newer one in place.
        if (current == session)
            current = null;
    }

    public static IEnumerator Upload(Session session)
    {
        if (session == null) yield break;

        // Built and logged before the network and URL checks, so the fields appear in the log even
        // when the upload is skipped; reportTime is taken at this moment.
        UpdateReportPayload payload = session.BuildPayload();

        string json = JsonUtility.ToJson(payload);
        Debug.Log("[UpdateReport] ===== 待上报字段 =====\n"
                + payload.ToReadableLog()
                + "\n[UpdateReport] ===== JSON body =====\n  "
                + json);

        if (NetworkManager.Instance == null)
        {
            Debug.LogWarning("[UpdateReport] NetworkManager 未初始化，跳过上报（字段已打印）");
            yield break;
        }

        string url = ConfigManager.Instance != null ? ConfigManager.Instance.GetReportApiUrl() : "";
        if (string.IsNullOrEmpty(url))
        {
            Debug.LogWarning("[UpdateReport] 未配置 reportApiUrl，跳过上报（字段已打印）");
            yield break;
        }

        Debug.Log($"[UpdateReport] POST {url}");

        // Set by either callback; the loop below polls it once per frame until one of them has
        // run.
        bool done = false;
        NetworkManager.Instance.Post(url,
            json,
            response => { Debug.Log($"[UpdateReport] 上报成功: {response}"); done = true; },
            error => { Debug.LogError($"[UpdateReport] 上报失败: {error}"); done = true; },
            UploadTimeoutSeconds);

        float waited = 0f;
        // The wait lasts five seconds past the request timeout, 15 seconds in all, so a Post that
        // never calls back cannot hold the coroutine forever. Unscaled time keeps the wait
        // advancing while Time.timeScale is zero.
        float limit = UploadTimeoutSeconds + 5f;
        while (!done && waited < limit)
        {
            waited += Time.unscaledDeltaTime;
            yield return null;
        }

        if (!done)
            Debug.LogWarning("[UpdateReport] 上报超时未返回，放弃等待");
    }

    /// <summary>
    /// 本次更新会话。
    /// </summary>
    public class Session
    {
        public string versionBefore;
        public string versionAfter;
        public int updateType;
        public string region;
        public string softwareName = SoftwareName;

        /// <summary>
        /// Starts as failed, so a session finished without MarkSuccess or SetFailure reports status
        /// 2 with an empty stage and reason.
        /// </summary>
        int updateStatus = StatusFailed;
        string failStage = "";
        string errorReason = "";

        long requestDuration;
        long downloadDuration;
        long checkDuration;
        long installDuration;

        readonly List<string> checkMismatches = new List<string>();

        public bool Finished { get; private set; }
        public bool Success => updateStatus == StatusSuccess;
        public string FailStage => failStage;

        public Session(string before, string after, int type, string regionName)
        {
            versionBefore = before ?? "";
            versionAfter = after ?? "";
            updateType = type;
            region = regionName ?? "";
        }

        public void AddRequest(long ms)
        {
            // Once Finished, the Add, Mark and SetFailure methods do nothing, so late calls cannot
            // change a settled result; negative durations are added as zero.
            if (Finished) return;
            requestDuration += Math.Max(0, ms);
        }

        public void AddDownload(long ms)
        {
            if (Finished) return;
            downloadDuration += Math.Max(0, ms);
        }

        public void AddCheck(long ms)
        {
            if (Finished) return;
            checkDuration += Math.Max(0, ms);
        }

        public void AddInstall(long ms)
        {
            if (Finished) return;
            installDuration += Math.Max(0, ms);
        }

        public void SetVersionAfter(string version)
        {
            // Null or empty versions are ignored, so the value given to Begin stays.
            if (!string.IsNullOrEmpty(version))
                versionAfter = version;
        }

        public void MarkCheckMismatch(string relativePath)
        {
            if (Finished) return;
            checkMismatches.Add(relativePath);
        }

        /// <summary>
        /// 标记整体更新成功。
        /// </summary>
        public void MarkSuccess()
        {
            if (Finished) return;
            updateStatus = StatusSuccess;
            failStage = "";
            errorReason = "";
        }

        /// <summary>
        /// Only the first failure keeps its stage and reason; later calls still set the status to
        /// failed but leave those two fields alone. Example: a download failure followed by an
        /// install failure reports stage download. MarkSuccess clears the stage, so a later failure
        /// records its own.
        /// </summary>
        public void SetFailure(string stage, string reason)
        {
            if (Finished) return;
            updateStatus = StatusFailed;
            if (string.IsNullOrEmpty(failStage))
            {
                failStage = stage;
                errorReason = reason ?? "";
            }
        }

        public void Finish()
        {
            // The flag is set before End, so later calls through this session are ignored; Finish
            // itself does not upload.
            Finished = true;
            UpdateReport.End(this);
        }

        /// <summary>
        /// totalDuration is the sum of the four phase counters rather than wall-clock time, e.g.
        /// 120 + 3400 + 250 + 800 = 4570 ms. The stage code is passed through ToStageValue.
        /// </summary>
        public UpdateReportPayload BuildPayload()
        {
            return new UpdateReportPayload
            {
                // ---- 机器唯一 ID ----
                deviceId = DeviceIdentifier.DeviceId,
                // ---- 软件名 ----
                softwareName = this.softwareName,
                // ---- 版本号 ----
                versionBefore = FormatVersion(versionBefore),
                versionAfter = FormatVersion(versionAfter),
                // ---- 更新类型 ----
                updateType = updateType,
                // ---- 更新状态 ----
                updateStatus = updateStatus,
                // ---- 失败阶段 ----
                failStage = ToStageValue(failStage),
                // ---- 错误原因 ----
                errorReason = errorReason,
                // ---- 请求阶段耗时 ----
                requestDuration = requestDuration,
                // ---- 下载阶段耗时 ----
                downloadDuration = downloadDuration,
                // ---- 校验阶段耗时 ----
                checkDuration = checkDuration,
                // ---- 安装阶段耗时 ----
                installDuration = installDuration,
                // ---- 总耗时（各段相加）----
                totalDuration = requestDuration + downloadDuration + checkDuration + installDuration,
                // ---- 上报时间 ----
                // 固定 "yyyy-MM-dd HH:mm:ss"，使用上报请求发起时刻
                reportTime = System.DateTime.Now.ToString(ReportTimeFormat, System.Globalization.CultureInfo.InvariantCulture),
                // ---- 地区 ----
                region = region,
            };
        }

        /// <summary>
        /// Turns null into an empty string and returns any other value as is.
        /// </summary>
        static string FormatVersion(string version)
        {
            if (string.IsNullOrEmpty(version))
                return "";
            return version;
        }
    }
}
