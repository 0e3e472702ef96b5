/*
 * Looks up the caller's location with a GET through NetworkManager to ConfigManager's ipApiUrl,
 * parses the reply into IpLocationInfo and writes every valid reply to ip_location.json, so
 * TryGetCached can return the last good one without a request. Failures reach onError as a message
 * and leave the cache unchanged. RegionName treats null parts as empty: province P with city null
 * gives P, and both null give an empty string.
 */
using System;
using System.IO;
using UnityEngine;

/// <summary>
/// IP 反查接口的响应
/// </summary>
[Serializable]
public class IpLocationInfo
{
    public string ip;
    public string province;
    public string city;
    public string region;

    /// <summary>
    /// 上报和权限检查用的地域名：省 + 市
    /// </summary>
    public string RegionName => (province ?? "") + (city ?? "");
}

/// <summary>
/// IP 反查：GET ipApiUrl，成功结果缓存到 persistentDataPath
/// </summary>
public static class IpGeoLocation
{
    private const int TimeoutSeconds = 5;
    private const string CacheFileName = "ip_location.json";

    private static string CachePath => Path.Combine(Application.persistentDataPath, CacheFileName);

    public static void GetLocation(Action<IpLocationInfo> onSuccess, Action<string> onError)
    {
        // Both singletons are needed, because the URL comes from ConfigManager and the request
        // goes through NetworkManager.
        if (NetworkManager.Instance == null || ConfigManager.Instance == null)
        {
            onError?.Invoke("NetworkManager 未初始化");
            return;
        }

        NetworkManager.Instance.Get(ConfigManager.Instance.GetIpApiUrl(),
            json =>
            {
                IpLocationInfo info;
                try
                {
                    info = JsonUtility.FromJson<IpLocationInfo>(json);
                }
                catch (Exception e)
                {
                    onError?.Invoke("响应解析异常: " + e.Message);
                    return;
                }
                // A reply with no ip counts as a failure, so a parsed but empty object is neither
                // cached nor passed on.
                if (info == null || string.IsNullOrEmpty(info.ip))
                {
                    onError?.Invoke("响应里没有 ip");
                    return;
                }
                Directory.CreateDirectory(Application.persistentDataPath);
                File.WriteAllText(CachePath, JsonUtility.ToJson(info));
                onSuccess?.Invoke(info);
            },
            onError,
            TimeoutSeconds);
    }

    /// <summary>
    /// 上一次成功的结果，没有则为 null
    /// </summary>
    public static IpLocationInfo TryGetCached()
    {
        // A missing cache file, one that cannot be read, or malformed JSON all give null instead
        // of an exception.
        if (!File.Exists(CachePath))
        {
            return null;
        }
        try
        {
            return JsonUtility.FromJson<IpLocationInfo>(File.ReadAllText(CachePath));
        }
        catch (Exception)
        {
            return null;
        }
    }
}
