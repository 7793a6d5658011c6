/*
 * Shows a fixed list of question-and-answer strings as pages of UI cells. Start fills the list and
 * shows page 0; MoreFaq, LessFaq and Search delete every cell tagged "faq" and rebuild from the
 * top, while ExpandFaq highlights one cell. InstantiateCell places each new cell 140 units below
 * the previous one, using startingY as a cursor that each rebuild resets to bottomY. Start sets
 * page, pageLimit and totalFaq, which bound the paging.
 */
using UnityEngine;
using System.Collections.Generic;


public class Faq : MonoBehaviour
{
    /// <summary>
    /// Cells per page.
    /// </summary>
    const int pageSize = 3;
    /// <summary>
    /// Local y of a page's first cell; later cells go 140 lower, e.g. 80, -60 and -200 for a full
    /// page.
    /// </summary>
    const int bottomY = 80;

    int page = 0;
    /// <summary>
    /// Given to each cell's UIDragCamera so dragging a cell scrolls this camera.
    /// </summary>
    public UIDraggableCamera cam;
    List<string> faqs = new List<string>();
    /// <summary>
    /// Drops by 140 per created cell and must be reset to bottomY before each rebuild, or new cells
    /// would continue below the deleted ones.
    /// </summary>
    int startingY = bottomY;
    int startingX = -200;

    /// <summary>
    /// Placeholder values until Start sets both from the list.
    /// </summary>
    int pageLimit = 1;
    int totalFaq = 1;

