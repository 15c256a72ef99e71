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
        public static Texture2D Of(ComponentType type, int pixels) => ToolIcons.Blank(type.Id, pixels);
    }
}
