// Stand-in for the game's save library (Easy Save 3, ES3): each save name is a file of keys, one
// "key<TAB>value" line per key, in the application's persistent data folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

public static class ES3
{
    public static string PathOf(string filePath) =>
        Path.IsPathRooted(filePath) ? filePath : Path.Combine(Application.persistentDataPath, filePath);

    public static bool KeyExists(string key, string filePath) => Read(filePath).ContainsKey(key);

    /// <summary>
    /// Values pass through Convert.ChangeType, so only simple convertible types load, and stored
    /// text that won't convert throws; Easy Save 3 stores values as JSON and loads most
    /// serializable types.
    /// </summary>
    public static T Load<T>(string key, string filePath, T defaultValue)
    {
        if (!Read(filePath).TryGetValue(key, out string text))
        {
            return defaultValue;
        }
        return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
    }

    public static void Save<T>(string key, T value, string filePath)
    {
        Dictionary<string, string> keys = Read(filePath);
        keys[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
        Write(filePath, keys);
    }

    public static void DeleteKey(string key, string filePath)
    {
        Dictionary<string, string> keys = Read(filePath);
        if (keys.Remove(key))
        {
            Write(filePath, keys);
        }
    }

    private static Dictionary<string, string> Read(string filePath)
    {
        var keys = new Dictionary<string, string>();
        string path = PathOf(filePath);
        if (!File.Exists(path))
        {
            return keys;
        }
        foreach (string line in File.ReadAllLines(path))
        {
            int tab = line.IndexOf('\t');
            if (tab > 0)
            {
                keys[line.Substring(0, tab)] = line.Substring(tab + 1);
            }
        }
        return keys;
    }

    private static void Write(string filePath, Dictionary<string, string> keys)
    {
        string path = PathOf(filePath);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        var lines = new List<string>();
        foreach (KeyValuePair<string, string> pair in keys)
        {
            lines.Add(pair.Key + "\t" + pair.Value);
        }
        File.WriteAllLines(path, lines);
    }
}
