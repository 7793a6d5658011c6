/*
 * Moves whichever of two game-choice scrolls is active one step left or right, then flags that
 * scroll to ignore touch.
 */
using UnityEngine;

public class ScrolBtnsController : MonoBehaviour
{
    [SerializeField]
    private RotateCollider aboutScroll;
    [SerializeField]
    private RotateCollider homescroll;

    void moveLeft()
    {
        // The about scroll takes priority; only one scroll moves per call, and neither moves if
        // both are inactive.
        if (aboutScroll.gameObject.activeInHierarchy)
        {
            aboutScroll.PreviousGameChoice();
            aboutScroll.ignoreTouchForFrameHack = true;
        } else if (homescroll.gameObject.activeInHierarchy)
        {
            homescroll.PreviousGameChoice();
            homescroll.ignoreTouchForFrameHack = true;
        }
    }

    void moveRight()
    {
        if (aboutScroll.gameObject.activeInHierarchy)
        {
            aboutScroll.NextGameChoice();
            aboutScroll.ignoreTouchForFrameHack = true;
        } else if (homescroll.gameObject.activeInHierarchy)
        {
            homescroll.NextGameChoice();
            homescroll.ignoreTouchForFrameHack = true;
        }
    }
}
