using System.Collections.Generic;
using UnityEngine;

namespace Draw
{
/// <summary>
/// Flashes a colour code on this object's widget while active: one letter a step
/// (R red, G green, B blue, C cyan, M magenta, Y yellow, K black, W white), over and over.
/// </summary>
public class UpdateColor : MonoBehaviour
{
    private static readonly Dictionary<char, Color> colors = new Dictionary<char, Color>
    {
        { 'R', new Color(1, 0, 0, 1) }, { 'G', new Color(0, 1, 0, 1) }, { 'B', new Color(0, 0, 1, 1) },
        { 'C', new Color(0, 1, 1, 1) }, { 'M', new Color(1, 0, 1, 1) }, { 'Y', new Color(1, 1, 0, 1) },
        { 'K', new Color(0, 0, 0, 1) }, { 'W', new Color(1, 1, 1, 1) }
    };

    /// <summary>Seconds each letter is shown.</summary>
    [SerializeField]
    private float stepSeconds = 0.1f;

    private string code = "W";
    private float startTime;
    private bool restart = true;

    /// <summary>Sets the code to flash and starts it again from its first letter.</summary>
    public void SetColors(string code)
    {
        this.code = code.ToUpperInvariant();
        restart = true;
    }

    private void OnEnable()
    {
        restart = true;
    }

    private void Update()
    {
        if (restart)
        {
            startTime = Time.time;
            restart = false;
        }
        // The small addition keeps float rounding from repeating a letter.
        int step = (int)((Time.time - startTime) / stepSeconds + 0.001f);
        Color color;
        if (code.Length > 0 && colors.TryGetValue(code[step % code.Length], out color))
        {
            GetComponent<UIWidget>().color = color;
        }
    }
}
}
