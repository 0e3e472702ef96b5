/*
 * Runs HTTP requests through UnityWebRequest inside coroutines on this persistent MonoBehaviour
 * and reports each outcome through callbacks. Each public method only starts a coroutine and
 * returns at once; the coroutine builds the request, waits for it, then calls either the success
 * or the failure callback and disposes the request. Instance is set in Awake, so callers reading
 * it before that see null. Get and Post yield on SendWebRequest directly, while the two download
 * methods poll isDone every frame so they can report progress.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// 统一HTTP请求管理器 - 整个应用只能使用这个管理器进行网络请求
/// </summary>
public class NetworkManager : MonoBehaviour
{
    private static NetworkManager instance;
    public static NetworkManager Instance => instance;

    private void Awake()
    {
        // The last NetworkManager to run Awake becomes Instance; DontDestroyOnLoad keeps it, and
        // so any running coroutines, alive across scene loads.
        instance = this;
        DontDestroyOnLoad(gameObject);
    }

    #region GET请求

    /// <summary>
    /// 统一的GET请求方法
    /// </summary>
    /// <param name="url">请求URL</param>
    /// <param name="onSuccess">成功回调，返回响应文本</param>
    /// <param name="onError">失败回调，返回错误信息</param>
    /// <param name="timeoutSeconds">超时时间（秒），0表示使用UnityWebRequest默认</param>
    public void Get(string url, Action<string> onSuccess, Action<string> onError, int timeoutSeconds = 0)
    {
        StartCoroutine(GetCoroutine(url, onSuccess, onError, timeoutSeconds));
    }

    private IEnumerator GetCoroutine(string url, Action<string> onSuccess, Action<string> onError, int timeoutSeconds)
    {
        using (UnityWebRequest request = UnityWebRequest.Get(url))
        {
            // Zero or a negative value leaves the request at UnityWebRequest's default timeout.
            if (timeoutSeconds > 0)
            {
                request.timeout = timeoutSeconds;
            }

            // The response must be read inside the using block, because the request and its
            // download handler are disposed when it ends.
            yield return request.SendWebRequest();

            if (request.result == UnityWebRequest.Result.Success)
            {
                // UnityWebRequest.Get attaches a DownloadHandlerBuffer, so the body text is
                // available here without further setup.
                onSuccess?.Invoke(request.downloadHandler.text);
            }
            else
            {
                onError?.Invoke(request.error);
            }
        }
    }

    #endregion

    #region POST请求

    /// <summary>
    /// 统一的POST请求方法（JSON格式）
    /// </summary>
    /// <param name="url">请求URL</param>
    /// <param name="jsonBody">JSON请求体</param>
    /// <param name="onSuccess">成功回调，返回响应文本</param>
    /// <param name="onError">失败回调，返回错误信息</param>
    /// <param name="timeoutSeconds">超时时间（秒），0表示使用UnityWebRequest默认</param>
    public void Post(string url, string jsonBody, Action<string> onSuccess, Action<string> onError, int timeoutSeconds = 0)
    {
        StartCoroutine(PostCoroutine(url, jsonBody, onSuccess, onError, timeoutSeconds));
    }

    private IEnumerator PostCoroutine(string url, string jsonBody, Action<string> onSuccess, Action<string> onError, int timeoutSeconds)
    {
        using (UnityWebRequest request = new UnityWebRequest(url, "POST"))
        {
            // A null body is sent as zero bytes, the same as an empty string.
            byte[] bodyRaw = Encoding.UTF8.GetBytes(jsonBody ?? "");
            request.uploadHandler = new UploadHandlerRaw(bodyRaw);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");

            if (timeoutSeconds > 0)
            {
                request.timeout = timeoutSeconds;
            }

            yield return request.SendWebRequest();

            if (request.result == UnityWebRequest.Result.Success)
            {
                onSuccess?.Invoke(request.downloadHandler.text);
            }
            else
            {
                Debug.LogError($"[POST失败] URL: {url}, 错误: {request.error}, 结果: {request.result}");
                onError?.Invoke(request.error);
            }
        }
    }

    #endregion

    #region 下载文件

    /// <summary>
    /// 下载文件
    /// </summary>
    /// <param name="url">文件URL</param>
    /// <param name="savePath">保存路径</param>
    /// <param name="onComplete">完成回调</param>
    /// <param name="onProgress">进度回调（0-1）</param>
    public void DownloadFile(string url, string savePath, Action<bool> onComplete, Action<float> onProgress = null)
    {
        StartCoroutine(DownloadFileCoroutine(url, savePath, onComplete, onProgress));
    }

    private IEnumerator DownloadFileCoroutine(string url, string savePath, Action<bool> onComplete, Action<float> onProgress)
    {
        using (UnityWebRequest request = UnityWebRequest.Get(url))
        {
            // DownloadHandlerFile streams the body straight to savePath instead of holding it in
            // memory, and removeFileOnAbort deletes the partial file if the request is aborted.
            DownloadHandlerFile handler = new DownloadHandlerFile(savePath);
            handler.removeFileOnAbort = true;
            request.downloadHandler = handler;

            // 发送请求
            request.SendWebRequest();

            // 等待完成并报告进度
            while (!request.isDone)
            {
                // downloadProgress runs from 0 to 1 and is reported once per frame while the
                // request is pending.
                onProgress?.Invoke(request.downloadProgress);
                yield return null;
            }

            // 报告最终进度
            onProgress?.Invoke(1f);

            // Progress 1 has already been reported at this point, whether the download succeeded
            // or failed.
            if (request.result == UnityWebRequest.Result.Success)
            {
                onComplete?.Invoke(true);
            }
            else
            {
                // On failure any file left at savePath is deleted, so callers can treat the file
                // existing as meaning it was fully downloaded.
                Debug.LogError($"[下载失败] URL: {url}, 错误: {request.error}, 结果: {request.result}");
                // 清理可能创建的空文件
                if (File.Exists(savePath))
                {
                    File.Delete(savePath);
                }
                onComplete?.Invoke(false);
            }
        }
    }

    /// <summary>
    /// 下载文本内容（如配置文件等小文件）
    /// </summary>
    /// <param name="url">文件URL</param>
    /// <param name="onSuccess">成功回调，返回文本内容</param>
    /// <param name="onError">失败回调，返回错误信息</param>
    /// <param name="onProgress">进度回调（0-1）</param>
    public void DownloadText(string url, Action<string> onSuccess, Action<string> onError, Action<float> onProgress = null)
    {
        StartCoroutine(DownloadTextCoroutine(url, onSuccess, onError, onProgress));
    }

    private IEnumerator DownloadTextCoroutine(string url, Action<string> onSuccess, Action<string> onError, Action<float> onProgress)
    {
        using (UnityWebRequest request = UnityWebRequest.Get(url))
        {
            // Unlike DownloadFile, no final progress of 1 is reported, so the last value a caller
            // sees may be below 1.
            request.SendWebRequest();

            // 等待完成并报告进度
            while (!request.isDone)
            {
                onProgress?.Invoke(request.downloadProgress);
                yield return null;
            }

            if (request.result == UnityWebRequest.Result.Success)
            {
                onSuccess?.Invoke(request.downloadHandler.text);
            }
            else
            {
                onError?.Invoke(request.error);
            }
        }
    }

    #endregion
}
