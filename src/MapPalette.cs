/*
 * Turns a PaletteColor choice into a fixed colour, and the Color(r, g, b) constructor makes each
 * one fully opaque.
 */
using UnityEngine;

namespace RepoMapFix;

internal static class MapPalette
{
    internal static bool TryResolve(PaletteColor choice, out Color color)
    {
        switch (choice)
        {
            // 標準のまま, and any value missing from this switch through the default branch, returns
            // false with a default colour, which tells the caller that no palette colour applies.
            case PaletteColor.標準のまま:
                color = default;
                return false;
            case PaletteColor.黄色:
                color = new Color(1f, 0.83f, 0.00f);
                return true;
            case PaletteColor.水色:
                color = new Color(0.00f, 0.80f, 0.85f);
                return true;
            case PaletteColor.赤:
                color = new Color(0.85f, 0.09f, 0.09f);
                return true;
            case PaletteColor.オレンジ:
                color = new Color(1f, 0.50f, 0.00f);
                return true;
            case PaletteColor.緑:
                color = new Color(0.13f, 0.80f, 0.20f);
                return true;
            case PaletteColor.青:
                color = new Color(0.16f, 0.40f, 1f);
                return true;
            case PaletteColor.紫:
                color = new Color(0.65f, 0.30f, 0.95f);
                return true;
            case PaletteColor.ピンク:
                color = new Color(1f, 0.35f, 0.65f);
                return true;
            case PaletteColor.白:
                color = new Color(1f, 1f, 1f);
                return true;
            case PaletteColor.灰色:
                color = new Color(0.45f, 0.45f, 0.45f);
                return true;
            case PaletteColor.黒:
                // 黒 uses 0.05 per channel rather than zero, and 灰色 and 白 likewise keep equal
                // channels.
                color = new Color(0.05f, 0.05f, 0.05f);
                return true;
            default:
                color = default;
                return false;
        }
    }
}
