/*
 * Returns true unless Plugin.ShouldSuppressOtherMinimap reports true.
 */
namespace RepoMapFix;

internal static class MinimapVisibilityPatch
{
    internal static bool DrawMinimapPrefix()
    {
        return !Plugin.ShouldSuppressOtherMinimap();
    }
}
