/*
 * Selectable mark colors; RoomMarks resolves the chosen value through MapPalette.TryResolve.
 */
namespace RepoMapFix
{
    internal enum PaletteColor
    {
        標準のまま = 0,
        黄色 = 1,
        水色 = 2,
        赤 = 3,
        オレンジ = 4,
        緑 = 5,
        青 = 6,
        紫 = 7,
        ピンク = 8,
        白 = 9,
        灰色 = 10,
        黒 = 11,
    }
}
