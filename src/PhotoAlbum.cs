using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Players' photos, kept as image files under Application.persistentDataPath.
/// </summary>
public class PhotoAlbum : MonoBehaviour
{
    /// <summary>Hands the file's bytes to onLoaded; a missing or unreadable file is logged and skipped.</summary>
    public void Load(string file, Action<byte[]> onLoaded)
    {
        string path = Path.Combine(Application.persistentDataPath, file);
        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(path);
        }
        catch (Exception e)
        {
            Debug.LogWarning("PhotoAlbum: cannot read " + path + ": " + e.Message);
            return;
        }
        onLoaded(bytes);
    }
}
