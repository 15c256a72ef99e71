using System.Collections.Generic;

namespace OBDALIA.Core
{
    /// <summary>
    /// Gives every wire in a design its travel direction.
    ///
    /// A wire names its two ends, but values travel from an output pin onward.
    /// This walks outward from the output pins and records which wires are drawn
    /// the wrong way round. Wires that no output pin reaches are left as drawn.
    /// It keeps no state between calls.
    /// </summary>
    public static class WireFlow
    {
        /// <summary>
        /// Fills reversed with one flag per wire, index-aligned with design.Wires; true means the
        /// wire carries its value from B to A. A null design leaves it empty.
        /// </summary>
        public static void Orient(CircuitDesign design, List<bool> reversed)
        {
            reversed.Clear();
            if (design == null)
            {
                return;
            }

            List<Wire> wires = design.Wires;
            for (int w = 0; w < wires.Count; w++)
            {
                reversed.Add(false);
            }
            if (wires.Count == 0)
            {
                return;
            }

            // Maps each pin to every wire touching it, so a pin shared by several wires fans out
            // to all of them.
            var touching = new Dictionary<PinRef, List<int>>();
            for (int w = 0; w < wires.Count; w++)
            {
                Attach(touching, wires[w].A, w);
                Attach(touching, wires[w].B, w);
            }

            // Shared across all seeds, so a wire reached from an earlier output pin keeps the
            // direction that pin gave it and is never reoriented.
            var done = new bool[wires.Count];
            var queue = new Queue<PinRef>();
            for (int w = 0; w < wires.Count; w++)
            {
                Seed(touching, done, queue, wires, reversed, wires[w].A);
                Seed(touching, done, queue, wires, reversed, wires[w].B);
            }
        }

        private static void Attach(Dictionary<PinRef, List<int>> touching, PinRef pin, int wire)
        {
            if (!touching.TryGetValue(pin, out List<int> on))
            {
                on = new List<int>(2);
                touching.Add(pin, on);
            }
            on.Add(wire);
        }

        private static void Seed(Dictionary<PinRef, List<int>> touching, bool[] done, Queue<PinRef> queue, List<Wire> wires, List<bool> reversed, PinRef source)
        {
            // Only output pins start a walk; input pins on unreached wires leave those wires as
            // drawn.
            if (!source.IsOutput)
            {
                return;
            }

            // The queue is empty whenever a walk ends, so clearing only matters if it starts
            // non-empty.
            queue.Clear();
            queue.Enqueue(source);
            while (queue.Count > 0)
            {
                PinRef reached = queue.Dequeue();
                if (!touching.TryGetValue(reached, out List<int> on))
                {
                    continue;
                }
                for (int i = 0; i < on.Count; i++)
                {
                    int w = on[i];
                    if (done[w])
                    {
                        continue;
                    }

                    done[w] = true;
                    Wire wire = wires[w];
                    // The wire was entered at the reached pin, so if that pin is its B end, values
                    // travel B to A.
                    bool flipped = wire.B.Equals(reached);
                    reversed[w] = flipped;
                    queue.Enqueue(flipped ? wire.A : wire.B);
                }
            }
        }
    }
}
