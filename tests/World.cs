/*
 * Gives each test its own temporary folder holding a server folder and a launcher folder, starts a
 * StubServer on a free loopback port over the server folder, and writes the launcher's config.json
 * so every API URL points at that server. Tests put programs on the server with Publish or
 * InstallAll and local copies with Install, open a scene with Start, then advance frames with Run
 * until a condition holds. Lookup helpers read UI state through GameObject.Find, Host's logs and
 * the started.txt marker. Dispose stops the server and deletes the folder. Parallel test runs are
 * turned off because scene lookups and Host are shared static state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One test's world: a temporary folder with the server stand-in's data, the server itself, and the
/// launcher's folder whose config points at it.
/// </summary>
public sealed class World : IDisposable
{
    public const string MainId = UpdateUILauncher.GameId;
    /// <summary>
    /// Shell script written as the game's .exe; when run, it appends a line to started.txt in its
    /// own folder, which Started polls for.
    /// </summary>
    public const string Exe = "#!/bin/sh\necho started >> \"$(dirname \"$0\")/started.txt\"\n";
    /// <summary>
    /// Module folders that InstallAll creates under ModulePath, each at version 1.0.0.
    /// </summary>
    public static readonly string[] Modules = { "Basictraining", "EditorRace2D", "AircraftBuilding", "EditorRace", "SimpleStunt", "SimpleThroughHoopsRace", "Hangar_UG", "SingleDLCUpdateTool" };

    /// <summary>
    /// A new GUID per World means a folder left behind by an earlier run cannot collide with this
    /// one.
    /// </summary>
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N"));
    public readonly string ServerRoot;
    public readonly string LauncherDir;
    public readonly StubServer Server;

    public World()
    {
        ServerRoot = Directory.CreateDirectory(Path.Combine(Dir, "server")).FullName;
        LauncherDir = Directory.CreateDirectory(Path.Combine(Dir, "launcher")).FullName;
        File.WriteAllText(Path.Combine(ServerRoot, "ip.txt"), "127.0.0.1 广东 深圳 华南\n");
        Server = new StubServer(ServerRoot, FreePort(), MainId);
        // No GameInfo is passed, so the config starts with an empty games list.
        WriteConfig(LauncherDir, Server.Url);
    }

    /// <summary>The main game's folder: beside the launcher's folder.</summary>
    public string GamePath => Path.Combine(Dir, MainId);
    /// <summary>
    /// For module SimpleStunt this is Dir/&lt;MainId&gt;/&lt;MainId&gt;_Data/PATH/SimpleStunt.
    /// </summary>
    public string ModulePath(string module) => Path.Combine(GamePath, MainId + "_Data", "PATH", module);
    /// <summary>
    /// Empty array until reports.log exists in the server folder.
    /// </summary>
    public string[] Reports => File.Exists(Path.Combine(ServerRoot, "reports.log")) ? File.ReadAllLines(Path.Combine(ServerRoot, "reports.log")) : new string[0];

    public static int FreePort()
    {
        // Binding port 0 makes the OS pick a free port; the listener is stopped at once so
        // StubServer can bind that number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public static void WriteConfig(string programDir, string url, params GameInfo[] games)
    {
        var data = new GamesData
        {
            serverUrl = url,
            rebelApiUrl = url + "/dev-api/rebel/isRebel",
            reportApiUrl = url + "/dev-api/rebel/updateMonitor",
            versionApiUrl = url + "/dev-api/rebel/getVrVersion",
            ipApiUrl = url + "/dev-api/rebel/ipLocation",
            games = games.ToList()
        };
        Directory.CreateDirectory(Path.Combine(programDir, "PersistentData"));
        File.WriteAllText(Path.Combine(programDir, "PersistentData", "config.json"), JsonUtility.ToJson(data));
    }

    public static string VersionJson(string version, Dictionary<string, string> files, string desc = "更新说明")
    {
        // Each entry maps the relative path to the lowercase hex MD5 of its UTF-8 text, written
        // with a space after each colon, which Compact strips.
        string list = string.Join(", ", files.Select(f => "\"" + f.Key + "\": \"" + Md5(f.Value) + "\""));
        return "{\"version\": \"" + version + "\", \"Desc\": \"" + desc + "\", \"files\": {" + list + "}}";
    }

    private static string Md5(string text) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    /// <summary>Puts a program on the CDN: ID/version.json, ID/files/..., and ID/ID_full.zip unless left out.</summary>
    public void Publish(string id, string version, Dictionary<string, string> files, string desc = "更新说明", bool zip = true)
    {
        string dir = Path.Combine(ServerRoot, id);
        // Files keep their relative paths under ID/files, so data/a.txt lands in
        // ID/files/data/a.txt.
        foreach (var f in files) Write(Path.Combine(dir, "files", f.Key), f.Value);
        string json = VersionJson(version, files, desc);
        File.WriteAllText(Path.Combine(dir, "version.json"), json);
        if (!zip) return;
        // Create mode refuses an existing file, so the old archive is deleted first to let Publish
        // run again for the same id.
        File.Delete(Path.Combine(dir, id + "_full.zip"));
        using (ZipArchive archive = ZipFile.Open(Path.Combine(dir, id + "_full.zip"), ZipArchiveMode.Create))
        {
            // The archive holds every file plus the same version.json at its root.
            foreach (var f in files.Append(new KeyValuePair<string, string>("version.json", json)))
            {
                ZipArchiveEntry entry = archive.CreateEntry(f.Key);
                // The high 16 bits of ExternalAttributes carry a Unix file mode, with .exe entries
                // given their own; unchecked is needed because 0x81ED shifted left by 16 exceeds
                // int.MaxValue.
                entry.ExternalAttributes = unchecked((int)((f.Key.EndsWith(".exe") ? 0x81EDu : 0x81A4u) << 16));
                using (var w = new StreamWriter(entry.Open())) w.Write(f.Value);
            }
        }
    }

    /// <summary>A program as installed: its files and version.json.</summary>
    public static void Install(string path, string version, Dictionary<string, string> files)
    {
        foreach (var f in files) Write(Path.Combine(path, f.Key), f.Value);
        // Built exactly as Publish builds it, so an install at the server's version has identical
        // hashes.
        File.WriteAllText(Path.Combine(path, "version.json"), VersionJson(version, files));
    }

    /// <summary>Rewrites dir/version.json without the space after each colon, as common serializers write it.</summary>
    public static void Compact(string dir)
    {
        string file = Path.Combine(dir, "version.json");
        // "version": "1.0.0" becomes "version":"1.0.0"; any value containing ": " is changed too.
        File.WriteAllText(file, File.ReadAllText(file).Replace(": ", ":"));
    }

    public static void Write(string path, string text)
    {
        // Creates the parent folders, so nested keys like data/a.txt need no setup.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        // Only paths ending in .exe get an explicit Unix mode.
        if (path.EndsWith(".exe")) File.SetUnixFileMode(path, (UnixFileMode)0x1ED);
    }

    /// <summary>The main game with its .exe, and every module, installed at the versions the server has.</summary>
    public void InstallAll(string version, bool modulesOnServer = true)
    {
        Publish(MainId, version, Game(version));
        // Local and server version.json match, since both come from Game(version).
        Install(GamePath, version, Game(version));
        foreach (string m in Modules)
        {
            // With modulesOnServer false, modules are installed locally but nothing is put on the
            // server for them.
            if (modulesOnServer) Publish(m, "1.0.0", new Dictionary<string, string> { ["m.txt"] = m });
            Install(ModulePath(m), "1.0.0", new Dictionary<string, string> { ["m.txt"] = m });
        }
    }

    public static Dictionary<string, string> Game(string version) => new Dictionary<string, string>
    {
        [MainId + ".exe"] = Exe,
        ["data/a.txt"] = "a " + version
    };

    /// <summary>
    /// Overwrites eligible.txt in the server folder, one line per argument.
    /// </summary>
    public void Eligible(params string[] lines) => File.WriteAllLines(Path.Combine(ServerRoot, "eligible.txt"), lines);

    public void Start(string scene) => Scenes.Start(scene, LauncherDir);

    /// <summary>Starts the launcher, waits for its panel and clicks "立即更新".</summary>
    public void StartUpdate()
    {
        Start("Launcher");
        Assert.True(Run(PanelShown));
        Assert.True(Host.Click("立即更新"));
    }

    public static bool Run(Func<bool> condition, float seconds = 30) => Host.RunUntil(condition, seconds);

    /// <summary>Waits for the scene that holds T, then runs its first frame so its Start has run.</summary>
    public static bool SceneUp<T>() where T : UnityEngine.Object
    {
        bool up = Run(() => UnityEngine.Object.FindObjectOfType<T>() != null, 5);
        Host.Frame();
        return up;
    }

    public static bool RunUntilQuit(float seconds = 30) => Host.RunUntil(() => Host.Quit, seconds);

    /// <summary>Waits for a launched .exe to write its marker.</summary>
    public static bool Started(string folder, int millis = 5000)
    {
        var sw = Stopwatch.StartNew();
        // Polls every 50 ms, because the script runs in its own process and writes the marker on
        // its own schedule.
        while (sw.ElapsedMilliseconds < millis)
        {
            if (File.Exists(Path.Combine(folder, "started.txt"))) return true;
            Thread.Sleep(50);
        }
        return false;
    }

    public static string Text(string name) => GameObject.Find(name)?.GetComponent<Text>()?.text;

    /// <summary>
    /// Takes the first Text found on the button or its children, which is its caption.
    /// </summary>
    public static string Label(string buttonName) => GameObject.Find(buttonName)?.GetComponentInChildren<Text>()?.text;

    public static bool Interactable(string buttonName) => GameObject.Find(buttonName).GetComponent<Button>().interactable;

    public static GameObject Child(GameObject parent, string name)
    {
        // Looks at direct children only, by exact name.
        foreach (Transform t in parent.transform) if (t.gameObject.name == name) return t.gameObject;
        return null;
    }

    /// <summary>The launcher's panel is up and offers the update.</summary>
    public static bool PanelShown() => GameObject.Find("LauncherPanel") != null && Text("VersionText").StartsWith(": ") && Label("UpdateButton") == "立即更新";

    /// <summary>
    /// Holds the Host.Logs lock during the scan and matches any line that contains part as a
    /// substring.
    /// </summary>
    public static bool HasLog(string part) { lock (Host.Logs) return Host.Logs.Any(l => l.Contains(part)); }

    public void Dispose()
    {
        // The server is disposed before the folder is deleted; an IOException from the delete is
        // ignored, so cleanup does not fail the test.
        Server.Dispose();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
