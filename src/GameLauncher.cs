/*
 * Starts a game's executable as a separate process, choosing it from the GameInfo's path and name.
 * Awake makes the component the static Instance, and any failure is logged and never thrown to the
 * caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;

/// <summary>
/// 游戏启动器 - 启动游戏目录下的 exe
/// </summary>
public class GameLauncher : MonoBehaviour
{
    private static GameLauncher instance;
    public static GameLauncher Instance => instance;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// 优先 &lt;path&gt;/&lt;name&gt;.exe，否则目录下找到的第一个 exe；失败只记录日志
    /// </summary>
    public void LaunchGame(GameInfo game)
    {
        string exePath = Path.Combine(game.path, game.name + ".exe");
        if (!File.Exists(exePath))
        {
            // The fallback also searches subfolders. GetFiles guarantees no order, so when there
            // are several exes any one of them may be started. A missing folder gives an empty
            // result, which leads to the error log below.
            string[] found = Directory.Exists(game.path)
                ? Directory.GetFiles(game.path, "*.exe", SearchOption.AllDirectories)
                : new string[0];
            exePath = found.Length > 0 ? found[0] : null;
        }
        if (exePath == null)
        {
            UnityEngine.Debug.LogError("[GameLauncher] 未找到可执行文件: " + game.path);
            return;
        }

        try
        {
            // UseShellExecute false runs the file directly, and the working directory is set to
            // the exe's own folder so that relative paths inside the game resolve against it.
            Process.Start(new ProcessStartInfo(exePath)
            {
                WorkingDirectory = Path.GetDirectoryName(exePath),
                UseShellExecute = false
            });
            UnityEngine.Debug.Log("[GameLauncher] 已启动: " + exePath);
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError("[GameLauncher] 启动失败: " + exePath + ", 错误: " + e.Message);
        }
    }
}
