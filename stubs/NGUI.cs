// Stand-in for the NGUI UI toolkit (global-namespace UI* classes): widgets keep their state (text,
// colour, sprite, texture, value, alpha); a click is the OnClick message that EngineHost.Click delivers:
// it flips a UIToggle and makes a UIButtonMessage send its functionName to its target.
using System.Collections.Generic;
using UnityEngine;

public class UIWidget : MonoBehaviour
{
    [SerializeField] Color mColor = Color.white;
    public int width = 100, height = 100;

    public Color color { get { return mColor; } set { mColor = value; } }

    // Whole-pixel position and unit scale.
    public virtual void MakePixelPerfect()
    {
        var p = transform.localPosition;
        transform.localPosition = new Vector3(Mathf.Round(p.x), Mathf.Round(p.y), p.z);
        transform.localScale = Vector3.one;
    }
}

public class UILabel : UIWidget
{
    [SerializeField] string mText = "";
    public int fontSize = 20;

    public string text { get { return mText; } set { mText = value ?? ""; } }

    // Sized to the text: half the font size per character, one font size per line.
    public override void MakePixelPerfect()
    {
        base.MakePixelPerfect();
        int longest = 0;
        var lines = mText.Split('\n');
        foreach (var line in lines) if (line.Length > longest) longest = line.Length;
        width = longest * fontSize / 2;
        height = lines.Length * fontSize;
    }
}

public class UISprite : UIWidget
{
    public string spriteName;
}

public class UITexture : UIWidget
{
    [SerializeField] Texture mTexture;

    public Texture mainTexture { get { return mTexture; } set { mTexture = value; } }

    // Sized to the texture.
    public override void MakePixelPerfect()
    {
        base.MakePixelPerfect();
        if (mTexture) { width = mTexture.width; height = mTexture.height; }
    }
}

public class UIInput : MonoBehaviour
{
    [SerializeField] string mValue = "";

    public string value { get { return mValue; } set { mValue = value ?? ""; } }
}

// Toggles sharing a group number other than 0 are radio buttons: one on turns the others off, and a
// click leaves the one that is on as it is.
public class UIToggle : MonoBehaviour
{
    static readonly List<UIToggle> all = new List<UIToggle>();

    [SerializeField] bool mValue;
    public int group;

    public bool value
    {
        get { return mValue; }
        set
        {
            mValue = value;
            if (value && group != 0)
                foreach (UIToggle other in all)
                    if (other != this && other.group == group) other.mValue = false;
        }
    }

    void Awake() { all.Add(this); }
    void OnDestroy() { all.Remove(this); }
    void OnClick() { if (enabled && !(group != 0 && value)) value = !value; }
}

// Tints the UIWidget on its own object after the state.
public class UIButtonColor : MonoBehaviour
{
    public enum State { Normal, Hover, Pressed, Disabled }

    [SerializeField] Color mDefaultColor = Color.white;
    [SerializeField] State mState = State.Normal;
    public Color hover = new Color(0.88f, 0.88f, 1f), pressed = new Color(0.72f, 0.72f, 0.72f), disabledColor = Color.grey;

    public State state { get { return mState; } }
    public Color defaultColor
    {
        get { return mDefaultColor; }
        set { mDefaultColor = value; if (mState == State.Normal) SetState(State.Normal, true); }
    }

    public virtual void SetState(State state, bool instant)
    {
        mState = state;
        var widget = GetComponent<UIWidget>();
        if (widget)
            widget.color = state == State.Disabled ? disabledColor : state == State.Pressed ? pressed : state == State.Hover ? hover : mDefaultColor;
    }
}

// Also shows the sprite of the state on the UISprite of its own object.
public class UIButton : UIButtonColor
{
    [SerializeField] string mNormalSprite;
    public string pressedSprite, disabledSprite;

    public string normalSprite
    {
        get { return mNormalSprite; }
        set { mNormalSprite = value; if (state == State.Normal) SetState(State.Normal, true); }
    }

