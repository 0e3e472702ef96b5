/*
 * Reads and rewrites each game's version.json and works out which files an update must add,
 * replace or delete. LoadLocalVersion fills the local path-to-hash map. CompareVersions then
 * downloads the server's version.json, stores its map and diffs the two, so LoadLocalVersion must
 * run first for the same game, since the diff uses whatever local map is held. Version values are
 * found by plain text search rather than a JSON parser, and numeric comparison uses the digits
 * after the last underscore.
 */
using System.IO;
using System;
using System.Collections.Generic;
using UnityEngine;

public class VersionManager : MonoBehaviour
{
    private static VersionManager instance;
    public static VersionManager Instance => instance;

    /// <summary>
    /// Path-to-hash map for the last game passed to LoadLocalVersion; it is emptied at the start of
    /// each load, so a missing file leaves it empty.
    /// </summary>
    private Dictionary<string, string> localVersionFiles = new Dictionary<string, string>();
    private Dictionary<string, string> serverVersionFiles = new Dictionary<string, string>();

    private void Awake()
    {
        instance = this;
    }

    public void LoadLocalVersion(string gamePath)
    {
        localVersionFiles.Clear();
        
        string versionFile = Path.Combine(gamePath, "version.json");
        if (File.Exists(versionFile))
        {
            string json = File.ReadAllText(versionFile);
            var files = ParseVersionJson(json);
            if (files != null)
            {
                localVersionFiles = files;
            }
        }
    }

    /// <summary>
    /// 读取本地版本号。直接返回文件里 "version" 的值，不做截取。
    /// </summary>
    public string GetLocalVersion(string gamePath)
    {
        return ReadVersionFromFile(gamePath);
    }

