/*
 * Draws a flat sprite marker on the map overlay for every wall whose type is a doorway, a window
 * or another opening, sized by type. Tick runs each frame. It drops all markers when the feature
 * is off, the map is missing or the overlay parent changes. It waits until level generation
 * finishes plus a settle delay, then calls Scan every few seconds to add markers for new walls and
 * discard stale ones. Apply then sets each marker's scale from its stored width and its colour
 * from the palette on every tick.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RepoMapFix
{
    // ドア・開口部の 2D マーカー。
    internal sealed class DoorMarkers
    {
        /// <summary>
        /// _timer starts at 0, so the first FindObjectsByType scan runs on the first tick after
        /// settling; later scans follow at this interval.
        /// </summary>
        private const float ScanIntervalSeconds = 2f;

        /// <summary>
        /// Wait after LevelGenerator reports Generated before the first scan; the count restarts
        /// whenever generation is unfinished or Clear runs.
        /// </summary>
        private const float SettleSeconds = 3f;

        /// <summary>
        /// Texture side in pixels and also the sprite's pixels-per-unit, so the sprite is one unit
        /// square before scaling.
        /// </summary>
        private const int DoorSize = 64;
        /// <summary>
        /// Rows whose normalized distance from the middle is below RectHalf - EdgeWidth are opaque,
        /// and alpha fades to zero at RectHalf.
        /// </summary>
        private const float RectHalf = 0.22f;
        private const float EdgeWidth = 0.03f;

        /// <summary>
        /// One marker per wall; Scan skips walls already present as keys, so a wall is never marked
        /// twice.
        /// </summary>
        private readonly Dictionary<DirtFinderMapWall, GameObject> _markers = new Dictionary<DirtFinderMapWall, GameObject>();

        // 削除を挟むため部分イテレーション回避に一旦ためる。
        private readonly List<DirtFinderMapWall> _stale = new List<DirtFinderMapWall>();
        /// <summary>
        /// Overlay parent the current markers belong to; if Map reports a different parent, every
        /// marker is dropped.
        /// </summary>
        private Transform _boundOverlay;
        private Sprite _sprite;
        private float _timer;
        private float _settle;
        private const float Thickness = 0.5f;

        internal int Count => _markers.Count;

        internal void Tick(float deltaTime, bool enabled, PaletteColor colorChoice)
        {
            var map = Map.Instance;
            // While disabled or without a map, markers are destroyed every frame, and Clear also
            // restarts the settle wait.
            if (!enabled || map == null || map.OverLayerParent == null) { Clear(); return; }

            if (_boundOverlay != map.OverLayerParent) { Clear(); _boundOverlay = map.OverLayerParent; }

            if (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
            {
                // Markers appear only after SettleSeconds of uninterrupted generated state.
                _settle = 0f;
                return;
            }

            if (_settle < SettleSeconds) { _settle += deltaTime; return; }

            _timer -= deltaTime;
            if (_timer <= 0f) { _timer = ScanIntervalSeconds; Scan(map); }
            // Scale and colour are applied every tick, not only after a scan, so a palette change
            // shows at once.
            Apply(colorChoice);
        }

        internal void Clear()
        {
            foreach (var kv in _markers)
                if (kv.Value != null) Object.Destroy(kv.Value);
            _markers.Clear();
            _boundOverlay = null;
            _settle = 0f;
        }

        private void Scan(Map map)
        {
            // A wall whose Create returned null is not stored, so the next scan tries it again.
            foreach (var wall in Object.FindObjectsByType<DirtFinderMapWall>(FindObjectsSortMode.None))
            {
                if (wall == null || _markers.ContainsKey(wall)) continue;
                if (!TryGetDoorWidth(wall.Type, out var width)) continue;

                var marker = Create(map, wall, width);
                if (marker != null) _markers[wall] = marker;
            }

            _stale.Clear();
            foreach (var kv in _markers)
                if (kv.Key == null || kv.Value == null) _stale.Add(kv.Key);
            foreach (var key in _stale)
            {
                // A key that was destroyed on the Unity side compares as null, but the lookup
                // still finds its entry, so its marker is destroyed with it.
                if (_markers.TryGetValue(key, out var obj) && obj != null) Object.Destroy(obj);
                _markers.Remove(key);
            }
        }

        private static bool TryGetDoorWidth(DirtFinderMapWall.WallType type, out float width)
        {
            // The width becomes the marker's X scale in Apply: Window gives 2, the wood and metal
            // doorways 0.5 and the other listed types 1; any other type gets no marker.
            switch (type)
            {
                case DirtFinderMapWall.WallType.Window: width = 2; return true;

                case DirtFinderMapWall.WallType.DoorwayWood:
                case DirtFinderMapWall.WallType.DoorwayMetal: width = 0.5f; return true;

                case DirtFinderMapWall.WallType.Countryside:
                case DirtFinderMapWall.WallType.WindowSmall:
                case DirtFinderMapWall.WallType.WindowBroken:
                case DirtFinderMapWall.WallType.DoorwayStone:
                case DirtFinderMapWall.WallType.MineShaftEntrance: width = 1; return true;
                default: width = 0; return false;
            }
        }

        private void Apply(PaletteColor colorChoice)
        {
            var resolved = MapPalette.TryResolve(colorChoice, out var color);
            foreach (var kv in _markers)
            {
                var marker = kv.Value;
                if (marker == null) continue;
                var holder = marker.GetComponent<DoorMarkerWidth>();
                // The width comes from the component written in Create; without it the marker is
                // one unit wide.
                var width = holder != null ? holder.Width : 1f;

                // With the one-unit sprite, a DoorwayWood marker becomes 0.5 by 0.5 units, and
                // only its opaque middle band shows.
                var scale = new Vector3(width, Thickness, 1f);
                if (marker.transform.localScale != scale) marker.transform.localScale = scale;

                var renderer = marker.GetComponent<SpriteRenderer>();
                // If the palette choice does not resolve, marker colours stay as they are;
                // otherwise only differing colours are written.
                if (renderer != null && resolved && renderer.color != color) renderer.color = color;
            }
        }

        /// <summary>
        /// Keeps the door width on the marker GameObject so Apply can read it back each tick.
        /// </summary>
        private sealed class DoorMarkerWidth : MonoBehaviour
        {
            internal float Width = 1f;
        }

        private GameObject Create(Map map, DirtFinderMapWall wall, float width)
        {
            var layer = map.GetLayerParent(wall.transform.position.y);
            // Without a layer parent for this height no marker is made, and Scan tries again
            // later.
            if (layer == null) return null;

            var go = new GameObject("RepoMapFix Door Marker");
            go.transform.SetParent(layer.transform, false);
            go.layer = layer.gameObject.layer;
            var holder = go.AddComponent<DoorMarkerWidth>();
            holder.Width = width;

            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = GetSprite();
            sr.sortingOrder = 60;

            // The position is the wall's world position times map.Scale, plus the layer parent's
            // position and Map.GetLayerPosition for that layer.
            go.transform.position = wall.transform.position * map.Scale + layer.transform.position + map.GetLayerPosition(layer.layer);
            // The 90-degree X tilt lays the sprite flat, and the wall's Y rotation turns the band
            // along the wall.
            go.transform.rotation = Quaternion.Euler(90f, wall.transform.eulerAngles.y, 0f);
            return go;
        }

        private Sprite GetSprite()
        {
            // One sprite is built on first use and shared by every marker of this instance.
            if (_sprite != null) return _sprite;

            var texture = new Texture2D(DoorSize, DoorSize, TextureFormat.RGBA32, false) { name = "RepoMapFix Door" };
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;

            var pixels = new Color32[DoorSize * DoorSize];
            for (var y = 0; y < DoorSize; y++)
            {
                for (var x = 0; x < DoorSize; x++)
                {
                    // Alpha depends only on the row, so the texture is a horizontal band: for y =
                    // 25, depth is about 0.203 and alpha about 0.56, rows 26 to 37 are fully
                    // opaque and row 24 is clear.
                    var depth = Mathf.Abs(((y + 0.5f) / DoorSize) - 0.5f) * 2f;
                    var alpha = Mathf.Clamp01((RectHalf - depth) / EdgeWidth);
                    pixels[y * DoorSize + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
                }
            }

            texture.SetPixels32(pixels);
            // Apply(false, true) uploads without mipmaps and makes the texture no longer readable
            // from script.
            texture.Apply(false, true);
            _sprite = Sprite.Create(texture, new Rect(0f, 0f, DoorSize, DoorSize), new Vector2(0.5f, 0.5f), DoorSize);
            _sprite.name = "RepoMapFix Door";
            return _sprite;
        }
    }
}
