/*
 * Asks the backend whether this device may be offered an update and reports the outcome through
 * one callback. Check builds a JSON body from the device, region, IP and optional DLC code, then
 * posts it and passes a 10-second timeout. ParseResponse maps the reply to Eligible, Ineligible or
 * RequestFailed, along with a reason string and the update content text. Transport errors and a
 * missing NetworkManager also end in RequestFailed, so callers handle every outcome in the one
 * callback.
 */
using System;
using UnityEngine;

/// <summary>
/// 启动自检更新判定。
/// POST rebelApiUrl，响应 data.isUpdate 为 "1" 才允许弹更新。
/// </summary>
public static class UpdatePermission
{
    const int TimeoutSeconds = 10;

    // 响应 data.isUpdate 为字符串 "0"/"1"，Trim 后比较字面量
    const string EligibleFlag = "1";
    const string IneligibleFlag = "0";

    /// <summary>业务码 code 为 0 或 200 才继续解析 isUpdate，否则当作失败</summary>
    const int SuccessCode = 200;

    /// <summary>
    /// Overload without a DLC code; the request then carries an empty dlcCode field.
    /// </summary>
    public static void Check(string deviceId, string regionName, string clientIp, Action<EligibilityState, string, string> onComplete)
    {
        Check(deviceId, regionName, clientIp, null, onComplete);
    }

    /// <summary>
    /// 单 DLC 工具用：请求体额外携带 dlcCode
    /// </summary>
    public static void Check(string deviceId, string regionName, string clientIp, string dlcCode, Action<EligibilityState, string, string> onComplete)
    {
        if (NetworkManager.Instance == null)
        {
            Debug.LogError("[UpdatePermission] NetworkManager 未初始化");
            onComplete?.Invoke(EligibilityState.RequestFailed, "NetworkManager 不可用", "");
            return;
        }

        string url = ConfigManager.Instance.GetRebelApiUrl();

        // Nulls are replaced by empty strings, so the serialized body carries empty text for
        // absent values rather than nulls.
        UpdateEligibilityRequest req = new UpdateEligibilityRequest
        {
            deviceId = deviceId ?? "",
            regionName = regionName ?? "",
            clientIp = clientIp ?? "",
            dlcCode = dlcCode ?? ""
        };
        string body = JsonUtility.ToJson(req);
        Debug.Log($"[UpdatePermission] POST {url}\n  body: {body}");

        NetworkManager.Instance.Post(url,
            body,
            response =>
            {
                Debug.Log($"[UpdatePermission] 原始返回: [{response}]");
                EligibilityState state = ParseResponse(response, out string reason, out string content);
                Debug.Log($"[UpdatePermission] 判定结果: {state}, 原因: {reason}");
                onComplete?.Invoke(state, reason, content);
            },
            error =>
            {
                Debug.LogError($"[UpdatePermission] 请求失败: {error}");
                onComplete?.Invoke(EligibilityState.RequestFailed, error, "");
            },
            TimeoutSeconds);
    }

    /// <summary>
    /// Checks run in a fixed order: empty or unparsable body, bad business code, missing data, then
    /// the flag. Example: {"code":200,"data":{"isUpdate":" 1 "}} trims to "1" and gives Eligible,
    /// while "true" or "2" gives RequestFailed and never Ineligible.
    /// </summary>
    static EligibilityState ParseResponse(string response, out string reason, out string updateContent)
    {
        UpdateEligibilityResponse envelope = null;
        updateContent = "";

        if (!string.IsNullOrEmpty(response))
        {
            try
            {
                envelope = JsonUtility.FromJson<UpdateEligibilityResponse>(response);
            }
            catch (Exception e)
            {
                reason = "响应解析异常: " + e.Message;
                return EligibilityState.RequestFailed;
            }
        }

        // Also reached for an empty response, because the envelope stays null when parsing is
        // skipped.
        if (envelope == null)
        {
            reason = "响应为空或无法解析";
            return EligibilityState.RequestFailed;
        }

        if (envelope.code != 0 && envelope.code != SuccessCode)
        {
            reason = "code=" + envelope.code;
            return EligibilityState.RequestFailed;
        }

        if (envelope.data == null)
        {
            reason = "data 缺失";
            return EligibilityState.RequestFailed;
        }

        // Set before the flag test, so the content is returned even when the flag is unrecognized.
        updateContent = envelope.data.updateContent ?? "";
        string flag = (envelope.data.isUpdate ?? "").Trim();

        if (flag == EligibleFlag)
        {
            reason = "isUpdate=" + flag;
            return EligibilityState.Eligible;
        }
        if (flag == IneligibleFlag)
        {
            reason = "isUpdate=" + flag;
            return EligibilityState.Ineligible;
        }

        reason = "无法识别的 isUpdate: [" + envelope.data.isUpdate + "]";
        return EligibilityState.RequestFailed;
    }
}
