/*
 * Compiles a grid design in two passes that share the compiler's fields. Flatten walks the design
 * and, recursively, every composite body; it emits one simulated component per primitive and feeds
 * pin keys and wire unions into a union-find. BuildNets then turns each union-find root that holds
 * a primitive pin into one net. Pins are named by string keys built from the copy's path,
 * component id, side and pin index, so one inner component used in two copies gets distinct keys.
 * Problems are collected on the returned circuit rather than thrown, except for null arguments.
 */
using System;
using System.Collections.Generic;

namespace OBDALIA.Core
{
    /// <summary>
    /// Transforms a <see cref="CircuitDesign"/> (components and wires placed on a grid) into a
    /// <see cref="CompiledCircuit"/>: pure data that a simulator can run without knowing anything
    /// about the editor.
    ///
    /// The compiler works in two phases.
    ///
    /// 1. Flattening. Only primitives evaluate signals, but the player composes modules.
    ///    Expanding composites recursively produces a flat list of primitives. Each expanded
    ///    copy is given a path ("3" then "3/1" then "3/1/12") so that every piece of the
    ///    flattened circuit still points back to a position in the player's source design.
    ///
    /// 2. Electrical connectivity. Wires are drawn by the player for convenience and reading,
    ///    but an electrical wire only stops where it meets another one, a pin or a signal
    ///    source. A wire that turns mid-way does not matter: everything tied to it is the same
    ///    electrical point. Connections are therefore computed by grouping pins and endpoints
    ///    together with a union-find, and not by comparing drawn cells, whose unit changes at
    ///    every corner and would split one wire into several apparent ones.
    /// </summary>
    public class CircuitCompiler
    {
        private readonly ComponentLibrary _library;

        /// <summary>
        /// Circuit being built by the current Compile call; Error writes into it, so it must be set
        /// before Flatten runs.
        /// </summary>
        private CompiledCircuit _circuit;
        /// <summary>
        /// Maps each pin key string to its union-find id; ids are handed out in order of first use
        /// by GetKeyId and also index _parent.
        /// </summary>
        private readonly Dictionary<string, int> _keyIds = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Union-find forest: _parent[id] is the parent of id, and an id equal to its own entry is
        /// a root.
        /// </summary>
        private readonly List<int> _parent = new List<int>();
        /// <summary>
        /// Holds only pins of emitted primitives; nets are made from these, so union-find nodes
        /// with no entry here, such as pins of composite blocks or of inner ports, only bridge
        /// connections.
        /// </summary>
        private readonly Dictionary<string, PinLocation> _pinLocations = new Dictionary<string, PinLocation>(StringComparer.Ordinal);
        /// <summary>
        /// Composite type ids on the current expansion chain, used to detect a type that contains
        /// itself.
        /// </summary>
        private readonly HashSet<string> _typeStack = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Maps every pin of a top-level component to its key so BuildNets can report which net
        /// each pin of the player's design ended up on, composite block pins included.
        /// </summary>
        private readonly Dictionary<PinRef, string> _topLevelPinKeys = new Dictionary<PinRef, string>();

        /// <param name="library">Component library used to resolve TypeId strings.</param>
        public CircuitCompiler(ComponentLibrary library)
        {
            _library = library ?? throw new ArgumentNullException(nameof(library));
        }

        /// <summary>Compiles a design into an engine-agnostic circuit.</summary>
        public CompiledCircuit Compile(CircuitDesign design)
        {
            if (design == null)
            {
                throw new ArgumentNullException(nameof(design));
            }

            // Every field is reset here, so one instance can compile several designs, but two
            // Compile calls on the same instance must not overlap.
            _circuit = new CompiledCircuit();
            _keyIds.Clear();
            _parent.Clear();
            _pinLocations.Clear();
            _typeStack.Clear();
            _topLevelPinKeys.Clear();

            // Path "" marks the top level; the root id 0 goes unused there because top-level
            // components use their own id.
            Flatten(design, "", 0);
            BuildNets();
            return _circuit;
        }

