using System;
using System.Collections.Generic;

namespace OBDALIA.Core
{
    /// <summary>
    /// Simulation événementielle par étapes.
    ///
    /// Convention de temps : au t0, toutes les sources externes (entrées, registres)
    /// sont à leur valeur d'échantillonnage. On propage alors jusqu'à stabilisation.
    /// On échantillonne ensuite les délais et les registres qui demandent une
    /// sauvegarde, ce qui relance une propagation.
    /// </summary>
    public class Simulation
    {
        private readonly CompiledCircuit _circuit;
        /// <summary>
        /// Nets and components are indexed as in the compiled circuit.
        /// </summary>
        private readonly ulong[] _netValues;        // valeur courante de chaque net
        /// <summary>
        /// An input port also stores its value here, set by SetInput.
        /// </summary>
        private readonly ulong[] _state;            // état interne (Delay, Register) par composant
        private readonly ulong[] _nextState;        // état calculé pendant l'échantillonnage
        private readonly Queue<int> _pending = new Queue<int>();
        private readonly bool[] _isPending;
        /// <summary>
        /// Counted in evaluations, not iterations; for example, 10 components give 64 × 10 + 1024 =
        /// 1664.
        /// </summary>
        private readonly int _evaluationBudget;
        /// <summary>
        /// Evaluations of each component during the current Settle, used to locate a loop.
        /// </summary>
        private readonly int[] _evaluations;

        /// <summary>Nombre d'évaluations du dernier <see cref="Settle"/>.</summary>
        public int LastSettleCost { get; private set; }

        /// <summary>
        /// Racines de composants dont l'évaluation se répète au-delà de la normale
        /// pendant le dernier <see cref="Settle"/> qui a abouti à Oscillating.
        /// Vide si rien ne s'en dégage, ou si le dernier Settle s'est stabilisé.
        /// Ordre : le plus suspect d'abord.
        /// </summary>
        public IList<int> OscillatingRootIds { get { return _oscillatingRoots; } }

        private readonly List<int> _oscillatingRoots = new List<int>();

        public CompiledCircuit Circuit { get { return _circuit; } }

        public Simulation(CompiledCircuit circuit)
        {
            if (circuit == null) throw new ArgumentNullException("circuit");
            if (!circuit.IsValid)
                throw new ArgumentException("Impossible de simuler un circuit qui n'a pas compilé.", "circuit");

            _circuit = circuit;
            _netValues = new ulong[circuit.Nets.Count];
            _state = new ulong[circuit.Components.Count];
            _nextState = new ulong[circuit.Components.Count];
            _isPending = new bool[circuit.Components.Count];
            _evaluations = new int[circuit.Components.Count];

            // Budget d'évaluations par propagation : au-delà, le circuit est
            // considéré comme oscillant.
            _evaluationBudget = 64 * Math.Max(1, circuit.Components.Count) + 1024;
            Reset();
        }

        /// <summary>Remet tous les états à zéro et relance une propagation complète.</summary>
        public SettleStatus Reset()
        {
            Array.Clear(_netValues, 0, _netValues.Length);
            Array.Clear(_state, 0, _state.Length);
            Array.Clear(_nextState, 0, _nextState.Length);
            _pending.Clear();
            Array.Clear(_isPending, 0, _isPending.Length);

            // Every component is queued because all nets start at zero, which can differ from what
            // a gate drives (a NOT on zero drives ones).
            for (int i = 0; i < _circuit.Components.Count; i++) Enqueue(i);
            return Settle();
        }

        public void SetInput(string portName, ulong value)
        {
            int componentIndex;
            if (!_circuit.InputPorts.TryGetValue(portName, out componentIndex))
                throw new ArgumentException("Port d'entrée inconnu : « " + portName + " »", "portName");

            var comp = _circuit.Components[componentIndex];
            // The value is cut to the port width. For example, 5 on a 2-bit port becomes 1.
            _state[componentIndex] = Signal.Truncate(value, comp.Width);
            // Nothing propagates until the next Settle or Tick.
            Enqueue(componentIndex);
        }

        public void SetInput(string portName, bool value)
        {
            SetInput(portName, value ? 1UL : 0UL);
        }

