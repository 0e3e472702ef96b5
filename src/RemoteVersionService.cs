/*
 * Fetches a version string, update notes and release type for the software named MainSoftwareName
 * by posting an empty body to the URL from ConfigManager through NetworkManager.Post. ParseVersion
 * reads the reply with JsonUtility. Fetch stores the result in the static Last* properties and
 * then calls one of its callbacks. Callers check ShouldUseFor first. Fetch clears every Last*
 * value before doing anything, so values from an earlier success never outlive a later failure.
 * The round-trip time is passed to UpdateReport.Current when one exists.
 */
using UnityEngine;

/// <summary>
/// 对接远程版本号接口：POST versionApiUrl，请求体为空，轻量响应 {"code":0,"version":"..."}
/// 成功时 LastVersion 为非空；请求失败或响应不合法时 LastVersion 为 null。
/// 仅当 ShouldUseFor(软件名) 为 true 时使用；否则由上层走 CDN。
/// </summary>
public static class RemoteVersionService
{
    /// <summary>
    /// 只对下列名称的软件启用远程版本号；其它软件使用 CDN。
    /// </summary>
    public const string MainSoftwareName = "蔚蓝穿越-VR飞行工坊";

    /// <summary>
    /// 是否启用远程版本号接口。
    /// </summary>
    public const bool Enabled = true;

    /// <summary>
    /// 请求远程版本号失败时，自动回退 CDN Version.txt
    /// </summary>
    public const bool FallbackToCdnVersion = true;

    /// <summary>
    /// Passed to NetworkManager.Post as the request timeout, so a server that does not answer ends
    /// in onError after about ten seconds.
    /// </summary>
    private const int TimeoutSeconds = 10;

    /// <summary>
    /// 最近一次成功获取的版本号（失败为 null）。只读，供上层装配 LocalFiles 等。
    /// </summary>
    public static string LastVersion { get; private set; }

    /// <summary>
    /// These are written only by Fetch; after a failed fetch they read null, null, 0 and false.
    /// </summary>
    public static string LastUpdateContent { get; private set; }
    public static int LastReleaseType { get; private set; } = 0;
    public static bool LastFetchSucceeded { get; private set; }

    /// <summary>
    /// 返回 true：应使用本远程接口获取版本（仅 gameId 为蔚蓝穿越-VR飞行工坊且已配置接口地址）。
    /// </summary>
    public static bool ShouldUseFor(string gameId)
    {
        // The match is exact and case-sensitive; any other name returns false without reading the
        // configuration.
        if (string.IsNullOrEmpty(gameId) || gameId != MainSoftwareName)
        {
            return false;
        }
        // This is also false when ConfigManager.Instance is missing, because GetUrl then returns
        // an empty string.
        return !string.IsNullOrEmpty(GetUrl());
    }

