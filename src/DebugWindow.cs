/*
 * Draws the mod's on-screen interface from a Unity IMGUI pass, in this order: a name plate over
 * each remote player on screen, the "paused" and "waiting for host" banners, and then, only while
 * Visible is set, a draggable options window. The window's contents depend on session.Link. With
 * no link it offers Steam hosting, LAN hosting, joining by typed address and LAN discovery. With a
 * link it shows status, one block per remote player, and the host-controlled rules. Field values
 * persist between frames: the text buffers hold edits, and message carries feedback from a button
 * press to the following redraws. A host-side option change is written to its config entry and
 * then pushed with session.SendRules.
 */
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace GungeonOnline
{
    /// <summary>
    /// The debug panel: name and multiplayer options, plus name plates and pause/wait banners.
    /// </summary>
    public class DebugWindow
    {
        /// <summary>
        /// Gates only the options window; name plates and banners are drawn whatever its value.
        /// </summary>
        public bool Visible;
        private readonly NetSession session;
        /// <summary>
        /// The height of 10 is only a starting size: GUILayout.Window grows the rect to fit its
        /// layout, and Draw stores the returned rect so size and drag position persist.
        /// </summary>
        private Rect windowRect = new Rect(20f, 20f, 320f, 10f);
        /// <summary>
        /// Edit buffers for the two text fields, kept across frames because IMGUI rebuilds the
        /// controls on every pass; they start from the current display name and the last LAN
        /// address that parsed.
        /// </summary>
        private string nameField;
        private string addressField;
        /// <summary>
        /// Feedback line shown near the bottom of the window; an empty string hides it.
        /// </summary>
        private string message = "";

        /// <summary>
        /// Created lazily in DrawRemoteMarker rather than in the constructor, because GUI.skin can
        /// only be read during a GUI pass.
        /// </summary>
        private GUIStyle nameStyle;
        private GUIStyle nameShadow;

        public DebugWindow(NetSession session)
        {
            this.session = session;
            this.nameField = Plugin.DisplayName();
            this.addressField = Plugin.LastLanAddress.Value;
        }

        public void Draw()
        {
            foreach (RemotePlayerState remote in session.Remotes)
                DrawRemoteMarker(remote);

            if (PauseSync.PartnerPaused)
            {
                // The style is rebuilt on every frame the banner shows, copying the current label
                // skin with a larger font, centered and white.
                GUIStyle pauseStyle = new GUIStyle(GUI.skin.label);
                pauseStyle.fontSize = 28;
                pauseStyle.alignment = TextAnchor.MiddleCenter;
                pauseStyle.normal.textColor = Color.white;
                // The pause banner is centred at 35% of the screen height, above the wait banner
                // at 50%, so both can appear together.
                GUI.Label(new Rect(0f, Screen.height * 0.35f - 30f, Screen.width, 60f),
                          PauseSync.PausedBy + " paused the game", pauseStyle);
            }

            if (LevelSync.WaitingForHost)
            {
                GUIStyle waitStyle = new GUIStyle(GUI.skin.label);
                waitStyle.fontSize = 28;
                waitStyle.alignment = TextAnchor.MiddleCenter;
                waitStyle.normal.textColor = Color.white;
                GUI.Label(new Rect(0f, Screen.height * 0.5f - 40f, Screen.width, 80f), LevelSync.WaitingText, waitStyle);
            }

            // The rect returned by GUILayout.Window is stored back, otherwise dragging would snap
            // the window back on the next frame.
            if (Visible)
                windowRect = GUILayout.Window(7239169, windowRect, DrawContents,
                                              Plugin.Name + " " + Plugin.ModVersion);
        }

        /// <summary>
        /// The window id parameter is not used. GUI.DragWindow with no rect makes the whole window
        /// a drag handle, and it is called last so the controls above still receive their clicks
        /// first.
        /// </summary>
        private void DrawContents(int id)
        {
            DrawNameRow();
            GUILayout.Space(6f);

            // A null Link means neither hosting nor joined, so the connect options are shown
            // instead of the session details.
            if (session.Link == null)
                DrawOfflineOptions();
            else
                DrawSessionInfo();

            if (message.Length > 0)
                GUILayout.Label(message);

            GUILayout.Label("F8 hides this window.");
            GUI.DragWindow();
        }

        /// <summary>
        /// Your display name and the per-player and host options.
        /// </summary>
        private void DrawNameRow()
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Name:", GUILayout.Width(45f));
            // Input is capped at 24 characters; the value is only stored when Save is pressed.
            nameField = GUILayout.TextField(nameField, 24);
            if (GUILayout.Button("Save", GUILayout.Width(50f)))
            {
                // The trimmed text is saved, so a name of only spaces is stored as empty, which
                // the hint below describes as falling back to the Steam name.
                Plugin.PlayerName.Value = nameField.Trim();
                message = "Name saved. Others will see: " + Plugin.DisplayName();
            }
            GUILayout.EndHorizontal();

            if (nameField.Trim().Length == 0)
                GUILayout.Label("(empty = your Steam name)");

            // Autopilot.Toggle is called only when the checkbox differs from the current state, so
            // one click flips the state exactly once.
            bool breakOn = GUILayout.Toggle(Autopilot.Active,
                " Take a Break (the bot plays for you until you move, " + Plugin.TakeABreakKey.Value + ")");
            if (breakOn != Autopilot.Active)
                Autopilot.Toggle();

            bool showNames = GUILayout.Toggle(Plugin.ShowPartnerName.Value,
                                              " Show other players' names (only on your screen)");
            if (showNames != Plugin.ShowPartnerName.Value)
                Plugin.ShowPartnerName.Value = showNames;

            // A joiner sees the host's rules read-only. A host, or a player with no link yet, gets
            // editable toggles, and SendRules is called on each change in either case.
            if (session.Link != null && !session.Link.IsHost)
            {
                GUILayout.Label("Teleport to fights: " + (session.FightPull ? "ON" : "off") + " (host's choice)");
                GUILayout.Label("Split money: " + (session.HalfMoney ? "ON" : "off") + " (host's choice)");
                GUILayout.Label("Enemy health: x" + DifficultySync.Factor.ToString("0.##") + " (host's choice)");
            }
            else
            {
                bool fightOn = GUILayout.Toggle(Plugin.TeleportToFights.Value,
                                                " Teleport everyone into fights (when you host)");
                if (fightOn != Plugin.TeleportToFights.Value)
                {
                    Plugin.TeleportToFights.Value = fightOn;
                    session.SendRules();
                }
                // The label shows the per-player fraction as a whole percent: a config value of
                // 0.25 reads "+25% health each".
                bool healthOn = GUILayout.Toggle(Plugin.ScaleEnemyHealth.Value,
                                                 " Tougher enemies with more players: +" +
                                                 Mathf.RoundToInt(Plugin.HealthPerExtraPlayer.Value * 100f) +
                                                 "% health each (when you host)");
                if (healthOn != Plugin.ScaleEnemyHealth.Value)
                {
                    Plugin.ScaleEnemyHealth.Value = healthOn;
                    session.SendRules();
                }
                bool moneyOn = GUILayout.Toggle(Plugin.HalfMoney.Value, " Split boss money between players (when you host)");
                if (moneyOn != Plugin.HalfMoney.Value)
                {
                    Plugin.HalfMoney.Value = moneyOn;
                    session.SendRules();
                }
            }
        }

        private void DrawOfflineOptions()
        {
            GUILayout.Label("-- Steam --");
            if (session.SteamAvailable)
            {
                if (GUILayout.Button("Host on Steam"))
                    session.HostSteam();
                GUILayout.Label("To join: accept a friend's Steam invite.");
            }
            else
            {
                GUILayout.Label("Steam isn't available (game not started through Steam).");
            }

            GUILayout.Space(6f);
            GUILayout.Label("-- LAN (same network) --");
            // HostLan returns false when hosting can't start, and only then is the port hint
            // shown.
            if (GUILayout.Button("Host on LAN (port " + Plugin.LanPort.Value + ")"))
                if (!session.HostLan(Plugin.LanPort.Value))
                    message = "Couldn't host. Is the port already in use? See the log.";

            GUILayout.BeginHorizontal();
            addressField = GUILayout.TextField(addressField);
            if (GUILayout.Button("Join", GUILayout.Width(50f)))
                JoinAddress(addressField);
            GUILayout.EndHorizontal();
            GUILayout.Label("Type the host's address, e.g. 192.168.1.20");

            if (GUILayout.Button("Find LAN games"))
                session.Discovery.Search(Plugin.LanPort.Value);

            // Every found host is listed, but a click only joins when the versions match.
            foreach (LanDiscovery.FoundHost found in session.Discovery.Found)
            {
                string label = found.Name + "  (" + found.Address + ")" + (found.SameVersion ? "" : "  [different version]");
                // Button is evaluated before SameVersion so that the button is drawn even for
                // mismatched hosts; reversing the && would hide those entries.
                if (GUILayout.Button(label) && found.SameVersion)
                {
                    // Discovery is stopped before joining the chosen address.
                    session.Discovery.Stop();
                    Join(found.Address);
                }
            }
            if (session.Discovery.Searching && session.Discovery.Found.Count == 0)
                GUILayout.Label("Searching...");
        }

        private void DrawSessionInfo()
        {
            Transport link = session.Link;
            GUILayout.Label("Mode: " + link.Kind + (link.IsHost ? " (host)" : ""));
            GUILayout.Label(link.Info);
            // LocalSlot is zero-based, so player numbers shown are slot + 1.
            GUILayout.Label("Status: " + session.Status + "  (you are player " + (session.LocalSlot + 1) + ")");

            if (session.Status == NetSession.State.Connected)
            {
                foreach (RemotePlayerState remote in session.Remotes)
                {
                    // A negative PingMs means no measurement yet, and the ping text is left out.
                    string ping = remote.PingMs >= 0f ? "  (" + Mathf.RoundToInt(remote.PingMs) + " ms)" : "";
                    GUILayout.Label("-- Player " + (remote.Slot + 1) + ": " + remote.Name + ping);
                    if (remote.HasPlayer)
                    {
                        GUILayout.Label((PlayableCharacters)remote.Identity +
                                        (remote.AltCostume ? " (alt costume)" : "") +
                                        " at " + remote.Position.ToString("F1") + " in " + remote.Scene);
                        // Puppets is indexed by the remote's slot number.
                        GUILayout.Label("Sprite: " + Plugin.Puppets[remote.Slot].Details());
                        if (remote.IsDead)
                            GUILayout.Label("A GHOST: open a chest to bring them back!");
                    }
                    else
                    {
                        GUILayout.Label("In menus (" + remote.Scene + ")");
                    }
                }

                if (LevelSync.WaitingToJoin)
                    GUILayout.Label("Host started a new run: Quick Restart to join it.");

                PlayerController me = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
                if (me != null && me.IsGhost)
                    GUILayout.Label("You are a ghost: a living player can bring you back by opening a chest.");

                string warpReason;
                bool canWarp = PlayerWarp.CanTeleportToPartner(out warpReason);
                // GUI.enabled greys out the button when warping isn't possible and shows the
                // reason in its text; it is reset to true so the controls drawn after it stay
                // usable.
                GUI.enabled = canWarp;
                if (GUILayout.Button(canWarp ? "Teleport to partner" : "Teleport to partner (" + warpReason + ")"))
                    PlayerWarp.TeleportToPartner();
                GUI.enabled = true;
            }

            if (link.IsHost)
            {
                bool pvpOn = GUILayout.Toggle(Plugin.Pvp.Value, " PvP: bullets hurt each other");
                if (pvpOn != Plugin.Pvp.Value)
                {
                    Plugin.Pvp.Value = pvpOn;
                    session.SendRules();
                }
            }
            else
            {
                GUILayout.Label("PvP: " + (session.PvpEnabled ? "ON (host's choice)" : "off (host's choice)"));
            }

            // The button is the last operand, so it is drawn only for a host whose link is the
            // Steam transport.
            if (link == session.Steam && link.IsHost && GUILayout.Button("Invite friend (Steam overlay)"))
                session.Steam.Lobby.OpenInviteOverlay();

            if (GUILayout.Button("Leave"))
            {
                session.Leave();
                message = "";
            }
        }

        private void JoinAddress(string text)
        {
            text = text.Trim();
            int port = Plugin.LanPort.Value;
            string hostPart = text;
            int colon = text.LastIndexOf(':');
            if (colon > 0)
            {
                hostPart = text.Substring(0, colon);
                if (!int.TryParse(text.Substring(colon + 1), out port))
                {
                    message = "That port isn't a number.";
                    return;
                }
                // Keeps the port within the range an IPEndPoint accepts, so the constructor below
                // doesn't get a bad port.
                if (port < System.Net.IPEndPoint.MinPort || port > System.Net.IPEndPoint.MaxPort)
                {
                    message = "That port is out of range.";
                    return;
                }
            }
            System.Net.IPAddress address;
            if (!System.Net.IPAddress.TryParse(hostPart, out address))
            {
                message = "That isn't an IP address (like 192.168.1.20).";
                return;
            }
            Plugin.LastLanAddress.Value = text;
            Join(new System.Net.IPEndPoint(address, port));
        }

        private void Join(System.Net.IPEndPoint host)
        {
            // Clears any earlier error on success; JoinLan returning false leaves a hint to check
            // the log.
            message = session.JoinLan(host) ? "" : "Couldn't start joining. See the log.";
        }

        /// <summary>
        /// A small name plate just above each remote player's head, if they are on our screen.
        /// </summary>
        private void DrawRemoteMarker(RemotePlayerState remote)
        {
            // Each guard returns early: the plate shows only when connected, when the remote is in
            // game in the same level and no book or tube sequence is playing, when a camera
            // exists, and when the player has name plates switched on.
            if (session.Status != NetSession.State.Connected || !remote.HasPlayer)
                return;
            if (remote.Scene != LevelSync.CurrentLevelKey())
                return;
            if (!GameManager.HasInstance || GameManager.Instance.MainCameraController == null)
                return;
            if (LevelSync.BookOpen() || LoopSync.TubePlaying)
                return;

            Camera camera = GameManager.Instance.MainCameraController.Camera;
            if (camera == null)
                return;

            if (!Plugin.ShowPartnerName.Value)
                return;

            Vector3 head;
            // The puppet for the slot supplies the world point above the head; if it has none,
            // nothing is drawn.
            if (!Plugin.Puppets[remote.Slot].TryGetHeadTop(out head))
                return;

            Vector3 screen = camera.WorldToScreenPoint(head);
            // A negative z means the point is behind the camera, where the projected x and y would
            // be meaningless.
            if (screen.z < 0f)
                return;

            if (nameStyle == null)
            {
                nameStyle = new GUIStyle(GUI.skin.label);
                nameStyle.alignment = TextAnchor.LowerCenter;
                nameStyle.fontStyle = FontStyle.Bold;
                nameShadow = new GUIStyle(nameStyle);
                nameShadow.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
            }

            string label = remote.OnBreak ? remote.Name + " (bot)" : remote.Name;
            // WorldToScreenPoint measures y from the bottom while GUI rects measure from the top,
            // so y is flipped. The 200-wide rect is centred on the head, and its bottom edge sits
            // 2 pixels above it (−26 offset with a height of 24); LowerCenter alignment keeps the
            // text on that edge.
            Rect rect = new Rect(screen.x - 100f, Screen.height - screen.y - 26f, 200f, 24f);
            // The dark copy is drawn first, one pixel down and right, so the coloured text lands
            // on top as a drop shadow.
            GUI.Label(new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height), label, nameShadow);
            GUI.Label(rect, label, nameStyle);
        }
    }
}
