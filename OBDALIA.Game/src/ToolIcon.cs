/*
 * Names the icons the game can draw, one value per tool or interface symbol.
 */
using UnityEngine;

namespace OBDALIA.Game
{
    /// <summary>
    /// Icônes des outils.
    /// </summary>
    public enum ToolIcon
    {
        Cursor, Cable, Rotate, Delete, Select, Check, Levels, Eraser,
        ChevronDown, ChevronUp, Close, Book,
    }
}
