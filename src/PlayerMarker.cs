/*
 * Draws a tinted glow and two expanding rings around the player's map graphic and recolors that
 * graphic, all driven by Tick once per frame. Tick looks up the current graphic, rebinds to it
 * when it changes, applies the full-map settings directly to the renderers, and appends an entry
 * to the caller's override lists wherever the minimap settings differ. The bound graphic, its
 * renderer, its original color, the child renderers and the running time persist between Tick
 * calls. Clear restores the graphic's color and destroys the child objects. The generated sprites
 * are built once per instance and reused after rebinding.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RepoMapFix
{
    internal sealed class PlayerMarker
    {
        /// <summary>
        /// The rings are spaced evenly in phase, so with two of them one ring starts as the other
        /// reaches half its cycle.
        /// </summary>
        private const int RippleCount = 2;
        private const float RippleSeconds = 2f;
        private const float RippleStartScale = 0.6f;

        private Transform _boundGraphic;
        private SpriteRenderer _graphicRenderer;
        /// <summary>
        /// Holds the graphic's color from before the first recolor, so Clear can restore it and an
        /// unresolved palette color falls back to it.
        /// </summary>
        private Color _originalColor;
        private SpriteRenderer _glow;
        private readonly List<SpriteRenderer> _ripples = new List<SpriteRenderer>();
        private Sprite _glowSprite;
        private Sprite _ringSprite;
        /// <summary>
        /// Accumulates delta time across rebinds and drives the ring animation. Clear does not
        /// reset it.
        /// </summary>
        private float _time;

        internal readonly struct Settings
        {
            internal readonly PaletteColor Color;
            internal readonly bool Glow;
            internal readonly bool Ripple;
            internal readonly float RippleScale;

            internal Settings(PaletteColor color, bool glow, bool ripple, float rippleScale)
            {
                Color = color;
                Glow = glow;
                Ripple = ripple;
                RippleScale = rippleScale;
            }
        }

        /// <summary>
        /// Settings left equal between minimap and full map produce no override entries. The lists
        /// are only appended to, never cleared here.
        /// </summary>
        internal void Tick(float deltaTime, Settings minimap, Settings fullMap, List<MinimapView.RendererOverride> rendererOverrides, List<MinimapView.ScaleOverride> scaleOverrides, List<MinimapView.ColorOverride> colorOverrides)
        {
            var graphic = Map.Instance != null ? Map.Instance.PlayerGraphicTransform : null;
            if (graphic == null)
                return;

            // The null check also catches a renderer that was destroyed while the same transform
            // stayed bound. If Bind finds no renderer, the next Tick tries again.
            if (_boundGraphic != graphic || _graphicRenderer == null)
            {
                Bind(graphic);
                if (_graphicRenderer == null)
                    return;
            }

            _time += deltaTime;
            // When TryResolve fails, the graphic keeps the color it had when bound.
            var fullMapColor = MapPalette.TryResolve(fullMap.Color, out var mapColor) ? mapColor : _originalColor;
            var minimapColor = MapPalette.TryResolve(minimap.Color, out var minimapMarkerColor) ? minimapMarkerColor : _originalColor;

            // The assignment is skipped when the color already matches.
            if (_graphicRenderer.color != fullMapColor)
                _graphicRenderer.color = fullMapColor;
            if (minimapColor != fullMapColor)
                colorOverrides.Add(new MinimapView.ColorOverride(_graphicRenderer, minimapColor));

            ApplyGlow(minimap, fullMap, minimapColor, fullMapColor, rendererOverrides, colorOverrides);
            ApplyRipples(minimap, fullMap, minimapColor, fullMapColor, rendererOverrides, scaleOverrides, colorOverrides);
        }

        private void ApplyGlow(Settings minimap, Settings fullMap, Color minimapColor, Color fullMapColor, List<MinimapView.RendererOverride> rendererOverrides, List<MinimapView.ColorOverride> colorOverrides)
        {
            if (_glow == null)
                return;

            // The glow is reset to 2.2 times the graphic's size every tick, so scale changes made
            // elsewhere last only until the next Tick.
            _glow.transform.localScale = Vector3.one * 2.2f;
            _glow.enabled = fullMap.Glow;
            _glow.color = WithGlowAlpha(fullMapColor);
            // The renderer state follows the full-map setting, and an entry is added only when the
            // minimap wants the opposite.
            if (minimap.Glow != fullMap.Glow)
                rendererOverrides.Add(new MinimapView.RendererOverride(_glow, minimap.Glow));
            if (minimap.Glow && minimapColor != fullMapColor)
                colorOverrides.Add(new MinimapView.ColorOverride(_glow, WithGlowAlpha(minimapColor)));
        }

        private void ApplyRipples(Settings minimap, Settings fullMap, Color minimapColor, Color fullMapColor, List<MinimapView.RendererOverride> rendererOverrides, List<MinimapView.ScaleOverride> scaleOverrides, List<MinimapView.ColorOverride> colorOverrides)
        {
            for (var i = 0; i < _ripples.Count; i++)
            {
                var ripple = _ripples[i];
                if (ripple == null)
                    continue;

                // With time 1 s: ring 0 has phase 0.5 and ring 1 has 0.5 + 0.5 = 1, which Repeat
                // wraps to 0.
                var phase = Mathf.Repeat(_time / RippleSeconds + (float)i / _ripples.Count, 1f);
                // Alpha fades linearly from 0.55 at phase 0 to 0 at phase 1, so a ring vanishes
                // just as it resets to its start size.
                var alpha = (1f - phase) * 0.55f;
                ripple.enabled = fullMap.Ripple;
                ripple.color = WithAlpha(fullMapColor, alpha);
                ripple.transform.localScale = RippleScale(phase, fullMap.RippleScale);
                if (minimap.Ripple != fullMap.Ripple)
                    rendererOverrides.Add(new MinimapView.RendererOverride(ripple, minimap.Ripple));
                if (minimap.Ripple)
                {
                    // Scale and color overrides are added only while the minimap shows the rings.
                    if (minimap.RippleScale != fullMap.RippleScale)
                        scaleOverrides.Add(new MinimapView.ScaleOverride(ripple.transform, RippleScale(phase, minimap.RippleScale)));
                    if (minimapColor != fullMapColor)
                        colorOverrides.Add(new MinimapView.ColorOverride(ripple, WithAlpha(minimapColor, alpha)));
                }
            }
        }

        /// <summary>
        /// Phase 0.5 with a max scale of 2 gives 0.6 + (2 − 0.6) × 0.5 = 1.3.
        /// </summary>
        private static Vector3 RippleScale(float phase, float maxScale)
        {
            return Vector3.one * Mathf.Lerp(RippleStartScale, maxScale, phase);
        }

        private static Color WithAlpha(Color color, float alpha)
        {
            color.a = alpha;
            return color;
        }

        private static Color WithGlowAlpha(Color color)
        {
            color.a = 0.35f;
            return color;
        }

        /// <summary>
        /// The cached sprites and the time are kept, so a later Bind reuses them.
        /// </summary>
        internal void Clear()
        {
            if (_graphicRenderer != null)
                _graphicRenderer.color = _originalColor;
            if (_glow != null)
                Object.Destroy(_glow.gameObject);
            foreach (var ripple in _ripples)
            {
                if (ripple != null)
                    Object.Destroy(ripple.gameObject);
            }
            _ripples.Clear();
            _glow = null;
            _graphicRenderer = null;
            _boundGraphic = null;
        }

        private void Bind(Transform graphic)
        {
            // Runs first so the previous graphic gets its color back and its child objects are
            // destroyed before new ones are created.
            Clear();
            _boundGraphic = graphic;
            _graphicRenderer = graphic.GetComponent<SpriteRenderer>() ?? graphic.GetComponentInChildren<SpriteRenderer>();
            if (_graphicRenderer == null)
                return;

            // The color is captured before any recolor, so it reflects the graphic's own color.
            _originalColor = _graphicRenderer.color;
            _glow = CreateSprite(graphic, "Minimap Player Glow", GetGlowSprite(), -2);
            for (var i = 0; i < RippleCount; i++)
                _ripples.Add(CreateSprite(graphic, $"Minimap Player Ripple {i + 1}", GetRingSprite(), -1));
        }

        /// <summary>
        /// The child copies the parent's layer, material and sorting layer so it renders alongside
        /// the graphic.
        /// </summary>
        private SpriteRenderer CreateSprite(Transform parent, string name, Sprite sprite, int sortingOffset)
        {
            var go = new GameObject(name) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;

            var renderer = go.AddComponent<SpriteRenderer>();
            renderer.sprite = sprite;
            renderer.sharedMaterial = _graphicRenderer.sharedMaterial;
            renderer.sortingLayerID = _graphicRenderer.sortingLayerID;
            // The glow uses offset −2 and the rings use −1, so both draw behind the graphic and
            // the rings draw over the glow.
            renderer.sortingOrder = _graphicRenderer.sortingOrder + sortingOffset;
            // The child stays hidden until ApplyGlow or ApplyRipples sets enabled from the
            // settings.
            renderer.enabled = false;
            return renderer;
        }

        private Sprite GetGlowSprite()
        {
            if (_glowSprite != null)
                return _glowSprite;

            _glowSprite = CreateRadialSprite("RepoMapFix Player Glow", 64, distance =>
            {
                // Squaring makes the falloff steeper: at half the radius alpha is 0.5² = 0.25.
                var alpha = Mathf.Clamp01(1f - distance);
                return alpha * alpha;
            });
            return _glowSprite;
        }

        private Sprite GetRingSprite()
        {
            if (_ringSprite != null)
                return _ringSprite;

            _ringSprite = CreateRadialSprite("RepoMapFix Player Ripple", 64, distance =>
            {
                // The ring is opaque at 0.85 of the radius and fades to zero 0.15 on either side,
                // at 0.7 and at 1.0.
                return Mathf.Clamp01(1f - Mathf.Abs(distance - 0.85f) / 0.15f);
            });
            return _ringSprite;
        }

        /// <summary>
        /// Builds a white texture whose alpha depends only on the distance from the center, so the
        /// sprite color set at runtime supplies the tint.
        /// </summary>
        private static Sprite CreateRadialSprite(string name, int size, System.Func<float, float> alphaAt)
        {
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = name,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
            };
            // For size 64 the center is 31.5, the middle between pixels 31 and 32, and the radius
            // is 32.
            var center = new Vector2((size - 1) * 0.5f, (size - 1) * 0.5f);
            var radius = size * 0.5f;
            var pixels = new Color32[size * size];
            for (var y = 0; y < size; y++)
            {
                for (var x = 0; x < size; x++)
                {
                    var normalized = Vector2.Distance(new Vector2(x, y), center) / radius;
                    // Pixels beyond the radius, such as the corners, stay fully transparent
                    // whatever alphaAt returns.
                    var alpha = normalized > 1f ? 0f : Mathf.Clamp01(alphaAt(normalized));
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
                }
            }

            texture.SetPixels32(pixels);
            // No mipmaps are built, and the CPU-side pixel copy is released, because the texture
            // is never written again.
            texture.Apply(false, true);
            // Setting pixels per unit equal to the size makes the sprite one world unit wide at
            // scale 1.
            var sprite = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), size);
            sprite.name = name;
            return sprite;
        }
    }
}
