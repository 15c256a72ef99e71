using System.Collections.Generic;
using OBDALIA.Core;

namespace OBDALIA.Game
{
    /// <summary>Un point de passage identifié par son fil et son rang.</summary>
    public struct WaypointRef
    {
        public readonly Wire Wire;
        public readonly int Index;
        public WaypointRef(Wire wire, int index) { Wire = wire; Index = index; }
    }

    /// <summary>
    /// La sélection courante du plateau : les composants posés et les points de passage.
    /// </summary>
    public class BoardSelection
    {
        private readonly List<PlacedComponent> _components = new List<PlacedComponent>();
        private readonly List<WaypointRef> _waypoints = new List<WaypointRef>();

        public IList<PlacedComponent> Components => _components;
        public IList<WaypointRef> Waypoints => _waypoints;
        /// <summary>
        /// Counts parts and bend points together, so a selection holding only bend points is still
        /// not empty.
        /// </summary>
        public int Count => _components.Count + _waypoints.Count;
        public bool IsEmpty => Count == 0;

        public void Clear()
        {
            _components.Clear();
            _waypoints.Clear();
        }

        /// <summary>
        /// A null part is ignored and a part already held is not added twice, so moving the
        /// selection never shifts the same part by double the offset.
        /// </summary>
        public void Add(PlacedComponent component)
        {
            if (component != null && !_components.Contains(component))
                _components.Add(component);
        }

        /// <summary>
        /// A bend point is identified by its wire and index together; the same index on another
        /// wire counts as a separate entry.
        /// </summary>
        public void Add(Wire wire, int index)
        {
            if (wire == null || Contains(wire, index)) return;
            _waypoints.Add(new WaypointRef(wire, index));
        }

        public bool Contains(PlacedComponent component) => _components.Contains(component);

        /// <summary>
        /// Compares wires by reference, so two distinct wires with equal contents are kept apart.
        /// </summary>
        public bool Contains(Wire wire, int index)
        {
            for (int k = 0; k < _waypoints.Count; k++)
                if (_waypoints[k].Wire == wire && _waypoints[k].Index == index) return true;
            return false;
        }

        /// <summary>
        /// Déplace toute la sélection du même décalage. Composants et points de passage habitent
        /// la même grille : on les translate ensemble.
        /// </summary>
        public void MoveBy(int dx, int dy)
        {
            // A zero offset returns early, which writes no bend point back to its wire.
            if (dx == 0 && dy == 0) return;
            for (int k = 0; k < _components.Count; k++)
            {
                _components[k].X += dx;
                _components[k].Y += dy;
            }
            for (int k = 0; k < _waypoints.Count; k++)
            {
                // Each stored index must still be valid in its wire's point list; if points are
                // removed or reordered after selection, this write goes to the wrong point or
                // throws.
                var w = _waypoints[k];
                var at = w.Wire.Points[w.Index];
                // Grid points are rebuilt and written back rather than changed in place, so the
                // new value is actually stored in the list.
                w.Wire.Points[w.Index] = new GridPoint(at.X + dx, at.Y + dy);
            }
        }
    }
}