    /// <summary>
    /// 调用 POST 获取远程版本。<paramref name="onSuccess"/> 收到的版本号已写入 <see cref="LastVersion"/>。
    /// </summary>
    public static void Fetch(System.Action<string> onSuccess, System.Action<string> onError)
    {
        // The reset runs before the early returns below, so even a call that fails at once leaves
        // no earlier result behind.
        LastFetchSucceeded = false;
        LastVersion = null;
        LastUpdateContent = null;
        LastReleaseType = 0;
        // These early failures call onError synchronously, before Fetch returns.
        if (NetworkManager.Instance == null)
        {
            onError?.Invoke("NetworkManager 未初始化");
            return;
        }
        string url = GetUrl();
        if (string.IsNullOrEmpty(url))
        {
            onError?.Invoke("未配置 versionApiUrl");
            return;
        }
        Debug.Log("[RemoteVersion] POST " + url + " (无请求体)");

        // The stopwatch spans the whole round trip, including a timed-out request, and is stopped
        // in both callbacks.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        NetworkManager.Instance.Post(
            url,
            "",
            (response) =>
            {
                sw.Stop();
                UpdateReport.Current?.AddRequest(sw.ElapsedMilliseconds);

                Debug.Log("[RemoteVersion] 原始返回: [" + response + "]");
                string version = ParseVersion(response, out string error, out string content, out int rel, out string softwareName);
                if (string.IsNullOrEmpty(version))
                {
                    Debug.LogError("[RemoteVersion] " + error);
                    LastVersion = null;
                    LastUpdateContent = null;
                    LastReleaseType = 0;
                    onError?.Invoke(error);
                    return;
                }

                // A mismatched name only logs a warning and the version is still accepted; a reply
                // without a data object has an empty name and skips the check.
                if (!string.IsNullOrEmpty(softwareName) && softwareName != MainSoftwareName)
                {
                    Debug.LogWarning($"[RemoteVersion] 接口返回的软件名与预期不一致: [{softwareName}], 期望: {MainSoftwareName}");
                }

                LastVersion = version;
                // This makes LastUpdateContent non-null after every success.
                LastUpdateContent = content ?? "";
                LastReleaseType = rel;
                LastFetchSucceeded = true;

                Debug.Log($"[RemoteVersion] 接口版本号: {version}, releaseType: {rel}");
                onSuccess?.Invoke(version);
            },
            (error) =>
            {
                sw.Stop();
                UpdateReport.Current?.AddRequest(sw.ElapsedMilliseconds);

                Debug.LogError("[RemoteVersion] 请求失败: " + error);
                LastVersion = null;
                onError?.Invoke(error);
            },
            TimeoutSeconds
        );
    }

    private static string GetUrl()
    {
        if (ConfigManager.Instance == null)
        {
            return "";
        }
        return ConfigManager.Instance.GetVersionApiUrl();
    }

    /// <summary>
    /// 从 JSON 中取出版本号字符串；兼容顶层 version，以及 data.version 的包装。
    /// </summary>
    private static string ParseVersion(string response, out string error, out string updateContent, out int releaseType, out string softwareName)
    {
        // Every out value is given a default first, so each return path leaves them assigned; on
        // failure only error carries meaning.
        error = "";
        updateContent = "";
        releaseType = 0;
        softwareName = "";

        if (string.IsNullOrEmpty(response))
        {
            error = "响应为空";
            return null;
        }
        RemoteVersionResponse data;
        try
        {
            // JsonUtility fills RemoteVersionResponse's fields by name, and fields missing from
            // the JSON keep their default values instead of causing an error.
            data = JsonUtility.FromJson<RemoteVersionResponse>(response);
        }
        catch (System.Exception e)
        {
            error = "响应解析异常: " + e.Message;
            return null;
        }
        if (data == null)
        {
            error = "响应无法解析";
            return null;
        }
        // code 既非 0 也非 200 时按业务错误处理
        if (data.code != 0 && data.code != 200)
        {
            // For example, a reply with code 500 and msg "busy" produces the error "code=500,
            // msg=busy".
            error = "code=" + data.code + (string.IsNullOrEmpty(data.msg) ? "" : ", msg=" + data.msg);
            return null;
        }
        string v = data.version;
        // A top-level version wins; {"code":0,"data":{"version":"1.2.0"}} falls through to data
        // and gives "1.2.0".
        if (string.IsNullOrEmpty(v) && data.data != null)
        {
            v = data.data.version;
        }
        if (string.IsNullOrEmpty(v))
        {
            error = "响应里没有 version 字段";
            return null;
        }

        // Update notes, release type and name come only from the data object, even when the
        // version was top-level, so a flat reply leaves them "" and 0.
        if (data.data != null)
        {
            updateContent = data.data.updateContent ?? "";
            releaseType = data.data.releaseType;
            softwareName = data.data.softwareName ?? "";
        }

        // " 1.2.0\n" becomes "1.2.0"; a version made only of whitespace trims to "", which Fetch
        // treats as a failure with an empty error text.
        return v.Trim();
    }
}
