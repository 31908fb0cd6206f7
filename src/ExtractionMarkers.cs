/*
 * Puts a marker on the map overlay for each extraction point whose module has been discovered, and
 * colours it by the point's state. Tick is the only entry point. It clears everything when
 * disabled or when the overlay object changes, then waits for level generation to finish plus a
 * settle delay. After that it scans about once per second to create or prune markers, and it
 * restyles every marker each tick. Markers are child objects under the overlay, built from two
 * sprites that each instance generates once and caches. The point's state is read by reflection,
 * and Active is the fallback when it cannot be read.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RepoMapFix
{
    /// <summary>
    /// 納品場所に、状態に応じた色で印を付ける。
    /// </summary>
    /// <remarks>
    /// 印は地図のオーバーレイへ置き、位置はワールド座標に地図の縮尺を掛けて求める。
    /// <para>
    /// 納品場所の発見状況は、納品場所が属するモジュールが地図の未発見の一覧に残っているかで判断する。
    /// </para>
    /// <para>
    /// 生成が済んでから一定時間待ってから評定を始める。
    /// </para>
    /// </remarks>
    internal sealed class ExtractionMarkers
    {
        // 生成の完了後に待つ時間。
        private const float SettleSeconds = 3f;

        // 波紋の輪は2つ持ち、呼吸の位相だけをずらして時間差で広がるようにする。
        private const int RippleCount = 2;
        /// <summary>
        /// Length of one ripple's growth from the icon's size to its full size; with two rings
        /// offset by half a cycle, a new ring starts every second.
        /// </summary>
        private const float RippleSeconds = 2f;

        /// <summary>
        /// Root owns the icon and ripple objects as children, so destroying Root is the only
        /// cleanup a marker needs.
        /// </summary>
        private sealed class Marker
        {
            internal GameObject Root;
            internal SpriteRenderer Icon;
            internal readonly SpriteRenderer[] Ripples = new SpriteRenderer[RippleCount];
        }

        /// <summary>
        /// Keyed by extraction point, so each point gets at most one marker; Scan skips keys
        /// already present.
        /// </summary>
        private readonly Dictionary<ExtractionPoint, Marker> _markers =
            new Dictionary<ExtractionPoint, Marker>();
        /// <summary>
        /// Scratch list reused between scans so that dead entries are removed after enumerating
        /// _markers, not during it.
        /// </summary>
        private readonly List<ExtractionPoint> _stale = new List<ExtractionPoint>();

        /// <summary>
        /// The overlay that the current markers are parented to; a different reference from the map
        /// means they must all be rebuilt.
        /// </summary>
        private Transform _boundOverlay;
        private Sprite _sprite;
        private Sprite _ringSprite;
        /// <summary>
        /// Starts at zero, so the first tick after settling scans immediately; afterwards it is
        /// reset to one second.
        /// </summary>
        private float _scanTimer;
        /// <summary>
        /// Seconds since generation was seen complete; Clear and any ungenerated tick reset it to
        /// zero.
        /// </summary>
        private float _settle;

        /// <summary>波紋の呼吸の基準時刻。生成をまたいで連続して送る。</summary>
        private float _time;

        /// <summary>
        /// Counts dictionary entries, which can include markers whose objects are destroyed until
        /// the next scan prunes them.
        /// </summary>
        internal int Count => _markers.Count;

        /// <remarks>
        /// 色は <see cref="MapPalette"/> から、納品場所の状態ごとに選んだものを用いる。
        /// </remarks>
        internal void Tick(float deltaTime, bool enabled, float scale,
            PaletteColor inactiveChoice, PaletteColor activeChoice, PaletteColor usedChoice,
            bool rippleEnabled, float rippleScale)
        {
            // Each tick: validate the map, rebind the overlay if needed, wait for generation and
            // settling, scan on the timer, then restyle.
            Map map = Map.Instance;
            if (!enabled || map == null || map.OverLayerParent == null)
            {
                Clear();
                return;
            }

            // Clear also resets _boundOverlay to null, so the new overlay is stored after
            // clearing, not before.
            if (_boundOverlay != map.OverLayerParent)
            {
                Clear();
                _boundOverlay = map.OverLayerParent;
            }

            // 生成の前の内容に、後から付けた印が残ることを避ける。
            if (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
            {
                // Each new generation therefore waits the full SettleSeconds again before any
                // marker appears.
                _settle = 0f;
                return;
            }
            // At 60 fps this takes about 180 ticks; the tick that crosses the limit still returns,
            // so the first scan runs on the following tick.
            if (_settle < SettleSeconds)
            {
                _settle += deltaTime;
                return;
            }

            // _time advances only once settled and Clear does not reset it, so the ripple phase
            // continues through rebuilds.
            _time += deltaTime;
            _scanTimer -= deltaTime;
            if (_scanTimer <= 0f)
            {
                // Scanning searches the whole scene, so it runs once a second, while Apply runs
                // every tick.
                _scanTimer = 1f;
                Scan(map);
            }

            Apply(scale, inactiveChoice, activeChoice, usedChoice, rippleEnabled, rippleScale);
        }

        internal void Clear()
        {
            foreach (Marker marker in _markers.Values)
            {
                if (marker.Root != null)
                {
                    Object.Destroy(marker.Root);
                }
            }
            _markers.Clear();
            _boundOverlay = null;
            _settle = 0f;
        }

        private void Scan(Map map)
        {
            // FindObjectsByType without the include-inactive option returns only active extraction
            // points.
            foreach (ExtractionPoint point in Object.FindObjectsByType<ExtractionPoint>(
                FindObjectsSortMode.None))
            {
                // Unity's null check also catches destroyed objects; existing keys already have a
                // marker.
                if (point == null || _markers.ContainsKey(point))
                {
                    continue;
                }
                // Points in undiscovered modules are skipped now and checked again on every later
                // scan, so a marker shows up within about a second of discovery.
                if (!IsDiscovered(map, point))
                {
                    continue;
                }
                // The position is read once at creation; a marker is not moved afterwards.
                _markers[point] = Create(map, point.transform.position);
            }

            // 生成し直しや撤去済みの物があるため、棚卸しをする。
            _stale.Clear();
            // Unity's equality makes a destroyed ExtractionPoint compare equal to null, so markers
            // for removed points are collected here, as are markers whose root was destroyed
            // elsewhere.
            foreach (KeyValuePair<ExtractionPoint, Marker> entry in _markers)
            {
                if (entry.Key == null || entry.Value.Root == null)
                {
                    _stale.Add(entry.Key);
                }
            }
            foreach (ExtractionPoint point in _stale)
            {
                // The root is destroyed only if it still exists; the entry is removed either way.
                if (_markers.TryGetValue(point, out Marker marker) && marker.Root != null)
                {
                    Object.Destroy(marker.Root);
                }
                _markers.Remove(point);
            }
        }

        /// <summary>
        /// 納品場所が属するモジュールが地図の一覧に無いことを発見済みとする。
        /// </summary>
        private static bool IsDiscovered(Map map, ExtractionPoint point)
        {
            // Points with no Module parent, or a map with no module list, count as discovered and
            // get a marker at once.
            Module module = point.GetComponentInParent<Module>();
            if (module == null || map.MapModules == null)
            {
                return true;
            }

            // A module still present in MapModules counts as undiscovered; for example, a point in
            // a module listed there returns false until that entry is gone.
            foreach (MapModule listed in map.MapModules)
            {
                if (listed != null && listed.module == module)
                {
                    return false;
                }
            }
            return true;
        }

        private void Apply(float scale, PaletteColor inactiveChoice, PaletteColor activeChoice,
            PaletteColor usedChoice, bool rippleEnabled, float rippleScale)
        {
            // The icon gets the configured scale on all axes; ripples compute their own scale in
            // ApplyRipples.
            Vector3 baseScale = Vector3.one * scale;

            foreach (KeyValuePair<ExtractionPoint, Marker> entry in _markers)
            {
                ExtractionPoint point = entry.Key;
                Marker marker = entry.Value;
                if (point == null || marker.Root == null || marker.Icon == null)
                {
                    continue;
                }

                // 印の大きさを設定の倍率に合わせる。
                if (marker.Icon.transform.localScale != baseScale)
                {
                    marker.Icon.transform.localScale = baseScale;
                }

                ExtractionPoint.State state = ResolveState(point);
                // If the palette choice does not resolve, the icon keeps its current colour, which
                // is a new SpriteRenderer's default white until a colour is set.
                bool hasColor = MapPalette.TryResolve(
                    ResolveChoice(state, inactiveChoice, activeChoice, usedChoice), out Color color);
                if (hasColor && marker.Icon.color != color)
                {
                    marker.Icon.color = color;
                }

                // 波紋は実際に起動している場所にのみ出す。
                bool showRipple = rippleEnabled && state == ExtractionPoint.State.Active;
                // Ripples take the icon's colour when it resolved, and white otherwise.
                ApplyRipples(marker, showRipple, scale, rippleScale, hasColor ? color : Color.white);
            }
        }

        private void ApplyRipples(Marker marker, bool show, float baseScale, float rippleScale, Color color)
        {
            for (int i = 0; i < marker.Ripples.Length; i++)
            {
                SpriteRenderer ripple = marker.Ripples[i];
                if (ripple == null)
                {
                    continue;
                }
                if (ripple.enabled != show)
                {
                    ripple.enabled = show;
                }
                if (!show)
                {
                    continue;
                }

                // For example, _time 2.5 gives ring 0 phase Repeat(1.25, 1) = 0.25 and ring 1
                // phase Repeat(1.75, 1) = 0.75, so the two rings are half a cycle apart.
                float phase = Mathf.Repeat(_time / RippleSeconds + (float)i / marker.Ripples.Length, 1f);
                // Opacity falls linearly from 0.55 at the start to zero as the ring reaches full
                // size; phases 0.25 and 0.75 give 0.4125 and 0.1375.
                float alpha = (1f - phase) * 0.55f;
                // With scale 1 and rippleScale 3, phases 0.25 and 0.75 give sizes 1.5 and 2.5;
                // rings are siblings of the icon, so the icon's scale does not multiply them.
                float size = Mathf.Lerp(baseScale, baseScale * rippleScale, phase);
                ripple.transform.localScale = Vector3.one * size;

                Color rippleColor = color;
                rippleColor.a = alpha;
                ripple.color = rippleColor;
            }
        }

        private static ExtractionPoint.State ResolveState(ExtractionPoint point)
        {
            // The field is looked up once. If it is missing, every point reads as Active and a
            // single warning is logged for the whole process.
            FieldInfo field = StateField;
            if (field == null)
            {
                if (!_missingStateFieldWarned)
                {
                    _missingStateFieldWarned = true;
                    Plugin.Log?.LogWarning(
                        "納品場所の状態を読み取れません（currentStateが見つかりません）。" +
                        "ゲームの更新で内部の作りが変わった可能性があります。" +
                        "全ての納品場所が起動中として表示されます。");
                }
                return ExtractionPoint.State.Active;
            }
            // A value of any other type, including null, also falls back to Active.
            return field.GetValue(point) is ExtractionPoint.State state
                ? state
                : ExtractionPoint.State.Active;
        }

        private static PaletteColor ResolveChoice(ExtractionPoint.State state,
            PaletteColor inactiveChoice, PaletteColor activeChoice, PaletteColor usedChoice)
        {
            // Idle and Complete get their own colours; every other state, Active included, uses
            // activeChoice.
            switch (state)
            {
                case ExtractionPoint.State.Idle: return inactiveChoice;
                case ExtractionPoint.State.Complete: return usedChoice;
                default: return activeChoice;
            }
        }

        /// <summary>
        /// Resolved once when the class is initialised; it is null if ExtractionPoint has no field
        /// of that name.
        /// </summary>
        private static readonly FieldInfo StateField = AccessTools.Field(typeof(ExtractionPoint), "currentState");

        /// <summary>
        /// Static, so the warning is shared by all instances and logged only once.
        /// </summary>
        private static bool _missingStateFieldWarned;

        private Marker Create(Map map, Vector3 worldPosition)
        {
            // Passing false to SetParent keeps the new object's local values, and the position is
            // then set explicitly.
            GameObject root = new GameObject("RepoMapFix Extraction Marker");
            root.transform.SetParent(map.OverLayerParent, false);
            root.layer = map.OverLayerParent.gameObject.layer;

            // オーバーレイの高さに揃え、下向きに置く。
            root.transform.position = worldPosition * map.Scale + map.OverLayerParent.position;
            root.transform.localPosition = new Vector3(
                root.transform.localPosition.x, 0f, root.transform.localPosition.z);
            // A 90-degree turn about X lays the sprite flat in the horizontal plane.
            root.transform.rotation = Quaternion.Euler(90f, 0f, 0f);

            Marker marker = new Marker { Root = root };

            // 輪は印より低い描画順に置き、印を輪の上に出す。
            for (int i = 0; i < marker.Ripples.Length; i++)
            {
                // New objects start on the default layer, so each child copies the root's layer to
                // be drawn together with the overlay.
                GameObject child = new GameObject($"Ripple {i + 1}") { layer = root.layer };
                child.transform.SetParent(root.transform, false);
                SpriteRenderer ripple = child.AddComponent<SpriteRenderer>();
                ripple.sprite = GetRingSprite();
                ripple.sortingOrder = 94;
                // Rings start hidden; ApplyRipples turns them on only for active points with
                // ripples enabled.
                ripple.enabled = false;
                marker.Ripples[i] = ripple;
            }

            GameObject iconObject = new GameObject("Icon") { layer = root.layer };
            iconObject.transform.SetParent(root.transform, false);
            SpriteRenderer icon = iconObject.AddComponent<SpriteRenderer>();
            // Every marker shares one icon sprite and one ring sprite; colour comes from each
            // renderer.
            icon.sprite = GetSprite();

            icon.sortingOrder = 95;
            marker.Icon = icon;
            return marker;
        }

        private Sprite GetSprite()
        {
            if (_sprite != null)
            {
                return _sprite;
            }

            // The icon is a filled square with a soft edge: alpha is full where the normalised
            // Chebyshev distance is at most 0.84 and drops to zero at 0.92. Edge pixel x=0 gives
            // distance 0.969 and alpha 0, while x=1 gives 0.906 and alpha about 0.17.
            const int size = 32;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = "RepoMapFix Extraction",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
            };

            // 色は SpriteRenderer の側で付ける。
            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = Mathf.Abs((x + 0.5f) / size - 0.5f) * 2f;
                    float dy = Mathf.Abs((y + 0.5f) / size - 0.5f) * 2f;
                    float distance = Mathf.Max(dx, dy);
                    float alpha = Mathf.Clamp01((0.92f - distance) / 0.08f);
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
                }
            }
            texture.SetPixels32(pixels);
            // Apply(false, true) uploads without mipmaps and drops the CPU-side copy, so the
            // pixels cannot be edited afterwards.
            texture.Apply(false, true);

            // Setting pixels per unit equal to the size makes the sprite one world unit across
            // before scaling.
            _sprite = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), size);
            _sprite.name = "RepoMapFix Extraction";
            return _sprite;
        }

        /// <summary>
        /// 波紋に用いる輪の印の板を返す。
        /// </summary>
        private Sprite GetRingSprite()
        {
            if (_ringSprite != null)
            {
                return _ringSprite;
            }

            const int size = 64;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = "RepoMapFix Extraction Ripple",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
            };

            // A centre of 31.5 places it between the middle pixels, so the ring is symmetric
            // across the 64 pixel centres.
            Vector2 center = new Vector2(size / 2f - 0.5f, size / 2f - 0.5f);
            float half = size / 2f;
            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Distance is normalised by the half-width, so 1 is the sprite's edge; a pixel
                    // at 0.925 gets ring 0.5 and alpha about 127, and one at 0.7 or below gets
                    // alpha 0.
                    float distance = Vector2.Distance(new Vector2(x, y), center) / half;

                    // 輪の線は半径の0.85倍を中心に置き、外周より外は描かない。
                    float ring = 1f - Mathf.Abs(distance - 0.85f) / 0.15f;
                    float alpha = distance > 1f ? 0f : Mathf.Clamp01(ring);
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply(false, true);

            // At 64 pixels per unit the ring is also one world unit across, the same as the icon
            // at equal scale.
            _ringSprite = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), size);
            _ringSprite.name = "RepoMapFix Extraction Ripple";
            return _ringSprite;
        }
    }
}
