/*
 * Recolours the map objects of extraction points for their inactive, active and used states. Once
 * a second while enabled, it first restores every colour it changed. It then finds all
 * ExtractionPoint objects and paints the renderers under each state's floors with the resolved
 * palette colour, recording each renderer's original colour and emission before the first change.
 * When disabled or without a map, Restore runs every frame to put the recorded colours back.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RepoMapFix
{
    // 脱出地点の地図上の色を塗り替え、無効時は元色へ戻す。
    internal sealed class ExtractionColors
    {
        /// <summary>
        /// _timer starts at 0, so the first enabled tick paints at once.
        /// </summary>
        private const float RefreshIntervalSeconds = 1f;

        /// <summary>
        /// If this reflected field is missing, Paint does nothing.
        /// </summary>
        private static readonly System.Reflection.FieldInfo MapObjectField =
            AccessTools.Field(typeof(DirtFinderMapFloor), "MapObject");

        /// <summary>
        /// Original colours, one entry per renderer, recorded before the first change in a pass.
        /// </summary>
        private readonly List<Painted> _painted = new List<Painted>();
        private float _timer;

        internal void Tick(float deltaTime, bool enabled, PaletteColor inactiveChoice, PaletteColor activeChoice, PaletteColor usedChoice)
        {
            if (!enabled || Map.Instance == null)
            {
                // Restore returns at once when nothing is recorded, so calling it every disabled
                // frame is cheap.
                Restore();
                return;
            }

            _timer -= deltaTime;
            if (_timer > 0f) return;
            _timer = RefreshIntervalSeconds;

            var paintInactive = MapPalette.TryResolve(inactiveChoice, out var inactive);
            var paintActive = MapPalette.TryResolve(activeChoice, out var active);
            var paintUsed = MapPalette.TryResolve(usedChoice, out var used);

            // Colours changed earlier are put back first, so a state whose choice no longer
            // resolves shows the game's own colour again; the others are painted anew below.
            Restore();

            // The lists are painted inactive, active, used; a renderer in more than one list ends
            // with the last colour, while its recorded original stays the first one.
            foreach (var point in Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None))
            {
                if (paintInactive) Paint(point.mapInactive, inactive);
                if (paintActive) Paint(point.mapActive, active);
                if (paintUsed) Paint(point.mapUsed, used);
            }
        }

        internal void Restore()
        {
            if (_painted.Count == 0) return;

            foreach (var entry in _painted)
            {
                if (entry.Renderer == null) continue;

                // Renderer.material gives this renderer its own material instance, so restoring
                // touches only painted renderers.
                var material = entry.Renderer.material;
                if (material == null) continue;

                if (material.HasProperty("_Color")) material.SetColor("_Color", entry.Color);
                // Emission is put back only when it was recorded.
                if (entry.HasEmission && material.HasProperty("_EmissionColor"))
                    material.SetColor("_EmissionColor", entry.Emission);
            }

            _painted.Clear();
        }

        private void Paint(DirtFinderMapFloor[] floors, Color color)
        {
            if (floors == null || MapObjectField == null) return;

            foreach (var floor in floors)
            {
                if (floor == null) continue;

                var target = MapObjectField.GetValue(floor) as MapObject;
                if (target == null) continue;

                foreach (var renderer in target.GetComponentsInChildren<Renderer>(true))
                {
                    var material = renderer.material;
                    if (material == null || !material.HasProperty("_Color")) continue;

                    // Remember runs before any change, so the stored colour is the one shown
                    // before painting.
                    Remember(renderer, material);

                    if (material.GetColor("_Color") != color) material.SetColor("_Color", color);
                    // Emission gets the same colour, so the glow matches the base colour.
                    if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", color);
                }
            }
        }

        private void Remember(Renderer renderer, Material material)
        {
            // A renderer already recorded keeps its first entry, so a second Paint in the same
            // pass cannot replace the original with a painted colour.
            foreach (var entry in _painted)
                if (entry.Renderer == renderer) return;

            var hasEmission = material.HasProperty("_EmissionColor");
            _painted.Add(new Painted
            {
                Renderer = renderer,
                Color = material.GetColor("_Color"),
                Emission = hasEmission ? material.GetColor("_EmissionColor") : default,
                HasEmission = hasEmission,
            });
        }

        private sealed class Painted
        {
            internal Renderer Renderer;
            internal Color Color;
            internal Color Emission;
            internal bool HasEmission;
        }
    }
}
