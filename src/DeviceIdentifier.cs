/*
 * Gives one anonymous id per persistent data folder: the first read creates a 32-hex-digit Guid
 * and writes it to device_id.txt, and later reads return that file's trimmed text.
 */
using System;
using System.IO;
using UnityEngine;

/// <summary>
/// 匿名设备ID：首次使用时生成 Guid，保存在 persistentDataPath 下，之后每次读取同一个值
/// </summary>
public static class DeviceIdentifier
{
    private const string FileName = "device_id.txt";

    public static string DeviceId
    {
        get
        {
            string path = Path.Combine(Application.persistentDataPath, FileName);
            if (File.Exists(path))
            {
                // A file that is empty or holds only whitespace counts as missing and is
                // overwritten with a fresh id.
                string saved = File.ReadAllText(path).Trim();
                if (!string.IsNullOrEmpty(saved))
                {
                    return saved;
                }
            }
            string id = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllText(path, id);
            return id;
        }
    }
}
