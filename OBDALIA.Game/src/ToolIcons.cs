using System.Collections.Generic;
using UnityEngine;

namespace OBDALIA.Game
{
    /// <summary>
    /// The tools' icons as textures. The icon art is missing, so each one is a blank placeholder
    /// of the asked size, made once for each icon and size.
    /// </summary>
    public static class ToolIcons
    {
        private static readonly Dictionary<(string, int), Texture2D> Made = new Dictionary<(string, int), Texture2D>();

        public static Texture2D Of(ToolIcon icon, int pixels) => Blank(icon.ToString(), pixels);

        /// <summary>The blank placeholder of this name and size; the palette's tiles use it too.</summary>
        internal static Texture2D Blank(string name, int pixels)
        {
            if (!Made.TryGetValue((name, pixels), out Texture2D texture))
            {
                texture = new Texture2D(pixels, pixels) { name = name };
                Made.Add((name, pixels), texture);
            }
            return texture;
        }
    }
}
