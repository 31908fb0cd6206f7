/*
 * Caches the combined world bounds of every Renderer under Map.Instance and rescans at most once
 * per second once a result exists. Forget discards the result so the next TryGet scans again.
 */
using UnityEngine;

namespace RepoMapFix;

internal static class MapBounds
{
    private const float RefreshSeconds = 1f;
    private static Bounds _bounds;
    private static bool _has;
    private static float _nextRefresh;

    internal static void Forget()
    {
        _has = false;
        _nextRefresh = 0f;
    }

    internal static bool TryGet(out Bounds bounds)
    {
        // Until some renderer has been found, _has is false and every call rescans.
        if (_has && Time.time < _nextRefresh)
        {
            bounds = _bounds;
            return true;
        }

        if (Map.Instance == null)
        {
            bounds = _bounds;
            return _has;
        }

        _nextRefresh = Time.time + RefreshSeconds;

        var found = false;
        var combined = new Bounds();
        foreach (var renderer in Map.Instance.GetComponentsInChildren<Renderer>())
        {
            if (!found)
            {
                combined = renderer.bounds;
                found = true;
            }
            else
            {
                combined.Encapsulate(renderer.bounds);
            }
        }

        // A scan that finds no renderer keeps the last bounds and their flag.
        if (found)
        {
            _bounds = combined;
            _has = true;
        }

        bounds = _bounds;
        return _has;
    }
}
