// Stand-in for the REPOConfig mod: the settings screen's page of one mod, built from its config entries.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using MenuLib;
using MenuLib.MonoBehaviors;
using UnityEngine;

namespace REPOConfig
{
    /// <summary>A mod's button on the settings screen; clicking it builds that mod's page.</summary>
    public class REPOButton : MonoBehaviour
    {
        public Action onClick;
    }

    public static class ConfigMenu
    {
        /// <summary>The button of the page that is open; the page is open while it is active.</summary>
        public static REPOButton lastClickedModButton;

        /// <summary>Turns an entry or section name into the label the page shows.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string FixNaming(string input) => input.Replace('_', ' ').Trim();

        /// <summary>Opens the page of the plugin with that GUID, as its button on the Mods screen does.</summary>
        public static void OpenModPage(string guid)
        {
            var plugin = UnityEngine.Object.FindObjectsByType<BaseUnityPlugin>(FindObjectsSortMode.None)
                .First(p => p.GetType().GetCustomAttribute<BepInPlugin>().GUID == guid);
            var button = new GameObject("Mod Button " + guid).AddComponent<REPOButton>();
            button.onClick = () => BuildPage(button, plugin);
            button.onClick();
        }

        /// <summary>Closes the open page, as the Back button does.</summary>
        public static void ClosePage()
        {
            if (lastClickedModButton != null)
            {
                UnityEngine.Object.Destroy(lastClickedModButton.gameObject);
            }
        }

        private static void BuildPage(REPOButton button, BaseUnityPlugin plugin)
        {
            // A click on the button of the page already open changes nothing.
            if (lastClickedModButton == button)
            {
                return;
            }

            lastClickedModButton = button;
            foreach (Transform old in button.transform)
            {
                UnityEngine.Object.Destroy(old.gameObject);
            }

            Console.WriteLine("=== REPOConfig: " + plugin.GetType().GetCustomAttribute<BepInPlugin>().Name + " ===");
            foreach (var section in plugin.Config.GroupBy(e => e.Key.Section))
            {
                var shown = section.Select(e => e.Value).Where(e => !(e.Description.Tags ?? new object[0]).Contains("HideREPOConfig")).ToList();
                if (shown.Count == 0)
                {
                    continue;
                }

                Console.WriteLine("[" + FixNaming(section.Key) + "]");
                foreach (var entry in shown)
                {
                    Console.WriteLine("  " + DescribeEntry(entry, button.transform));
                }
            }
        }

        private static string DescribeEntry(ConfigEntryBase entry, Transform page)
        {
            var label = FixNaming(entry.Definition.Key);
            if (!entry.SettingType.IsEnum)
            {
                return label + ": " + entry.GetSerializedValue();
            }

            var names = Enum.GetNames(entry.SettingType);
            var slider = MenuAPI.CreateREPOSlider(label, entry.Description.Description,
                index => entry.BoxedValue = Enum.Parse(entry.SettingType, names[index]), page,
                names, entry.BoxedValue.ToString(), default, string.Empty, string.Empty, REPOSlider.BarBehavior.UpdateWithValue);
            return slider.labelText + ": " + slider.currentOption + " [" + string.Join(" | ", slider.stringOptions) + "]";
        }
    }
}
