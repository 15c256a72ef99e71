using OBDALIA.Core;
using UnityEngine;

namespace OBDALIA.Game
{
    /// <summary>
    /// Brings a board saved to the old grid onto the node grid the editor
    /// now works on, one time per load. A body moves so its pins land on
    /// the node step nearest its centre; every wire point is rounded to
    /// the nearest node.
    /// </summary>
    public static class GridMigration
    {
        /// <summary>
        /// Moves every part and wire point of the design onto the node grid.
        /// True when anything moved, so the caller knows to save.
        /// </summary>
        public static bool SnapToNodeStep(CircuitDesign design, ComponentLibrary library)
        {
            if (design == null || library == null)
            {
                return false;
            }

            bool moved = false;

            foreach (PlacedComponent placed in design.Components)
            {
                // Parts whose type no longer resolves are left where they are.
                ComponentType type = library.Resolve(placed.TypeId);
                if (type == null)
                {
                    continue;
                }
                // Re-placing each part at its own centre snaps its first pin to the nearest node,
                // the same as dropping it there.
                Rect body = ComponentLayout.Body(type, placed);
                ComponentLayout.PlacementFor(type, placed, body.center, out int x, out int y);
                // A part already aligned is left alone, so migrating twice moves nothing the
                // second time.
                if (x != placed.X || y != placed.Y)
                {
                    placed.X = x;
                    placed.Y = y;
                    moved = true;
                }
            }

            foreach (Wire wire in design.Wires)
            {
                for (int i = 0; i < wire.Points.Count; i++)
                {
                    GridPoint point = wire.Points[i];
                    // Wire points round independently of the parts they touch.
                    int x = Mathf.RoundToInt(ComponentLayout.SnapToStep(point.X));
                    int y = Mathf.RoundToInt(ComponentLayout.SnapToStep(point.Y));
                    // Points are replaced, not edited, since GridPoint is built fresh from the
                    // snapped values.
                    if (x != point.X || y != point.Y)
                    {
                        wire.Points[i] = new GridPoint(x, y);
                        moved = true;
                    }
                }
            }

            return moved;
        }
    }
}
