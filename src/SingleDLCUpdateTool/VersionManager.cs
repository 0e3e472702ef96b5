/*
 * Reads, compares and rewrites the version string in a program folder's version.json by plain text
 * search rather than a JSON parser. Instance is created lazily on a new GameObject kept across
 * scene loads, and an instance placed in a scene takes over in Awake. ExtractVersionNumber strips
 * an underscore prefix before ParseVersionPartsSafe splits the string into three numbers, which
 * CompareVersionNumbers and the update tool's full-update check both rely on.
 */
using System.IO;
using UnityEngine;

namespace SingleDLCUpdateTool
{
    /// <summary>
    /// 本地版本号读取。单 DLC 工具以 exe 形式被主程序调起，工作目录由 ConfigManager 给出。
    /// </summary>
    public class VersionManager : MonoBehaviour
    {
        private static VersionManager instance;
        public static VersionManager Instance
        {
            get
            {
                if (instance == null)
                {
                    GameObject go = new GameObject("[SingleDLC]VersionManager");
                    instance = go.AddComponent<VersionManager>();
                    DontDestroyOnLoad(go);
                }
                return instance;
            }
        }

        private void Awake()
        {
            // Whichever component wakes last becomes the returned instance.
            instance = this;
        }

        public string GetLocalVersion(string gamePath)
        {
            // 单 DLC 场景：每次直接读取本地 version.json，
            // 不做任何内存缓存，避免使用过期的版本信息。
            return ReadVersionFromFile(gamePath);
        }

        /// <summary>
        /// 将指定版本号写入到指定游戏目录下的 version.json 中。
        /// 仅修改 "version" 字段的值，保留文件中的其他结构和内容。
        /// </summary>
        /// <param name="gamePath">游戏目录</param>
        /// <param name="version">要写入的版本号，如 2.0.00</param>
        /// <returns>写入是否成功</returns>
        public static bool WriteLocalVersion(string gamePath, string version)
        {
            // Returns false without touching disk for empty arguments or a missing file, and also
            // for a file with no version key. Any read or write exception is logged and returns
            // false.
            if (string.IsNullOrEmpty(gamePath) || string.IsNullOrEmpty(version))
            {
                return false;
            }

            string versionPath = Path.Combine(gamePath, "version.json");
            if (!File.Exists(versionPath))
            {
                Debug.LogWarning("[SingleDLC VersionManager] 本地版本文件不存在: " + versionPath);
                return false;
            }

            try
            {
                string content = File.ReadAllText(versionPath);
                string replaced;
                if (!TryReplaceVersionValue(content, version, out replaced))
                {
                    return false;
                }

                File.WriteAllText(versionPath, replaced);
                return true;
            }
            catch (System.Exception e)
            {
                Debug.LogError("[SingleDLC VersionManager] 改写本地版本失败: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// 在 version.json 文本中替换 "version" 字段的值（保留 key 及其余结构）。
        /// 纯函数，便于测试。
        /// </summary>
        public static bool TryReplaceVersionValue(string json, string newVersion, out string result)
        {
            // result starts as the input, so every false return leaves it unchanged.
            result = json;
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(newVersion))
            {
                return false;
            }

            // Only the first occurrence of the quoted key is used.
            int keyIndex = json.IndexOf("\"version\"", System.StringComparison.Ordinal);
            if (keyIndex < 0)
            {
                return false;
            }

            int colonIndex = json.IndexOf(':', keyIndex);
            if (colonIndex < 0)
            {
                return false;
            }

            int valueStart = json.IndexOf('"', colonIndex + 1);
            if (valueStart < 0)
            {
                return false;
            }

            int valueEnd = json.IndexOf('"', valueStart + 1);
            if (valueEnd < 0)
            {
                return false;
            }

            // For {"version": "1.0.0"} with newVersion 2.0.00, the text between the first two
            // quotes after the colon is swapped, giving {"version": "2.0.00"} with the spacing and
            // other fields untouched.
            result = json.Substring(0, valueStart + 1) + newVersion + json.Substring(valueEnd);
            return true;
        }

        private static string ReadVersionFromFile(string gamePath)
        {
            string versionPath = Path.Combine(gamePath, "version.json");
            if (File.Exists(versionPath))
            {
                // A read error here is not caught and reaches the caller; only parsing failures
                // fall back to "0.0.0".
                string content = File.ReadAllText(versionPath);
                try
                {
                    // The value starts after the first quote behind the key's colon, with or
                    // without a space; a missing key throws and reads as "0.0.0".
                    int versionStart = content.IndexOf("\"", content.IndexOf(':', content.IndexOf("\"version\""))) + 1;
                    int versionEnd = content.IndexOf("\"", versionStart);
                    return content.Substring(versionStart, versionEnd - versionStart);
                }
                catch
                {
                    return "0.0.0";
                }
            }
            return "0.0.0";
        }

        public int CompareVersionNumbers(string local, string server)
        {
            // A positive result means the server is newer. Parts are compared as major, minor and
            // patch, and anything after a third dot is ignored. For local 1.2.10 and server 1.2.9
            // the result is -1, because parts compare as numbers, not text.
            int[] lp = ParseVersionPartsSafe(local);
            int[] sp = ParseVersionPartsSafe(server);
            if (sp[0] > lp[0]) return 1;
            if (sp[0] < lp[0]) return -1;
            if (sp[1] > lp[1]) return 1;
            if (sp[1] < lp[1]) return -1;
            if (sp[2] > lp[2]) return 1;
            if (sp[2] < lp[2]) return -1;
            return 0;
        }

        public static string ExtractVersionNumber(string version)
        {
            if (string.IsNullOrEmpty(version))
            {
                return version;
            }

            // 如果版本号包含下划线（如 1753_0.0.00），只取最后部分
            int underscoreIndex = version.LastIndexOf('_');
            // An underscore that is the last character, or that is followed by a non-digit, leaves
            // the string unchanged; "build_x" stays as it is.
            if (underscoreIndex >= 0 && underscoreIndex < version.Length - 1)
            {
                string afterUnderscore = version.Substring(underscoreIndex + 1);
                // 简单的验证：检查是否是数字开头（如 0.0.00）
                if (!string.IsNullOrEmpty(afterUnderscore) && char.IsDigit(afterUnderscore[0]))
                {
                    return afterUnderscore;
                }
            }

            return version;
        }

        public int[] ParseVersionPartsSafe(string version)
        {
            // Always returns three entries; missing or non-numeric parts stay 0 because TryParse
            // writes 0 on failure, so "1.2" gives [1,2,0] and "" gives [0,0,0].
            string[] parts = ExtractVersionNumber(version).Split('.');
            int[] result = new int[3];
            for (int i = 0; i < 3 && i < parts.Length; i++)
            {
                int.TryParse(parts[i], out result[i]);
            }
            return result;
        }
    }
}
