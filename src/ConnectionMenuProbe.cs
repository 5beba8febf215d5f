/*
 * Runs a scripted check of the connection menu in debug builds when an environment variable names
 * an output folder, and stores the menu's address and invite fields. After scene load the probe
 * attaches itself to the RoomScreen object and fills the fields through VerifyConnectionFields. It
 * then waits, reads the saved preferences back from disk and, in the read stage, starts a
 * training-ground game and feeds in synthetic mouse and keyboard input to test camera zoom. The
 * results are written as JSON, with a screenshot when rendering. ConnectionPreferences loads,
 * merges and saves the fields, and falls back to defaults when a file is missing, too large,
 * malformed or unreadable.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace LabScavs
{
	public sealed class ConnectionMenuProbe : MonoBehaviour
	{
		/// <summary>
		/// Needs both a debug build and a non-empty variable. The variable's value is the folder
		/// the results go to.
		/// </summary>
		public static bool Enabled => Debug.isDebugBuild && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("LABSCAVS_CONNECTION_CHECK"));
		/// <summary>
		/// Joins the menu's own object, beside RoomScreen and RoomDirectory, only when enabled.
		/// </summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
		static void Create()
		{
			var screen = FindFirstObjectByType<RoomScreen>();
			if (Enabled && screen != null) screen.gameObject.AddComponent<ConnectionMenuProbe>();
		}
		IEnumerator Start()
		{
			// Waits one frame so sibling components finish their own Start before they are driven.
			yield return null;
			var result = new Result();
			var screen = GetComponent<RoomScreen>();
			var root = Environment.GetEnvironmentVariable("LABSCAVS_CONNECTION_CHECK");
			var stage = Environment.GetEnvironmentVariable("LABSCAVS_CONNECTION_STAGE");
			result.fieldsMatch = screen.VerifyConnectionFields("https://menu-test.invalid", "dummy-menu-invite", stage == "write");
			// Real-time wait, so it still passes when timeScale is zero, before the saved file is
			// read back.
			yield return new WaitForSecondsRealtime(.8f);
			var saved = ConnectionPreferences.Load(ConnectionPreferences.FilePath);
			result.saved = saved.address == "https://menu-test.invalid" && saved.invite == "dummy-menu-invite";
			result.coldStart = stage == "read";
			if (!Application.isBatchMode) {
				// Screenshots are taken after rendering and skipped in batch mode.
				yield return new WaitForEndOfFrame();
				ScreenCapture.CaptureScreenshot(Path.Combine(root, stage + "-menu.png"));
			}
			if (stage == "read") {
				screen.SinglePlayer(GameMode.TrainingGround);
				var directory = GetComponent<RoomDirectory>();
				// Waits up to 15 real seconds for combat. If combat never starts, actualInput
				// stays false and the read stage fails.
				var deadline = Time.realtimeSinceStartup + 15;
				while (directory.LocalRoom?.Phase != RoomPhase.Combat && Time.realtimeSinceStartup < deadline) yield return null;
				if (directory.LocalRoom?.Phase == RoomPhase.Combat) {
					var mouse = InputSystem.AddDevice<Mouse>();
					var before = directory.CameraView.Zoom;
					InputSystem.QueueStateEvent(mouse, new MouseState { position = new Vector2(Screen.width * .5f, Screen.height * .5f), scroll = new Vector2(0, -12) });
					// Two frames let the input system handle the event and the camera apply it.
					yield return null; yield return null;
					var downed = directory.CameraView.Zoom;
					result.downZoomsIn = downed > before;
					// The natural log of the zoom ratio divided by 0.1. To pass, it must be within
					// 0.01 of 3: for example, a zoom change by a factor of 1.35 gives ln(1.35)/0.1
					// ≈ 3.0.
					result.sensitivityRatio = Mathf.Log(downed / before) / .1f;
					InputSystem.QueueStateEvent(mouse, new MouseState { position = new Vector2(Screen.width * .5f, Screen.height * .5f), scroll = new Vector2(0, 12) });
					yield return null; yield return null;
					// Scrolling back by the same amount must bring the zoom back to within 0.001
					// of its start.
					result.upZoomsOut = Mathf.Abs(directory.CameraView.Zoom - before) < .001f;
					var keyboard = InputSystem.AddDevice<Keyboard>();
					// With C held, the same scroll must leave the zoom unchanged, which is
					// recorded as uiPriority. The character panel is closed with Back afterwards.
					InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.C));
					InputSystem.QueueStateEvent(mouse, new MouseState { position = new Vector2(Screen.width * .5f, Screen.height * .5f), scroll = new Vector2(0, -12) });
					yield return null; yield return null;
					result.uiPriority = Mathf.Abs(directory.CameraView.Zoom - before) < .001f;
					screen.CharacterPanel.Back();
					InputSystem.RemoveDevice(keyboard);
					InputSystem.RemoveDevice(mouse);
					result.actualInput = true;
				}
			}
			// The write stage passes on the field and saved checks alone. The read stage also
			// needs every input check.
			result.passed = result.fieldsMatch && result.saved && (stage != "read" || (result.actualInput && result.downZoomsIn && result.upZoomsOut && result.uiPriority && Mathf.Abs(result.sensitivityRatio - 3) < .01f));
			File.WriteAllText(Path.Combine(root, stage + "-result.json"), JsonUtility.ToJson(result, true));
		}
		[Serializable] sealed class Result { public bool passed, fieldsMatch, saved, coldStart, downZoomsIn, upZoomsOut, uiPriority, actualInput; public float sensitivityRatio; }
	}
	[Serializable] public sealed class ConnectionPreferences
	{
		public int schemaVersion = 1;
		public string address = "", invite = "", availability = "unknown";
		/// <summary>
		/// Stored beside the character profile with its extension swapped, so profile.json becomes
		/// profile.connection.json.
		/// </summary>
		public static string FilePath => Path.ChangeExtension(CharacterStore.ProfilePath, "connection.json");
		public bool HasValues => !string.IsNullOrWhiteSpace(address) || !string.IsNullOrWhiteSpace(invite);
		public static ConnectionPreferences Load(string path)
		{
			try {
				// Files over 16384 bytes are not parsed at all and give defaults.
				if (!File.Exists(path) || new FileInfo(path).Length > 16384) return new ConnectionPreferences();
				var p = JsonUtility.FromJson<ConnectionPreferences>(File.ReadAllText(path));
				if (p == null || p.schemaVersion != 1) return new ConnectionPreferences();
				// Loaded values go through the same paste cleaning as typed input, with 512 and
				// the code limit as maximum lengths.
				p.address = RoomScreen.PasteConnectionValue(p.address, 512); p.invite = RoomScreen.PasteConnectionValue(p.invite, PlaytestConnection.MaxCodeLength);
				// Only stopped survives loading. Any other value resets to unknown.
				p.availability = p.availability == "stopped" ? "stopped" : "unknown";
				return p;
			} catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException) { return new ConnectionPreferences(); }
		}
		public static ConnectionPreferences Resolve(ConnectionPreferences saved, string url, string code, string status)
		{
			// Builds a new object and leaves saved unchanged. A blank url or code keeps the saved
			// value, and availability changes only when at least one of them is given.
			var p = new ConnectionPreferences { address = saved.address, invite = saved.invite, availability = saved.availability };
			if (!string.IsNullOrWhiteSpace(url)) p.address = RoomScreen.PasteConnectionValue(url, 512);
			if (!string.IsNullOrWhiteSpace(code)) p.invite = RoomScreen.PasteConnectionValue(code, PlaytestConnection.MaxCodeLength);
			if (!string.IsNullOrWhiteSpace(url) || !string.IsNullOrWhiteSpace(code)) p.availability = status == "stopped" ? "stopped" : "unknown";
			return p;
		}
		public bool Save(string path)
		{
			try {
				Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
				// Writes to a temporary file first and swaps it in, keeping the previous file as
				// .bak, so a failed write leaves the old file in place.
				File.WriteAllText(path + ".tmp", JsonUtility.ToJson(this, true));
				// File.Replace needs the destination to exist, so the first save uses Move
				// instead.
				if (File.Exists(path)) File.Replace(path + ".tmp", path, path + ".bak"); else File.Move(path + ".tmp", path);
				return true;
			} catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return false; }
		}
	}
}
