using System;

/// <summary>
/// 更新资格检查请求体
/// </summary>
[Serializable]
public class UpdateEligibilityRequest
{
    public string deviceId;
    public string regionName;
    public string clientIp;
    public string dlcCode;
}

/// <summary>
/// /rebel/isRebel 响应 data 层
/// </summary>
[Serializable]
public class UpdateEligibilityData
{
    /// <summary>
    /// Kept as a string because the parser compares the trimmed text against "1" and "0".
    /// </summary>
    public string isUpdate;
    public string updateContent;
}

/// <summary>
/// /rebel/isRebel 响应信封
/// </summary>
[Serializable]
public class UpdateEligibilityResponse
{
    public string msg;
    public int code;
    public UpdateEligibilityData data;
}

/// <summary>
/// /rebel/getVrVersion 响应 data 层。
/// </summary>
[Serializable]
public class RemoteVersionData
{
    public string version;
    public string softwareName;
    public string updateContent;
    public int releaseType;
    public int status;
    public string fileUrl;
}

/// <summary>
/// /rebel/getVrVersion 响应信封（驼峰风格）
/// </summary>
[Serializable]
public class RemoteVersionResponse
{
    public int code;
    public string msg;
    public RemoteVersionData data;

    // 顶层 version 字段（不嵌套 data 的响应）
    public string version;
}
