/*
 * Drives the FAQ panel of the Home scene through EngineTest's Click and Find. It reads the visible
 * cells under cellsParent, each with a number label under "left" and a text label. The tests cover
 * paging three at a time, expanding a cell and searching. They also cover the help popups with
 * their don't-show-again toggle, and the video panel, whose played movies EngineHost.Shown
 * records.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>FAQ pages, search and expand; the Help popup; the how-to videos.</summary>
    public class FaqTests : EngineTest
    {
        /// <summary>
        /// Children of cellsParent in transform order, which is the order of the page on screen.
        /// </summary>
        static List<GameObject> Cells()
        {
            var cells = new List<GameObject>();
            foreach (Transform cell in Find("cellsParent").transform) cells.Add(cell.gameObject);
            return cells;
        }

        /// <summary>
        /// The first UILabel under the cell's "left" child.
        /// </summary>
        static UILabel Number(GameObject cell) { return cell.transform.FindChild("left").GetComponentInChildren<UILabel>(); }

        /// <summary>
        /// Cell numbers joined by spaces, for example "1 2 3".
        /// </summary>
        static string Numbers() { return string.Join(" ", Cells().Select(c => Number(c).text)); }

        static string Text(GameObject cell) { return cell.transform.FindChild("text").GetComponent<UILabel>().text; }

        static void Search(string term)
        {
            // The field's value is set directly before the button is clicked.
            Find("InputField").GetComponent<UIInput>().value = term;
            Click("SearchButton");
        }

        [Fact]
        public void FaqPagesExpandsAndSearches()
        {
            Load("Home");
            Click("Faq");
            Assert.Equal("1 2 3", Numbers());
            Assert.StartsWith("Q: How can I take Tordatia out of the box?", Text(Cells()[0]));
            Click("MoreButton");
            Assert.Equal("4 5 6", Numbers());

            GameObject second = Cells()[1];
            // Clicking the first child of "right" expands that cell. The expanded cell's number
            // turns green, the others stay black, and its button sprite becomes faqExpandOn.
            Assert.True(EngineHost.Click(second.transform.FindChild("right").GetChild(0).gameObject));
            Assert.Equal(new Color(0, 1, 0, 1), Number(second).color);
            Assert.Equal(new Color(0, 0, 0, 1), Number(Cells()[0]).color);
            Assert.Equal("faqExpandOn", second.GetComponentInChildren<UIButton>().normalSprite);
            Assert.Equal("faqExpandOff", Cells()[2].GetComponentInChildren<UIButton>().normalSprite);

            // Hits are numbered in the order found, and the field is cleared.
            Search("waterproof");
            Assert.Equal("1", Numbers());
            Assert.StartsWith("Q: Is Tordatia waterproof?", Text(Cells()[0]));
            Assert.Equal("", Find("InputField").GetComponent<UIInput>().value);
        }

        [Fact]
        public void PagingStopsAtBothEndsAndSearchMatchesExactly()
        {
            Load("Home");
            Click("Faq");
            // Less on the first page stays on that page.
            Click("LessButton");
            Assert.Equal("1 2 3", Numbers());
            // From page 1, six clicks reach entries 19 and 20, the last of 20 entries. The seventh
            // click shows that paging stops there.
            for (int i = 0; i < 7; i++) Click("MoreButton");
            Assert.Equal("19 20", Numbers());
            // Cells sit 140 apart, starting at y 80.
            Assert.Equal(new[] { 80f, -60f }, Cells().Select(c => c.transform.localPosition.y));

            // The upper-case term finds nothing, so the test expects a case-sensitive match.
            Search("WATERPROOF");
            Assert.Empty(Cells());
            // An empty search lists all 20 entries.
            Search("");
            Assert.Equal(string.Join(" ", Enumerable.Range(1, 20)), Numbers());
            // A search starts paging over from the first page.
            Click("MoreButton");
            Assert.Equal("4 5 6", Numbers());
            Assert.Equal(new[] { 80f, -60f, -200f }, Cells().Select(c => c.transform.localPosition.y));
        }

        [Fact]
        public void PanelHelpShowsOnEachEntryUntilToldNotToShowAgain()
        {
            Load("Home");
            Click("MainMenu");
            Click("Start");
            Click("FreeStyleGame");
            Assert.Equal("Free Style", Find("Title").GetComponent<UILabel>().text);
            Assert.False(Find("DontShowAgain").GetComponent<UIToggle>().value);
            Click("Close");
            // Closing without ticking the toggle writes no key.
            Assert.False(PlayerPrefs.HasKey("FreeStyleHelp"));

            Click("Back");
            Click("FreeStyleGame");
            Assert.NotNull(Find("Popup"));
            Click("DontShowAgain");
            Click("Close");
            // Ticking the toggle stores 0 under the panel's key, and from then on the popup is not
            // shown.
            Assert.Equal(0, PlayerPrefs.GetInt("FreeStyleHelp"));

            Click("Back");
            Click("FreeStyleGame");
            Assert.Null(Find("Popup"));
            // Asked for by its button, help shows all the same.
            PlayerPrefs.SetInt("HomeHelp", 0);
            Load("Home");
            Click("HelpButton");
            Assert.Equal("Help", Find("Title").GetComponent<UILabel>().text);
        }

        [Fact]
        public void VideosPlayTheChosenMovie()
        {
            Load("Home");
            Click("Video");
            Click("PlayButton");
            // Play with no video chosen shows nothing.
            Assert.Empty(EngineHost.Shown);
            Click("Video_charge");
            Click("PlayButton");
            // Choosing the video and then pressing Play each show the movie, which gives two
            // entries.
            Assert.Equal(new[] { "How to charge.mp4", "How to charge.mp4" }, EngineHost.Shown);
        }
    }
}
