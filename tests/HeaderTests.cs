/*
 * Tests the Header's panel routing through nextPanel, its back history, and which header buttons
 * show on which panel. A HeaderSkip presses header buttons one per frame. Web content opens a page
 * for adults, while a signed-in child gets a popup instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Draw;
using Jalvavel.Ozobase;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests
{
    /// <summary>The header's panel routing, back history, web content and scene changes.</summary>
    public class HeaderTests : EngineTest
    {
        /// <summary>
        /// The Header is looked up on every access, since loading a scene replaces it.
        /// </summary>
        static Header Header { get { return UnityEngine.Object.FindObjectOfType<Header>(); } }

        [Fact]
        public void HeaderSwitchesPanelsGoesBackAndChangesScenes()
        {
            Load("Home");
            Click("Setting");
            Assert.Equal("Setting", Header.nextPanel.name);
            // On Setting the header root is hidden; back on Home it is active again.
            Assert.False(Header.UIRoot.activeSelf);
            Click("TuneUpButton");
            Assert.Equal("TuneUp", Header.nextPanel.name);
            Click("Back");
            Assert.Equal("Setting", Header.nextPanel.name);
            // Back retraces the history: TuneUp, then Setting, then Home.
            Click("Back");
            Assert.Equal("Home", Header.nextPanel.name);
            Assert.True(Header.UIRoot.activeSelf);

            // StartButton loads another scene. The header's Home button loads the Home scene and
            // returns to the Home panel.
            Click("StartButton");
            Assert.Equal("LuckMenu", SceneManager.GetActiveScene().name);
            Click("Home");
            Assert.Equal("Home", SceneManager.GetActiveScene().name);
            Assert.Equal("Home", Header.nextPanel.name);
        }

        [Fact]
        public void BackWalksTheHistoryAndHeaderButtonsFollowThePanel()
        {
            Load("Home");
            Assert.False(Header.HomeButton.activeSelf);
            Assert.False(Header.BackButton.activeSelf);

            // Over About the header shows, with Home and Back; back on Home they hide again.
            Click("About");
            Assert.True(Header.UIRoot.activeSelf);
            Assert.True(Header.HomeButton.activeSelf && Header.BackButton.activeSelf && Header.SettingButton.activeSelf);
            Click("Back");
            Assert.False(Header.HomeButton.activeSelf || Header.BackButton.activeSelf);
            Assert.True(Header.ProfileButton.activeSelf && Header.SettingButton.activeSelf);

            // Mode names with challenge_ / playgrounds_ route to their game panels; Back retraces each step.
            Click("MainMenu");
            Click("Start");
            Click("challenge_1");
            Assert.Equal("Challenge", Header.nextPanel.name);
            Click("Back");
            Click("playgrounds_1");
            Assert.Equal("FreeStyle", Header.nextPanel.name);
            Click("Back");
            Assert.Equal("ModeMenu", Header.nextPanel.name);
            Click("Back");
            Assert.Equal("MainMenu", Header.nextPanel.name);

            // A HeaderSkip presses header buttons in turn, one a frame; Back past the first panel stays there.
            Click("Start");
            Click("challenge_1");
            // Four Backs from Challenge pass ModeMenu, MainMenu and Home, and the last Back stays
            // on Home. The skip is gone once it has pressed all its buttons, which ends the loop
            // through Unity's null test.
            var skip = new GameObject("HeaderSkip").AddComponent<HeaderSkip>();
            skip.buttonsToPress.AddRange(new[] { "Back", "Back", "Back", "Back" });
            var seen = new List<string>();
            // seen records the panel on every frame, so Distinct is taken before the compare.
            Assert.True(EngineHost.RunUntil(() => { seen.Add(Header.nextPanel.name); return skip == null; }));
            Assert.Equal(new[] { "Challenge", "ModeMenu", "MainMenu", "Home" }, seen.Distinct());
            Assert.Equal("Home", Header.nextPanel.name);
        }

        [Fact]
        public void WebContentOpensThePageButChildrenGetAPopup()
        {
            Load("Home");
            Click("MarketingContent");
            Assert.Equal("www", Header.nextPanel.name);
            // The panel becomes www, and the page's link is the only thing shown.
            Assert.Equal(new[] { "https://www.youtube.com/user/examplechannel" }, EngineHost.Shown);
            Click("Back");

            Account account = OzobaseManager.Inst.Account;
            // true creates a child account, which is then signed in.
            Assert.Equal(Account.Errors.None, Await<Account.Errors>(done => account.CreateFromUsernameAndPassword(Unique("Kid "), "secret1", true, done)));
            Click("GetTordatia");
            Assert.Equal("Home", Header.nextPanel.name);
            // Shown still holds only the earlier link, so nothing opens for the child and the
            // panel stays on Home.
            Assert.Single(EngineHost.Shown);
            Assert.NotNull(Find("Popup"));
            Assert.Equal("Please Visit Us!", Find("Title").GetComponent<UILabel>().text);
            Assert.Equal("Please visit www.shop.example/order to purchase!", Find("Text").GetComponent<UILabel>().text);
            Click("Close");
            // Closing the popup removes it.
            Assert.Null(Find("Popup"));
        }
    }
}
