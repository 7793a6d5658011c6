/*
 * Plays the luck menu and game scenes and calls SavedGameManager directly, checking what passes
 * between them through PlayerPrefs and through a save file under Application.persistentDataPath.
 * The menu's choices go into two PlayerPrefs keys, which the game scene reads for its seat count
 * and game type. The game saves and loads through SavedGameManager, whose Games and Players lists
 * the tests read back. Several tests start by asserting an empty Games list, so they depend on
 * starting without saved games.
 */
using System;
using System.IO;
using System.Linq;
using Luck;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests
{
    public class LuckTests : EngineTest
    {
        /// <summary>
        /// The controller is looked up anew on each use, so it follows whichever scene is loaded.
        /// </summary>
        static GamePlayController Game { get { return UnityEngine.Object.FindObjectOfType<GamePlayController>(); } }

        static GameObject[] Seats()
        {
            // Seats are the active direct children named Player. Inactive ones are left out, so
            // the count matches the player count: 2 by default, or 3 or 4 when chosen.
            return Game.transform.Cast<Transform>().Where(t => t.name == "Player" && t.gameObject.activeSelf).Select(t => t.gameObject).ToArray();
        }

        static UILabel Preset(int seat) { return Seats()[seat].GetComponentInChildren<UILabel>(); }

        static string Sprite(string button) { return Find(button).GetComponent<UIButton>().normalSprite; }

        static SavedGameManager.Game NewGame(Constants.GameTypes type, string name, params string[] presets)
        {
            // Every seat gets -1 as its player index, the same value a game saved from the screen
            // holds. The fixed local date keeps the helper's games identical from run to run.
            return new SavedGameManager.Game(type, name, presets.Length, Enumerable.Repeat(-1, presets.Length).ToArray(), presets,
                new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Local));
        }

        [Fact]
        public void MenuCarriesTheChosenGameAndPlayerCountIntoTheGame()
        {
            Load("LuckMenu");
            Assert.Equal("Vortex", Find("GameName").GetComponent<UILabel>().text);
            Assert.Equal("countOn", Sprite("2_Button"));

            Click("4_Button");
            Click("RightArrow");
            Assert.Equal(new[] { "countOff", "countOn" }, new[] { Sprite("2_Button"), Sprite("4_Button") });
            Assert.Equal("Equilebrium", Find("GameName").GetComponent<UILabel>().text);

            // Go loads LuckGame. The chosen count and game type reach it through these PlayerPrefs
            // keys, which gives it 4 seats.
            Click("GoButton");
            Assert.Equal("LuckGame", SceneManager.GetActiveScene().name);
            Assert.Equal(4, PlayerPrefs.GetInt("Private-LuckGame-Players"));
            Assert.Equal((int)Constants.GameTypes.Equilebrium, PlayerPrefs.GetInt("Private-LuckGame-GameType"));
            Assert.Equal(4, Seats().Length);
        }

        [Fact]
        public void ArrowsHideAtEachEndOfTheCarousel()
        {
            Load("LuckMenu");
            Click("RightArrow");
            // The game order is DoublePlay, TimeMachine, Vortex, Equilebrium. One step right from
            // Vortex reaches the end, where the right arrow hides; three steps left then reach the
            // start, where the left arrow hides.
            Assert.Null(Find("RightArrow"));
            Assert.NotNull(Find("LeftArrow"));

            Click("LeftArrow");
            Click("LeftArrow");
            Assert.NotNull(Find("RightArrow"));
            Click("LeftArrow");
            Assert.Equal("DoublePlay", Find("GameName").GetComponent<UILabel>().text);
            Assert.Null(Find("LeftArrow"));
            Assert.NotNull(Find("RightArrow"));
        }

        [Fact]
        public void OddPlayerCountDisablesGoAndHidesTheDoublePlayCell()
        {
            Load("LuckMenu");
            Click("3_Button");
            Assert.Equal(UIButtonColor.State.Disabled, Find("GoButton").GetComponent<UIButton>().state);
            // DoublePlay needs an even count, so choosing 3 players disables Go and hides its
            // cell.
            Assert.Null(Find("DoublePlay"));

            // A hidden cell is never selected: the carousel stays on the last shown game.
            Click("LeftArrow");
            // From Vortex, the first step reaches TimeMachine. The second would land on the hidden
            // DoublePlay, so the name stays TimeMachine.
            Click("LeftArrow");
            Assert.Equal("TimeMachine", Find("GameName").GetComponent<UILabel>().text);

            Click("6_Button");
            Assert.Equal(UIButtonColor.State.Normal, Find("GoButton").GetComponent<UIButton>().state);
            Assert.NotNull(Find("DoublePlay"));
            // Choosing 6 brings the cell back, and the carousel then shows DoublePlay.
            Assert.Equal("DoublePlay", Find("GameName").GetComponent<UILabel>().text);
        }

        [Fact]
        public void OutcomePanelOpensOnlyBetweenRoundsAndFadesAway()
        {
            Load("LuckGame");
            Assert.Equal(2, Seats().Length);

            Click("StartGamePlayButton");
            // While a round runs, the Start button is hidden and a seat click opens no outcome.
            Assert.True(Game.ozoLuckGameInProgress);
            Assert.Null(Find("StartGamePlayButton"));
            Click("Player");
            Assert.Null(Find("OutcomePanel"));

            Click("StopGamePlayButton");
            Assert.False(Game.ozoLuckGameInProgress);
            Assert.NotNull(Find("StartGamePlayButton"));
            Assert.Null(Find("StopGamePlayButton"));
            // Between rounds, a seat click opens the outcome panel fully visible and records that
            // seat as ClickedPlayer.
            Click("Player");
            GameObject outcome = Find("OutcomePanel");
            Assert.NotNull(outcome);
            Assert.Equal(1f, outcome.GetComponent<UIPanel>().alpha);
            Assert.Same(Seats()[0], Game.ClickedPlayer);

            Click("OutcomePanel");
            Assert.Null(Find("OutcomePanel"));
            // The outcome reference is kept because Find no longer returns the hidden panel. Its
            // alpha shows that the fade reached 0.
            Assert.Equal(0f, outcome.GetComponent<UIPanel>().alpha);
        }

        [Fact]
        public void SavedGameIsListedAmongItsPlayerCountAndLoadedBack()
        {
            Assert.Empty(SavedGameManager.Games);
            // Setting the keys directly gives the game 3 seats of TimeMachine without going
            // through the menu.
            PlayerPrefs.SetInt("Private-LuckGame-Players", 3);
            PlayerPrefs.SetInt("Private-LuckGame-GameType", (int)Constants.GameTypes.TimeMachine);
            Load("LuckGame");
            Assert.Equal(3, Seats().Length);
            string[] colours = { "Red", "Green", "Blue" };
            for (int i = 0; i < 3; i++) Preset(i).text = colours[i];

            // The panel's Save button stores the game under its type name, with each seat's label
            // text as its preset.
            Click("SaveGameButton");
            Click("SaveButton");
            Assert.Null(Find("SaveGamePanel"));
            SavedGameManager.Game saved = SavedGameManager.Games.Single();
            Assert.Equal(Constants.GameTypes.TimeMachine, saved.gameType);
            Assert.Equal("TimeMachine", saved.name);
            Assert.Equal(3, saved.numSelectedPlayers);
            Assert.Equal(colours, saved.playerPresets);
            Assert.Equal(new[] { -1, -1, -1 }, saved.players);

            // The save button hid itself; opening the panel again shows it.
            Click("SaveGameButton");
            Assert.NotNull(Find("SaveButton"));
            Click("SaveGamePanel");
            Assert.Null(Find("SaveGamePanel"));

            SavedGameManager.SaveGame(NewGame(Constants.GameTypes.Vortex, "Pair", "A", "B"));
            SavedGameManager.SaveGame(NewGame(Constants.GameTypes.Vortex, "Newer", "X", "Y", "Z"));
            // A label is changed after saving, so the load below can show that presets are
            // restored.
            Preset(0).text = "changed";

            // Only this player count's games, newest first, named by their index among them; listing again replaces the cells.
            Click("LoadButton");
            Click("LoadGamePanel");
            Click("LoadButton");
            GameObject[] cells = GameObject.FindGameObjectsWithTag("LoadCell");
            // With 3 seats, the 3-player games newest first are Newer (cell 0) and the screen save
            // (cell 1), and the 2-player Pair is left out. Listing twice still leaves only those
            // two cells.
            Assert.Equal(new[] { "0", "1" }, cells.Select(c => c.name).OrderBy(n => n));
            Assert.StartsWith("Newer ", Find("0").GetComponentInChildren<UILabel>().text);

            // Cell 1 is the screen save, so loading it puts Red, Green and Blue back and closes
            // the panel.
            Click("1");
            Assert.Null(Find("LoadGamePanel"));
            Assert.Equal(colours, Enumerable.Range(0, 3).Select(i => Preset(i).text));
        }

        [Fact]
        public void SavedGamesAndPlayersComeBackFromTheFile()
        {
            Assert.Empty(SavedGameManager.Games);
            // A 3x2 PNG header is enough for the photo's size.
            byte[] png = { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R', 0, 0, 0, 3, 0, 0, 0, 2, 8, 2, 0, 0, 0 };
            // A player's photo name is looked up under persistentDataPath, so the header file is
            // written there first.
            File.WriteAllBytes(Path.Combine(Application.persistentDataPath, "bob.png"), png);
            // AddPlayer returns the new player's index in the list.
            Assert.Equal(0, SavedGameManager.AddPlayer(new SavedGameManager.Player("Ann", "")));
            Assert.Equal(1, SavedGameManager.AddPlayer(new SavedGameManager.Player("Bob", "bob.png")));
            var older = new SavedGameManager.Game(Constants.GameTypes.DoublePlay, "Duo", 2, new[] { 1, 0 }, new[] { "p1", "p2" },
                new DateTime(2025, 5, 6, 7, 8, 9, DateTimeKind.Utc));
            SavedGameManager.SaveGame(older);
            SavedGameManager.SaveGame(NewGame(Constants.GameTypes.Vortex, "Later", "A", "B", "C", "D"));

            SavedGameManager.Player[] players = SavedGameManager.Players;
            Assert.Equal(new[] { "Ann", "Bob" }, players.Select(p => p.name));
            // An empty photo name gives no texture; the named photo loads with the 3 by 2 size
            // read from the header.
            Assert.Null(players[0].tex);
            Assert.Equal(new[] { 3, 2 }, new[] { players[1].tex.width, players[1].tex.height });
            // UpdatePlayer replaces the entry at an index in place, and the order stays the same.
            SavedGameManager.UpdatePlayer(0, new SavedGameManager.Player("Anna", ""));
            Assert.Equal(new[] { "Anna", "Bob" }, SavedGameManager.Players.Select(p => p.name));

            SavedGameManager.Game[] games = SavedGameManager.Games;
            // Games come back newest first, and every field survives the file, including the
            // date's Utc kind.
            Assert.Equal(new[] { "Later", "Duo" }, games.Select(g => g.name));
            SavedGameManager.Game duo = games[1];
            Assert.Equal(Constants.GameTypes.DoublePlay, duo.gameType);
            Assert.Equal(2, duo.numSelectedPlayers);
            Assert.Equal(new[] { 1, 0 }, duo.players);
            Assert.Equal(new[] { "p1", "p2" }, duo.playerPresets);
            Assert.Equal(older.date, duo.date);
            Assert.Equal(DateTimeKind.Utc, duo.date.Kind);
        }

        [Fact]
        public void AFileOfAnotherVersionOrCutShortHoldsNothing()
        {
            Assert.Empty(SavedGameManager.Games);
            SavedGameManager.AddPlayer(new SavedGameManager.Player("Ann", ""));
            SavedGameManager.SaveGame(NewGame(Constants.GameTypes.Vortex, "One", "A", "B"));
            string file = Path.Combine(Application.persistentDataPath, "ozoluck.save");
            byte[] good = File.ReadAllBytes(file);

            byte[] otherVersion = (byte[])good.Clone();
            // The first byte is changed to 2, and a file like that yields empty game and player
            // lists.
            otherVersion[0] = 2;
            File.WriteAllBytes(file, otherVersion);
            Assert.Empty(SavedGameManager.Games);
            Assert.Empty(SavedGameManager.Players);

            // Cutting off the last 3 bytes also yields no games.
            File.WriteAllBytes(file, good.Take(good.Length - 3).ToArray());
            Assert.Empty(SavedGameManager.Games);

            // Games and Players read the file again on each access, so writing the saved bytes
            // back restores one of each.
            File.WriteAllBytes(file, good);
            Assert.Single(SavedGameManager.Games);
            Assert.Single(SavedGameManager.Players);
        }

        [Fact]
        public void DeletingGoesByPositionAndAGameIndexCountsOnlyItsPlayerCount()
        {
            Assert.Empty(SavedGameManager.Games);
            foreach (string name in new[] { "Ann", "Bob", "Cy" }) SavedGameManager.AddPlayer(new SavedGameManager.Player(name, ""));
            SavedGameManager.DeletePlayer(0);
            // Index 0 removes the first player and shifts the others down. Index 5 is out of range
            // and changes nothing.
            SavedGameManager.DeletePlayer(5);
            Assert.Equal(new[] { "Bob", "Cy" }, SavedGameManager.Players.Select(p => p.name));

            // A bad player index is only logged: the game is still saved.
            SavedGameManager.SaveGame(new SavedGameManager.Game(Constants.GameTypes.Vortex, "A", 3, new[] { 7, -1, -1 }, new[] { "", "", "" }, DateTime.Now));
            SavedGameManager.SaveGame(NewGame(Constants.GameTypes.Vortex, "B", "", ""));
            SavedGameManager.SaveGame(NewGame(Constants.GameTypes.Vortex, "C", "", "", ""));
            Assert.Equal(new[] { "C", "B", "A" }, SavedGameManager.Games.Select(g => g.name));

            // The index counts only games with the given player count. Among the 3-player games, C
            // (newest) is 0 and A is 1, so A goes, and B, a 2-player game, stays.
            SavedGameManager.DeleteGame(3, 1);
            Assert.Equal(new[] { "C", "B" }, SavedGameManager.Games.Select(g => g.name));
        }
    }
}
