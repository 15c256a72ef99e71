using System;
using System.Collections.Generic;

namespace OBDALIA.Core
{
    /// <summary>A primitive instance of a compiled circuit, wired to nets by index.</summary>
    public class SimComponent
    {
        public PrimitiveKind Kind;
        public int Width;
        /// <summary>
        /// Entries are indexes into CompiledCircuit.Nets.
        /// </summary>
        public int[] InputNets;
        public int[] OutputNets;
        public string Path;
        public int RootComponentId;

        public bool IsSequential
        {
            get { return Primitives.IsSequential(Kind); }
        }
    }

    /// <summary>A net of a compiled circuit: its width, driver count and sink components.</summary>
    public class SimNet
    {
        /// <summary>
        /// How many component outputs drive this net.
        /// </summary>
        public int DriverCount;
        public int Width = 1;
        /// <summary>
        /// Indexes into CompiledCircuit.Components of the components that read this net.
        /// </summary>
        public readonly List<int> Sinks = new List<int>();
    }

    /// <summary>A problem found while compiling a design, with the path where it happened.</summary>
    public class CompileError
    {
        public string Message;
        public string Path;

        public CompileError(string message, string path)
        {
            Message = message;
            Path = path;
        }

        public override string ToString()
        {
            if (!string.IsNullOrEmpty(Path))
            {
                return Path + " : " + Message;
            }

            return Message;
        }
    }

    /// <summary>
    /// A design flattened into primitives and nets, with the ports and the
    /// top-level pin-to-net map, plus the errors found on the way.
    /// </summary>
    public class CompiledCircuit
    {
        public readonly List<SimComponent> Components = new List<SimComponent>();
        public readonly List<SimNet> Nets = new List<SimNet>();

        /// <summary>
        /// Keyed by port name, compared ordinally and case-sensitively. The values are component indexes.
        /// </summary>
        public readonly Dictionary<string, int> InputPorts =
            new Dictionary<string, int>(StringComparer.Ordinal);

        public readonly Dictionary<string, int> OutputPorts =
            new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Keyed by PinRef, so lookups depend on PinRef's equality.
        /// </summary>
        public readonly Dictionary<PinRef, int> TopLevelPinNets = new Dictionary<PinRef, int>();

        public readonly List<CompileError> Errors = new List<CompileError>();

        public bool IsValid
        {
            get { return Errors.Count == 0; }
        }

        /// <summary>Net of a top-level pin, or -1 if the pin has none.</summary>
        public int NetOfPin(PinRef pin)
        {
            int net;
            return TopLevelPinNets.TryGetValue(pin, out net) ? net : -1;
        }
    }
}
