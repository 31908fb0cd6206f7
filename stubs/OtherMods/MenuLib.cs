// Stand-in for the MenuLib mod: sliders for the settings screen and the popup it opens.
using System;
using System.Runtime.CompilerServices;
using MenuLib.MonoBehaviors;
using UnityEngine;

namespace MenuLib.MonoBehaviors
{
    public class REPOSlider : MonoBehaviour
    {
        public enum BarBehavior { UpdateWithValue, StaticAtMinimum, StaticAtMaximum }

        public string labelText;
        public string[] stringOptions;
        public string currentOption;
        public Action<int> onValueChanged;
    }
}

namespace MenuLib
{
    public static class MenuAPI
    {
        /// <summary>A slider that steps through the given options, starting at defaultOption.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static REPOSlider CreateREPOSlider(string text, string description, Action<int> onValueChanged, Transform parent,
            string[] stringOptions, string defaultOption, Vector2 localPosition, string prefix, string postfix,
            REPOSlider.BarBehavior barBehavior)
        {
            var slider = new GameObject("Slider " + text).AddComponent<REPOSlider>();
            slider.transform.SetParent(parent, false);
            slider.labelText = text;
            slider.stringOptions = stringOptions;
            slider.currentOption = Array.IndexOf(stringOptions, defaultOption) >= 0 ? defaultOption : stringOptions[0];
            slider.onValueChanged = onValueChanged;
            return slider;
        }

        /// <summary>
        /// This stub only writes the header and content to the console and ignores headerColor and
        /// both callbacks, so neither callback ever runs, while MenuLib's popup shows buttons that
        /// call them.
        /// </summary>
        public static void OpenPopup(string header, Color headerColor, string content, Action onLeftClicked, Action onRightClicked)
            => Console.WriteLine($"=== MenuLib popup: {header} ===\n{content}");
    }
}