        public ulong GetOutput(string portName)
        {
            int componentIndex;
            if (!_circuit.OutputPorts.TryGetValue(portName, out componentIndex))
                throw new ArgumentException("Port de sortie inconnu : « " + portName + " »", "portName");

            var comp = _circuit.Components[componentIndex];
            // An output port reads its single input net. An unconnected net reads as 0.
            return ReadNet(comp.InputNets[0]);
        }

        public bool GetOutputBit(string portName)
        {
            return (GetOutput(portName) & 1UL) != 0UL;
        }

        /// <summary>Valeur courante du net d'index interne donné ; sert aux sondes.</summary>
        public ulong GetNetValue(int netIndex)
        {
            return ReadNet(netIndex);
        }

        /// <summary>Propage les changements jusqu'à stabilisation ou jusqu'au budget.</summary>
        public SettleStatus Settle()
        {
            int budget = _evaluationBudget;
            int cost = 0;
            Array.Clear(_evaluations, 0, _evaluations.Length);
            _oscillatingRoots.Clear();

            while (_pending.Count > 0)
            {
                // The budget is checked before each evaluation. The queue is kept as is, so a
                // later Settle resumes it with a fresh budget.
                if (cost >= budget)
                {
                    CollectOscillating();
                    LastSettleCost = cost;
                    return SettleStatus.Oscillating;
                }

                int index = _pending.Dequeue();
                _isPending[index] = false;
                Evaluate(index);
                _evaluations[index]++;
                cost++;
            }

            LastSettleCost = cost;
            return SettleStatus.Stable;
        }

        /// <summary>
        /// Repère les composants les plus réévalués pendant le dernier Settle.
        ///
        /// Au moment où le budget part, seul l'historique des évaluations dit où a
        /// tourné la boucle : tout composant évalué au moins le quart du maximum est
        /// retenu, et l'on en garde au plus six racines, les plus actives d'abord.
        /// </summary>
        private void CollectOscillating()
        {
            int peak = 0;
            for (int i = 0; i < _evaluations.Length; i++)
                if (_evaluations[i] > peak) peak = _evaluations[i];
            // A peak below 2 means no component was evaluated repeatedly, so there is no culprit
            // to name.
            if (peak < 2) return;

            // For example, a peak of 100 gives a threshold of 25. The minimum of 2 excludes
            // components evaluated only once.
            int threshold = Math.Max(2, peak / 4);
            var culprits = new List<int>();
            for (int i = 0; i < _evaluations.Length; i++)
                if (_evaluations[i] >= threshold) culprits.Add(i);

            culprits.Sort((a, b) => _evaluations[b].CompareTo(_evaluations[a]));
            foreach (int index in culprits)
            {
                int root = _circuit.Components[index].RootComponentId;
                // Root 0 is skipped and never reported. Several components with the same root are
                // reported once.
                if (root == 0 || _oscillatingRoots.Contains(root)) continue;
                _oscillatingRoots.Add(root);
                if (_oscillatingRoots.Count >= 6) return;
            }
        }

        /// <summary>
        /// Avance d'une étape de checkpoint (système d'horloge global) :
        /// <list type="number">
        /// <item>propage jusqu'à stabilisation ;</item>
        /// <item>échantillonne tous les délais et les registres qui sauvent ;</item>
        /// <item>applique les nouveaux états et propage l'impact sur les sorties.</item>
        /// </list>
        /// </summary>
        public SettleStatus Tick()
        {
            // The first Settle makes sure sampling reads stable nets rather than values still in
            // transit.
            var status = Settle();
            if (status == SettleStatus.Oscillating) return status;

            var components = _circuit.Components;

            // Échantillonnage des sources d'états (t0 -> t1)
            for (int i = 0; i < components.Count; i++)
            {
                var comp = components[i];
                if (!comp.IsSequential) continue;

                _nextState[i] = SampleNextState(comp, i);
            }

            // Application (t1)
            for (int i = 0; i < components.Count; i++)
            {
                var comp = components[i];
                if (!comp.IsSequential) continue;

                // Only changed states are queued, so a Tick without change costs little.
                if (_state[i] != _nextState[i])
                {
                    _state[i] = _nextState[i];
                    Enqueue(i);
                }
            }

            // Propagation de la nouvelle impulsion temporelle (t1->t2)
            return Settle();
        }