    void Start()
    {
        faqs.Add("Q: How can I take Tordatia out of the box?\nA:\n1. Lift Tordatia together with tray out of package\n2. Firmly press down button on back of tray\n3. Slide Tordatia back towards button to release from tray");
        faqs.Add("Q: How to calibrate?\nA: Tordatia relies on optical sensors to explore its environment and, for their\noptimal function, they need to be calibrated before each use.\n\nCalibrating Tordatia on tablets & smartphones:\nGo to the Tune Up screen in this app and follow the instructions to calibrate.\n");
        faqs.Add("Calibrating Tordatia on Paper, Tiles & Board Games:\n1. Press and hold the ON/OFF button until Tordatia blinks white\n2. Place Tordatia on the black dot on the plastic calibration zone card that came with\nyour packaging (If you are playing with markers on white paper, you can also draw a\n1 1/2 inch solid dot with a black sharpie and place Tordatia at the center of it to\ncalibrate).\n3. When Tordatia blinks green, it means that it has successfully calibrated. Start over\nif Tordatia blinks red.\n");
        faqs.Add("Q: When do I need to calibrate Tordatia?\nA: Tordatia performs best when its sensors are calibrated to the playing environment.\nSo you may want to calibrate your Tordatia whenever you change your tablet’s screen\nbrightness, paper type or the lighting conditions of the room you are playing in.");
        faqs.Add("Q: Tordatia does not operate consistently when I play outdoors.\nA: Tordatia’s sensors are sensitive to ambient light especially on tablets (due to the\nhighly reflective screens). If your Tordatia is experiencing difficulties operating in\nbright environments, try to move away from direct sunlight, a close proximity to a\nwindow or a bright lamp.");
        faqs.Add("Q: My robot appears to have reduced traction and gets stuck on a track.\nA: Tordatia has a friction drivetrain and may start experiencing mechanical difficulties\nover time due to a build up of grease and dirt in its chassis. Gently roll Tordatia’s wheels\nover a sheet of plain paper to improve its traction and avoid excessive contamination.");
        faqs.Add("Q: How can I clean my Tordatia?\nA: Cleaning your Tordatia regularly is essential to maintain proper function and operational\nlongevity.  Simply roll the robot’s wheels several times on a clean white paper, that’s it!");
        faqs.Add("Q: My Tordatia can’t follow lines\nA: If Tordatia can’t follow lines, it may be because you need to calibrate it and/or clean\nthe wheels.  On a tablet, make sure the screen brightness is at least 50%. Also try to\navoid strong ambient lighting conditions.");
        faqs.Add("Q: My Tordatia behaves erratically\nA: Tordatia may not operate consistently when exposed to a bright daylight, in a close\nproximity to a window or a light bulb. You may also need to clean the wheels and\ncalibrate it.  Always calibrate your Tordatia before you start playing with it either\non paper or tablet.");
        faqs.Add("Q: What is your return policy?\nA: We offer a 90-day return policy with proof of purchase.");
        faqs.Add("Q: Is Tordatia waterproof?\nA: No, please be careful.");
        faqs.Add("Q: About how long does it take for Tordatia to fully charge?\nA: It takes about 35 minutes to fully charge Tordatia.");
        faqs.Add("Q: I’m having XYZ issue with the app. Where can I report it?\nA: Please contact us at app@support.example to report your problem and we’ll do our very\nbest to respond in a timely manner and with a solution.");
        faqs.Add("Q: What is the difference between a static and a flash code?\nA: There are two types of codes.\n1. Static Codes are a series of short connected color segments or dots. Tordatia can\nread and execute them both on paper and digital screens. For example, a static code\nwill command Tordatia to turn right, left, speed up, slow down or do a u-turn.\n2. The Flash Codes are rapidly altering combinations of colors. Tordatia can read the\nflash codes only on digital screens.  Flash Codes can trigger commands similar to\nStatic Codes, but also to configure more advanced settings and program Tordatia’s\nmemory buffer. (Tordatia can remember up to 500 flash code commands!!)");
        faqs.Add("Q: When I draw a static code, does it have to be preceded and proceeded by a black\nline?\nA: Yes, because static codes need to be preceded and followed by a black line segment\nthat is at least 5/8″ (15 mm) long. Also make sure the code is placed on a straight\nportion of the path.");
        faqs.Add("Q: My Tordatia can’t read a code\nA: If Tordatia can’t read a code, it may be because you need to calibrate it.\nIf you draw your codes on paper, make sure to use the right color order and marker\ncolors.  Each color segment or dot needs to be about 1/4″ (6 mm) in width and height\nfor optimal performance. Tordatia needs to be aligned with the path to read codes. Make\nsure the path is straight before and after the code for at least 5/8″ (15 mm). Also be\naware that static codes require the path segment the code is placed on to be black.\nWe recommend you use either Sharpie’s wide chisel tip or Crayola markers to draw\nlines of 1/4″ (6 mm) thickness.  Main colors to use are red, light blue, light green\nand black.  Tordatia won’t read the colors if they are too dark.");
        faqs.Add("Q: My Tordatia does not go straight when executing the Jump Code.\nA: Tordatia’s left and right motor speeds may need to be periodically calibrated due to\nuneven grease buildup or wear in the drivetrain. Make sure to regularly clean the wheels\nto maintain optimal operation. If this problem persists, you can tune the motor speeds\non the Tune Up screen in this app (select Tune Motors and follow instructions).");
        faqs.Add("Q: Will you be adding more content to the drawing zone on the Tordatia website?\nA: Yes, we’re constantly uploading new content, come back regularly to check the new\nchallenges and games.");
        faqs.Add("Q: Where can I find printable, pre-made maps and mazes?\nA: That’s easy! Simply go to our Gamezone on the Tordatia website.");
        faqs.Add("Q: Is there a brand/type of marker I should use when creating custom maps and\nmazes?\nA: We recommend you use either Sharpie’s wide chisel tip or Crayola markers to\ndraw lines and codes that are 1/4″ (6 mm) in width. Main colors to use are red,\nlight blue, light green and black.  Tordatia won’t read the colors if they are too dark.");

        totalFaq = faqs.Count;

        page = 0;
        // Ceiling division: 20 entries give (20 + 2) / 3 = 7 pages, the last holding only entries
        // 19 and 20.
        pageLimit = (totalFaq+pageSize-1) / pageSize;

        PopulateFAQCells();
    }

