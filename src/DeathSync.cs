using System;
using System.Collections;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GungeonOnline
{
    /// <summary>
    /// Death and coop revive: when one of us dies our player becomes a ghost and
    /// only dies for real once everyone of ours is down; opening a chest (or
    /// beating the boss) from that point brings them back, the way the base
    /// game behaves with two players.
    /// </summary>
    public static class DeathSync
    {
        /// <summary>
        /// Waiting stops a momentary all-down state, such as a revive in flight, from ending the
        /// run.
        /// </summary>
        const float AllDeadGrace = 1.5f;   // everyone has to stay dead this long before the death screen starts
        /// <summary>
        /// Used only when disconnected: a lone ghost waits this long before the death screen.
        /// </summary>
        const float PartnerGoneGrace = 3.0f;

        static NetSession session;
        /// <summary>
        /// Read in BeforeDie so the game's co-op death handler knows whether we died by falling.
        /// </summary>
        static readonly FieldInfo isFallingField = AccessTools.Field(typeof(GameActor), "m_isFalling");
        static readonly MethodInfo handleDeathMethod = AccessTools.Method(typeof(PlayerController), "HandleDeath_CR");
        /// <summary>
        /// Set before and cleared after each MoveNext step of the revive coroutine, so the
        /// GetOtherPlayer patch acts only inside it.
        /// </summary>
        static bool reviving;   // inside the coroutine that runs the resurrection
        static bool gameOverStarted;
        static float allDeadSince = -1f;

        public static void Init(NetSession netSession, Harmony harmony)
        {
            session = netSession;
            harmony.PatchAll(typeof(DeathSync));
            // The game's resurrection coroutine looks up the other player; without
            // a second local co-op player it finds none. Patch its MoveNext
            // directly (the coroutine keeps running after its method has
            // returned, so a plain method patch wouldn't cover it).
            var iterType = AccessTools.Inner(typeof(PlayerController), "<CoopResurrectInternal>c__Iterator2");
            var moveNext = iterType != null ? AccessTools.Method(iterType, "MoveNext") : null;
            if (moveNext != null)
            {
                harmony.Patch(moveNext,
                    prefix: new HarmonyMethod(typeof(DeathSync), "BeforeReviveStep"),
                    finalizer: new HarmonyMethod(typeof(DeathSync), "AfterReviveStep"));
            }
            else Plugin.Log.LogWarning("Couldn't find the revive routine; a revive without a second co-op player may stop halfway.");
        }

        static void BeforeReviveStep() { reviving = true; }
        /// <summary>
        /// As a finalizer it runs even when the step throws; returning the exception rethrows it
        /// unchanged.
        /// </summary>
        static Exception AfterReviveStep(Exception __exception) { reviving = false; return __exception; }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(GameManager), "GetOtherPlayer")]
        static void AfterGetOtherPlayer(PlayerController __0, ref PlayerController __result)
        {
            // Returning the reviving player itself as the other player lets the coroutine carry on
            // when there is no local second player.
            if (reviving && __result == null) __result = __0;
        }

        static bool Connected { get { return session != null && session.Status == NetSession.State.Connected; } }

        static bool PartnerAliveHere
        {
            get
            {
                string here = LevelSync.CurrentLevelKey();
                foreach (var r in session.Remotes)
                    if (r.HasPlayer && !r.IsDead && r.Scene == here) return true;
                return false;
            }
        }

        /// <summary>Some other player is currently a ghost.</summary>
        public static bool PartnerIsGhost
        {
            get
            {
                if (!Connected) return false;
                foreach (var r in session.Remotes) if (r.HasPlayer && r.IsDead) return true;
                return false;
            }
        }

        // ---- our own death ----------------------------------------------------

        [HarmonyPatch(typeof(PlayerController), "Die")]
        [HarmonyPrefix]
        static bool BeforeDie(PlayerController __instance)
        {
            // Only our own living player in a connected run is turned into a ghost; everything
            // else dies the normal way.
            if (!Connected || !GameManager.HasInstance || __instance != GameManager.Instance.PrimaryPlayer || __instance.IsGhost) return true;
            if (GameManager.Instance.IsFoyer) return true;
            if (!AnyoneElseInRun) return true;

            Plugin.Log.LogInfo("We died; "
                + (PartnerAliveHere ? "another player is alive, so we become a ghost until they open a chest."
                   : "we become a ghost and the host checks whether anyone is still standing."));
            // Go through the game's own handler (ghost mode, shaders, everything).
            bool falling = (bool)isFallingField.GetValue(__instance);
            __instance.StartCoroutine(__instance.HandleCoopDeath(falling));
            session.SendReliable(MsgType.PlayerDied, null);
            // Returning false skips the game's Die, so the real death never starts here.
            return false;
        }

        /// <summary>Another player is in the run, or we're playing a stand-in.</summary>
        static bool AnyoneElseInRun
        {
            get
            {
                foreach (var r in session.Remotes) if (r.HasPlayer) return true;
                return StandIn.Active && StandIn.Player != null;
            }
        }

        /// <summary>The stand-in we're playing, if any, is down (or there is none).</summary>
        static bool StandInDown
        {
            get
            {
                var sp = StandIn.Active ? StandIn.Player : null;
                return sp == null || sp.IsGhost || sp.healthHaver == null || sp.healthHaver.IsDead;
            }
        }

        /// <summary>No other player is still standing on our level.</summary>
        static bool EveryoneElseDownHere
        {
            get
            {
                string here = LevelSync.CurrentLevelKey();
                // Players on another level are not counted as standing, so they can't keep a ghost
                // here from the game over.
                foreach (var r in session.Remotes)
                    if (r.HasPlayer && !r.IsDead && r.Scene == here) return false;
                return true;
            }
        }

        public static void OnPartnerDied()
        {
            Plugin.Log.LogInfo(session.PeerName + " died and is a ghost. Open a chest to bring them back.");
        }

        // ---- everyone dead ----------------------------------------------------

        public static void Update()
        {
            var us = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            if (us == null || !us.IsGhost || gameOverStarted || GameManager.Instance.IsLoadingLevel) { allDeadSince = -1f; return; }
            // The host is the one that decides; a client just waits for the
            // host's word.
            if (Connected && (session.Link == null || !session.Link.IsHost)) { allDeadSince = -1f; return; }
            // Everyone down: every other player on our level and our own
            // stand-in, if we're playing one.
            bool everybodyDown = Connected ? (EveryoneElseDownHere && StandInDown) : true;
            if (!everybodyDown) { allDeadSince = -1f; return; }

            float now = Time.realtimeSinceStartup;
            // The first frame with everyone down only starts the timer; the grace must then pass
            // without anyone standing again.
            if (allDeadSince < 0f) { allDeadSince = now; return; }
            if (now - allDeadSince >= (Connected ? AllDeadGrace : PartnerGoneGrace))
            {
                Plugin.Log.LogInfo(Connected ? "Every player is down: game over for all." : "We're a ghost and everyone else is gone: game over.");
                // Sent before our own game over so clients get the word even if showing the death
                // screen fails here.
                if (Connected) session.SendReliable(MsgType.TeamWiped, null);
                ForceGameOver();
            }
        }

        public static void OnTeamWiped()
        {
            // Slot 0 is taken as the host; a TeamWiped from anyone else is ignored.
            if (session.From != 0) return;   // only the host decides this
            Plugin.Log.LogInfo("The host says every player is down: game over.");
            ForceGameOver();
        }

        public static void ForceGameOver()
        {
            if (!GameManager.HasInstance) return;
            var us = GameManager.Instance.PrimaryPlayer;
            // Refuses when we're alive, so a late TeamWiped after a revive doesn't kill us.
            if (us == null || (!us.IsGhost && !us.healthHaver.IsDead))
            {
                Plugin.Log.LogWarning("Game over requested but we're alive; ignoring.");
                return;
            }
            // Guards against starting the death screen twice, from Update and from TeamWiped.
            if (gameOverStarted) return;
            gameOverStarted = true;
            try { us.StartCoroutine((IEnumerator)handleDeathMethod.Invoke(us, null)); }
            catch (Exception e) { Plugin.Log.LogError("Couldn't show the death screen: " + e); gameOverStarted = false; }
        }

        public static void ResetGameOver()
        {
            gameOverStarted = false;
        }

        // ---- bringing them back ----------------------------------------------

        /// <summary>The last chest opened to bring a ghost back.</summary>
        public static Chest ReviveChest;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Chest), "Open")]
        static bool BeforeChestOpen(Chest __instance, PlayerController player)
        {
            // Only a living player opening a chest while some remote player on this level is a
            // ghost takes this path.
            if (ClosestGhost(player) == null || player == null || player.IsGhost || player.healthHaver.IsDead) return true;
            // Only ordinary chests bring anyone back.
            if (__instance.ChestIdentifier != Chest.SpecialChestIdentifier.NORMAL) return true;
            // Marked open and animated here but the game's Open, and with it the normal contents,
            // is skipped.
            __instance.IsOpen = true;
            ReviveChest = __instance;
            if (__instance.spriteAnimator != null && !string.IsNullOrEmpty(__instance.openAnimName))
                __instance.spriteAnimator.Play(__instance.openAnimName);
            var pos = __instance.sprite != null ? __instance.sprite.WorldBottomCenter : (Vector2)__instance.transform.position;
            Plugin.Log.LogInfo("Opened a chest while our partner is a ghost: bringing them back at " + pos);
            SendRevive(pos, false);
            return false;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Dungeonator.RoomHandler), "HandleBossClearReward")]
        static void AfterBossClearReward()
        {
            var us = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            if (!PartnerIsGhost || us == null || us.IsGhost || us.healthHaver.IsDead) return;
            Plugin.Log.LogInfo("Boss beaten while our partner is a ghost: bringing them back.");
            SendRevive(us.CenterPosition, true);
        }

        static void SendRevive(Vector2 at, bool fromBoss, int onlySlot = -1)
        {
            // NoSlot means every ghost that receives it; a slot number limits the revive to that
            // player.
            byte target = onlySlot < 0 ? Protocol.NoSlot : (byte)onlySlot;
            session.SendReliable(MsgType.Revive, w => { w.Write(at.x); w.Write(at.y); w.Write(fromBoss); w.Write(target); });
        }

        /// <summary>The ghost on our level closest to <paramref name="user"/>,
        /// or null if there is none.</summary>
        static RemotePlayerState ClosestGhost(PlayerController user)
        {
            if (!Connected || user == null) return null;
            string here = LevelSync.CurrentLevelKey();
            RemotePlayerState best = null;
            float bestDistance = float.MaxValue;
            foreach (var r in session.Remotes)
            {
                if (!r.HasPlayer || !r.IsDead || r.Scene != here) continue;
                float d = Vector2.Distance(user.CenterPosition, r.Position);
                if (d < bestDistance) { best = r; bestDistance = d; }
            }
            return best;
        }

        [HarmonyPatch(typeof(HealPlayerItem), "CanBeUsed")]
        [HarmonyPostfix]
        static void AfterCookieCanBeUsed(HealPlayerItem __instance, PlayerController __0, ref bool __result)
        {
            // Revive items: only usable while there's a ghost on our level
            if (!__instance.DoesRevive || !Connected) return;
            // Only narrows the game's answer; it never makes an item usable that the game refused.
            if (__result && ClosestGhost(__0) == null) __result = false;
        }

        [HarmonyPatch(typeof(HealPlayerItem), "DoEffect")]
        [HarmonyPrefix]
        static void BeforeCookieEffect(HealPlayerItem __instance, PlayerController __0)
        {
            if (!__instance.DoesRevive || !Connected) return;
            var ghost = ClosestGhost(__0);
            if (ghost == null) return;
            Plugin.Log.LogInfo("Used " + __instance.name + ": bringing back " + ghost.Name + ".");
            Toast.Show("Bringing back " + ghost.Name + "!", 3f);
            // The revive is aimed at the ghost's slot, so other ghosts stay down.
            SendRevive(__0.CenterPosition, true, ghost.Slot);
        }

        public static void OnRevive(BinaryReader r)
        {
            var at = new Vector2(r.ReadSingle(), r.ReadSingle());
            bool fromBoss = r.ReadBoolean();
            int onlySlot = r.ReadByte();
            if (!GameManager.HasInstance) return;
            // Reads every field first so the message is fully consumed before any early return.
            if (onlySlot != Protocol.NoSlot && onlySlot != session.LocalSlot) return;   // meant for someone else
            var us = GameManager.Instance.PrimaryPlayer;
            if (us == null || !us.IsGhost) return;
            // A revive from a player on another level would put us at a spot of theirs.
            if (session.Remote.Scene != LevelSync.CurrentLevelKey()) return;
            Plugin.Log.LogInfo(fromBoss ? session.PeerName + " beat the boss or used a revive: coming back to life."
                                       : session.PeerName + " opened a chest: coming back to life.");
            if (!fromBoss)
            {
                // Open their chest here too.
                OpenChestNear(at);
            }
            us.ResurrectFromChest(at);
            us.StartCoroutine(FinishRevive(us));
        }

        /// <summary>Once the game's revive animation is over, gives control back
        /// and makes us vulnerable again.</summary>
        static IEnumerator FinishRevive(PlayerController p)
        {
            float waited = 0f;
            while (waited < 4f && p != null && (p.IsCurrentlyCoopReviving
                   || p.spriteAnimator.IsPlaying("ghost_revive") || waited < AllDeadGrace))
            {
                waited += Time.unscaledDeltaTime;
                yield return null;
            }
            if (p != null && !p.IsGhost)
            {
                // Turned back on by hand because without a local co-op partner the game's revive
                // can stop halfway and leave us frozen and invulnerable.
                p.CurrentInputState = PlayerInputState.AllInput;
                p.healthHaver.IsVulnerable = true;
                p.ClearInputOverride("revivepause");
                p.IsCurrentlyCoopReviving = false;
                Plugin.Log.LogInfo("Revive finished: control restored.");
            }
        }

        [HarmonyPatch(typeof(GameManager), "BestActivePlayer", MethodType.Getter)]
        [HarmonyPostfix]
        static void AfterBestActivePlayer(GameManager __instance, ref PlayerController __result)
        {
            // With no local player counted as active, our own player stands in so game code
            // expecting one doesn't get null.
            if (__result == null && Connected) __result = __instance.PrimaryPlayer;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlayerController), "ReuniteWithOtherPlayer")]
        static bool BeforeReunite(PlayerController other)
        {
            if (other != null) return true;
            // No local second player: go to the online partner instead.
            if (Connected) PlayerWarp.TeleportToPartner();
            // Returning false skips the game's reunite, which would otherwise have no local
            // partner to go to.
            return false;
        }

        /// <summary>Opens the closed chest nearest to <paramref name="at"/>
        /// (within 3 units), if there is one.</summary>
        static void OpenChestNear(Vector2 at)
        {
            Chest nearest = null;
            // Starts at 3 so only chests closer than 3 units are picked.
            float nearestDistance = 3f;
            foreach (Chest chest in UnityEngine.Object.FindObjectsOfType(typeof(Chest)))
            {
                if (chest == null || chest.IsOpen || chest.sprite == null) continue;
                float d = Vector2.Distance(chest.sprite.WorldBottomCenter, at);
                if (d < nearestDistance) { nearest = chest; nearestDistance = d; }
            }
            if (nearest == null) return;
            nearest.IsOpen = true;
            if (nearest.spriteAnimator != null && !string.IsNullOrEmpty(nearest.openAnimName))
                nearest.spriteAnimator.Play(nearest.openAnimName);
        }
    }
}
