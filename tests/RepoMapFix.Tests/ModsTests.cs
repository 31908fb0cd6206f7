/*
 * Runs the plugin with the other mods present, whose settings pages and MenuLib popups are printed
 * to game.Output. It checks the translated page, the slider option swap, the debug entries shown
 * only after unlocking, the popup on a language change, and that the other minimap is drawn only
 * while the plugin is off. All tests here belong to the "Mods" xUnit collection, so they do not
 * run in parallel with anything else in that collection.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace RepoMapFix.Tests
{
    /// <summary>With the other mods loaded: their stand-ins print the settings page and the popup.</summary>
    [Collection("Mods")]
    public class ModsTests
    {
        /// <summary>
        /// Keeps only the text from the last page header onward. If no page was printed,
        /// LastIndexOf gives -1 and Substring throws.
        /// </summary>
        private static string LastPage(Game game) => game.Output.Substring(game.Output.LastIndexOf("=== REPOConfig", StringComparison.Ordinal));

        [Fact]
        public void TheSettingsPageShowsEnglishNamesAndOptionsWhenChosen()
        {
            using var game = new Game(mods: true);
            game.PlayLevel("set 全般 言語 日本語", "frames 1", "menu");
            var page = LastPage(game);
            Assert.Contains("[全般]", page);
            // The language entry carries both languages' names, and each enum entry lists its
            // choices in brackets after the current value.
            Assert.Contains("  言語 / Language: 日本語 [日本語 | English]", page);
            Assert.Contains("  表示位置: 右上 [右上 | 左上 | 右下 | 左下]", page);

            game.Play("set 全般 言語 English", "frames 1");

            page = LastPage(game);
            Assert.Contains("[General]", page);
            Assert.Contains("[Tab Map]", page);
            Assert.Contains("  Language / 言語: English [日本語 | English]", page);
            Assert.Contains("  Position: Top Right [Top Right | Top Left | Bottom Right | Bottom Left]", page);
            Assert.Contains("  Display Mode: Follow Player [Fit Whole Stage | Follow Player]", page);
            Assert.Contains("  Door Color: White [Default | Yellow | Cyan", page);
            // The diagnostics key stays off the page in both languages until the debug settings
            // are unlocked.
            Assert.DoesNotContain("構造ログのキー", page);
            Assert.DoesNotContain("Diagnostics Key", page);
        }

        [Fact]
        public void SliderOptionsAreOnlySwappedForAWholeSet()
        {
            using var game = new Game(mods: true);
            // Calls MenuLib's CreateREPOSlider by reflection and reads back the stringOptions the
            // slider stored, so the check sees what the plugin changed on the way in.
            var create = Type.GetType("MenuLib.MenuAPI, OtherMods").GetMethod("CreateREPOSlider");
            var barBehavior = Enum.ToObject(Type.GetType("MenuLib.MonoBehaviors.REPOSlider+BarBehavior, OtherMods"), 0);
            string[] Options(string[] options, string current)
            {
                var slider = (Component)create.Invoke(null, new object[] { "x", "", null, null, options, current, default(Vector2), "", "", barBehavior });
                return (string[])slider.GetType().GetField("stringOptions").GetValue(slider);
            }

            // The three floor options form a complete known set and are swapped to English. A set
            // containing an unknown option, or only two of the four positions, is left as given.
            Assert.Equal(new[] { "Current Floor", "All Floors", "Fixed Ground Floor" }, Options(new[] { "自分のいる階", "全ての階", "地上1階で固定" }, "全ての階"));
            Assert.Equal(new[] { "右上", "左上", "その他" }, Options(new[] { "右上", "左上", "その他" }, "右上"));
            Assert.Equal(new[] { "右上", "左上" }, Options(new[] { "右上", "左上" }, "右上"));
        }

        [Fact]
        public void TheDebugSettingsAppearOnThePageOnceUnlocked()
        {
            using var game = new Game(mods: true);
            // After unlocking, the debug section shows the key and the save path, while the unlock
            // flag entry itself stays off the page.
            game.PlayLevel("set 全般 言語 日本語", "type takasi", "menu");

            var page = LastPage(game);
            Assert.Contains("[デバッグ]", page);
            Assert.Contains("  構造ログのキー: F10 [", page);
            Assert.Contains("  ログの保存先: ", page);
            Assert.DoesNotContain("解除済み", page);
        }

        [Fact]
        public void ALanguageChangeWithThePageClosedOpensAMenuLibPopup()
        {
            using var game = new Game(mods: true);
            // Opening and closing the page, then changing the language, ends the output with a
            // MenuLib popup; no GUI text is drawn, unlike the case without MenuLib.
            game.PlayLevel("frames 1", "menu", "back", "set 全般 言語 日本語", "frames 1");

            Assert.EndsWith("=== MenuLib popup: 設定 ===\n「Back」で設定画面を閉じ、「Mods」から開き直すと日本語になります。\n", game.Output.Replace("\r\n", "\n"));
            Assert.DoesNotContain(GUI.Calls, c => c.Text != null);
        }

        [Fact]
        public void TheOtherMinimapIsNotDrawnWhileThePluginIsOn()
        {
            using var game = new Game(mods: true);
            game.PlayLevel("frames 1");
            // While the plugin is on, only its own minimap texture is drawn; once the plugin is
            // off, only the other mod's texture is drawn.
            Assert.Equal(new[] { "RepoMapFix Minimap" }, GUI.Calls.Select(c => c.Texture.name));

            game.Play("set 全般 有効 false", "frames 1");

            Assert.Equal(new[] { "dig-Minimap" }, GUI.Calls.Select(c => c.Texture.name));
        }
    }
}
