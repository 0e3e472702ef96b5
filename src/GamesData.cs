/*
 * Serializable data models for the update client. They cover a settings object with endpoint URLs,
 * install root and game list, per-game local state, the parsed server manifest with per-file
 * hashes, the file-level change records produced by comparing manifests, and live progress
 * counters. The Default constants are also the starting values of the matching URL fields.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class GamesData
{
    public string serverUrl = "https://dlc-cdn.example";
    public const string DefaultRebelApiUrl = "https://editor.example/dev-api/rebel/isRebel";
    public const string DefaultReportApiUrl = "https://editor.example/dev-api/rebel/updateMonitor";
    public const string DefaultVersionApiUrl = "https://editor.example/dev-api/rebel/getVrVersion";
    public const string DefaultIpApiUrl = "https://editor.example/dev-api/rebel/ipLocation";
    public string rebelApiUrl = DefaultRebelApiUrl;
    public string reportApiUrl = DefaultReportApiUrl;
    public string versionApiUrl = DefaultVersionApiUrl;
    public string ipApiUrl = DefaultIpApiUrl;
    public List<GameInfo> games = new List<GameInfo>();
    public string installRoot = "";
}

[Serializable]
public class GameInfo
{
    public string id;
    public string name;
    public string path;
    public string localVersion = "0.0.0";
    public string lastUpdated;
    public bool hasUpdate;
    public string iconPath;
}

[Serializable]
public class ServerVersionInfo
{
    public string version;
    public string desc; // version.json 的 Desc 字段，缺失时为 null
    /// <summary>
    /// Maps relative file path to the server hash string; CompareVersions checks these values
    /// against the local manifest's entries with the same keys.
    /// </summary>
    public Dictionary<string, string> files = new Dictionary<string, string>();
}

[Serializable]
public class FileChange
{
    public string relativePath;
    public string serverMd5;
    /// <summary>
    /// Left null for Delete changes, because a file that is gone from the server has no hash to
    /// check.
    /// </summary>
    public ChangeType type;

    public enum ChangeType
    {
        Add,
        Modify,
        Delete
    }
}

public class UpdateProgress
{
    public int totalFiles;
    public int completedFiles;
    public long totalBytes;
    public long downloadedBytes;
    public string currentFile;
    public float progress;
    /// <summary>
    /// True once completedFiles reaches totalFiles, so with zero total files it is already true
    /// before any work is done.
    /// </summary>
    public bool isComplete => completedFiles >= totalFiles;
    public bool isFullPackagePhase;
}

[Serializable]
public class ServerGameListResponse
{
    public List<ServerGameEntry> games;
}

[Serializable]
public class ServerGameEntry
{
    public string id;
    public string name;
    public string description;
}
