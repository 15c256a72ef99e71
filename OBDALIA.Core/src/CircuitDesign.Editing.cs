using System.Collections.Generic;

namespace OBDALIA.Core
{
    /// <summary>
    /// The model of a circuit: the components dropped on the board (each one,
    /// complex design or primitive gate, designated by an <see cref="PlacedComponent.TypeId"/>)
    /// and the wires that connect them.
    ///
    /// The design only stores the <i>types</i> of its components; they are
    /// resolved against a <see cref="ComponentLibrary"/> when needed.  A design
    /// that references a type the library does not hold is still a valid design.
    /// </summary>
    public partial class CircuitDesign
    {
        public string Id;
        public string Name;

        /// <summary>Placed components on the board.</summary>
        public List<PlacedComponent> Components = new List<PlacedComponent>();

        /// <summary>Wires drawn on the board.</summary>
        public List<Wire> Wires = new List<Wire>();

        /// <summary>
        /// Names of this level's inputs, in the ORDER the player must respect.
        /// The order determines how a level's design is used as a component
        /// (its input ports keep that position); levels that don't require an
        /// order keep this list EMPTY and, when used, ports are ordered
        /// alphabetically by name.
        /// </summary>
        public readonly List<string> InputOrder = new List<string>();

        /// <summary>Same as <see cref="InputOrder"/> but for the outputs.</summary>
        public readonly List<string> OutputOrder = new List<string>();

        /// <summary>
        /// Counter for the next component id. NextId also raises it above every id already in
        /// Components, so components loaded with their own ids never collide with new ones.
        /// </summary>
        private int _nextComponentId = 1;


        public CircuitDesign() { }

        public CircuitDesign(string id, string name) { Id = id; Name = name; }


        /// <summary>
        /// Adds a component with the id assigned automatically.
        /// </summary>
        public PlacedComponent Add(string typeId, int x = 0, int y = 0,
                                   int width = 1, string label = "")
        {
            // The id comes from NextId; width and label are set before the component is added to
            // the list.
            PlacedComponent component = new PlacedComponent(NextId(), typeId, x, y)
            {
                Width = width,
                Label = label
            };
            Components.Add(component);

            return component;
        }


        public Wire Connect(PinRef a, PinRef b, List<GridPoint> points = null,
                            int colorIndex = 0)
        {
            Wire wire = new Wire(a, b) { ColorIndex = colorIndex };

            if (points != null)
            {
                // Copies the points into the wire's own list, so the caller's list is not shared
                // with the wire.
                wire.Points.AddRange(points);
            }

            Wires.Add(wire);

            return wire;
        }

        /// <summary>Simple shortcut: component→pin connections without a points path.</summary>
        public Wire Connect(PlacedComponent from, int fromPin,
                            PlacedComponent to, int toPin)
        {
            return Connect(new PinRef(from.Id, fromPin, true),
                           new PinRef(to.Id, toPin, false));
        }


        /// <summary>
        /// Splits a wire at one of its points: a junction component is inserted
        /// there, the two parts of the wire are connected to it and the original
        /// wire is removed.  Returns the junction's pin.
        /// </summary>
        public PinRef SplitWireAtPoint(Wire wire, int pointIndex, int width)
        {
            // pointIndex must be a valid index into Points. That point becomes the junction's
            // position and belongs to neither half.
            GridPoint at = wire.Points[pointIndex];
            PlacedComponent junction = Add(ComponentLibrary.IdOf(PrimitiveKind.Junction),
                                           at.X, at.Y, width);
            // A junction is addressed through its single pin 0, taken as a non-output end.
            PinRef branch = new PinRef(junction.Id, 0, false);

            // With 5 points and pointIndex 2, the first half keeps points 0 and 1 and the second
            // half keeps points 3 and 4.
            List<GridPoint> fromStart = wire.Points.GetRange(0, pointIndex);
            List<GridPoint> fromEnd   = wire.Points.GetRange(pointIndex + 1,
                                                             wire.Points.Count - pointIndex - 1);

            // The original wire goes, so only the two halves through the junction remain.
            Wires.Remove(wire);

            // The first half runs from the old A to the junction and the second from the junction
            // to the old B. Both keep the original color.
            Connect(wire.A, branch, fromStart, wire.ColorIndex);
            Connect(branch, wire.B, fromEnd, wire.ColorIndex);

            return branch;
        }


