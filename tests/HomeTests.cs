/*
 * Drives the Home, LuckMenu and LuckGame scenes through EngineTest's Load and Click and
 * EngineHost's mouse and frame calls, then checks transforms, sprites and panels. Carousel state
 * is read through Centred, which picks the child nearest x = 0, and X, which reads a local x. The
 * pointer sequences follow each SetMouse with RunFrame, because the scene only reacts to the
 * pointer when a frame runs.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The home carousels and their arrows, the code cells, the scale and trigger helpers.</summary>
    public class HomeTests : EngineTest
    {
        /// <summary>The carousel's choice that sits in the middle.</summary>
        static string Centred(string carousel)
        {
            // Only direct children are checked. A child within half a unit of zero counts as
            // centred, and null comes back while the carousel sits between choices.
            foreach (Transform choice in Find(carousel).transform)
                if (Mathf.Abs(choice.localPosition.x) < 0.5f) return choice.name;
            return null;
        }

        static float X(string name) { return Find(name).transform.localPosition.x; }

        /// <summary>
        /// Press, move and release each get their own frame, so the carousel sees a whole drag at a
        /// fixed height of 300.
        /// </summary>
        static void Drag(float from, float to)
        {
            EngineHost.SetMouse(new Vector3(from, 300, 0), true);
            EngineHost.RunFrame();
            EngineHost.SetMouse(new Vector3(to, 300, 0), true);
            EngineHost.RunFrame();
            EngineHost.SetMouse(new Vector3(to, 300, 0), false);
            EngineHost.RunFrame();
        }

        [Fact]
        public void ArrowsTurnTheCarouselThatIsShown()
        {
            Load("Home");
            Assert.Equal("StartButton", Centred("HomeSlide"));
            // Neighbouring choices sit 400 units either side of the centred one.
            Assert.Equal(400, X("MainMenu"));
            Assert.Equal(-400, X("RegisterTwitter"));
            Click("MoveRight");
            Assert.Equal("MainMenu", Centred("HomeSlide"));
            Click("MoveLeft");
            Click("MoveLeft");
            Assert.Equal("RegisterTwitter", Centred("HomeSlide"));

            // Opening About changes which carousel the arrows turn: MoveRight now acts on
            // AboutSlide, and HomeSlide keeps its place through Back.
            Click("About");
            Assert.Equal("About1", Centred("AboutSlide"));
            Click("MoveRight");
            Assert.Equal("About2", Centred("AboutSlide"));
            Click("Back");
            Assert.Equal("RegisterTwitter", Centred("HomeSlide"));
        }

        [Fact]
        public void DragsTurnPastTheThresholdButNotOnAnArrowsTouch()
        {
            Load("Home");
            EngineHost.SetMouse(new Vector3(500, 300, 0), true);
            EngineHost.RunFrame();
            EngineHost.SetMouse(new Vector3(470, 300, 0), true);
            EngineHost.RunFrame();
            // After one frame of a 30-unit drag, the carousel follows the pointer and StartButton
            // moves from 0 to -30. Releasing that short drag snaps back, while the 100-unit drags
            // below turn one step, so the turn threshold lies between the two.
            Assert.Equal(-30, X("StartButton"));
            EngineHost.SetMouse(new Vector3(470, 300, 0), false);
            EngineHost.RunFrame();
            Assert.Equal("StartButton", Centred("HomeSlide"));

            Drag(500, 400);
            Assert.Equal("MainMenu", Centred("HomeSlide"));
            Drag(400, 500);
            Assert.Equal("StartButton", Centred("HomeSlide"));

            // The arrow's own touch moves the carousel one step, not a second one as a drag.
            EngineHost.SetMouse(new Vector3(500, 300, 0), true);
            EngineHost.RunFrame();
            EngineHost.SetMouse(new Vector3(300, 300, 0), true);
            // The click lands while the pointer is still down 200 units to the left, a move that
            // would otherwise turn the carousel as a drag.
            Assert.True(EngineHost.Click(Find("MoveRight")));
            EngineHost.RunFrame();
            EngineHost.SetMouse(new Vector3(300, 300, 0), false);
            EngineHost.RunFrame();
            Assert.Equal("MainMenu", Centred("HomeSlide"));
        }

        [Fact]
        public void CodeCellsPackLeftToRightAndHiddenOnesWait()
        {
            Load("Home");
            Click("MainMenu");
            Click("Start");
            Click("FreeStyleGame");
            // Visible cells are laid out 100 apart, starting at 50.
            Assert.Equal(new[] { 50f, 150f, 250f }, new[] { "Code1", "Code2", "Code3" }.Select(X));

            // A drag stays where it was taken to; a change of the cells resets the view.
            var scroll = Find("CodeScroll").GetComponent<UIScrollView>();
            float start = scroll.transform.localPosition.x;
            scroll.Scroll(-80);
            EngineHost.RunFrame();
            // Scroll moves the view by the given amount, and the view stays there across a frame.
            Assert.Equal(start - 80, scroll.transform.localPosition.x);
            GameObject code2 = Find("Code2");
            code2.SetActive(false);
            EngineHost.RunFrame();
            // Hiding Code2 repacks the rest, so Code3 moves from 250 to 150 and the view returns
            // to its start, while the hidden cell itself reads 50.
            Assert.Equal(150, X("Code3"));
            Assert.Equal(start, scroll.transform.localPosition.x);
            Assert.Equal(50, code2.transform.localPosition.x);
            code2.SetActive(true);
            EngineHost.RunFrame();
            Assert.Equal(new[] { 50f, 150f, 250f }, new[] { "Code1", "Code2", "Code3" }.Select(X));
        }

        [Fact]
        public void TriggersPopulateTheirPanelAndBlockersFadeOut()
        {
            // The selection panel's trigger has the header choose two players at start.
            Load("LuckMenu");
            Assert.Equal("countOn", Find("2_Button").GetComponent<UIButton>().normalSprite);
            Assert.Equal("countOff", Find("3_Button").GetComponent<UIButton>().normalSprite);
            Assert.Equal(UIButtonColor.State.Normal, Find("GoButton").GetComponent<UIButton>().state);

            // On a 16:9 screen the play panel widens by the aspect ratio against 4:3.
            Environment.SetEnvironmentVariable("SCREEN_SIZE", "1920x1080");
            // The finally clears the variable so later loads use the default screen size.
            try { Load("LuckGame"); }
            finally { Environment.SetEnvironmentVariable("SCREEN_SIZE", null); }
            // A 1920x1080 screen against a 4:3 screen of the same height, 1440x1080, gives an x
            // scale of 1920/1440, about 1.333.
            Assert.Equal(new Vector3(1920f / 1440f, 1, 1), Find("PanelGamePlayHandler").transform.localScale);
            Click("Player");
            Assert.NotNull(Find("OutcomePanel"));
            Click("OutcomePanel");
            Assert.Null(Find("OutcomePanel"));
        }
    }
}
