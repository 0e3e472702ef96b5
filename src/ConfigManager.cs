/*
 * Keeps one GamesData in memory, loaded from config.json under Application.persistentDataPath when
 * the component wakes and reached through the static Instance that Awake sets. Lookups and URL
 * getters read that object directly. Each mutator that finds something to change edits the object
 * and then rewrites the whole file, so the file follows the last change. A missing or unreadable
 * file is replaced by a default GamesData that is saved at once.
 */
using System.IO;
using UnityEngine;

/// <summary>
/// 配置管理器 - 读写 persistentDataPath 下的 config.json（GamesData），每次修改立即保存
/// </summary>
public class ConfigManager : MonoBehaviour
{
    private const string ConfigFileName = "config.json";

    /// <summary>
    /// Set in Awake and overwritten by any later ConfigManager, so Instance returns the last one to
    /// wake.
    /// </summary>
    private static ConfigManager instance;
    public static ConfigManager Instance => instance;

    private GamesData data;

    private string ConfigPath => Path.Combine(Application.persistentDataPath, ConfigFileName);

    private void Awake()
    {
        instance = this;
        LoadConfig();
    }

    private void LoadConfig()
    {
        if (File.Exists(ConfigPath))
        {
            try
            {
                data = JsonUtility.FromJson<GamesData>(File.ReadAllText(ConfigPath));
            }
            catch (System.Exception e)
            {
                Debug.LogError("[ConfigManager] 配置文件读取失败: " + e.Message);
            }
        }
        // Reached when the file is absent and also when reading or parsing threw, because data is
        // still null after the logged exception; a broken file is therefore overwritten with
        // defaults.
        if (data == null)
        {
            data = new GamesData();
            SaveConfig();
        }
    }

    private void SaveConfig()
    {
        Directory.CreateDirectory(Application.persistentDataPath);
        File.WriteAllText(ConfigPath, JsonUtility.ToJson(data));
    }

    public GamesData GetGamesData()
    {
        return data;
    }

    public GameInfo GetGame(string id)
    {
        return data.games.Find(g => g.id == id);
    }

    /// <summary>
    /// 同 id 的旧记录被替换
    /// </summary>
    public void AddGame(GameInfo game)
    {
        // Removing first keeps ids unique, and the new record is appended, so a replaced game
        // moves to the end of the list instead of keeping its place.
        data.games.RemoveAll(g => g.id == game.id);
        data.games.Add(game);
        SaveConfig();
    }

    /// <summary>
    /// 只替换列表里已有的记录；内置模块也经过 UpdateManager，但不属于游戏列表
    /// </summary>
    public void UpdateGameInfo(GameInfo game)
    {
        // Unlike AddGame, an id that is not in the list changes nothing and writes no file.
        int index = data.games.FindIndex(g => g.id == game.id);
        if (index < 0)
        {
            return;
        }
        data.games[index] = game;
        SaveConfig();
    }

    public void RemoveGame(string id)
    {
        data.games.RemoveAll(g => g.id == id);
        SaveConfig();
    }

    public string GetServerUrl()
    {
        return data.serverUrl;
    }

    public void SetServerUrl(string url)
    {
        data.serverUrl = url;
        SaveConfig();
    }

    public string GetRebelApiUrl()
    {
        return data.rebelApiUrl;
    }

    public string GetReportApiUrl()
    {
        return data.reportApiUrl;
    }

    public string GetVersionApiUrl()
    {
        return data.versionApiUrl;
    }

    public string GetIpApiUrl()
    {
        return data.ipApiUrl;
    }

    /// <summary>
    /// installRoot 为空时，游戏装在本程序目录的上一级（与本程序目录并列）
    /// </summary>
    public string GetDefaultGamePath(string gameId)
    {
        // Example: with dataPath /apps/tool/Launcher_Data and no installRoot, the two ".." steps
        // give /apps, so game g1 maps to /apps/g1; with installRoot /games it maps to /games/g1.
        string root = string.IsNullOrEmpty(data.installRoot)
            ? Path.GetFullPath(Path.Combine(Application.dataPath, "..", ".."))
            : data.installRoot;
        return Path.Combine(root, gameId);
    }
}