    public override void SetState(State state, bool instant)
    {
        base.SetState(state, instant);
        var sprite = GetComponent<UISprite>();
        if (sprite)
            sprite.spriteName = state == State.Disabled ? disabledSprite : state == State.Pressed ? pressedSprite : mNormalSprite;
    }
}

// On a click, sends functionName with its own GameObject to target (its own object when none is set).
public class UIButtonMessage : MonoBehaviour
{
    public GameObject target;
    public string functionName;

    void OnClick()
    {
        if (enabled && !string.IsNullOrEmpty(functionName))
            (target ? target : gameObject).SendMessage(functionName, gameObject, SendMessageOptions.DontRequireReceiver);
    }
}

// Lays its active children out in a row or a column, cellWidth / cellHeight apart.
public class UIGrid : MonoBehaviour
{
    public enum Arrangement { Horizontal, Vertical }

    public Arrangement arrangement = Arrangement.Horizontal;
    public float cellWidth = 200f, cellHeight = 200f;

    public Transform GetChild(int index) { return index >= 0 && index < transform.childCount ? transform.GetChild(index) : null; }

    public void AddChild(Transform t)
    {
        t.parent = transform;
        Reposition();
    }

    // Takes the child out of the grid (and destroys it).
    public bool RemoveChild(Transform t)
    {
        if (!t || t.parent != transform) return false;
        t.parent = null;
        Destroy(t.gameObject);
        Reposition();
        return true;
    }

    public void Reposition()
    {
        int i = 0;
        foreach (Transform child in transform)
        {
            if (!child.gameObject.activeSelf) continue;
            var z = child.localPosition.z;
            child.localPosition = arrangement == Arrangement.Horizontal ? new Vector3(i * cellWidth, 0, z) : new Vector3(0, -i * cellHeight, z);
            i++;
        }
    }
}

// The child the wheel is centred on: the one given to CenterOn.
public class UICenterOnChild : MonoBehaviour
{
    GameObject mCentered;

    public GameObject centeredObject { get { return mCentered; } }

    public void CenterOn(Transform target)
    {
        if (target) mCentered = target.gameObject;
    }
}

// Moves its own transform (the content) along its movement axis.
public class UIScrollView : MonoBehaviour
{
    public enum Movement { Horizontal, Vertical }

    public Movement movement = Movement.Horizontal;
    Vector3 mStart;
    Rect mBounds;
    bool mBoundsValid;

    void Awake() { mStart = transform.localPosition; }

    // The area of the active children (local positions).
    public Rect bounds
    {
        get
        {
            if (!mBoundsValid)
            {
                float minX = 0, minY = 0, maxX = 0, maxY = 0;
                bool first = true;
                foreach (Transform child in transform)
                {
                    if (!child.gameObject.activeSelf) continue;
                    var p = child.localPosition;
                    if (first || p.x < minX) minX = p.x;
                    if (first || p.y < minY) minY = p.y;
                    if (first || p.x > maxX) maxX = p.x;
                    if (first || p.y > maxY) maxY = p.y;
                    first = false;
                }
                mBounds = new Rect(minX, minY, maxX - minX, maxY - minY);
                mBoundsValid = true;
            }
            return mBounds;
        }
    }

    public void InvalidateBounds() { mBoundsValid = false; }

    // Back to where the content started.
    public void ResetPosition() { transform.localPosition = mStart; }

    public void Scroll(float delta)
    {
        transform.localPosition += movement == Movement.Horizontal ? new Vector3(delta, 0, 0) : new Vector3(0, delta, 0);
    }
}

public class UIDragScrollView : MonoBehaviour { }

public class UIDraggableCamera : MonoBehaviour { }

public class UIDragCamera : MonoBehaviour
{
    public UIDraggableCamera draggableCamera;
}

public class UIPanel : MonoBehaviour
{
    [SerializeField] float mAlpha = 1f;

    public float alpha { get { return mAlpha; } set { mAlpha = Mathf.Clamp(value, 0f, 1f); } }
}