        /// <summary>
        /// Undoes a junction with exactly two wires, merging them back into a
        /// single wire.  Returns false otherwise, and the junction stays.
        /// </summary>
        public bool TryDissolveJunction(PlacedComponent junction)
        {
            List<Wire> connected = WiresOf(junction.Id);

            // One wire or three or more cannot be replaced by a single wire, so the design is left
            // unchanged.
            if (connected.Count != 2)
            {
                return false;
            }

            Wire first = connected[0];
            Wire second = connected[1];

            PinRef firstOther = first.A.ComponentId == junction.Id ? first.B : first.A;
            List<GridPoint> firstPoints = new List<GridPoint>(first.Points);

            // Reversed when the junction is at A, so that firstPoints always run from the far end
            // toward the junction.
            if (first.A.ComponentId == junction.Id)
            {
                firstPoints.Reverse();
            }

            PinRef secondOther = second.A.ComponentId == junction.Id ? second.B : second.A;
            List<GridPoint> secondPoints = new List<GridPoint>(second.Points);

            // Reversed when the junction is at B, so that secondPoints always run from the
            // junction outward.
            if (second.B.ComponentId == junction.Id)
            {
                secondPoints.Reverse();
            }

            List<GridPoint> merged = new List<GridPoint>(firstPoints);
            // The junction's position stays on the merged path as a bend point.
            merged.Add(new GridPoint(junction.X, junction.Y));
            merged.AddRange(secondPoints);

            // Keep the color of the wire that comes first in the list.
            int firstOrder = Wires.IndexOf(first);
            // IndexOf must run before the removals below, while both wires are still in the list.
            int secondOrder = Wires.IndexOf(second);
            int mergedColor = firstOrder <= secondOrder
                ? first.ColorIndex : second.ColorIndex;

            Wires.Remove(first);
            Wires.Remove(second);

            Components.Remove(junction);

            // The merged wire runs from firstOther to secondOther. The A/B roles the two old wires
            // had are not kept.
            Connect(firstOther, secondOther, merged, mergedColor);

            return true;
        }