    private void InstantiateCell(string description, int offset)
    {
            // The prefab is loaded from Resources and parented under the object named cellsParent,
            // which must exist in the scene.
            GameObject cloneCell = Instantiate(Resources.Load("FAQCell")) as GameObject;
            cloneCell.gameObject.transform.parent = GameObject.Find("cellsParent").gameObject.transform;
            cloneCell.gameObject.transform.localScale = new Vector3(1.0f,1.0f,1.0f);
            cloneCell.gameObject.transform.localPosition = new Vector3(startingX, startingY, 1.0f);

            cloneCell.gameObject.GetComponent<UIDragCamera>().draggableCamera = this.cam;
            cloneCell.gameObject.name = (offset + "FAQCell");
            cloneCell.gameObject.name = "FAQCell";
            // DeleteFaqs and ResetAllFaqsState find the cells by this tag.
            cloneCell.gameObject.tag = "faq";
                cloneCell.gameObject.transform.FindChild("text").gameObject.GetComponent<UILabel>().text = description;
                cloneCell.gameObject.transform.FindChild("text").gameObject.GetComponent<UILabel>().MakePixelPerfect();
                // Shows offset + 1: when paging, offset is the entry's index in faqs, so page 1
                // shows 4 to 6, while Search passes a match counter, so results are numbered from
                // 1.
                cloneCell.gameObject.transform.FindChild("left").gameObject.GetComponentInChildren<UILabel>().text = (offset+1).ToString();
                cloneCell.gameObject.transform.FindChild("left").gameObject.GetComponentInChildren<UILabel>().MakePixelPerfect();
                // The right-hand button sends ExpandFaq to this component's object, passing the
                // button.
                cloneCell.gameObject.transform.FindChild("right").gameObject.GetComponentInChildren<UIButtonMessage>().target = gameObject;
                cloneCell.gameObject.transform.FindChild("right").gameObject.GetComponentInChildren<UIButtonMessage>().functionName = "ExpandFaq";

            // Advances the cursor so the next cell sits 140 lower.
            startingY -= 140;
    }

    private void PopulateFAQCells()
    {
        // Covers indices from page*3 up to but not including (page+1)*3, capped at totalFaq; on
        // the last of 7 pages that is 18 and 19.
        for (int i = page*pageSize; i < (page+1)*pageSize && i < totalFaq; ++i)
         {
            InstantiateCell(faqs[i], i);
         }
    }

    void MoreFaq(GameObject clickedObj)
    {
        DeleteFaqs();
        startingY = bottomY;

        // On the last page the page stays and is rebuilt unchanged.
        if (page+1 < pageLimit) page++;

        PopulateFAQCells();
    }

    void LessFaq(GameObject clickedObj)
    {
        DeleteFaqs();
        startingY = bottomY;

        // At page 0 the first page is rebuilt unchanged.
        if (page > 0) page--;

        PopulateFAQCells();
    }

    private void DeleteFaqs()
    {
        var gameObjects = GameObject.FindGameObjectsWithTag("faq");
            
        foreach (GameObject target in gameObjects)
        {
            // Destroy takes effect at the end of the frame, so the old cells still exist while the
            // caller creates the new ones.
            Destroy (target);
        }
    }

    /// <summary>
    /// Only one cell is highlighted at a time: all are reset first, then the clicked button gets
    /// its pressed sprite as normal and its cell's number turns green.
    /// </summary>
    void ExpandFaq(GameObject clickedObj)
    {
        ResetAllFaqsState();

        clickedObj.gameObject.GetComponent<UIButton>().normalSprite = clickedObj.gameObject.GetComponent<UIButton>().pressedSprite;
        // The cell root is taken as two parents above the clicked button, so the button must sit
        // under a child of the cell such as right.
        clickedObj.gameObject.transform.parent.parent.gameObject.transform.FindChild("left").GetComponentInChildren<UILabel>().color = new Color(0, 1, 0, 1);

    }

    private void ResetAllFaqsState()
    {
        var gameObjects = GameObject.FindGameObjectsWithTag("faq");
            
        foreach (GameObject target in gameObjects)
        {
            // Gives every cell the plain look: the right button shows its disabled sprite and the
            // number turns black.
            target.gameObject.transform.FindChild("right").GetComponentInChildren<UIButton>().normalSprite = target.gameObject.transform.FindChild("right").GetComponentInChildren<UIButton>().disabledSprite;
            target.gameObject.transform.FindChild("left").GetComponentInChildren<UILabel>().color = new Color(0, 0, 0, 1);
        }
    }

    void Search(GameObject clickedObj)
    {
        DeleteFaqs();
        startingY = bottomY;
        // page returns to 0, so a MoreFaq after a search shows page 1 of the full list.
        page = 0;
        string searchTerm = GameObject.Find("InputField").GetComponent<UIInput>().value;
        int index = 0;

        foreach(string faq in faqs)
        {
            // Contains is ordinal and case-sensitive, so "clean" does not match "Clean"; an empty
            // term matches every entry, and all matches are placed at once rather than split into
            // pages.
            if (faq.Contains(searchTerm))
            {
                InstantiateCell(faq, index++);
            }
        }
        // The field is cleared after each search.
        GameObject.Find("InputField").GetComponent<UIInput>().value = string.Empty;
    }
}