        private ulong SampleNextState(SimComponent component, int index)
        {
            switch (component.Kind)
            {
                case PrimitiveKind.Delay:
                    return ReadNet(component.InputNets[0]);

                case PrimitiveKind.Register:
                    ulong save = ReadNet(component.InputNets[1]);
                    // With save at 0 the register keeps its value.
                    if ((save & 1UL) == 0UL)
                        return _state[index];
                    return ReadNet(component.InputNets[0]);

                default:
                    return _state[index];
            }
        }

        private void Evaluate(int index)
        {
            var comp = _circuit.Components[index];
            int width = comp.Width;

            switch (comp.Kind)
            {
                case PrimitiveKind.Nand:
                    // Bits above the width are cut by Drive, so ~ never leaks ones above the bus.
                    Drive(comp, 0, ~(In(comp, 0) & In(comp, 1)), width);
                    break;
                case PrimitiveKind.And:
                    Drive(comp, 0, In(comp, 0) & In(comp, 1), width);
                    break;
                case PrimitiveKind.Or:
                    Drive(comp, 0, In(comp, 0) | In(comp, 1), width);
                    break;
                case PrimitiveKind.Nor:
                    Drive(comp, 0, ~(In(comp, 0) | In(comp, 1)), width);
                    break;
                case PrimitiveKind.Xor:
                    Drive(comp, 0, In(comp, 0) ^ In(comp, 1), width);
                    break;
                case PrimitiveKind.Xnor:
                    Drive(comp, 0, ~(In(comp, 0) ^ In(comp, 1)), width);
                    break;
                case PrimitiveKind.Not:
                    Drive(comp, 0, ~In(comp, 0), width);
                    break;
                case PrimitiveKind.ConstOn:
                    Drive(comp, 0, ulong.MaxValue, width);
                    break;
                case PrimitiveKind.ConstOff:
                    Drive(comp, 0, 0UL, width);
                    break;
                case PrimitiveKind.InputPort:
                case PrimitiveKind.Delay:
                case PrimitiveKind.Register:
                    // These three kinds drive their stored state rather than computing from their
                    // inputs.
                    Drive(comp, 0, _state[index], width);
                    break;
                case PrimitiveKind.OutputPort:
                case PrimitiveKind.Junction:
                    break;   // rien à pousser
                case PrimitiveKind.Splitter:
                    ulong bus = In(comp, 0);
                    for (int i = 0; i < comp.OutputNets.Length; i++)
                        Drive(comp, i, (bus >> i) & 1UL, 1);
                    break;
                case PrimitiveKind.Maker:
                    ulong gathered = 0UL;
                    for (int i = 0; i < comp.InputNets.Length; i++)
                        gathered |= (In(comp, i) & 1UL) << i;
                    // Tronqué sur la largeur du bus.
                    Drive(comp, 0, gathered, width);
                    break;
                default:
                    throw new InvalidOperationException("Primitive non gérée : " + comp.Kind);
            }
        }

        /// <summary>Valeur lue sur une broche d'entrée d'un composant.</summary>
        private ulong In(SimComponent component, int pinIndex)
        {
            return ReadNet(component.InputNets[pinIndex]);
        }

        private ulong ReadNet(int netIndex)
        {
            // A negative index means an unconnected pin, which reads as 0.
            return netIndex >= 0 ? _netValues[netIndex] : 0UL;
        }

        /// <summary>
        /// Pousse une valeur sur un net de sortie ; si elle change, les composants
        /// qui lisent ce net sont mis en attente de réévaluation.
        /// </summary>
        private void Drive(SimComponent component, int pinIndex, ulong value, int width)
        {
            int net = component.OutputNets[pinIndex];
            if (net < 0) return;

            ulong v = Signal.Truncate(value, width);
            // Writing the same value queues no one, and this is what lets a propagation end.
            if (_netValues[net] == v) return;

            _netValues[net] = v;
            var sinks = _circuit.Nets[net].Sinks;
            for (int i = 0; i < sinks.Count; i++)
                Enqueue(sinks[i]);
        }

        /// <summary>
        /// Met un composant en attente de réévaluation.
        /// Le marqueur suit la file : un composant n'y figure donc jamais deux fois.
        /// </summary>
        private void Enqueue(int componentIndex)
        {
            // The flag is cleared on dequeue, so a component can come back after being evaluated.
            if (_isPending[componentIndex]) return;
            _isPending[componentIndex] = true;
            _pending.Enqueue(componentIndex);
        }
    }
}
