using UnityEngine;
using System.Collections.Generic;
using EvFirebase;
using EvFirebase.MiniJSON;

public class DynamicCodeHandler : MonoBehaviour {
    [SerializeField] private List<GameObject> cells;
    [SerializeField] private int baseOffset;
    [SerializeField] private int cellWidth;
    [SerializeField] private UIScrollView scroll;
    // Use this for initialization
    void Start () {
        resetPositions();
    }

    // Update is called once per frame
    void Update () {
        resetPositions();
    }

    /// <summary>
    /// Active cells are packed left to right one cellWidth apart, centred in their slot. For
    /// example, baseOffset 1 and cellWidth 100 give x = 150, 250, 350. Inactive cells are parked at
    /// the first slot. Runs every frame from Update; the view is reset only when a cell moved, so a
    /// drag is kept.
    /// </summary>
    void resetPositions() {
        int count = baseOffset;
        bool moved = false;
        foreach (GameObject cell in cells) {
            if (cell.activeSelf) {
                Vector3 updatedPos = new Vector3(count * cellWidth + cellWidth / 2, 0, 0);
                if (updatedPos.x != cell.transform.localPosition.x) {
                    cell.transform.localPosition = updatedPos;
                    moved = true;
                    // Turning the sprite off and on again is done only when the cell actually
                    // moved.
                    cell.GetComponent<UISprite>().enabled = false;
                    cell.GetComponent<UISprite>().enabled = true;
                }
                count++;
                cell.GetComponent<UIDragScrollView>().enabled = true;
            }
            else {
                cell.transform.localPosition = new Vector3(baseOffset * cellWidth + cellWidth / 2, 0, 0);
            }
        }
        // Bounds are recomputed after the cells move, so the reset fits the new content.
        if (moved) {
            scroll.InvalidateBounds();
            scroll.ResetPosition();
        }
    }

}
