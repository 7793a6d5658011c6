using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Base of a scene's controller: shows one of the scene's panels at a time and keeps the panels
/// shown before it, so SwitchToBackPanel can return to them.
/// </summary>
public abstract class BaseSceneController : MonoBehaviour
{
    /// <summary>
    /// The scene's panels. GetPanel also searches below them, so a panel's handler objects can be
    /// reached by name while they are inactive.
    /// </summary>
    public GameObject[] panels = new GameObject[0];

    private readonly List<GameObject> history = new List<GameObject>();

    /// <summary>The panel shown last (at start, the first active panel).</summary>
    public GameObject nextPanel { get; private set; }

    protected void Start()
    {
        foreach (GameObject panel in panels)
        {
            if (panel != null && panel.activeSelf)
            {
                nextPanel = panel;
                break;
            }
        }
        OnSceneStart();
    }

    protected void OnDestroy()
    {
        OnSceneDestroy();
    }

    protected abstract void OnSceneStart();

    protected abstract void OnSceneDestroy();

    /// <summary>Called by a panel's TriggerController when the panel starts.</summary>
    public abstract void PopulatePanel(GameObject panelGameObj);

    /// <summary>
    /// Shows the named panel and hides the others; the panel shown before goes on the history.
    /// With reenable set, a panel that is already shown is turned off and on again, so its
    /// OnEnable runs once more (a registration flow restarted on its own first step).
    /// </summary>
    public void SwitchPanel(string panelName, bool reenable = false)
    {
        GameObject panel = GetPanel(panelName);
        if (panel == null)
        {
            Debug.LogError("BaseSceneController: no panel named " + panelName);
            return;
        }
        if (nextPanel != null && nextPanel != panel)
        {
            history.Add(nextPanel);
        }
        Show(panel, reenable);
    }

    /// <summary>Returns to the panel shown before the current one; nothing happens at the first.</summary>
    public void SwitchToBackPanel()
    {
        while (history.Count > 0)
        {
            GameObject panel = history[history.Count - 1];
            history.RemoveAt(history.Count - 1);
            if (panel != null)
            {
                Show(panel, false);
                return;
            }
        }
    }

    /// <summary>The panel with this name, else an object below a panel, active or not; null if none.</summary>
    public GameObject GetPanel(string panelName)
    {
        foreach (GameObject panel in panels)
        {
            if (panel != null && panel.name == panelName)
            {
                return panel;
            }
        }
        foreach (GameObject panel in panels)
        {
            if (panel != null)
            {
                Transform found = FindByName(panel.transform, panelName);
                if (found != null)
                {
                    return found.gameObject;
                }
            }
        }
        return null;
    }

    private static Transform FindByName(Transform root, string name)
    {
        if (root.name == name)
        {
            return root;
        }
        foreach (Transform child in root)
        {
            Transform found = FindByName(child, name);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    private static bool Holds(Transform outer, Transform inner)
    {
        for (Transform t = inner; t != null; t = t.parent)
        {
            if (t == outer)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Shows the panel and the panels holding it; hides every other panel.</summary>
    private void Show(GameObject panel, bool reenable)
    {
        foreach (GameObject other in panels)
        {
            if (other != null)
            {
                other.SetActive(Holds(other.transform, panel.transform));
            }
        }
        if (reenable)
        {
            panel.SetActive(false);
        }
        panel.SetActive(true);
        nextPanel = panel;
    }
}