        /// <summary>Any wire end touching this pin?</summary>
        public bool HasWireOn(PinRef pin)
        {
            foreach (Wire wire in Wires)
            {
                if (wire.A.Equals(pin) || wire.B.Equals(pin))
                {
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Places a junction at the given position and moves every wire end on
        /// the pin onto that junction.
        /// </summary>
        public PinRef ReplacePinWithJunction(PinRef pin, GridPoint at, int width)
        {
            PlacedComponent junction = Add(ComponentLibrary.IdOf(PrimitiveKind.Junction),
                                           at.X, at.Y, width);
            PinRef junctionPin = new PinRef(junction.Id, 0, false);

            // Both ends of every wire are checked. A wire with both ends on the pin ends up with
            // both ends on the junction.
            foreach (Wire wire in Wires)
            {
                if (wire.A.Equals(pin)) { wire.A = junctionPin; }
                if (wire.B.Equals(pin)) { wire.B = junctionPin; }
            }

            return junctionPin;
        }

        /// <summary>
        /// Inverse of <see cref="ReplacePinWithJunction"/>: dissolve the junction and reconnect
        /// that wire (ends) toward target pin.
        /// </summary>
        public bool MergeJunctionIntoPin(PlacedComponent junction, PinRef target)
        {
            // A junction that is not part of this design is rejected, and nothing changes.
            if (junction == null || !Components.Contains(junction)) { return false; }
            if (target.ComponentId == junction.Id) { return false; }   // no self-connection

            PinRef junctionPin = new PinRef(junction.Id, 0, false);

            foreach (Wire wire in Wires)
            {
                // Every wire end on the junction's pin moves to the target, whichever end it is.
                if (wire.A.Equals(junctionPin)) { wire.A = target; }
                if (wire.B.Equals(junctionPin)) { wire.B = target; }
            }

            Components.Remove(junction);

            // Wire with same ends after merge (ex: port A → junction → A)
            Wires.RemoveAll(wire => wire.A.Equals(wire.B));

            // a junction that already linked the same two endpoints suddenly has
            // two wires with the same ends; keep one of them.
            RemoveDuplicateWires();

            return true;
        }

        private void RemoveDuplicateWires()
        {
            // Walks backward so that RemoveAt(i) never shifts indices not yet visited. The earlier
            // copy of a duplicate is the one kept, and the loop breaks because wire i no longer
            // exists.
            for (int i = Wires.Count - 1; i > 0; i--)
            {
                for (int j = 0; j < i; j++)
                {
                    bool sameDirection = Wires[i].A.Equals(Wires[j].A) && Wires[i].B.Equals(Wires[j].B);
                    bool oppositeDirection = Wires[i].A.Equals(Wires[j].B) && Wires[i].B.Equals(Wires[j].A);

                    if (sameDirection || oppositeDirection)
                    {
                        Wires.RemoveAt(i);
                        break;
                    }
                }
            }
        }


        /// <summary>
        /// Removes junctions with no wire on their pin.
        /// Returns how many were removed.
        /// </summary>
        public int RemoveOrphanJunctions()
        {
            int removed = 0;

            // Walks backward so that RemoveAt(i) does not skip the next component.
            for (int i = Components.Count - 1; i >= 0; i--)
            {
                PlacedComponent component = Components[i];

                // Junctions are recognized only by their primitive type id.
                if (component.TypeId != ComponentLibrary.IdOf(PrimitiveKind.Junction))
                {
                    continue;
                }

                if (!HasWireOn(new PinRef(component.Id, 0, false)))
                {
                    Components.RemoveAt(i);
                    removed++;
                }
            }

            return removed;
        }

        /// <summary>
        /// Removes every component that is not locked and every wire.
        /// Returns false if there was nothing to remove.
        /// </summary>
        public bool Clear()
        {
            bool hasEditableComponents = false;

            // Stops at the first unlocked component.
            for (int i = 0; i < Components.Count && !hasEditableComponents; i++)
            {
                hasEditableComponents = !Components[i].Locked;
            }

            if (!hasEditableComponents && Wires.Count == 0)
            {
                return false;
            }

            // Locked components stay, but every wire is removed, including wires attached to
            // locked components.
            Components.RemoveAll(component => !component.Locked);
            Wires.Clear();

            return true;
        }

        /// <summary>Every wire attached to this component.</summary>
        public List<Wire> WiresOf(int componentId)
        {
            List<Wire> result = new List<Wire>();

            foreach (Wire wire in Wires)
            {
                if (wire.A.ComponentId == componentId || wire.B.ComponentId == componentId)
                {
                    result.Add(wire);
                }
            }

            return result;
        }


        /// <summary>
        /// Copy of the design with its own component and wire instances.
        /// </summary>
        public CircuitDesign Clone()
        {
            // Component ids are copied unchanged, so the PinRefs in the copied wires still point
            // at the right components.
            CircuitDesign clone = new CircuitDesign(Id, Name);
            clone.InputOrder.AddRange(InputOrder);
            clone.OutputOrder.AddRange(OutputOrder);

            foreach (PlacedComponent c in Components)
            {
                clone.Components.Add(new PlacedComponent
                {
                    Id = c.Id,
                    TypeId = c.TypeId,
                    X = c.X,
                    Y = c.Y,
                    Rotation = c.Rotation,
                    Width = c.Width,
                    Label = c.Label,
                    Value = c.Value,
                    Locked = c.Locked
                });
            }

            foreach (Wire w in Wires)
            {
                Wire copy = new Wire(w.A, w.B) { ColorIndex = w.ColorIndex };
                copy.Points.AddRange(w.Points);
                clone.Wires.Add(copy);
            }

            return clone;
        }

        /// <summary>
        /// The component inside the design with this identifier, or null.
        /// </summary>
        public PlacedComponent Find(int componentId)
        {
            for (int i = 0; i < Components.Count; i++)
            {
                if (Components[i].Id == componentId)
                {
                    return Components[i];
                }
            }

            return null;
        }


        /// <summary>
        /// Id that never collides with existing components or components loaded from disk.
        /// </summary>
        private int NextId()
        {
            // Rescans all components on each call. With ids 3 and 7 and the counter at 1, it
            // returns 8 and leaves the counter at 9.
            for (int i = 0; i < Components.Count; i++)
            {
                if (Components[i].Id >= _nextComponentId)
                {
                    _nextComponentId = Components[i].Id + 1;
                }
            }

            return _nextComponentId++;
        }
    }
}
