/*
 * Scene-wide registry of avatar icons, each with an ID, a child flag and big and small textures,
 * reached through the static Inst set in Awake.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class UserAvatarIcons : MonoBehaviour
{
    [Serializable]
    public struct Icon
    {
        public string ID;
        public bool IsChild;
        public Texture2D Big;
        public Texture2D Small;
    }


    [SerializeField]
    private Icon[] icons;
    [SerializeField]
    private Icon Default;

    public IEnumerable<Icon> AllIcons
    {
        get
        {
            foreach (var i in icons) yield return i;
        }
    }
    public IEnumerable<Icon> ChildIcons
    {
        get
        {
            // The child and adult sets split the same array by IsChild and keep its order.
            foreach(var icon in icons)
            {
                if(icon.IsChild)
                {
                    yield return icon;
                }
            }
        }
    }

    public IEnumerable<Icon> AdultIcons
    {
        get
        {
            foreach (var icon in icons)
            {
                if (!icon.IsChild)
                {
                    yield return icon;
                }
            }
        }
    }


    public Icon Find(string spriteId)
    {
        var icon = Array.Find(icons, e => e.ID.Equals(spriteId));
        // Array.Find returns a default Icon with a null ID when nothing matches, so an unknown ID
        // falls back to Default.
        if(icon.ID == null)
        {
            icon = Default;
        }
        return icon;
    }

    public static UserAvatarIcons Inst { get; private set; }

    void Awake()
    {
        Inst = this;
    }
}
