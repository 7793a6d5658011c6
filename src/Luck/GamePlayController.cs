using System;
using System.Collections;
using UnityEngine;

namespace Luck
{
	/// <summary>
	/// The luck game's state, on the panel "PanelGamePlayHandler". Game type and player count come
	/// from the PlayerPrefs that the menu's GoButton saves. The current setup is the seats shown for
	/// the player count, each with a UILabel holding its preset, and the roster player (index into
	/// SavedGameManager.Players, -1 for none) at each seat; it can be saved and loaded again.
	/// </summary>
	public class GamePlayController : MonoBehaviour
	{
		public bool ozoLuckGameInProgress;

		/// <summary>The seat the user clicked last to open the outcome panel.</summary>
		public GameObject ClickedPlayer { get; set; }

		[SerializeField]
		private GameObject[] playerSeats = new GameObject[0];

		/// <summary>The load panel's list and the (inactive) cell cloned for each saved game.</summary>
		[SerializeField]
		private UIGrid loadGrid;
		[SerializeField]
		private GameObject loadCellTemplate;

		private Constants.GameTypes gameType;
		private int numPlayers;
		private int[] players;

		private void Start()
		{
			Setup();
		}

		private void Setup()
		{
			if (players == null)
			{
				gameType = (Constants.GameTypes)PlayerPrefs.GetInt("Private-LuckGame-GameType", (int)Constants.GameTypes.Vortex);
				numPlayers = PlayerPrefs.GetInt("Private-LuckGame-Players", 2);
				players = new int[numPlayers];
				for (int i = 0; i < numPlayers; i++)
				{
					players[i] = -1;
				}
				for (int i = 0; i < playerSeats.Length; i++)
				{
					playerSeats[i].SetActive(i < numPlayers);
				}
			}
		}

		public void OnGameStart()
		{
			Setup();
			ozoLuckGameInProgress = true;
		}

		public void OnGamePlayStop()
		{
			ozoLuckGameInProgress = false;
		}

		public void SaveGame()
		{
			Setup();
			string[] presets = new string[numPlayers];
			for (int i = 0; i < numPlayers; i++)
			{
				presets[i] = i < playerSeats.Length ? playerSeats[i].GetComponentInChildren<UILabel>().text : string.Empty;
			}
			SavedGameManager.SaveGame(new SavedGameManager.Game(gameType, gameType.ToString(), numPlayers,
				(int[])players.Clone(), presets, DateTime.Now));
		}

		/// <summary>
		/// Replaces the load panel's cells with one per saved game of this player count, newest
		/// first, tagged "LoadCell" and named by its index among those games.
		/// </summary>
		public IEnumerator PopulateLoadGamesPanel()
		{
			Setup();
			foreach (GameObject old in GameObject.FindGameObjectsWithTag("LoadCell"))
			{
				loadGrid.RemoveChild(old.transform);
				Destroy(old);
			}
			// Old cells go at the end of the frame.
			yield return null;

			int index = 0;
			foreach (SavedGameManager.Game game in SavedGameManager.Games)
			{
				if (game.numSelectedPlayers == numPlayers)
				{
					GameObject cell = (GameObject)Instantiate(loadCellTemplate, Vector3.zero, Quaternion.identity);
					cell.name = index.ToString();
					cell.tag = "LoadCell";
					cell.SetActive(true);
					cell.GetComponentInChildren<UILabel>().text = game.name + " " + game.date.ToString("g");
					loadGrid.AddChild(cell.transform);
					cell.transform.localScale = new Vector3(1, 1, 1);
					index++;
				}
			}
		}

		/// <summary>Applies the saved game whose index among this player count's games is the cell's name.</summary>
		public void LoadSelectedGame(string name)
		{
			Setup();
			int index = int.Parse(name);
			foreach (SavedGameManager.Game game in SavedGameManager.Games)
			{
				if (game.numSelectedPlayers == numPlayers && index-- == 0)
				{
					gameType = game.gameType;
					players = (int[])game.players.Clone();
					for (int i = 0; i < numPlayers && i < playerSeats.Length; i++)
					{
						playerSeats[i].GetComponentInChildren<UILabel>().text = i < game.playerPresets.Length ? game.playerPresets[i] : string.Empty;
					}
					return;
				}
			}
			Debug.LogError("GamePlayController: no saved game " + name);
		}
	}
}
