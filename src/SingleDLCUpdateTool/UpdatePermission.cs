/*
 * Arguments go unchanged to the global UpdatePermission.Check. In its callback the state is cast
 * by numeric value to this namespace's EligibilityState, so both enums must keep the same
 * numbering, and a null onComplete is skipped.
 */
using System;

namespace SingleDLCUpdateTool
{
    /// <summary>
    /// 权限校验：交给全局 UpdatePermission（请求体携带 dlcCode），结果转换为本命名空间的 EligibilityState
    /// </summary>
    public static class UpdatePermission
    {
        public static void Check(string deviceId, string regionName, string clientIp, string dlcCode, Action<EligibilityState, string, string> onComplete)
        {
            global::UpdatePermission.Check(deviceId, regionName, clientIp, dlcCode,
                (state, reason, content) => onComplete?.Invoke((EligibilityState)state, reason, content));
        }
    }
}
