using UnityEngine;

/// <summary>
/// A home carousel: its choices sit in a row around the current one, which is centred, and the
/// row wraps around. A horizontal drag moves the row, and on release a drag past dragToSwitch
/// pixels turns to the neighbouring choice. The arrow buttons (ScrolBtnsController) turn it too,
/// and set ignoreTouchForFrameHack so the touch that pressed them is not taken as a drag.
/// </summary>
public class RotateCollider : Luck.TouchHandler
{
    public bool ignoreTouchForFrameHack;

    [SerializeField]
    private GameObject[] choices = new GameObject[0];
    [SerializeField]
    private float spacing = 400;
    [SerializeField]
    private float dragToSwitch = 50;

    private int current;
    private float dragOffset;

    public void PreviousGameChoice()
    {
        Turn(-1);
    }

    public void NextGameChoice()
    {
        Turn(1);
    }

    private void Turn(int by)
    {
        if (choices.Length > 0)
        {
            current = (current + by + choices.Length) % choices.Length;
        }
        dragOffset = 0;
    }

    protected override void OnTouchStart(Vector3 tapPositon, ScreenTouchType touchType)
    {
        dragOffset = 0;
    }

    protected override void OnTouchMoved(Vector3 tapPosition, Vector3 deltaMove, float duration, ScreenTouchType touchType)
    {
        if (!ignoreTouchForFrameHack)
        {
            dragOffset += deltaMove.x;
        }
    }

    protected override void OnTouchEnd(Vector3 tapPosition, float duration, ScreenTouchType touchType)
    {
        if (!ignoreTouchForFrameHack && Mathf.Abs(dragOffset) > dragToSwitch)
        {
            // Dragging to the left brings the next choice in from the right.
            Turn(dragOffset < 0 ? 1 : -1);
        }
        dragOffset = 0;
    }

    /// <summary>The flag lasts until this frame's LateUpdate; the row is laid out here.</summary>
    private void LateUpdate()
    {
        ignoreTouchForFrameHack = false;
        int n = choices.Length;
        for (int i = 0; i < n; i++)
        {
            // Offset from the current choice, wrapped into the range -n/2 .. n/2.
            int offset = ((i - current) % n + n + n / 2) % n - n / 2;
            Vector3 pos = choices[i].transform.localPosition;
            choices[i].transform.localPosition = new Vector3(offset * spacing + dragOffset, pos.y, pos.z);
        }
    }
}
