using System;
using System.Collections.Generic;

namespace OBDALIA.Core
{
    /// <summary>
    /// A type of a component as the SIMULATOR and the EDITOR see it: the same
    /// list of pins — width and name — whether it's a primitive or one of
    /// the complex components the player has built.
    /// </summary>
    public class ComponentType
    {
        public string Id { get; private set; }
        public string DisplayName { get; private set; }
        public bool IsPrimitive { get; private set; }

        /// <summary>Set only when <see cref="IsPrimitive"/> is true.</summary>
        public PrimitiveKind Primitive { get; private set; }

        /// <summary>The complex component's design.  Null for primitives.</summary>
        public CircuitDesign Design { get; private set; }

        /// <summary>
        /// Input and output ports in a canonical, deterministic order.  For the primitives this
        /// is its fixed interface, and for complex components, the order marked in the level
        /// followed by the remaining ports by name.
        /// </summary>
        public PinSpec[] Inputs { get; private set; }
        public PinSpec[] Outputs { get; private set; }

        /// <summary>
        /// Identifier of each input port at the level of this type's design, in the SAME ORDER
        /// as <see cref="Inputs"/>.  Null for primitives (they have no inside).
        /// </summary>
        public int[] InputPortComponentIds { get; private set; }

        /// <summary>
        /// Identifier of each output port at the level of this type's design,
        /// in the ORDER as <see cref="Outputs"/> — see <see cref="InputPortComponentIds"/>.
        /// </summary>
        public int[] OutputPortComponentIds { get; private set; }

        /// <summary>
        /// Widest port's width (minimum 1).
        /// </summary>
        public int MaxPortWidth
        {
            get
            {
                int width = 1;

                // Inputs and outputs are both scanned. An empty interface yields 1.
                foreach (PinSpec p in Inputs)
                {
                    if (p.Width > width)
                    {
                        width = p.Width;
                    }
                }

                foreach (PinSpec p in Outputs)
                {
                    if (p.Width > width)
                    {
                        width = p.Width;
                    }
                }

                return width;
            }
        }


        private ComponentType() { }


        /// <summary>
        /// A simulation primitive viewed as just another component, with the
        /// pins <see cref="Primitives.GetPins"/> gives for the given width.
        /// </summary>
        public static ComponentType FromPrimitive(PrimitiveKind kind, int defaultWidth = 1)
        {
            PinSpec[] inputs, outputs;
            // The stored pins are for defaultWidth. Instances of another width get theirs from
            // GetInstancePins.
            Primitives.GetPins(kind, defaultWidth, out inputs, out outputs);

            return new ComponentType
            {
                Id = kind.ToString().ToLowerInvariant(),
                DisplayName = Primitives.DisplayName(kind),
                IsPrimitive = true,
                Primitive = kind,
                Inputs = inputs,
                Outputs = outputs
            };
        }


        /// <summary>
        /// A complex component built from the given design, REGARDLESS of whether or not 
        /// it can be simulated.  Its ports are the design's input and output
        /// terminals, in a deterministic order: first those listed in
        /// <see cref="CircuitDesign.InputOrder"/>/<see cref="CircuitDesign.OutputOrder"/>,
        /// then the rest ordered by label.  Components whose type the library can't resolve
        /// are not taken as ports.
        /// </summary>
        public static ComponentType FromDesign(CircuitDesign design, ComponentLibrary library)
        {
            if (design == null)
            {
                throw new ArgumentNullException("design");
            }

            List<PlacedComponent> inputs = new List<PlacedComponent>();
            List<PlacedComponent> outputs = new List<PlacedComponent>();

            foreach (PlacedComponent c in design.Components)
            {
                // Only placed InputPort and OutputPort primitives become ports. Nested complex
                // components and unresolved types never do.
                ComponentType referenced = library.Resolve(c.TypeId);

                if (referenced == null || !referenced.IsPrimitive)
                {
                    continue;
                }

                if (referenced.Primitive == PrimitiveKind.InputPort)
                {
                    inputs.Add(c);
                }
                else if (referenced.Primitive == PrimitiveKind.OutputPort)
                {
                    outputs.Add(c);
                }
            }

            // Sort is not stable, but ComparePorts ends on the unique Id, so the order stays
            // deterministic.
            inputs.Sort(delegate(PlacedComponent i, PlacedComponent j)
                        { return ComparePorts(i, j, design.InputOrder); });

            outputs.Sort(delegate(PlacedComponent i, PlacedComponent j)
                        { return ComparePorts(i, j, design.OutputOrder); });

            return new ComponentType
            {
                Id = design.Id,
                DisplayName = string.IsNullOrEmpty(design.Name) ? design.Id : design.Name,
                IsPrimitive = false,
                Design = design,
                Inputs = ToPinSpecs(inputs),
                Outputs = ToPinSpecs(outputs),
                InputPortComponentIds = ToIds(inputs),
                OutputPortComponentIds = ToIds(outputs)
            };
        }

        private static int ComparePorts(PlacedComponent a, PlacedComponent b,
                                        List<string> wanted)
        {
            int rankA = Rank(a, wanted);
            int rankB = Rank(b, wanted);

            if (rankA != rankB)
            {
                return rankA.CompareTo(rankB);
            }

            // A null label sorts as an empty string, and equal labels fall back to the component
            // id.
            int compared = string.CompareOrdinal(a.Label ?? "", b.Label ?? "");
            return compared != 0 ? compared : a.Id.CompareTo(b.Id);
        }

        /// <summary>
        /// 0, 1, 2...: position in the level; <c>int.MaxValue</c>: not listed
        /// (or the level didn't indicate an order), so it goes
        /// after those alphabetically ordered.
        /// </summary>
        private static int Rank(PlacedComponent port, List<string> wanted)
        {
            if (wanted == null || wanted.Count == 0)
            {
                return int.MaxValue;
            }

            // Labels must match exactly. With InputOrder [B, A] and ports A, C, B, the resulting
            // order is B, A, C.
            int index = wanted.IndexOf(port.Label ?? "");
            return index >= 0 ? index : int.MaxValue;
        }

        private static PinSpec[] ToPinSpecs(List<PlacedComponent> ports)
        {
            PinSpec[] result = new PinSpec[ports.Count];

            for (int i = 0; i < ports.Count; i++)
            {
                // A null label becomes an empty pin name, and the width comes from the placed
                // port.
                result[i] = new PinSpec(ports[i].Label ?? "", ports[i].Width);
            }

            return result;
        }

        private static int[] ToIds(List<PlacedComponent> ports)
        {
            int[] result = new int[ports.Count];

            for (int i = 0; i < ports.Count; i++)
            {
                result[i] = ports[i].Id;
            }

            return result;
        }


        /// <summary>
        /// Pins a concrete instance of this type has: a primitive's adjust to
        /// the instance's width (see <see cref="Primitives.GetPins"/>); a composite's
        /// are always the ones it has.
        /// </summary>
        public void GetInstancePins(int instanceWidth,
                                    out PinSpec[] inputs, out PinSpec[] outputs)
        {
            if (IsPrimitive)
            {
                // A primitive's pins are recomputed for each instance's width.
                Primitives.GetPins(Primitive, instanceWidth, out inputs, out outputs);
                return;
            }

            // A composite returns its stored arrays as they are, whatever instanceWidth is given.
            inputs = Inputs;
            outputs = Outputs;
        }
    }
}
