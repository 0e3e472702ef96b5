/*
 * Fetches the latest version string of a program and hands it to onSuccess, or an error text to
 * onError; both callbacks may be null. Fetch uses the remote API for versionMode "remote" in any
 * letter case, and otherwise reads version.json from the configured server. Results reach the
 * caller only through these callbacks, after the NetworkManager request answers.
 */
using System;

namespace SingleDLCUpdateTool
{
    /// <summary>
    /// 版本服务：获取目标程序最新版本号。
    /// 两种方式（versionMode）：
    ///   remote     — POST 版本 API（携带 dlcCode），返回当前版本（默认）
    ///   其他（如 fetchFromCdn） — 直接 GET {serverUrl}/{programId}/version.json
    /// </summary>
    public static class VersionService
    {
        /// <summary>remote 接口失败时是否回退到 CDN</summary>
        public const bool FallbackToCdn = true;

        /// <summary>
        /// Timeout for the remote API request; the server file read passes 0 to NetworkManager
        /// instead.
        /// </summary>
        private const int TimeoutSeconds = 10;

        public static void Fetch(
            string programId,
            string versionMode,
            string dlcCode,
            Action<string> onSuccess,
            Action<string> onError)
        {
            // Any other mode, including null, goes to the server file path.
            if (string.Equals(versionMode, "remote", StringComparison.OrdinalIgnoreCase))
            {
                FetchFromRemote(programId, dlcCode, onSuccess, onError);
            }
            else
            {
                FetchFromCdn(programId, onSuccess, onError);
            }
        }

        private static void FetchFromCdn(string programId, Action<string> onSuccess, Action<string> onError)
        {
            string url = ConfigManager.Instance.GetServerUrl() + "/" + programId + "/version.json";
            UnityEngine.Debug.Log("[SingleDLC VersionService] GET " + url);

            NetworkManager.Instance.Get(url,
                json =>
                {
                    // An empty body and a body without a version key are reported as separate
                    // errors.
                    if (string.IsNullOrEmpty(json))
                    {
                        onError?.Invoke("version.json 为空");
                        return;
                    }

                    string version = ExtractVersion(json);
                    if (string.IsNullOrEmpty(version))
                    {
                        onError?.Invoke("version.json 无 version 字段");
                        return;
                    }

                    onSuccess?.Invoke(version);
                },
                err =>
                {
                    onError?.Invoke(err);
                },
                0);
        }

        private static void FetchFromRemote(string programId, string dlcCode, Action<string> onSuccess, Action<string> onError)
        {
            string apiUrl = ConfigManager.Instance.GetVersionApiUrl();
            // A missing API URL fails immediately, without sending a request.
            if (string.IsNullOrEmpty(apiUrl))
            {
                onError?.Invoke("未配置 versionApiUrl");
                return;
            }

            // The body carries only dlcCode, such as {"dlcCode":"abc"}; programId is not sent.
            string json = UnityEngine.JsonUtility.ToJson(new RemoteVersionQuery { dlcCode = dlcCode });
            UnityEngine.Debug.Log("[SingleDLC VersionService] POST " + apiUrl + " body=" + json);

            NetworkManager.Instance.Post(apiUrl, json,
                response =>
                {
                    string version = ParseVersion(response, out string error);
                    if (string.IsNullOrEmpty(version))
                    {
                        onError?.Invoke(error);
                        return;
                    }

                    onSuccess?.Invoke(version);
                },
                err =>
                {
                    onError?.Invoke(err);
                },
                TimeoutSeconds);
        }

        /// <summary>解析 remote 接口响应，返回版本号；失败返回 null 并写出 error</summary>
        private static string ParseVersion(string response, out string error)
        {
            error = "";
            if (string.IsNullOrEmpty(response))
            {
                error = "响应为空";
                return null;
            }

            RemoteVersionResponse parsed;
            try
            {
                parsed = UnityEngine.JsonUtility.FromJson<RemoteVersionResponse>(response);
            }
            catch (Exception e)
            {
                error = "解析异常: " + e.Message;
                return null;
            }

            if (parsed == null)
            {
                error = "无法解析";
                return null;
            }

            // Both 0 and 200 count as success; any other code becomes the error text, for example
            // "code=500".
            if (parsed.code != 0 && parsed.code != 200)
            {
                error = "code=" + parsed.code;
                return null;
            }

            // A top-level version wins over data.version, and the result is trimmed, so " 1.2.3 "
            // becomes "1.2.3".
            string version = parsed.version;
            if (string.IsNullOrEmpty(version) && parsed.data != null)
            {
                version = parsed.data.version;
            }

            if (string.IsNullOrEmpty(version))
            {
                error = "无 version 字段";
                return null;
            }

            return version.Trim();
        }

        private static string ExtractVersion(string json)
        {
            try
            {
                // Reads the value the same way as the local file reader: from the first quote after the colon.
                int start = json.IndexOf("\"", json.IndexOf(':', json.IndexOf("\"version\""))) + 1;
                int end = json.IndexOf("\"", start);
                return json.Substring(start, end - start);
            }
            catch
            {
                // With the key missing, IndexOf returns -1 and the nested search throws; that
                // lands here as null and becomes the missing-field error in FetchFromCdn.
                return null;
            }
        }

        [Serializable]
        private class RemoteVersionQuery
        {
            /// <summary>
            /// The only field serialized into the POST body.
            /// </summary>
            public string dlcCode;
        }
    }
}
