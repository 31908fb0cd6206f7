// Stand-in for the dig-Minimap mod: a plugin that draws its own minimap on screen.
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace Minimap
{
    [BepInPlugin("Minimap", "Minimap", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private Texture2D _texture;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnGUI()
        {
            if (_texture == null)
            {
                _texture = new Texture2D(256, 256, TextureFormat.RGBA32, false) { name = "dig-Minimap" };
            }

            GUI.DrawTexture(new Rect(Screen.width - 266f, 10f, 256f, 256f), _texture, ScaleMode.ScaleToFit, true);
        }
    }
}
