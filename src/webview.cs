using UnityEngine;

/// <summary>
/// The "www" panel's web content: shows a page through the engine (Application.OpenURL).
/// </summary>
public class webview : MonoBehaviour
{
    public void URL(string url)
    {
        Application.OpenURL(url);
    }
}
