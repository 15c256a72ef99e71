using System.Collections.Generic;
using OBDALIA.Core;
using UnityEngine;

namespace OBDALIA.Game
{
    /// <summary>
    /// The palette's picture of each component type. The art is missing, so each one is a blank
    /// placeholder of the asked size, made once for each type and size.
    /// </summary>
    public static class SymbolTiles
    {
        private static readonly Dictionary<(string, int), Texture2D> Made = new Dictionary<(string, int), Texture2D>();

        public static Texture2D Of(ComponentType type, int pixels)
        {
            if (!Made.TryGetValue((type.Id, pixels), out Texture2D texture))
            {
                texture = new Texture2D(pixels, pixels) { name = type.Id };
                Made.Add((type.Id, pixels), texture);
            }
            return texture;
        }
    }
}