    /// <summary>把新版本号写回本地 version.json 的 "version" 字段</summary>
    public static bool WriteLocalVersion(string gamePath, string version)
    {
        // Returns false instead of throwing when an argument is empty, the file is missing, there
        // is no replaceable version value, or an I/O error occurs, so callers only need to check
        // the bool.
        if (string.IsNullOrEmpty(gamePath) || string.IsNullOrEmpty(version))
            return false;

        string versionFile = Path.Combine(gamePath, "version.json");
        if (!File.Exists(versionFile))
        {
            Debug.LogWarning("[VersionManager] 本地版本文件不存在: " + versionFile);
            return false;
        }

        try
        {
            string json = File.ReadAllText(versionFile);
            if (!TryReplaceVersionValue(json, version, out string replaced))
                return false;

            File.WriteAllText(versionFile, replaced);
            return true;
        }
        catch (Exception e)
        {
            Debug.LogError("[VersionManager] 改写本地版本失败: " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Replaces the text between the first pair of quotes after the first "version" key and its
    /// colon, and keeps the rest of the file unchanged. Example: {"version": "1.2.0",
    /// "files":{...}} with 1.3.0 becomes {"version": "1.3.0", "files":{...}}. When false is
    /// returned, result is the unchanged input.
    /// </summary>
    public static bool TryReplaceVersionValue(string json, string newVersion, out string result)
    {
        result = json;
        if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(newVersion))
            return false;

        int keyIndex = json.IndexOf("\"version\"", StringComparison.Ordinal);
        if (keyIndex < 0)
        {
            Debug.LogWarning("[VersionManager] JSON 里没有 version 字段");
            return false;
        }

        // 冒号之后第一个引号是值起始
        int colonIndex = json.IndexOf(':', keyIndex);
        if (colonIndex < 0)
            return false;

        int valueStart = json.IndexOf('"', colonIndex + 1);
        if (valueStart < 0)
            return false;

        int valueEnd = json.IndexOf('"', valueStart + 1);
        if (valueEnd < 0)
            return false;

        result = json.Substring(0, valueStart + 1)
               + newVersion
               + json.Substring(valueEnd);
        return true;
    }

    private static string ReadVersionFromFile(string gamePath)
    {
        string versionFile = Path.Combine(gamePath, "version.json");
        if (File.Exists(versionFile))
        {
            string versionJson = File.ReadAllText(versionFile);
            try
            {
                // Uses the same search chain as TryReplaceVersionValue: key, then colon, then the
                // next quote. A missing key makes IndexOf return -1, so the next call throws and
                // the catch returns "0.0.0".
                int start = versionJson.IndexOf("\"", versionJson.IndexOf(':', versionJson.IndexOf("\"version\""))) + 1;
                int end = versionJson.IndexOf("\"", start);
                return versionJson.Substring(start, end - start);
            }
            catch
            {
                return "0.0.0";
            }
        }
        return "0.0.0";
    }

    public void GetServerVersion(string gameId, Action<ServerVersionInfo> onSuccess, Action<string> onError)
    {
        string url = ConfigManager.Instance.GetServerUrl() + "/" + gameId + "/version.json";

        NetworkManager.Instance.Get(url,
            (json) =>
            {
                var versionInfo = ParseServerVersionJson(json);
                onSuccess?.Invoke(versionInfo);
            },
            onError,
            0);
    }

    /// <summary>
    /// Server files missing locally become Add, differing hashes become Modify, and local files
    /// absent on the server become Delete with a null hash. The list is compared once the server
    /// has answered and handed to onSuccess; a failed request goes to onError.
    /// </summary>
    public void CompareVersions(string gameId, Action<List<FileChange>> onSuccess, Action<string> onError)
    {
        List<FileChange> changes = new List<FileChange>();

        GetServerVersion(gameId, (serverInfo) => 
        {
            serverVersionFiles = serverInfo.files;

            foreach (var serverFile in serverVersionFiles)
            {
                if (localVersionFiles.ContainsKey(serverFile.Key))
                {
                    // Hashes are compared as exact strings, so a difference in letter case alone
                    // counts as Modify.
                    if (localVersionFiles[serverFile.Key] != serverFile.Value)
                    {
                        changes.Add(new FileChange
                        {
                            relativePath = serverFile.Key,
                            serverMd5 = serverFile.Value,
                            type = FileChange.ChangeType.Modify
                        });
                    }
                }
                else
                {
                    changes.Add(new FileChange
                    {
                        relativePath = serverFile.Key,
                        serverMd5 = serverFile.Value,
                        type = FileChange.ChangeType.Add
                    });
                }
            }

            // A second pass over the local entries adds Delete for paths absent on the server, so
            // all Add and Modify entries come before any Delete.
            foreach (var localFile in localVersionFiles)
            {
                if (!serverVersionFiles.ContainsKey(localFile.Key))
                {
                    changes.Add(new FileChange
                    {
                        relativePath = localFile.Key,
                        serverMd5 = null,
                        type = FileChange.ChangeType.Delete
                    });
                }
            }

            onSuccess?.Invoke(changes);
        }, (error) => {
            Debug.LogError("获取服务器版本失败: " + error);
            onError?.Invoke(error);
        });
    }

    /// <summary>
    /// Returns 1 when the server version is newer, -1 when older and 0 when equal, comparing major,
    /// minor and patch in turn. Example: local 1.2.9 against server 1.10.0 compares 2 with 10 and
    /// returns 1, unlike a plain string comparison.
    /// </summary>
    public int CompareVersionNumbers(string local, string server)
    {
        int[] localParts = ParseVersionParts(local);
        int[] serverParts = ParseVersionParts(server);

        if (serverParts[0] > localParts[0]) return 1;
        if (serverParts[0] < localParts[0]) return -1;
        if (serverParts[1] > localParts[1]) return 1;
        if (serverParts[1] < localParts[1]) return -1;
        if (serverParts[2] > localParts[2]) return 1;
        if (serverParts[2] < localParts[2]) return -1;
        return 0;
    }

    /// <summary>
    /// 取最后一个下划线之后、以数字开头的部分作为版本号；否则原样返回。
    /// </summary>
    public static string ExtractVersionNumber(string version)
    {
        if (string.IsNullOrEmpty(version))
            return version;

        // Example: "Game_1.4.2" gives "1.4.2", "Game_beta" is returned whole, and a trailing
        // underscore also keeps the whole string.
        int lastUnderscore = version.LastIndexOf('_');
        if (lastUnderscore >= 0 && lastUnderscore < version.Length - 1)
        {
            string versionPart = version.Substring(lastUnderscore + 1);
            if (!string.IsNullOrEmpty(versionPart) && char.IsDigit(versionPart[0]))
                return versionPart;
        }

        return version;
    }

    /// <summary>
    /// Always returns three numbers; missing or non-numeric parts become 0 and extra parts are
    /// ignored. Example: "2.5" gives {2,5,0} and "1.x.3.7" gives {1,0,3}.
    /// </summary>
    private int[] ParseVersionParts(string version)
    {
        string[] parts = ExtractVersionNumber(version).Split('.');
        int[] numbers = new int[3];
        for (int i = 0; i < 3 && i < parts.Length; i++)
        {
            int.TryParse(parts[i], out numbers[i]);
        }
        return numbers;
    }

    /// <summary>
    /// Walks the text after the "files" key up to the last closing brace and takes quoted strings
    /// as key/value pairs. A duplicate key keeps its last value, and a missing "files" key returns
    /// an empty map, never null.
    /// </summary>
    private Dictionary<string, string> ParseVersionJson(string json)
    {
        Dictionary<string, string> files = new Dictionary<string, string>();
        // The 9 skips the seven-character quoted "files" token plus two more characters; when
        // IndexOf returns -1 the sum is 8, which the check below catches.
        int filesStart = json.IndexOf("\"files\"") + 9;
        int filesEnd = json.LastIndexOf("}");
        if (filesStart < 9 || filesEnd < 0)
            return files;

        string filesBody = json.Substring(filesStart, filesEnd - filesStart);
        int pos = 0;
        while (pos < filesBody.Length)
        {
            int keyStart = filesBody.IndexOf("\"", pos);
            if (keyStart < 0) break;
            int keyEnd = filesBody.IndexOf("\"", keyStart + 1);
            if (keyEnd < 0) break;
            string key = filesBody.Substring(keyStart + 1, keyEnd - keyStart - 1);

            int valueStart = filesBody.IndexOf("\"", keyEnd + 2);
            if (valueStart < 0) break;
            int valueEnd = filesBody.IndexOf("\"", valueStart + 1);
            if (valueEnd < 0) break;
            string value = filesBody.Substring(valueStart + 1, valueEnd - valueStart - 1);

            files[key] = value;
            // Resumes after the value, so each iteration consumes one key/value pair; the loop
            // stops as soon as any of the four quotes it needs is missing.
            pos = valueEnd + 1;
        }
        return files;
    }

    private ServerVersionInfo ParseServerVersionJson(string json)
    {
        // Reads the same text three ways: the file map, the first "version" value, and an optional
        // "Desc" value. A failed version search falls back to "0.0.0", and a missing or failed
        // Desc gives null.
        ServerVersionInfo info = new ServerVersionInfo();
        info.files = ParseVersionJson(json);

        try
        {
            int start = json.IndexOf("\"", json.IndexOf(':', json.IndexOf("\"version\""))) + 1;
            int end = json.IndexOf("\"", start);
            info.version = json.Substring(start, end - start);
        }
        catch
        {
            info.version = "0.0.0";
        }

        try
        {
            // The key match is case-sensitive, so only "Desc" with a capital D is read.
            int descKey = json.IndexOf("\"Desc\"");
            if (descKey < 0)
            {
                info.desc = null;
            }
            else
            {
                int start = json.IndexOf("\"", json.IndexOf(':', descKey)) + 1;
                int end = json.IndexOf("\"", start);
                info.desc = json.Substring(start, end - start);
            }
        }
        catch (Exception e)
        {
            info.desc = null;
            Debug.LogWarning("[VersionManager] Desc 解析失败: " + e.Message);
        }

        return info;
    }
}
