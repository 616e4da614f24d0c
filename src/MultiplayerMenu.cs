/*
 * Draws the title-screen multiplayer window with Unity's immediate-mode GUI (Draw) and, through
 * Update, reads controller and keyboard input and finishes a joiner's start from the title screen.
 * Init must supply the session first, because Draw, Close and the join paths use it with no null
 * check. Btn and Tog number themselves in draw order through navIndex. Each Layout pass stores
 * that count in navCount, which ReadController uses to move focus and to queue pendingActivate for
 * the matching widget to consume. Hosting or joining goes through EnterBreachFromTitle: a host
 * clicks New Game at once, while a joiner is timed and later resolved by UpdateJoinerTitleStart.
 */
using System.Net;
using BepInEx.Configuration;
using Dungeonator;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GungeonOnline
{
	// The title-screen multiplayer window: host or join without the console.
	public static class MultiplayerMenu
	{
		public static bool IsOpen { get { return open; } }

		/// <summary>
		/// Must run before Open, Draw or Close, since they all reach through session.
		/// </summary>
		public static void Init(NetSession netSession)
		{
			session = netSession;
		}

		/// <summary>
		/// Seconds a joiner waits on the title screen before choosing a start anyway, even if the
		/// connection never reports Connected.
		/// </summary>
		const float JoinDecisionTimeout = 8f;

		static NetSession session;
		static bool open;
		static string nameField = "";
		static string addressField = "";
		static string message = "";
		static Vector2 scroll;
		static GUIStyle panel, title, label, small, button, field;
		/// <summary>
		/// Index, in draw order, of the widget the controller cursor is on.
		/// </summary>
		static int focus;
		/// <summary>
		/// Index of a widget the controller has pressed but that has not yet seen it on a Layout
		/// pass; -1 means nothing is queued.
		/// </summary>
		static int pendingActivate = -1;
		/// <summary>
		/// navIndex counts widgets during the current pass; navCount holds the total from the last
		/// closed count and bounds focus.
		/// </summary>
		static int navIndex, navCount;
		/// <summary>
		/// usingController turns the highlight on after any controller or arrow/Enter input and off
		/// again when the mouse moves.
		/// </summary>
		static bool backPressed, usingController;
		/// <summary>
		/// Time before which a held stick may not move the cursor again, giving a repeat rate of
		/// one step per 0.25 s.
		/// </summary>
		static float nextStickMoveAt;
		/// <summary>
		/// focusRect is only filled on Repaint, where GUILayoutUtility.GetLastRect gives real
		/// positions; hasFocusRect tells ScrollToFocus it exists.
		/// </summary>
		static Rect focusRect;
		static bool hasFocusRect;
		/// <summary>
		/// Visible height of the scroll area, set by Draw before ScrollToFocus runs.
		/// </summary>
		static float viewHeight;

		public static void Open()
		{
			open = true;
			focus = 0;
			pendingActivate = -1;
			// Starts the 0.25 s input blackout that ReadController checks.
			ignoreInputUntil = Time.realtimeSinceStartup + 0.25f;
			// Both text boxes are refilled from the saved settings on every open, so unsaved edits
			// from the last visit are dropped.
			nameField = Plugin.DisplayName();
			addressField = Plugin.LastLanAddress.Value;
			message = "";
		}

		public static void Close()
		{
			// Discovery is stopped on close so a LAN search does not keep running behind a closed
			// window.
			open = false;
			MenuGuard.OnMenuClosed();
			session.Discovery.Stop();
		}

		/// <summary>
		/// ReadController sets backPressed before the close check reads it, and the flag is cleared
		/// afterwards so a B press never carries over to the next frame or the next open.
		/// </summary>
		public static void Update()
		{
			if (open) ReadController();
			// Runs whether or not the window is open, because a joiner's wait keeps going while
			// the window is still showing "Connecting...".
			UpdateJoinerTitleStart();
			if (open && (Input.GetKeyDown(KeyCode.Escape) || backPressed)) Close();
			backPressed = false;
		}

		// The window is a single column of widgets, so controller supports this cleanly: up/down walks the
		// buttons and A presses the focused one (see Btn and Tog).
		static void ReadController()
		{
			// The press that opened the window would otherwise count here too, so ignore input briefly.
			if (Time.realtimeSinceStartup < ignoreInputUntil) return;
			var device = InControl.InputManager.ActiveDevice;
			int move = 0;
			bool activate = false, back = false;
			if (device != null)
			{
				if (device.DPadUp.WasPressed) move = -1;
				if (device.DPadDown.WasPressed) move = +1;
				float stick = device.LeftStickY.Value;
				// Hysteresis: a push past 0.6 moves once and then every 0.25 s, and only a release
				// below 0.3 clears the timer so the next push moves at once; between 0.3 and 0.6
				// nothing changes.
				if (Mathf.Abs(stick) > 0.6f && Time.realtimeSinceStartup >= nextStickMoveAt)
				{
					move = stick > 0f ? -1 : +1;
					nextStickMoveAt = Time.realtimeSinceStartup + 0.25f;
				}
				else if (Mathf.Abs(stick) < 0.3f) nextStickMoveAt = 0f;
				activate = device.Action1.WasPressed;
				back = device.Action2.WasPressed;
			}
			// Arrow keys are read after the device, so they win when both are pressed in the same
			// frame.
			if (Input.GetKeyDown(KeyCode.UpArrow)) move = -1;
			if (Input.GetKeyDown(KeyCode.DownArrow)) move = +1;
			if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) activate = true;
			if (move != 0 || activate || back) usingController = true;
			if (Input.GetAxis("Mouse X") != 0f || Input.GetAxis("Mouse Y") != 0f) usingController = false;
			// Wraps at both ends: with navCount 5 and focus 0, moving up gives (0 - 1 + 5) % 5 =
			// 4, the last widget.
			if (move != 0 && navCount > 0) focus = (focus + move + navCount) % navCount;
			if (activate) pendingActivate = focus;
			if (back) backPressed = true;
		}

		/// <summary>
		/// Each cached style is built from the first style passed and reused afterwards; that is
		/// sound here because Btn is only given button and Tog only label.
		/// </summary>
		static GUIStyle highlighted;
		static GUIStyle highlightedToggle;

		// Gold text with the hover background behind it.
		static GUIStyle Highlight(GUIStyle style, bool toggle)
		{
			if (toggle)
			{
				if (highlightedToggle == null)
				{
					highlightedToggle = new GUIStyle(style);
					highlightedToggle.normal.textColor = new Color(0.95f, 0.78f, 0.35f);
					highlightedToggle.onNormal.textColor = highlightedToggle.normal.textColor;
				}
				return highlightedToggle;
			}
			if (highlighted == null)
			{
				highlighted = new GUIStyle(style);
				highlighted.normal = style.hover;
				highlighted.normal.textColor = new Color(0.95f, 0.78f, 0.35f);
				highlighted.fontStyle = FontStyle.Bold;
			}
			return highlighted;
		}

		/// <summary>
		/// The index comes from call order, so a widget drawn in one pass but skipped in another
		/// moves every later index.
		/// </summary>
		static bool Btn(string text, GUIStyle style, params GUILayoutOption[] options)
		{
			int index = navIndex++;
			bool highlight = usingController && index == focus;
			bool clicked = GUILayout.Button(highlight ? "> " + text + " <" : text, highlight ? Highlight(style, false) : style, options);
			Track(index);
			// The queued press is consumed only on the Layout pass, so it fires once per frame; a
			// disabled button still clears it but returns no click.
			if (pendingActivate == index && Event.current.type == EventType.Layout)
			{
				pendingActivate = -1;
				if (GUI.enabled) clicked = true;
			}
			return clicked;
		}

		// A checkbox the controller can reach. The rows read [ON] / [OFF] so the state stays clear
		// while a row is highlighted.
		static bool Tog(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
		{
			int index = navIndex++;
			bool highlight = usingController && index == focus;
			text = (value ? "[ON]   " : "[OFF]  ") + text.Trim();
			bool clicked = GUILayout.Toggle(value, highlight ? "> " + text : text, highlight ? Highlight(style, true) : style, options);
			Track(index);
			if (pendingActivate == index && Event.current.type == EventType.Layout)
			{
				pendingActivate = -1;
				// Returning the flipped value makes the caller's "changed from before" check act
				// as if the box had been clicked.
				if (GUI.enabled) clicked = !value;
			}
			return clicked;
		}

		static void Track(int index)
		{
			if (index == focus && Event.current.type == EventType.Repaint)
			{
				focusRect = GUILayoutUtility.GetLastRect();
				hasFocusRect = true;
			}
		}

		// The window scrolls, so pull it along behind the controller's cursor: otherwise the controller
		// selects a button the player can't see.
		static void ScrollToFocus()
		{
			if (!usingController || !hasFocusRect || viewHeight <= 0f) return;
			// Scrolls just far enough to show the focused widget plus an 8-pixel margin: with
			// viewHeight 676, scroll.y 0 and focusRect.yMax 700, scroll.y becomes 700 - 676 + 8 =
			// 32.
			if (focusRect.yMax > scroll.y + viewHeight) scroll.y = focusRect.yMax - viewHeight + 8f;
			else if (focusRect.y < scroll.y) scroll.y = Mathf.Max(0f, focusRect.y - 8f);
		}

		static void MakeStyles()
		{
			// Styles are built once, on the first Draw, because GUI.skin can only be read inside
			// OnGUI.
			if (panel != null) return;
			var background = new Texture2D(1, 1);
			background.SetPixel(0, 0, new Color(0.09f, 0.07f, 0.06f, 0.96f));
			background.Apply();
			panel = new GUIStyle(GUI.skin.box);
			panel.normal.background = background;
			panel.padding = new RectOffset(28, 28, 22, 22);
			title = new GUIStyle(GUI.skin.label) { fontSize = 34, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
			title.normal.textColor = new Color(0.95f, 0.78f, 0.35f);
			label = new GUIStyle(GUI.skin.label) { fontSize = 20, wordWrap = true };
			label.normal.textColor = Color.white;
			small = new GUIStyle(label) { fontSize = 16 };
			small.normal.textColor = new Color(0.8f, 0.8f, 0.8f);
			button = new GUIStyle(GUI.skin.button) { fontSize = 22, fixedHeight = 44f };
			field = new GUIStyle(GUI.skin.textField) { fontSize = 20, fixedHeight = 34f };
		}

		public static void Draw()
		{
			if (!open) return;
			MakeStyles();
			// The panel is at most 620 x 720 and keeps a 20-pixel margin on each side of smaller
			// screens, centred by the next lines.
			float width = Mathf.Min(620f, Screen.width - 40f);
			float height = Mathf.Min(720f, Screen.height - 40f);
			Rect canvas = new Rect((Screen.width - width) / 2f, (Screen.height - height) / 2f, width, height);
			GUI.Box(canvas, GUIContent.none, panel);
			// The widgets count themselves during each pass; the layout pass closes the count for the cursor.
			if (Event.current.type == EventType.Layout)
			{
				// navIndex now holds the widget count from the pass just finished; if the list
				// shrank, focus is pulled back, e.g. focus 7 with 5 widgets becomes 4.
				navCount = navIndex;
				navIndex = 0;
				if (navCount > 0 && focus >= navCount) focus = navCount - 1;
			}
			else navIndex = 0;
			// Matches the inner area below: the panel height minus its 22-pixel top and bottom
			// padding.
			viewHeight = canvas.height - 44f;
			ScrollToFocus();
			GUILayout.BeginArea(new Rect(canvas.x + 28f, canvas.y + 22f, canvas.width - 56f, canvas.height - 44f));
			scroll = GUILayout.BeginScrollView(scroll);

			GUILayout.Label("MULTIPLAYER", title);
			if (usingController) GUILayout.Label("Controller: up/down to choose, A to press, B to go back.", small);
			GUILayout.Label("Version " + Plugin.ModVersion + "  -  early alpha side project, expect bugs! Every player needs the same version.", small);
			GUILayout.Space(10);

			GUILayout.Label("Your name", label);
			GUILayout.BeginHorizontal();
			nameField = GUILayout.TextField(nameField, 24, field);
			if (Btn("Save", button, GUILayout.Width(100))) { Plugin.PlayerName.Value = nameField.Trim(); message = "Others will see you as: " + Plugin.DisplayName(); }
			GUILayout.EndHorizontal();

			var hadBot = Autopilot.Active;
			// The box shows Autopilot.Active; Toggle is called only when the returned value
			// differs, so a frame with no click changes nothing.
			var takeBreak = Tog(hadBot, "  Take a Break: the bot plays until you move (" + Plugin.TakeABreakKey.Value + ")", label);
			if (takeBreak != hadBot) Autopilot.Toggle();
			var showNames = Tog(Plugin.ShowPartnerName.Value, "  Show other players' names (only on your screen)", label);
			if (showNames != Plugin.ShowPartnerName.Value) Plugin.ShowPartnerName.Value = showNames;

			// A joiner only sees the host's rules; the host, or a player not yet connected, edits
			// the settings, and each change is pushed at once with SendRules.
			if (session.Link != null && !session.Link.IsHost)
			{
				GUILayout.Label("Teleport to fights: " + (session.FightPull ? "on" : "off") + " (the host decides)", small);
				GUILayout.Label("Split money: " + (session.HalfMoney ? "on" : "off") + " (the host decides)", small);
				GUILayout.Label("Enemy health: x" + DifficultySync.Factor.ToString("0.##") + " (the host decides)", small);
			}
			else
			{
				var fightPull = Tog(Plugin.TeleportToFights.Value, "  Teleport everyone into fights (when you host)", label);
				if (fightPull != Plugin.TeleportToFights.Value) { Plugin.TeleportToFights.Value = fightPull; session.SendRules(); }
				var scaleForPlayers = Tog(Plugin.ScaleEnemyHealth.Value, "  Tougher enemies with more players: +" + Mathf.RoundToInt(Plugin.HealthPerExtraPlayer.Value * 100f) + "% health each (when you host)", label);
				if (scaleForPlayers != Plugin.ScaleEnemyHealth.Value) { Plugin.ScaleEnemyHealth.Value = scaleForPlayers; session.SendRules(); }
				var halfMoney = Tog(Plugin.HalfMoney.Value, "  Split boss money between players (when you host)", label);
				if (halfMoney != Plugin.HalfMoney.Value) { Plugin.HalfMoney.Value = halfMoney; session.SendRules(); }
			}

			GUILayout.Space(12);
			if (session.Link == null) DrawNotConnected();
			else DrawConnected();
			if (message.Length > 0) { GUILayout.Space(8); GUILayout.Label(message, small); }

			GUILayout.Space(14);
			if (Btn("Back", button)) Close();
			GUILayout.EndScrollView();
			GUILayout.EndArea();
		}

		static void DrawNotConnected()
		{
			GUILayout.Label("Play online with Steam friends", label);
			if (session.SteamAvailable)
			{
				if (Btn("Host on Steam", button)) { session.HostSteam(); message = "Lobby created. Use \"Invite friend\" to bring someone in."; EnterBreachFromTitle(); }
				GUILayout.Label("To join a friend: accept their Steam invite, or pick them below.", small);
				DrawFriends();
			}
			else GUILayout.Label("Steam isn't available (game not started through Steam).", small);

			GUILayout.Space(12);
			GUILayout.Label("Play on your home network (LAN)", label);
			// A failed host, such as a busy port, leaves the window open with the message; success
			// moves on to the Breach.
			if (Btn("Host on LAN", button)) { var ok = session.HostLan(Plugin.LanPort.Value); message = ok ? "" : "Couldn't host. Is the port already in use?"; if (ok) EnterBreachFromTitle(); }
			if (Btn("Find LAN games", button)) session.Discovery.Search(Plugin.LanPort.Value);
			foreach (var found in session.Discovery.Found)
			{
				var text = "Join " + found.Name + (found.SameVersion ? "" : "  (different version)");
				// Btn is called first even for a mismatched game, so the row still takes a cursor
				// index, but only a same-version game is joined.
				if (Btn(text, button) && found.SameVersion)
				{
					session.Discovery.Stop();
					var ok = session.JoinLan(found.Address);
					message = ok ? "" : "Couldn't join.";
					if (ok) EnterBreachFromTitle();
				}
			}
			if (session.Discovery.Searching && session.Discovery.Found.Count == 0) GUILayout.Label("Searching...", small);

			GUILayout.Label("Or join by address (e.g. 192.168.1.20):", small);
			GUILayout.BeginHorizontal();
			addressField = GUILayout.TextField(addressField, field);
			if (Btn("Join", button, GUILayout.Width(100))) JoinAddress(addressField.Trim());
			GUILayout.EndHorizontal();
		}

		static void DrawConnected()
		{
			var link = session.Link;
			string status;
			// The player count and "room for" note appear only once connected, and the note only
			// for a host below Protocol.MaxPlayers - 1 remotes.
			if (session.Status == NetSession.State.Connected)
				status = "Playing with " + session.RemoteNames() + (session.PingMs >= 0 ? "  (" + Mathf.RoundToInt(session.PingMs) + " ms)" : "") + (link.IsHost && session.Remotes.Count < Protocol.MaxPlayers - 1 ? "  -  room for " + (3 - session.Remotes.Count) + " more" : "");
			else if (session.Status == NetSession.State.WaitingForPartner) status = "Waiting for a friend to join...";
			else status = "Connecting...";
			GUILayout.Label(status, label);
			GUILayout.Label(link.Kind + (link.IsHost ? " host" : "") + "  -  " + link.Info, small);
			GUILayout.Space(8);

			// The Btn call sits last in the condition, so the Invite button exists, and takes a
			// cursor index, only for a Steam host.
			if (link == session.Steam && link.IsHost && Btn("Invite friend", button)) session.Steam.Lobby.OpenInviteOverlay();
			if (session.Status == NetSession.State.Connected)
			{
				string reason;
				var canTeleport = PlayerWarp.CanTeleportToPartner(out reason);
				// A disabled button greys out and ignores controller presses; enabled is set back
				// to true so the widgets after it are unaffected.
				GUI.enabled = canTeleport;
				if (Btn(canTeleport ? "Teleport to partner" : "Teleport to partner (" + reason + ")", button)) { PlayerWarp.TeleportToPartner(); Close(); }
				GUI.enabled = true;
			}
			if (link.IsHost)
			{
				var pvp = Tog(Plugin.Pvp.Value, "  PvP: players' bullets hurt each other", label);
				if (pvp != Plugin.Pvp.Value) { Plugin.Pvp.Value = pvp; session.SendRules(); }
			}
			else GUILayout.Label("PvP: " + (session.PvpEnabled ? "on" : "off") + " (the host decides)", small);

			GUILayout.Space(8);
			if (Btn(link.IsHost ? "Stop hosting" : "Leave", button)) { session.Leave(); message = ""; }
		}

		static void DrawFriends()
		{
			// Called on every GUI pass while the Steam section is shown.
			SteamFriendsList.Refresh(false);
			GUILayout.Space(6);
			GUILayout.Label("Friends playing Enter the Gungeon", label);
			if (SteamFriendsList.Playing.Count == 0) { GUILayout.Label("None right now.", small); return; }
			foreach (var friend in SteamFriendsList.Playing)
			{
				GUILayout.BeginHorizontal();
				string status;
				if (friend.Hosting) status = "hosting" + (friend.ModVersion.Length > 0 ? " (" + Plugin.Name + " " + friend.ModVersion + ")" : "");
				else if (friend.ModVersion.Length > 0) status = "has " + Plugin.Name + " " + friend.ModVersion;
				else status = "playing";
				// A version mismatch is only labelled here; the Join button still works, unlike
				// the LAN list, which refuses mismatched games.
				if (friend.ModVersion.Length > 0 && friend.ModVersion != Plugin.ModVersion) status += "  - different version!";
				GUILayout.Label(friend.Name + "  -  " + status, small);
				if (friend.Hosting && Btn("Join", button, GUILayout.Width(100))) { message = "Joining " + friend.Name + "..."; session.JoinSteamLobby(friend.Lobby); }
				GUILayout.EndHorizontal();
			}
		}

		// Playing online starts at the title screen: hosting enters the Breach right away, while a joiner
		// first waits for the connection (see UpdateJoinerTitleStart).
		public static void EnterBreachFromTitle()
		{
			// Does nothing unless the title screen's New Game button is visible, so it is harmless
			// when called during a run.
			var foyer = TitleScreen();
			if (foyer == null) return;
			if (session.Link != null && !session.Link.IsHost)
			{
				// A joiner does not start yet: this timestamp arms UpdateJoinerTitleStart, and
				// connectedSince is reset so an old connection time is not reused.
				joinerTitleStartAt = Time.realtimeSinceStartup;
				connectedSince = -1f;
				message = "Connecting...";
				return;
			}
			Plugin.Log.LogInfo("Started multiplayer from the title screen: entering the Breach.");
			Close();
			foyer.NewGameButton.DoClick();
		}

		static MainMenuFoyerController TitleScreen()
		{
			// Returns null unless the foyer exists and its New Game button is visible, which is
			// what callers take as "on the title screen".
			var foyer = Object.FindObjectOfType(typeof(MainMenuFoyerController)) as MainMenuFoyerController;
			if (foyer == null || foyer.NewGameButton == null || !foyer.NewGameButton.IsVisible) return null;
			return foyer;
		}

		// The joiner who starts from the title screen decides what happens once the connection answers:
		// if the host is in a run and we have a save, continue it; otherwise the Breach.
		static float joinerTitleStartAt = -1f;
		static float connectedSince = -1f;

		/// <summary>
		/// Example: started at t=0 and Connected at t=2, connectedSince becomes 2 and the choice is
		/// made once now passes 3; with no connection, it is made at t=8.
		/// </summary>
		static void UpdateJoinerTitleStart()
		{
			if (joinerTitleStartAt < 0f) return;
			float now = Time.realtimeSinceStartup;
			// Leaving or losing the link cancels the pending start.
			if (session.Link == null) { joinerTitleStartAt = -1f; return; }
			// Give the host's state a second to arrive after connecting, or stop waiting after the timeout.
			if (session.Status == NetSession.State.Connected && connectedSince < 0f) connectedSince = now;
			bool decided = connectedSince >= 0f && now - connectedSince > 1f;
			if (!decided && now - joinerTitleStartAt < JoinDecisionTimeout) return;
			// Cleared before the title-screen check, so the choice runs at most once even if the
			// player has left the title screen.
			joinerTitleStartAt = -1f;
			var foyer = TitleScreen();
			if (foyer == null) return;
			Close();
			// Continue needs both a visible Continue button and a valid mid-run save.
			bool canContinue = foyer.ContinueGameButton != null && foyer.ContinueGameButton.IsVisible && GameManager.HasValidMidgameSave();
			if (LevelSync.HostInRun)
			{
				// The saved run is continued only when the host is in a run and no rejoin offer is
				// pending; otherwise the Breach is entered.
				if (canContinue && !InventorySync.HasRejoinOffer)
				{
					Plugin.Log.LogInfo("Joined a host who is in a run: continuing our saved run on their floor.");
					foyer.ContinueGameButton.DoClick();
					return;
				}
			}
			Plugin.Log.LogInfo("Joined from the title screen: entering the Breach" + (LevelSync.HostInRun ? " (the host is in a run; start one to join it)." : "."));
			foyer.NewGameButton.DoClick();
		}

		static float ignoreInputUntil;

		// The address box takes "192.168.1.20" or "192.168.1.20:31313" (the port then wins over the LAN port setting).
		static void JoinAddress(string text)
		{
			int port = Plugin.LanPort.Value;
			string host = text;
			int colon = text.LastIndexOf(':');
			if (colon > 0)
			{
				host = text.Substring(0, colon);
				if (!int.TryParse(text.Substring(colon + 1), out port)) { message = "That port isn't a number."; return; }
				if (port < IPEndPoint.MinPort || port > IPEndPoint.MaxPort) { message = "That port is out of range."; return; }
			}
			IPAddress address;
			if (!IPAddress.TryParse(host, out address)) { message = "That isn't an IP address (like 192.168.1.20)."; return; }
			// The typed text is saved only after it parses, so the box reopens with the last
			// address that was valid.
			Plugin.LastLanAddress.Value = text;
			var ok = session.JoinLan(new IPEndPoint(address, port));
			message = ok ? "Joining..." : "Couldn't join.";
			if (ok) EnterBreachFromTitle();
		}
	}
}
