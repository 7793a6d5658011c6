/*
 * Holds a queue of button names, surviving scene loads, for Header to replay.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Draw
{
public class HeaderSkip : MonoBehaviour
{
    public List<string> buttonsToPress = new List<string>();

    void Start()
    {
        DontDestroyOnLoad(gameObject);
    }
}
}