        /// <summary>
        /// rootId is the id of the top-level component this copy descends from, so every primitive
        /// emitted inside a composite points back to the block the player placed.
        /// </summary>
        private void Flatten(CircuitDesign design, string path, int rootId)
        {
            foreach (PlacedComponent placed in design.Components)
            {
                ComponentType type = _library.Resolve(placed.TypeId);
                if (type == null)
                {
                    // An unknown type is reported and skipped; wires to it still enter the
                    // union-find but meet no registered pin of that component.
                    Error("Type de composant inconnu : « " + placed.TypeId + " »", path);
                    continue;
                }

                if (path.Length == 0)
                {
                    RecordTopLevelPins(placed, type);
                }

                // Example: a primitive with id 12 inside top-level composite 3 gets
                // RootComponentId 3, not 12.
                int id = path.Length == 0 ? placed.Id : rootId;
                if (type.IsPrimitive)
                {
                    EmitPrimitive(placed, type, path, id);
                }
                else
                {
                    ExpandComposite(placed, type, path, id);
                }
            }

            // Wires at this level are processed after the components themselves, since they
            // name the pins that already exist in this (expanded) copy of the design.
            foreach (Wire wire in design.Wires)
            {
                // Both ends get union-find ids even when no primitive registered them, which is
                // how wires reach the pins of composite blocks.
                Union(KeyOf(path, wire.A), KeyOf(path, wire.B));
            }
        }

        private void RecordTopLevelPins(PlacedComponent placed, ComponentType type)
        {
            // Components with an invalid width get no top-level entries; for a primitive,
            // EmitPrimitive reports the width itself.
            if (!Signal.IsValidWidth(placed.Width))
            {
                return;
            }

            PinSpec[] inputs;
            PinSpec[] outputs;
            type.GetInstancePins(placed.Width, out inputs, out outputs);

            for (int i = 0; i < inputs.Length; i++)
            {
                // Keys use path "", matching the keys EmitPrimitive and ExpandComposite build for
                // the same top-level pin.
                _topLevelPinKeys[new PinRef(placed.Id, i, false)] = KeyOf("", placed.Id, false, i);
            }
            for (int i = 0; i < outputs.Length; i++)
            {
                _topLevelPinKeys[new PinRef(placed.Id, i, true)] = KeyOf("", placed.Id, true, i);
            }
        }

        private void EmitPrimitive(PlacedComponent placed, ComponentType type, string path, int rootId)
        {
            bool isTopLevel = path.Length == 0;
            bool isTopLevelPort = type.Primitive == PrimitiveKind.InputPort || type.Primitive == PrimitiveKind.OutputPort;
            if (isTopLevelPort && !isTopLevel)
            {
                // Ports of inner copies are guarded at the composite level instead
                return;
            }

            if (!Signal.IsValidWidth(placed.Width))
            {
                Error("Largeur de bus invalide (" + placed.Width.ToString() + ")", Describe(path, placed));
                return;
            }

            PinSpec[] inputs;
            PinSpec[] outputs;
            Primitives.GetPins(type.Primitive, placed.Width, out inputs, out outputs);

            SimComponent sim = new SimComponent
            {
                Kind = type.Primitive,
                Width = placed.Width,
                InputNets = new int[inputs.Length],
                OutputNets = new int[outputs.Length],
                Path = Describe(path, placed),
                RootComponentId = rootId
            };
            // The index is read before Add, so it equals the new component's position, which pins
            // and ports then refer to.
            int componentIndex = _circuit.Components.Count;
            _circuit.Components.Add(sim);

            for (int i = 0; i < inputs.Length; i++)
            {
                RegisterPin(KeyOf(path, placed.Id, false, i), componentIndex, i, false, inputs[i].Width);
            }
            for (int i = 0; i < outputs.Length; i++)
            {
                RegisterPin(KeyOf(path, placed.Id, true, i), componentIndex, i, true, outputs[i].Width);
            }

            if (isTopLevelPort)
            {
                RegisterTopLevelPort(placed, type, componentIndex);
            }
        }

