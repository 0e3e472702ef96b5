namespace SingleDLCUpdateTool
{
    /// <summary>
    /// 权限接口校验结果。
    /// Unknown      — 未知；仅在请求进行中按"没有权限"处理（拦截）
    /// Eligible     — 接口已确定：有关联游戏权限
    /// Ineligible   — 接口已确定：没有关联游戏权限
    /// RequestFailed — 请求发送失败 / 网络不可达；本次按"没有权限"处理，下次打开重试
    /// </summary>
    public enum EligibilityState
    {
        /// <summary>
        /// Unknown is the default value, so an unset state counts as no permission.
        /// </summary>
        Unknown,
        Eligible,
        Ineligible,
        RequestFailed
    }
}

/// <summary>
/// 权限接口校验结果（全局命名空间）。
/// </summary>
public enum EligibilityState
{
    Unknown,
    Eligible,
    Ineligible,
    RequestFailed
}
