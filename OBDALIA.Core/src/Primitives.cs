/*
 * Gives each primitive kind its pin layout for a given bus width, along with a display name.
 * GetPins rejects an invalid width before choosing pins by kind. Pin order is the pin index used
 * elsewhere: Simulation reads a register's save signal as input 1, and the Splitter and Maker bit
 * pins by their index i.
 */
using System;
using System.Collections.Generic;

namespace OBDALIA.Core
{
    /// <summary>Largeur et nom d'une broche d'un primitif.</summary>
    public readonly struct PinSpec
    {
        /// <summary>
        /// Pin name as used for this primitive, such as "a", "save" or "bit3".
        /// </summary>
        public readonly string Name;
        /// <summary>
        /// Width of the pin in bits.
        /// </summary>
        public readonly int Width;

        public PinSpec(string name, int width) { Name = name; Width = width; }

        /// <summary>
        /// For example, "a:8".
        /// </summary>
        public override string ToString() { return Name + ":" + Width; }
    }

    public static class Primitives
    {
        /// <summary>
        /// Display names for primitive kinds; a kind not listed here falls back to its enum name in
        /// DisplayName.
        /// </summary>
        private static readonly Dictionary<PrimitiveKind, string> DisplayNames = new Dictionary<PrimitiveKind, string>
        {
            { PrimitiveKind.Nand,  "NAND"  },
            { PrimitiveKind.Not,   "NOT"   },
            { PrimitiveKind.And,   "AND"   },
            { PrimitiveKind.Or,    "OR"    },
            { PrimitiveKind.Nor,   "NOR"   },
            { PrimitiveKind.Xor,   "XOR"   },
            { PrimitiveKind.Xnor,  "XNOR"  },
            { PrimitiveKind.ConstOn,  "ON"  },
            { PrimitiveKind.ConstOff, "OFF" },
            { PrimitiveKind.InputPort,  "Entrée" },
            { PrimitiveKind.OutputPort, "Sortie" },
            { PrimitiveKind.Delay,      "Delay"    },
            { PrimitiveKind.Register,   "Registre" },
            { PrimitiveKind.Splitter,   "Splitter" },
            { PrimitiveKind.Maker,      "Maker"    },
            { PrimitiveKind.Junction,   "Nœud" },
        };

        /// <summary>Le primitif garde un état d'une étape sur la suivante.</summary>
        public static bool IsSequential(PrimitiveKind kind)
        {
            // Only Delay and Register keep state between steps.
            return kind == PrimitiveKind.Delay || kind == PrimitiveKind.Register;
        }

        /// <summary>
        /// Calcule les broches d'un primitif pour une largeur de bus donnée.
        /// C'est ici, et seulement ici, que la largeur change la forme d'un composant.
        /// </summary>
        public static void GetPins(PrimitiveKind kind, int width,
            out PinSpec[] inputs, out PinSpec[] outputs)
        {
            // A width of 0 or 65 throws here before any pins are built.
            if (!Signal.IsValidWidth(width))
                throw new ArgumentOutOfRangeException("width", width, "Largeur de bus invalide.");

            switch (kind)
            {
                // All six two-input gates share one layout: both inputs and the output have the
                // full bus width, because the gates work bit by bit.
                case PrimitiveKind.Nand:
                case PrimitiveKind.And:
                case PrimitiveKind.Or:
                case PrimitiveKind.Nor:
                case PrimitiveKind.Xor:
                case PrimitiveKind.Xnor:
                    inputs = new[] { new PinSpec("a", width), new PinSpec("b", width) };
                    outputs = new[] { new PinSpec("out", width) };
                    break;

                case PrimitiveKind.Not:
                    inputs = new[] { new PinSpec("in", width) };
                    outputs = new[] { new PinSpec("out", width) };
                    break;

                // Constants have only an output; ConstOn drives every bit of that width to 1.
                case PrimitiveKind.ConstOn:
                case PrimitiveKind.ConstOff:
                    inputs = Array.Empty<PinSpec>();
                    outputs = new[] { new PinSpec("out", width) };
                    break;

                case PrimitiveKind.InputPort:
                    inputs = Array.Empty<PinSpec>();
                    outputs = new[] { new PinSpec("out", width) };
                    break;

                case PrimitiveKind.OutputPort:
                    inputs = new[] { new PinSpec("in", width) };
                    outputs = Array.Empty<PinSpec>();
                    break;

                // A junction has a single input named "net" and no output pin.
                case PrimitiveKind.Junction:
                    inputs = new[] { new PinSpec("net", width) };
                    outputs = Array.Empty<PinSpec>();
                    break;

                case PrimitiveKind.Delay:
                    inputs = new[] { new PinSpec("in", width) };
                    outputs = new[] { new PinSpec("out", width) };
                    break;

                case PrimitiveKind.Register:
                    // The save pin is always 1 bit wide, whatever the bus width.
                    inputs = new[] { new PinSpec("in", width), new PinSpec("save", 1) };
                    outputs = new[] { new PinSpec("out", width) };
                    break;

                // For width 8 this gives one 8-bit input and eight 1-bit outputs named bit0 to
                // bit7.
                case PrimitiveKind.Splitter:
                    inputs = new[] { new PinSpec("in", width) };
                    outputs = BuildBitPins(width);
                    break;

                // Mirror of the splitter: one 1-bit input per bus bit, gathered into a single
                // output.
                case PrimitiveKind.Maker:
                    inputs = BuildBitPins(width);
                    outputs = new[] { new PinSpec("out", width) };
                    break;

                // Reached only by a kind with no case above.
                default:
                    throw new ArgumentOutOfRangeException("kind", kind, "Primitive inconnue.");
            }
        }

        /// <summary>
        /// Pin bitN carries bit N of the bus, so bit0 is the least significant bit.
        /// </summary>
        private static PinSpec[] BuildBitPins(int width)
        {
            var pins = new PinSpec[width];
            for (int i = 0; i < width; i++)
                pins[i] = new PinSpec("bit" + i, 1);
            return pins;
        }

        public static string DisplayName(PrimitiveKind kind)
        {
            string name;
            return DisplayNames.TryGetValue(kind, out name) ? name : kind.ToString();
        }
    }
}