        private void RegisterTopLevelPort(PlacedComponent placed, ComponentType type, int componentIndex)
        {
            string requestedLabel = placed.Label;
            if (string.IsNullOrEmpty(requestedLabel))
            {
                Error("Une entrée ou une sortie du circuit doit porter un nom", Describe("", placed));
                return;
            }

            Dictionary<string, int> ports = type.Primitive == PrimitiveKind.InputPort ? _circuit.InputPorts : _circuit.OutputPorts;
            // On a duplicate label the first port keeps it and the later one is reported; that
            // later component still stays in the circuit.
            if (ports.ContainsKey(requestedLabel))
            {
                Error(type.Primitive == PrimitiveKind.InputPort ? "Deux entrées portent le nom « " + requestedLabel + " »" : "Deux sorties portent le nom « " + requestedLabel + " »", Describe("", placed));
                return;
            }

            ports.Add(requestedLabel, componentIndex);
        }

        private void ExpandComposite(PlacedComponent placed, ComponentType type, string path, int rootId)
        {
            if (type.Design == null)
            {
                Error("Le composite « " + type.Id + " » n'a pas de circuit interne", Describe(path, placed));
                return;
            }
            // Add fails only when the type is already being expanded further up the chain, as in A
            // inside B inside A; the same type placed twice side by side passes because it is
            // removed once expanded.
            if (!_typeStack.Add(type.Id))
            {
                Error("Le composant « " + type.Id + " » se contient lui-même", Describe(path, placed));
                return;
            }

            // Example: component 1 inside copy "3" gets childPath "3/1".
            string childPath = path.Length == 0 ? placed.Id.ToString() : path + "/" + placed.Id.ToString();
            Flatten(type.Design, childPath, rootId);

            // Tie the wires of the composite block to the pins of the copy they were wired to
            for (int i = 0; i < type.Inputs.Length; i++)
            {
                // Input i of the block is tied to output pin 0 of the inner input port, a
                // component EmitPrimitive skips, so that key only bridges outside and inside
                // wires.
                Union(KeyOf(path, placed.Id, false, i), KeyOf(childPath, type.InputPortComponentIds[i], true, 0));
            }
            for (int i = 0; i < type.Outputs.Length; i++)
            {
                // Likewise output i of the block is tied to input pin 0 of the inner output port.
                Union(KeyOf(path, placed.Id, true, i), KeyOf(childPath, type.OutputPortComponentIds[i], false, 0));
            }

            _typeStack.Remove(type.Id);
        }

        private void BuildNets()
        {
            Dictionary<int, int> rootToNet = new Dictionary<int, int>();
            Dictionary<int, int> netToFirstComponent = new Dictionary<int, int>();

            // The first pin seen for a union-find root creates its net and fixes its width; later
            // pins of that root are checked against it.
            foreach (KeyValuePair<string, PinLocation> entry in _pinLocations)
            {
                int root = Find(GetKeyId(entry.Key));
                PinLocation location = entry.Value;

                int net;
                if (!rootToNet.TryGetValue(root, out net))
                {
                    net = _circuit.Nets.Count;
                    _circuit.Nets.Add(new SimNet { Width = location.Width });
                    rootToNet.Add(root, net);
                    // The first component is kept to name the pin that fixed the width in a
                    // mismatch message.
                    netToFirstComponent.Add(net, location.ComponentIndex);
                }

                SimNet simNet = _circuit.Nets[net];
                if (simNet.Width != location.Width)
                {
                    string componentPath = _circuit.Components[location.ComponentIndex].Path;
                    string otherPath = _circuit.Components[netToFirstComponent[net]].Path;
                    // A mismatch is reported but the pin is still attached to the net.
                    Error("Largeurs incompatibles : « " + componentPath + " » est en " + location.Width.ToString() + Bits(location.Width) + ", mais ce câble en porte " + simNet.Width.ToString() + Bits(simNet.Width) + " (fixé par « " + otherPath + " »)", null);
                }

                SimComponent simComponent = _circuit.Components[location.ComponentIndex];
                if (location.IsOutput)
                {
                    simComponent.OutputNets[location.PinIndex] = net;
                    // Drivers are only counted here; more than one is reported after every pin is
                    // placed.
                    simNet.DriverCount++;
                }
                else
                {
                    simComponent.InputNets[location.PinIndex] = net;
                    // A component with two inputs on the same net appears twice in Sinks; an input
                    // wired to nothing still gets a net of its own with no driver.
                    simNet.Sinks.Add(location.ComponentIndex);
                }
            }

            foreach (KeyValuePair<PinRef, string> entry in _topLevelPinKeys)
            {
                int keyId;
                int net;
                // A key has no id when that pin was never wired or tied, and its root has no net
                // when no primitive pin joined it; such pins get no entry.
                if (_keyIds.TryGetValue(entry.Value, out keyId) && rootToNet.TryGetValue(Find(keyId), out net))
                {
                    _circuit.TopLevelPinNets[entry.Key] = net;
                }
            }

            foreach (SimNet net in _circuit.Nets)
            {
                if (net.DriverCount > 1)
                {
                    Error("Conflit : " + net.DriverCount.ToString() + " sorties pilotent le même câble", null);
                }
            }
        }

