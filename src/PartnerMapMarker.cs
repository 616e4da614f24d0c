/*
 * Places a minimap marker for each connected partner on the same level as us. Update hides every
 * marker when the session is not connected, there is no local player or minimap, or a level is
 * loading, and hides a partner's when they are on another level. Otherwise it builds the marker
 * through MakeMarker when needed and moves it to the partner's position scaled by 0.125 from the
 * minimap's origin. Per-slot arrays remember what each marker was built from, so it is only
 * rebuilt when one of those changes.
 */
using System;
using UnityEngine;

namespace GungeonOnline
{
    /// <summary>
    /// The partners' positions on the world map. Each marker is instantiated under the minimap from a character's
    /// minimapIconPrefab: the partner's own character icon when it can be found, otherwise a tinted copy of ours.
    /// </summary>
    public static class PartnerMapMarker
    {
        /// <summary>
        /// Applied only to the fallback copy of our own icon.
        /// </summary>
        private static readonly Color Tint =new Color(0.45f, 0.85f, 1f);
        /// <summary>
        /// Four arrays indexed by player slot: the marker, the minimap it was built under, and the
        /// partner's identity and custom character at build time.
        /// </summary>
        private static readonly GameObject[] markers =new GameObject[Protocol.MaxPlayers];
        private static readonly Minimap[] markerMaps =new Minimap[Protocol.MaxPlayers];
        private static readonly int[] markerIdentities =new int[Protocol.MaxPlayers];
        private static readonly string[] markerCustoms =new string[Protocol.MaxPlayers];

        private static NetSession session;

        public static void Init(NetSession netSession) { session =netSession; }

        public static void Update()
        {
            if (session ==null) return;
            PlayerController me =GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            Minimap map =Minimap.Instance;
            bool show =session.Status ==NetSession.State.Connected && me !=null && map !=null && !GameManager.Instance.IsLoadingLevel;
            string level =show ? LevelSync.CurrentLevelKey() : "";

            for (int slot =0; slot <markers.Length; slot++)
            {
                RemotePlayerState remote =session.Players[slot];
                // Our own slot never gets a marker; the partner's scene key must equal ours.
                bool shown =show && slot !=session.LocalSlot && remote.Connected && remote.HasPlayer && remote.Scene ==level;
                if (!shown)
                {
                    if (markers[slot] !=null) markers[slot].SetActive(false);
                    continue;
                }

                // The marker is rebuilt when it is gone, when the minimap instance changed, or when the partner's
                // character changed.
                if (markers[slot] ==null || markerMaps[slot] !=map
                    || markerIdentities[slot] !=remote.Identity || markerCustoms[slot] !=remote.CustomCharacter)
                {
                    if (markers[slot] !=null) UnityEngine.Object.Destroy(markers[slot]);
                    markers[slot] =MakeMarker(me, map, remote);
                    // When no prefab is found the slot stays empty and the stored keys are left
                    // unchanged, so the build is tried again every frame.
                    if (markers[slot] ==null) continue;
                    markerMaps[slot] =map;
                    markerIdentities[slot] =remote.Identity;
                    markerCustoms[slot] =remote.CustomCharacter;
                }
                if (!markers[slot].activeSelf) markers[slot].SetActive(true);

                // One world unit is an eighth of a minimap unit: a partner at (40, 16) lands 5
                // right and 2 up from the minimap's origin, at z of minus one.
                Vector2 feet =remote.Position;
                markers[slot].transform.position =map.transform.position +new Vector3(
                    feet.x *0.125f, feet.y *0.125f, -1f);
            }
        }

        private static GameObject MakeMarker(PlayerController me, Minimap map, RemotePlayerState remote)
        {
            GameObject prefab =null;
            bool tinted =false;
            // Any error while finding the partner's character is logged as a warning and falls
            // through to our own icon.
            try
            {
                string customName;
                GameObject partnerPrefab =CustomCharacterSupport.PartnerPrefab(remote, out customName);
                PlayerController partner =partnerPrefab !=null ? partnerPrefab.GetComponent<PlayerController>() : null;
                if (partner !=null) prefab =partner.minimapIconPrefab;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Partner map icon: " +e.Message); }

            if (prefab ==null)
            {
                prefab =me.minimapIconPrefab;
                tinted =true;
            }
            if (prefab ==null) return null;

            var marker =UnityEngine.Object.Instantiate(prefab, map.transform.position, Quaternion.identity);
            marker.name ="GungeonOnline Partner Map Marker";
            // Parented under the minimap whose instance markerMaps records, so a new minimap
            // instance triggers a rebuild.
            marker.transform.parent =map.transform;
            var sprite =marker.GetComponent<tk2dBaseSprite>();
            if (sprite !=null)
            {
                if (tinted) sprite.color =Tint;
                if (sprite.renderer !=null) sprite.renderer.sortingLayerName ="Foreground";
            }
            // Logged on every build, so each rebuild after a character or minimap change logs
            // again.
            Plugin.Log.LogInfo("Partner map marker: " +(tinted
                ? "tinted copy of ours (no character icon found)"
                : "their character's icon") +".");
            return marker;
        }
    }
}
