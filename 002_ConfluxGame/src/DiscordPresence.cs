using System;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Game {
	/// Puts the player's current place on their Discord status: the hub, the practice
	/// room, or a run's floor and room. The party size is the simulation's player count,
	/// so it is the same number on every machine in the round.
	public sealed class DiscordPresence : MonoBehaviour {
		public const string ApplicationId = "DISCORD_APPLICATION_ID";
		public const bool Enabled = true;
		/// Discord's size of a rich-presence party, and the room's own cap.
		public const int MaxParty = 4;
		private const float SampleSeconds = 1f;

		/// <summary>
		/// A fresh id per process, so Discord only groups players who share this instance's status,
		/// not every player of the game.
		/// </summary>
		private readonly string _partyId = "conflux-" + Guid.NewGuid().ToString("N");
		private DiscordIpcClient _client;
		private float _nextSample;
		/// -1 until there is a scene to have started.
		private PresenceScene _scene = (PresenceScene)(-1);
		private long _sceneStart;

		/// Creates the one presence object once the first scene has loaded, on Windows only
		/// and never in batch mode; an existing one is left alone.
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
		private static void Boot() {
			// The id check runs first so a build without a real application id never creates the
			// object or opens a pipe.
			if (Application.isBatchMode || !DiscordIpcClient.IsUsableId(ApplicationId)) {
				return;
			}
			if (Application.platform != RuntimePlatform.WindowsPlayer
				&& Application.platform != RuntimePlatform.WindowsEditor) {
				return;
			}
			if (FindFirstObjectByType<DiscordPresence>() != null) {
				return;
			}
			var host = new GameObject("DiscordPresence");
			// Hidden and not saved, so the editor neither lists it nor writes it into a scene.
			host.hideFlags = HideFlags.HideAndDontSave;
			if (Application.isPlaying) {
				DontDestroyOnLoad(host);
			}
			host.AddComponent<DiscordPresence>();
		}

		private void Awake() {
			int pid = System.Diagnostics.Process.GetCurrentProcess().Id;
			_client = new DiscordIpcClient(ApplicationId,
				i => DiscordIpcClient.OpenNamedPipe("discord-ipc-" + i, 30), pid, 15d, 15d,
				message => Debug.Log(message));
			_client.Start();
		}

		private void Update() {
			if (_client == null || Time.unscaledTime < _nextSample) {
				return;
			}
			// Sampling once a second on unscaled time keeps the rate steady through pauses and
			// slow motion.
			_nextSample = Time.unscaledTime + SampleSeconds;
			Push(Sample());
		}

		private void OnApplicationQuit() {
			// Quitting allows a longer shutdown than a plain destroy, giving the clear a chance to
			// reach Discord before the process ends.
			_client?.Shutdown(300);
		}

		private void OnDestroy() {
			_client?.Shutdown(50);
		}

		/// Reads where the local player is: the hub by default, the practice room, or a run's
		/// floor and room together with the player's class.
		private static PresenceState Sample() {
			// Hub and solo are the fallback whenever no simulation or world exists yet.
			var state = new PresenceState { Scene = PresenceScene.Hub, PartySize = 1 };
			SimRunner runner = FindFirstObjectByType<SimRunner>();
			SimWorld world = runner?.Loop?.Sim?.World;
			if (runner == null || world == null) {
				return state;
			}
			// Clamped to 1..4, so an empty world still reads as solo and a larger one never
			// exceeds the party cap sent to Discord.
			state.PartySize = Math.Clamp(world.Players.Count, 1, MaxParty);
			RunState run = runner.Run;
			if (runner.Mode != SceneMode.Run || run == null) {
				return state;
			}
			if (run.Practice != null) {
				state.Scene = PresenceScene.Practice;
				return state;
			}
			state.Scene = PresenceScene.Run;
			state.Floor = run.Floor;
			state.Room = run.Room;
			RunPlayer me = run.For(runner.PlayerId);
			// A player missing from the run gives an empty class, and Map then drops the class
			// prefix.
			state.ClassName = me != null ? me.Class.ToString() : string.Empty;
			return state;
		}

		/// Sends the status; a change of scene restarts the elapsed timer.
		private void Push(PresenceState state) {
			long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			// Only a scene change resets the start time, so moving between floors and rooms keeps
			// one running timer.
			if (state.Scene != _scene) {
				_scene = state.Scene;
				_sceneStart = now;
			}
			PresenceLines lines = DiscordPresenceText.Map(state);
			_client.SetActivity(DiscordActivity.Activity(
				lines.Details, lines.State, _sceneStart, _partyId, state.PartySize, MaxParty));
		}
	}

	/// The two lines the status reads as.
	public readonly struct PresenceLines {
		public readonly string Details;
		public readonly string State;
		public PresenceLines(string details, string state) { Details = details; State = state; }
	}

	/// The wording, apart from the sample that feeds it.
	public static class DiscordPresenceText {
		public const string HubDetails = "In the Hub";
		public const string PracticeDetails = "In the Practice Room";
		/// <summary>
		/// Kept equal to DiscordPresence.MaxParty; Party clamps again so callers other than Sample
		/// stay in range.
		/// </summary>
		public const int MaxParty = 4;

		public static PresenceLines Map(PresenceState s) {
			if (s.Scene == PresenceScene.Practice) {
				return new PresenceLines(PracticeDetails, Party(s.PartySize));
			}
			// Any scene that is neither practice nor run, including the -1 start value, reads as
			// the hub.
			if (s.Scene != PresenceScene.Run) {
				return new PresenceLines(HubDetails, Party(s.PartySize));
			}
			var inv = System.Globalization.CultureInfo.InvariantCulture;
			// Invariant culture keeps the digits the same whatever the player's locale is.
			string where = "Floor " + s.Floor.ToString(inv) + " · Room " + s.Room.ToString(inv);
			string details = string.IsNullOrEmpty(s.ClassName) ? where : s.ClassName + ", " + where;
			return new PresenceLines(details, Party(s.PartySize));
		}

		public static string Party(int size) {
			int n = Math.Clamp(size, 1, MaxParty);
			return n == 1 ? "Solo" : "Party of " + n.ToString(System.Globalization.CultureInfo.InvariantCulture);
		}
	}
}
