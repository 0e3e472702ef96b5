/// <summary>
/// 跨场景导航数据：当前选中的游戏 ID。
/// </summary>
public static class NavigationData
{
    /// <summary>
    /// Static field shared across scenes. It is null until something assigns it.
    /// </summary>
    public static string SelectedGameId;
}
