/*
 * JSON body for one update report. It is filled by UpdateReport.Session.BuildPayload and
 * serialized with JsonUtility, which writes these public fields by name. ToReadableLog renders the
 * same fields as aligned lines for the console, marks empty strings, and adds labels for known
 * codes.
 */
using System;
using System.Text;

/// <summary>
/// 更新统计上报的 JSON 数据模型。
/// </summary>
[Serializable]
public class UpdateReportPayload
{
    // 机器唯一 ID
    public string deviceId;
    // 软件名
    public string softwareName;
    // 更新前版本号
    public string versionBefore;
    // 更新后版本号
    public string versionAfter;
    // 更新类型：1强制更新 / 2可选更新
    public int updateType;
    // 固定 int：1更新成功 / 2 更新失败
    public int updateStatus;
    // 失败阶段
    public string failStage;
    // 错误原因
    public string errorReason;
    // 请求阶段耗时（毫秒）
    public long requestDuration;
    // 下载阶段耗时（毫秒）
    public long downloadDuration;
    // 校验阶段耗时（毫秒）
    public long checkDuration;
    // 安装阶段耗时（毫秒）
    public long installDuration;
    // 总耗时（毫秒）
    public long totalDuration;
    // 上报时间：固定格式 "yyyy-MM-dd HH:mm:ss"
    public string reportTime;
    // 地区
    public string region;

    /// <summary>
    /// Numeric codes get a label after the value, e.g. updateType 1 shows as "1 (强制)" and 3 as "3
    /// (未知)". The last line uses Append, so the result has no trailing newline.
    /// </summary>
    public string ToReadableLog()
    {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("  deviceId        = " + Show(deviceId));
        sb.AppendLine("  softwareName    = " + Show(softwareName));
        sb.AppendLine("  versionBefore   = " + Show(versionBefore));
        sb.AppendLine("  versionAfter    = " + Show(versionAfter));
        sb.AppendLine("  updateType      = " + updateType + " (" + (updateType == UpdateReport.UpdateTypeForced ? "强制" : updateType == UpdateReport.UpdateTypeOptional ? "可选" : "未知") + ")");
        sb.AppendLine("  updateStatus    = " + updateStatus + " (" + (updateStatus == UpdateReport.StatusSuccess ? "成功" : updateStatus == UpdateReport.StatusFailed ? "失败" : "未知") + ")");
        sb.AppendLine("  failStage       = " + Show(failStage) + DescribeStage(failStage));
        sb.AppendLine("  errorReason     = " + Show(errorReason));
        sb.AppendLine("  requestDuration = " + requestDuration + " ms");
        sb.AppendLine("  downloadDuration= " + downloadDuration + " ms");
        sb.AppendLine("  checkDuration   = " + checkDuration + " ms");
        sb.AppendLine("  installDuration = " + installDuration + " ms");
        sb.AppendLine("  totalDuration   = " + totalDuration + " ms");
        sb.AppendLine("  reportTime      = " + Show(reportTime));
        sb.Append    ("  region          = " + Show(region));
        return sb.ToString();
    }

    /// <summary>
    /// Recognizes only the English stage codes, so a stage already turned into Chinese by
    /// ToStageValue, as BuildPayload does, gets no suffix.
    /// </summary>
    static string DescribeStage(string stage)
    {
        if (string.IsNullOrEmpty(stage)) return "";
        switch (stage)
        {
            case UpdateReport.StageDownload: return " (下载)";
            case UpdateReport.StageCheck: return " (校验)";
            case UpdateReport.StageInstall: return " (安装)";
            default: return "";
        }
    }

    /// <summary>
    /// Null and empty values both show as &lt;空&gt;; any other value is wrapped in single quotes,
    /// e.g. 'abc'.
    /// </summary>
    static string Show(string value)
    {
        return string.IsNullOrEmpty(value) ? "<空>" : ("'" + value + "'");
    }
}
