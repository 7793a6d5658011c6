/*
 * Keeps saved player profiles and game records in two static arrays that mirror one binary file
 * under the persistent data path. Each mutator rebuilds the affected array, and then Flush
 * rewrites the whole file. The Players and Games getters call Refresh, which rereads the file and
 * replaces both arrays. Flush and Refresh must agree field by field on order, and any read or
 * write failure leaves both lists empty.
 */
using UnityEngine;
using System;
using System.IO;
using System.Xml.Serialization;
using eltero;

namespace Luck {
	public class SavedGameManager {
		public class Player {
			public string name;
			public string photoFile;
			public Texture2D tex;

			/// <summary>
			/// tex stays null until PhotoAlbum's load callback runs; LoadImage then resizes the 4x4
			/// placeholder to the decoded image.
			/// </summary>
			public Player(string name, string photoFile) {
				this.name = name;
				this.photoFile = photoFile;

				if(photoFile.Length > 0) {
					MonoSingleton<PhotoAlbum>.Instance.Load(photoFile, delegate(byte[] bytes) {
						Texture2D tex = new Texture2D(4, 4, TextureFormat.RGB24, false);
						tex.LoadImage(bytes);
						this.tex = tex;
					});
				}
			}
		}

		public struct Game {
			public Constants.GameTypes gameType;
			public string name;
			public int numSelectedPlayers;
			public int[] players;
			public string[] playerPresets;
			public DateTime date;

			public Game(Constants.GameTypes gameType,
				string name,
				int numSelectedPlayers,
				int[] players,
				string[] playerPresets,
				DateTime date) {
				this.gameType = gameType;
				this.name = name;
				this.numSelectedPlayers = numSelectedPlayers;
				this.players = players;
				this.playerPresets = playerPresets;
				this.date = date;
			}
		}

		private const int VERSION = 1;

		private static Game[] mGames = new Game[0];
		private static Player[] mPlayers = new Player[0];

		static SavedGameManager() {
			Refresh();
		}

		private static string DataFileName {
			get {
				return Path.Combine(Application.persistentDataPath, "ozoluck.save");
			}
		}

		public static Player[] Players {
			get {
				// Each access rereads the file and builds new Player objects, so any photo they
				// reference is loaded again.
				Refresh();
				return mPlayers;
			}
		}

		public static Game[] Games {
			get{
				Refresh();
				return mGames;
			}
		}

		public static int AddPlayer(Player player) {
			Player[] newPlayers = new Player[mPlayers.Length + 1];

			for(int i=0; i < mPlayers.Length; i++) {
				newPlayers[i] = mPlayers[i];
			}

			newPlayers[mPlayers.Length] = player;
			mPlayers = newPlayers;

			Flush();
			// The new player is always last, so with three players stored this returns 3.
			return mPlayers.Length - 1;
		}

		public static void DeletePlayer(int ind) {
			// Out-of-range indices are ignored; players after ind shift down by one index.
			if(ind >= 0 && ind < mPlayers.Length) {
				Player[] newPlayers = new Player[mPlayers.Length - 1];
				int j = 0;

				for(int i=0; i < mPlayers.Length; i++) {
					if(i != ind) {
						newPlayers[j++] = mPlayers[i];
					}
				}

				mPlayers = newPlayers;
				Flush();
			}
		}

		public static void UpdatePlayer(int ind, Player player) {
			mPlayers[ind] = player;
			Flush();
		}

		public static void SaveGame(Game game) {
			foreach(int pind in game.players) {
				// An index past the end of the player list is only logged; the game is still
				// saved.
				if(pind >= mPlayers.Length) {
					Debug.LogError("SavedGameManager: game saved with invalid player: "+pind);
				}
			}

			Game[] newGames = new Game[mGames.Length + 1];
			// New games go to the front, so mGames stays newest first.
			newGames[0] = game;

			for(int i=0; i < mGames.Length; i++) {
				newGames[i+1] = mGames[i];
			}

			mGames = newGames;
			Flush();
		}

		public static void DeleteGame(int noofPlayersSelected, int ind) {
			// ind counts only among games whose numSelectedPlayers equals noofPlayersSelected. For
			// counts [2, 3, 2], DeleteGame(2, 1) removes the third game, because it is the second
			// one with count 2. The new array is one shorter, so exactly one game is expected to
			// match.
			Game[] newGames = new Game[mGames.Length-1];
			int j=0;
			int k=0;

			foreach(Game game in mGames) {
				if(game.numSelectedPlayers != noofPlayersSelected) {
					newGames[j++] = game;
				} else {
					if(k++ != ind) {
						newGames[j++] = game;
					}
				}
			}

			mGames = newGames;
			Flush();
		}

		private static void Flush() {
			try {
				// FileMode.Create truncates the file, so each flush writes the full state: the
				// version, then the player count with each player's name and photo path, then for
				// each game its index list, preset list, type, name, selected count and date.
				using(BinaryWriter writer = new BinaryWriter(File.Open(DataFileName, FileMode.Create))) {
					writer.Write(VERSION);

					writer.Write(mPlayers.Length);
					foreach(Player player in mPlayers) {
						writer.Write(player.name);
						writer.Write(player.photoFile);
					}

					writer.Write(mGames.Length);
					foreach(Game game in mGames) {
						writer.Write(game.players.Length);
						foreach(int pind in game.players) {
							writer.Write(pind);
						}

						writer.Write(game.playerPresets.Length);
						foreach(string preset in game.playerPresets) {
							writer.Write(preset);

						}

						writer.Write((int)game.gameType);
						writer.Write(game.name);
						writer.Write(game.numSelectedPlayers);
						writer.Write(game.date.ToBinary());
					}

					writer.Flush();
					writer.Close();
				}
			} catch {
				// A failed write clears both in-memory lists, and that includes a null string,
				// which BinaryWriter rejects.
				mPlayers = new Player[0];
				mGames = new Game[0];
			}
		}

		private static void Refresh() {
			try {
				using(BinaryReader reader = new BinaryReader(File.Open(DataFileName, FileMode.Open))) {
					int version = reader.ReadInt32();
					if(version != VERSION) {
						throw new Exception("SavedGameManager: version mismatch: "+version);
					}

					int n = reader.ReadInt32();
					mPlayers = new Player[n];
					for(int i=0; i < n; i++) {
						mPlayers[i] = new Player(reader.ReadString(),
							reader.ReadString());
					}

					n = reader.ReadInt32();
					mGames = new Game[n];
					for(int i=0; i < n; i++) {
						int playersN = reader.ReadInt32();

						int[] pind = new int[playersN];
						for(int j=0; j < playersN; j++) {
							pind[j] = reader.ReadInt32();
						}

						int presetsN = reader.ReadInt32();
						string[] presets = new string[presetsN];
						for(int j=0; j < presetsN; j++) {
							presets[j] = reader.ReadString();
						}

						// C# evaluates arguments left to right, so these reads follow the order in
						// which Flush writes type, name, count and date.
						mGames[i] = new Game((Constants.GameTypes)reader.ReadInt32(),
							reader.ReadString(),
							reader.ReadInt32(),
							pind,
							presets,
							DateTime.FromBinary(reader.ReadInt64()));
					}

					reader.Close();
				}
			} catch {
				mPlayers = new Player[0];
				mGames = new Game[0];
			}
		}
	}
}
