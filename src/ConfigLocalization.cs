/*
 * Switches a config menu's labels and option lists to English at runtime, using Harmony patches on
 * types that are found only by name. TryPatch hooks the method that builds display names. Its
 * finally block then hooks the slider factory, so each hook succeeds or fails on its own and a
 * failure only logs a warning. Both prefixes read Plugin.CurrentLanguage on every call, so a
 * language change shows the next time the menu builds text. TryRefreshOpenPage rebuilds the open
 * page by re-running the last mod-button click, and TryShowPopup calls a popup method through
 * reflection.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx.Logging;
using UnityEngine;

namespace RepoMapFix
{
    /// <summary>
    /// REPOConfigの設定画面を英語表示にする。
    /// 「言語」設定で英語が選ばれているときだけ、表示名と選択肢を英語に置き換える。
    /// </summary>
    internal static class ConfigLocalization
    {
        internal const string RepoConfigGuid = "example.repoconfig";

        // 表示名はこの型のこの関数で作られるので、その結果を差し替える。
        private const string RepoConfigTypeName = "REPOConfig.ConfigMenu";
        private const string RepoConfigMethodName = "FixNaming";
        /// <summary>
        /// Raw name of the language setting. Prefix matches it before any language check, so this
        /// one label is handled in both modes.
        /// </summary>
        private const string LanguageSettingKey = "言語";

        internal static void TryPatch(Harmony harmony, ManualLogSource logger)
        {
            try
            {
                // A missing type returns without any log line, unlike a missing method. The
                // finally block still runs in both cases.
                var type = AccessTools.TypeByName(RepoConfigTypeName);
                if (type == null)
                {
                    return;
                }
                var method = AccessTools.Method(type, RepoConfigMethodName);
                if (method == null)
                {
                    logger.LogWarning("REPOConfigの表示名の作り方が変わっているため、英語表示は使えません。");
                    return;
                }
                // The prefix is looked up by name on this class. AccessTools.Method also finds
                // private static methods, so Prefix does not need to be public.
                harmony.Patch(method, prefix: new HarmonyMethod(AccessTools.Method(
                    typeof(ConfigLocalization), nameof(Prefix))));
                logger.LogInfo("設定画面の英語表示を用意しました。");
            }
            catch (Exception e)
            {
                logger.LogWarning("設定画面の英語表示を用意できませんでした（日本語表示のまま動作します）: " + e.Message);
            }
            finally
            {
                // Called in finally, so an early return or an exception while patching display
                // names still lets the option-list patch run.
                TryPatchSliderOptions(harmony, logger);
            }
        }

        private static void TryPatchSliderOptions(Harmony harmony, ManualLogSource logger)
        {
            // 選択肢の表示文字は、スライダーを作る関数の引数として渡される。
            // 値には触れず、渡される一覧を必要なときだけ英語に取り換える。
            try
            {
                // Both types are resolved by name, so no compile-time reference is needed. If
                // either is absent, the slider hook is skipped without a log line.
                var apiType = AccessTools.TypeByName("MenuLib.MenuAPI");
                var sliderType = AccessTools.TypeByName("MenuLib.MonoBehaviors.REPOSlider");
                // BarBehavior is a nested type of the slider. It is needed here only because it is
                // the last parameter type of the overload being matched.
                var barBehaviorType = sliderType != null
                    ? AccessTools.Inner(sliderType, "BarBehavior") : null;
                if (apiType == null || barBehaviorType == null)
                {
                    return;
                }
                // The parameter types must match the overload exactly and in this order. Any
                // change to the signature makes Method return null, and the warning below is
                // logged.
                var method = AccessTools.Method(apiType, "CreateREPOSlider", new[]
                {
                    typeof(string), typeof(string), typeof(Action<int>), typeof(Transform),
                    typeof(string[]), typeof(string), typeof(Vector2), typeof(string), typeof(string),
                    barBehaviorType
                });
                if (method == null)
                {
                    logger.LogWarning("選択肢一覧の作り方が変わっているため、選択肢の英語表示は使えません。");
                    return;
                }
                harmony.Patch(method, prefix: new HarmonyMethod(AccessTools.Method(
                    typeof(ConfigLocalization), nameof(SliderOptionsPrefix))));
            }
            catch (Exception e)
            {
                logger.LogWarning("選択肢一覧の英語表示を用意できませんでした（日本語表示のまま動作します）: " + e.Message);
            }
        }

        /// <summary>
        /// Harmony binds stringOptions and defaultOption by parameter name to the patched method's
        /// arguments, and ref lets the prefix replace them before the original runs. Every path
        /// returns true, so the original slider is always built and only the strings it receives
        /// change.
        /// </summary>
        private static bool SliderOptionsPrefix(ref string[] stringOptions, ref string defaultOption)
        {
            if (Plugin.CurrentLanguage != Plugin.Language.English || stringOptions == null)
            {
                return true;
            }
            // For example, a 12-item list of colour names matches ColorNames. A list with any
            // entry outside every set gives null, and the options pass through untouched.
            var set = MatchEnumSet(stringOptions);
            if (set == null)
            {
                return true;
            }
            // A new array is built instead of writing into the incoming one, so the caller's array
            // keeps its original strings.
            var replaced = new string[stringOptions.Length];
            for (int i = 0; i < stringOptions.Length; i++)
            {
                replaced[i] = set.TryGetValue(stringOptions[i], out var en) ? en : stringOptions[i];
            }
            stringOptions = replaced;
            // The default is passed as its own argument, so it is translated separately. A default
            // that is not a key of the matched set is left as given.
            if (defaultOption != null && set.TryGetValue(defaultOption, out var enDefault))
            {
                defaultOption = enDefault;
            }
            return true;
        }

        // 数が同じで、全ての選択肢が同じ一覧に含まれるものを選ぶ。
        private static Dictionary<string, string> MatchEnumSet(string[] options)
        {
            foreach (var set in EnumValueSets)
            {
                // The count check rules out sets of other sizes first. Because array length is
                // compared rather than distinct entries, a list with a repeated entry can still
                // match if its length equals the set's count.
                if (options.Length != set.Count)
                {
                    continue;
                }
                bool allMatch = true;
                foreach (var option in options)
                {
                    if (!set.ContainsKey(option))
                    {
                        allMatch = false;
                        break;
                    }
                }
                // The first matching set in EnumValueSets order is returned. The four sets here
                // have 12, 4, 2 and 3 entries, so at most one can pass the count check.
                if (allMatch)
                {
                    return set;
                }
            }
            return null;
        }

        // 表示名を作る関数の結果だけ英語に置き換える。
        // 値（保存されている分類名）には触れない。一覧に無い文字は日本語のまま。
        private static bool Prefix(string input, ref string __result)
        {
            // The language key is handled before the language test, so its label stays bilingual
            // with the current language first. Returning false skips the original method, and
            // __result becomes the value the caller receives.
            if (input == LanguageSettingKey)
            {
                __result = Plugin.CurrentLanguage == Plugin.Language.English
                    ? "Language / 言語" : "言語 / Language";
                return false;
            }
            // In Japanese mode, returning true lets the original method build the name unchanged.
            if (Plugin.CurrentLanguage != Plugin.Language.English)
            {
                return true;
            }
            // The null check matters because Dictionary.TryGetValue throws on a null key. Names
            // missing from Translations fall through to the original method.
            if (input != null && Translations.TryGetValue(input, out var english))
            {
                __result = english;
                return false;
            }
            return true;
        }

        /// <summary>
        /// 設定画面を開き直す。
        ///
        /// REPOConfigはModボタンを押した時点の値を
        /// 画面に並べるだけで、他から書き換えても表示には反映されない。
        /// 最後に押されたModボタンが表示されているときだけ、その操作を呼び直す。
        /// </summary>
        internal static bool TryRefreshOpenPage()
        {
            try
            {
                var type = AccessTools.TypeByName(RepoConfigTypeName);
                // This reuses the type name from TryPatch. The static field lastClickedModButton
                // holds the button whose click built the current page.
                var target = type != null
                    ? AccessTools.Field(type, "lastClickedModButton") : null;
                if (target == null)
                {
                    return false;
                }
                var button = target.GetValue(null) as Component;
                // A destroyed Unity Component compares equal to null here. An inactive button
                // means its page is not on screen, so both cases return false without reopening.
                if (button == null || !button.gameObject.activeInHierarchy)
                {
                    return false;
                }
                // onClick is read as a field and must hold a plain Action. Any other delegate type
                // yields null and a false result.
                var onClickField = AccessTools.Field(button.GetType(), "onClick");
                var open = onClickField != null
                    ? onClickField.GetValue(button) as Action : null;
                if (open == null)
                {
                    return false;
                }
                // 操作の中で自分自身を照合に使うため、消してから開き直す。
                target.SetValue(null, null);
                // If open() throws, the field stays cleared and the catch returns false.
                open();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// MenuLibのポップアップを出す。
        ///
        /// MenuLibを直接参照しない作りのため、ポップアップも
        /// 呼び出し口を見つけたときだけ出す。
        /// </summary>
        internal static bool TryShowPopup(string header, Color headerColor, string content)
        {
            try
            {
                var type = AccessTools.TypeByName("MenuLib.MenuAPI");
                // The five parameter types must match in this order. Both Action arguments are
                // passed as null in the Invoke below.
                var open = type != null
                    ? AccessTools.Method(type, "OpenPopup", new[]
                    {
                        typeof(string), typeof(Color), typeof(string), typeof(Action), typeof(Action)
                    })
                    : null;
                if (open == null)
                {
                    return false;
                }
                open.Invoke(null, new object[] { header, headerColor, content, null, null });
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Keys are the exact raw names handed to the display-name method. Matching uses the
        /// default ordinal, whole-string comparer, so any other spelling stays Japanese. Both ズーム
        /// and 拡大率 map to Zoom.
        /// </summary>
        private static readonly Dictionary<string, string> Translations = new Dictionary<string, string>
        {
            { "全般", "General" }, { "ミニマップ", "Minimap" }, { "画質", "Quality" },
            { "マーカー", "Markers" }, { "納品場所の色", "Extraction Colors" },
            { "自分の位置", "Player Marker" }, { "Tabマップ", "Tab Map" },
            { "部屋チェック", "Room Check" }, { "デバッグ", "Debug" },
            { "有効", "Enabled" }, { "表示する", "Show" }, { "北向きに固定", "Fix North" },
            { "表示方式", "Display Mode" }, { "ズーム", "Zoom" }, { "表示位置", "Position" },
            { "大きさ", "Size" }, { "画面端の余白", "Screen Margin" }, { "不透明度", "Opacity" },
            { "Tab中は隠す", "Hide While Tab Open" },
            { "右上の下げ幅", "Right Offset" }, { "左上の下げ幅", "Left Offset" },
            { "描画解像度", "Render Resolution" }, { "アンチエイリアス", "Anti-Aliasing" },
            { "映す階", "Floor Mode" }, { "発見済み納品場所", "Discovered Extraction Points" },
            { "味方の位置を表示", "Show Teammates" }, { "マーカーの大きさ", "Marker Size" },
            { "納品場所の印の大きさ", "Extraction Marker Size" },
            { "起動中の納品場所に波紋", "Ripple Active Points" },
            { "起動中の納品場所の波紋の広がり", "Active Ripple Spread" },
            { "ドアを目立たせる", "Highlight Doors" }, { "ドアの色", "Door Color" },
            { "未起動", "Inactive" }, { "起動中", "Active" },
            { "納品済み", "Completed" }, { "色", "Color" }, { "光らせる", "Glow" },
            { "波紋を出す", "Ripple" }, { "波紋の大きさ", "Ripple Size" },
            { "拡大率を変更", "Override Zoom" }, { "拡大率", "Zoom" },
            { "味方マーカー", "Teammate Marker" }, { "自分の色", "My Color" },
            { "自分を光らせる", "Glow Self" }, { "自分の波紋", "My Ripple" },
            { "印のキー", "Mark Key" }, { "印のキーを設定", "Set Mark Key" },
            { "印の色", "Mark Color" }, { "印の大きさ", "Mark Size" },
            { "Tabにも表示", "Also on Tab Map" }, { "解除済み", "Unlocked" },
            { "構造ログのキー", "Diagnostics Key" }, { "ログの保存先", "Log Save Path" },
        };

        /// <summary>
        /// Values offered by colour sliders. These are translated only through EnumValueSets in
        /// SliderOptionsPrefix, never by the label Prefix.
        /// </summary>
        private static readonly Dictionary<string, string> ColorNames = new Dictionary<string, string>
        {
            { "標準のまま", "Default" }, { "黄色", "Yellow" }, { "水色", "Cyan" },
            { "赤", "Red" }, { "オレンジ", "Orange" }, { "緑", "Green" }, { "青", "Blue" },
            { "紫", "Purple" }, { "ピンク", "Pink" }, { "白", "White" }, { "灰色", "Gray" },
            { "黒", "Black" },
        };

        private static readonly Dictionary<string, string> CornerNames = new Dictionary<string, string>
        {
            { "右上", "Top Right" }, { "左上", "Top Left" },
            { "右下", "Bottom Right" }, { "左下", "Bottom Left" },
        };

        private static readonly Dictionary<string, string> ViewModeNames = new Dictionary<string, string>
        {
            { "ステージ全体を固定表示", "Fit Whole Stage" }, { "プレイヤーに追従", "Follow Player" },
        };

        private static readonly Dictionary<string, string> FloorModeNames = new Dictionary<string, string>
        {
            { "自分のいる階", "Current Floor" }, { "全ての階", "All Floors" },
            { "地上1階で固定", "Fixed Ground Floor" },
        };

        /// <summary>
        /// List order is the match order used by MatchEnumSet. C# runs static initialisers in
        /// textual order, so this field must stay below the four dictionaries; placed above them,
        /// it would hold nulls.
        /// </summary>
        private static readonly List<Dictionary<string, string>> EnumValueSets = new List<Dictionary<string, string>>
        {
            ColorNames, CornerNames, ViewModeNames, FloorModeNames,
        };
    }
}
