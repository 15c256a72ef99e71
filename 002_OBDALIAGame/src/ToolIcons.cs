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
        private static readonly Dictionary<(ToolIcon, int), Texture2D> Made = new Dictionary<(ToolIcon, int), Texture2D>();

        public static Texture2D Of(ToolIcon icon, int pixels)
        {
            if (!Made.TryGetValue((icon, pixels), out Texture2D texture))
            {
                texture = new Texture2D(pixels, pixels) { name = icon.ToString() };
                Made.Add((icon, pixels), texture);
            }
            return texture;
        }
    }
}