        private void RegisterPin(string key, int componentIndex, int pinIndex, bool isOutput, int width)
        {
            // The id is created even for a pin with no wire, so BuildNets can always Find it.
            GetKeyId(key);
            _pinLocations[key] = new PinLocation
            {
                ComponentIndex = componentIndex,
                PinIndex = pinIndex,
                IsOutput = isOutput,
                Width = width
            };
        }

        private int GetKeyId(string key)
        {
            int id;
            if (_keyIds.TryGetValue(key, out id))
            {
                return id;
            }
            // A new id starts as its own root; _parent and _keyIds grow together so ids stay
            // dense.
            id = _parent.Count;
            _parent.Add(id);
            _keyIds.Add(key, id);
            return id;
        }

        private int Find(int id)
        {
            // Path halving: each step points the node at its grandparent. Example: parents 1→0,
            // 0→2, 2→2; Find(1) sets parent[1] to 2 and returns 2.
            while (_parent[id] != id)
            {
                _parent[id] = _parent[_parent[id]];
                id = _parent[id];
            }
            return id;
        }

        private void Union(string a, string b)
        {
            int rootA = Find(GetKeyId(a));
            int rootB = Find(GetKeyId(b));
            if (rootA != rootB)
            {
                // B's root is hung under A's root with no rank, so the side chosen only changes
                // tree shape, not which keys are joined.
                _parent[rootB] = rootA;
            }
        }

        private static string KeyOf(string path, PinRef pin)
        {
            return KeyOf(path, pin.ComponentId, pin.IsOutput, pin.PinIndex);
        }

        private static string KeyOf(string path, int componentId, bool isOutput, int pinIndex)
        {
            // Example: path "3/1", component 12, output pin 0 gives "3/1#12.o0"; the same pin at
            // the top level is "#12.o0", so copies of one inner design stay apart.
            return path + "#" + componentId.ToString() + (isOutput ? ".o" : ".i") + pinIndex.ToString();
        }

        private static string Bits(int width)
        {
            // Width 1 or below takes the singular.
            return width > 1 ? " bits" : " bit";
        }

        private static string Describe(string path, PlacedComponent placed)
        {
            // Example: path "3/1", TypeId T, id 5, label a gives "3/1/T#5 (a)".
            string description = placed.TypeId + "#" + placed.Id.ToString();
            if (!string.IsNullOrEmpty(placed.Label))
            {
                description += " (" + placed.Label + ")";
            }
            return path.Length == 0 ? description : path + "/" + description;
        }

        /// <summary>
        /// Where a registered pin sits in the compiled circuit and the width it expects, kept until
        /// BuildNets assigns nets.
        /// </summary>
        private struct PinLocation
        {
            public int ComponentIndex;
            public int PinIndex;
            public bool IsOutput;
            public int Width;
        }

        private void Error(string message, string path)
        {
            // Errors are collected, not thrown, so compilation goes on and the returned circuit
            // lists every problem found.
            _circuit.Errors.Add(new CompileError(message, path));
        }
    }
}
