/*
 * Shows a coloured dot on the map for every other player in GameDirector.PlayerList. Each dot is a
 * clone of the map's custom-object template placed on the overlay. Tick runs each frame and
 * rebuilds everything when the map or overlay changes. It adds and removes markers every half
 * second. On every tick it recolours each marker (grey when disabled, otherwise the head colour),
 * repositions and rescales it, and decides whether its renderer stays on for the full map or is
 * handed to the caller's override list. DescribeInto writes a text snapshot of this state for
 * diagnostics.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace RepoMapFix
{
    // プレイヤーを示すマーカーを MapCustomEntity と同じローカル座標で置く。
    //
    // 色は MetaManager.colors[PlayerCosmetics.colorsEquipped[5]].color (頭色) と同じ経路。
    internal sealed class EntityMarkers
    {
        // 頭色のスロット。
        private const int HeadColorSlot = 5;

        /// <summary>
        /// The local player never gets a marker because ScanPlayers skips PlayerAvatar.instance.
        /// </summary>
        private readonly Dictionary<PlayerAvatar, Marker> _players = new Dictionary<PlayerAvatar, Marker>();

        /// <summary>
        /// If either field is not found, IsDisabled returns false and ResolvePlayerColor returns
        /// the fallback colour.
        /// </summary>
        private static readonly FieldInfo PlayerDisabledField = AccessTools.Field(typeof(PlayerAvatar), "isDisabled");
        private static readonly FieldInfo ColorsEquippedField = AccessTools.Field(typeof(PlayerCosmetics), "colorsEquipped");

        // 倒れた人・気絶した人は灰色で示す。
        private static readonly Color DeadPlayerColor = new Color(0.75f, 0.75f, 0.75f);
        /// <summary>
        /// Used whenever the head colour cannot be read.
        /// </summary>
        private static readonly Color FallbackPlayerColor = Color.cyan;

        /// <summary>
        /// Only adding and removing markers waits for this interval; colour, position and
        /// visibility change every tick.
        /// </summary>
        private const float ScanIntervalSeconds = 0.5f;

        /// <summary>
        /// Side and pixels-per-unit of the generated sprite, giving a one-unit square before
        /// scaling.
        /// </summary>
        private const int ArrowSize = 32;

        private readonly List<PlayerAvatar> _stalePlayers = new List<PlayerAvatar>();
        private Transform _boundOverlay;
        private Sprite _sprite;
        private float _scanTimer;
        /// <summary>
        /// The caller's list, replaced on each Tick; markers hidden from the full map append to it,
        /// and this class never removes entries.
        /// </summary>
        private List<MinimapView.RendererOverride> _overrides;

        /// <summary>
        /// Reports whether GameDirector exists, player counts with and without the local player,
        /// marker and override counts, then one sample marker.
        /// </summary>
        internal void DescribeInto(StringBuilder sb)
        {
            sb.AppendLine("--- Entity Markers ---");

            var players = GameDirector.instance != null ? GameDirector.instance.PlayerList : null;
            sb.AppendLine("GameDirector    : " + (GameDirector.instance != null ? "あり" : "なし"));
            sb.AppendLine("プレイヤー総数  : " + (players != null ? players.Count.ToString() : "取得不可") + "（自分を含む）");
            if (players != null)
            {
                var others = 0;
                foreach (var pl in players)
                    if (pl != null && pl != PlayerAvatar.instance) others++;
                sb.AppendLine($"自分以外        : {others}");
            }

            sb.AppendLine($"作成済みマーカー: 味方={_players.Count}");
            sb.AppendLine("差し替え登録数  : " + (_overrides != null ? _overrides.Count.ToString() : "未設定"));
            DescribeFirstMarker(sb, "味方", _players.Values);
        }

        /// <summary>
        /// Prints only the first marker that has both an object and a renderer; if none qualifies,
        /// a no-marker line is written.
        /// </summary>
        private static void DescribeFirstMarker(StringBuilder sb, string label, IEnumerable<Marker> markers)
        {
            foreach (var m in markers)
            {
                if (m?.Object == null || m.Renderer == null) continue;
                sb.AppendLine($"  [{label}] active={m.Object.activeSelf} renderer={m.Renderer.enabled} "
                    + "sprite=" + (m.Renderer.sprite != null ? m.Renderer.sprite.name : "なし") + " "
                    + $"color={m.Renderer.color} layer={m.Object.layer}");
                sb.AppendLine($"           pos={m.Object.transform.position} scale={m.Object.transform.localScale}");
                return;
            }

            sb.AppendLine("  [" + label + "] マーカーなし");
        }

        internal void Tick(float deltaTime, bool showPlayers, bool playersOnFullMap, float scale, List<MinimapView.RendererOverride> overrides)
        {
            _overrides = overrides;

            var map = Map.Instance;
            // Without a map, its template object or its overlay, all markers are destroyed each
            // frame.
            if (map == null || map.CustomObject == null || map.OverLayerParent == null) { Clear(); return; }

            // 地図を作り直したらマーカーも作り直す。
            if (_boundOverlay != map.OverLayerParent)
            {
                Clear();
                _boundOverlay = map.OverLayerParent;
            }

            // Turning players off destroys their markers at once instead of at the next scan.
            if (!showPlayers) ClearPlayers();

            // The timer keeps running while players are hidden, so turning them back on scans
            // within half a second.
            _scanTimer -= deltaTime;
            if (_scanTimer <= 0f)
            {
                _scanTimer = ScanIntervalSeconds;
                if (showPlayers) ScanPlayers(map);
            }

            // Placement and colour come first, then the renderer visibility decision, both on
            // every tick.
            UpdatePlayers(map, scale);
            RefreshRendererList(playersOnFullMap);
        }

        internal void Clear()
        {
            // Besides destroying markers, Clear forgets the overlay, so the next Tick binds to the
            // current one again.
            foreach (var v in _players.Values) Destroy(v);
            _players.Clear();
            _boundOverlay = null;
        }

        private void ClearPlayers()
        {
            // Returns at once when nothing is tracked, the usual case while players stay hidden.
            if (_players.Count == 0) return;
            foreach (var v in _players.Values) Destroy(v);
            _players.Clear();
        }

        private static void Destroy(Marker marker)
        {
            if (marker?.Object != null) Object.Destroy(marker.Object);
        }

        private void ScanPlayers(Map map)
        {
            var players = GameDirector.instance != null ? GameDirector.instance.PlayerList : null;
            if (players == null) return;

            foreach (var avatar in players)
            {
                // Null entries, the local player and tracked avatars are skipped; a failed Create
                // leaves the avatar untracked, so the next scan retries.
                if (avatar == null || avatar == PlayerAvatar.instance || _players.ContainsKey(avatar)) continue;
                var marker = Create(map, "Player");
                if (marker != null) _players[avatar] = marker;
            }

            _stalePlayers.Clear();
            foreach (var kv in _players)
                if (kv.Key == null || !players.Contains(kv.Key)) _stalePlayers.Add(kv.Key);
            foreach (var key in _stalePlayers)
                if (_players.TryGetValue(key, out var marker))
                {
                    Destroy(marker);
                    _players.Remove(key);
                }
        }

        private void UpdatePlayers(Map map, float scale)
        {
            foreach (var kv in _players)
            {
                var avatar = kv.Key;
                var marker = kv.Value;
                // Entries whose avatar or marker object is gone are skipped here and left to
                // ScanPlayers.
                if (avatar == null || marker.Object == null) continue;

                var dead = IsDisabled(avatar);
                // The head colour is read anew each tick, so cosmetic changes show on the next
                // frame.
                marker.Renderer.color = dead ? DeadPlayerColor : ResolvePlayerColor(avatar);

                // 倒れた人もマーカーは出す。
                Place(map, marker, avatar.transform, true, scale);
            }
        }

        private static void Place(Map map, Marker marker, Transform target, bool visible, float scale)
        {
            // SetActive is called only when the state differs; a null target leaves the marker
            // active but unmoved.
            if (marker.Object.activeSelf != visible) marker.Object.SetActive(visible);
            if (!visible || target == null) return;

            // Map.CustomPositionSet sets the marker transform from the player's transform.
            map.CustomPositionSet(marker.Object.transform, target);

            // The scale is uniform, so with the one-unit sprite a scale of 0.5 gives a half-unit
            // dot.
            var scaleVector = Vector3.one * scale;
            if (marker.Object.transform.localScale != scaleVector)
                marker.Object.transform.localScale = scaleVector;
        }

        private void RefreshRendererList(bool playersOnFullMap)
        {
            foreach (var marker in _players.Values) RegisterRenderer(marker, playersOnFullMap);
        }

        private void RegisterRenderer(Marker marker, bool showOnFullMap)
        {
            if (marker.Renderer == null) return;

            // On the full map the renderer stays on; otherwise it is switched off here and added
            // to the caller's override list with the flag true.
            if (showOnFullMap)
            {
                marker.Renderer.enabled = true;
                return;
            }

            marker.Renderer.enabled = false;
            _overrides?.Add(new MinimapView.RendererOverride(marker.Renderer, true));
        }

        /// <summary>
        /// Instantiate copies the template with its components and layer, parented under the
        /// overlay.
        /// </summary>
        private Marker Create(Map map, string kind)
        {
            // 既存のCustomObjectを複製する。
            var go = Object.Instantiate(map.CustomObject, map.OverLayerParent);
            go.name = "RepoMapFix " + kind + " Marker";

            var entity = go.GetComponent<MapCustomEntity>();
            var renderer = entity != null ? entity.spriteRenderer : go.GetComponentInChildren<SpriteRenderer>();
            // A clone without any SpriteRenderer is destroyed and null is returned, so ScanPlayers
            // retries later.
            if (renderer == null) { Object.Destroy(go); return null; }

            // The template's own sprite is kept if it has one; the generated dot is only a
            // fallback.
            if (renderer.sprite == null) renderer.sprite = GetSprite();

            // The clone's MapCustomEntity component is destroyed, and the Marker keeps the
            // renderer reference taken above.
            if (entity != null) Object.Destroy(entity);

            return new Marker { Object = go, Renderer = renderer };
        }

        private Sprite GetSprite()
        {
            if (_sprite != null) return _sprite;

            var texture = new Texture2D(ArrowSize, ArrowSize, TextureFormat.RGBA32, false) { name = "RepoMapFix Marker" };
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;

            var clear = new Color32(255, 255, 255, 0);
            var white = new Color32(255, 255, 255, 255);
            // The centre lies between pixels at 15.5, 15.5, and radius 15 fills a disc: pixel (1,
            // 15) is 14.5 away and white, pixel (0, 15) is 15.5 away and clear, as are the
            // corners.
            var center = new Vector2((ArrowSize - 1) / 2f, (ArrowSize - 1) / 2f);
            const float radius = 15f;

            var pixels = new Color32[ArrowSize * ArrowSize];
            for (var v = 0; v < ArrowSize; v++)
            for (var u = 0; u < ArrowSize; u++)
                pixels[v * ArrowSize + u] = Vector2.Distance(new Vector2(u, v), center) <= radius ? white : clear;

            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            _sprite = Sprite.Create(texture, new Rect(0f, 0f, ArrowSize, ArrowSize), new Vector2(0.5f, 0.5f), ArrowSize);
            _sprite.name = "RepoMapFix Marker";
            return _sprite;
        }

        private static bool IsDisabled(PlayerAvatar player)
        {
            // True only when the reflected field exists, holds a bool and that bool is true.
            return PlayerDisabledField != null && PlayerDisabledField.GetValue(player) is bool disabled && disabled;
        }

        private static Color ResolvePlayerColor(PlayerAvatar player)
        {
            // Any missing step along the path returns cyan instead of throwing.
            if (ColorsEquippedField == null || player.playerCosmetics == null
                || MetaManager.instance == null || MetaManager.instance.colors == null)
                return FallbackPlayerColor;

            if (!(ColorsEquippedField.GetValue(player.playerCosmetics) is int[] equipped)
                || equipped.Length <= HeadColorSlot)
                return FallbackPlayerColor;

            // For example, with equipped[5] = 3 and at least four palette entries, entry 3's
            // colour is used; a negative or too large index falls back.
            var index = equipped[HeadColorSlot];
            if (index < 0 || index >= MetaManager.instance.colors.Count
                || MetaManager.instance.colors[index] == null)
                return FallbackPlayerColor;

            var color = MetaManager.instance.colors[index].color;
            // Alpha is forced to 1, so the marker is opaque whatever the palette entry stores.
            color.a = 1f;
            return color;
        }

        /// <summary>
        /// Pairs the marker GameObject with the SpriteRenderer chosen in Create, which may sit on a
        /// child.
        /// </summary>
        private sealed class Marker
        {
            internal GameObject Object;
            internal SpriteRenderer Renderer;
        }
    }
}
