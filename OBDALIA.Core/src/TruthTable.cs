using System.Collections.Generic;

namespace OBDALIA.Core
{
    /// <summary>
    /// La fiche d'un composant posé sur le terrain : la table entière de ce qu'il fait,
    /// des combinaisons d'entrées qu'il peut recevoir aux sorties qu'il en sort.
    /// Le joueur n'a plus à tester à la main.
    /// </summary>
    public class TruthTable
    {
        public readonly List<string> InputNames = new List<string>();
        public readonly List<string> OutputNames = new List<string>();
        public readonly List<LevelCase> Rows = new List<LevelCase>();
    }

    public static class TruthTables
    {
        /// <summary>
        /// Au-delà, la table pèse trop : 64 lignes est déjà bien plus que ce qu'un
        /// bloc de base rend lisible, et le calcul reste instantané même au maximum.
        /// </summary>
        public const int MaxInputBits = 6;

        /// <summary>
        /// Dresse la table de ce type à cette largeur en le branchant lui-même sur une
        /// entrée et une sortie par broche, puis en parcourant toutes les combinaisons.
        ///
        /// On réutilise le moteur existant plutôt que de redécrire chaque porte ici : la
        /// fiche ne peut pas diverger de ce que le simulateur fait vraiment, puisque c'est
        /// le simulateur qui répond.
        ///
        /// Renvoie null si la table est trop grosse, ou si le type n'a pas d'effet stable
        /// d'un coup (boucle, ou mémoire : registre, délai, nœud), pour qui il n'y a rien
        /// à énumérer.
        /// </summary>
        public static TruthTable For(ComponentType type, ComponentLibrary library, int width)
        {
            if (type == null || library == null) return null;
            if (HasMemory(type)) return null;

            PinSpec[] inputs, outputs;
            // For a composite type, the width is passed to GetInstancePins and may be ignored
            // there.
            type.GetInstancePins(width, out inputs, out outputs);
            if (inputs.Length == 0 || outputs.Length == 0) return null;

            int bits = 0;
            foreach (var pin in inputs) bits += pin.Width;
            // The count is over total bits, not pin count. For example, two 4-bit pins make 8
            // bits, which is refused.
            if (bits == 0 || bits > MaxInputBits) return null;

            var harness = BuildHarness(type, width, inputs, outputs);
            var compiled = new CircuitCompiler(library).Compile(harness);
            if (!compiled.IsValid) return null;

            var table = new TruthTable();
            foreach (var pin in inputs) table.InputNames.Add(pin.Name);
            foreach (var pin in outputs) table.OutputNames.Add(pin.Name);

            var sim = new Simulation(compiled);
            // The combination code packs pins in order, with the first pin in the low bits. For
            // example, with a and b at 1 bit, code 2 gives a=0, b=1.
            long combinations = 1L << bits;
            for (long code = 0; code < combinations; code++)
            {
                // Each row starts from a blank state, so no row depends on the previous one.
                sim.Reset();

                var valuesIn = new ulong[inputs.Length];
                int shift = 0;
                for (int i = 0; i < inputs.Length; i++)
                {
                    valuesIn[i] = (ulong)(code >> shift) & Signal.Mask(inputs[i].Width);
                    shift += inputs[i].Width;
                    sim.SetInput(inputs[i].Name, valuesIn[i]);
                }

                // A single oscillating combination throws away the whole table.
                if (sim.Settle() == SettleStatus.Oscillating) return null;

                var valuesOut = new ulong[outputs.Length];
                for (int i = 0; i < outputs.Length; i++)
                    valuesOut[i] = sim.GetOutput(outputs[i].Name);

                table.Rows.Add(new LevelCase(valuesIn, valuesOut));
            }

            return table;
        }

        /// <summary>Un registre, un délai ou un nœud n'a pas de réponse d'un coup à lui demander.</summary>
        private static bool HasMemory(ComponentType type)
        {
            if (!type.IsPrimitive) return false;
            return type.Primitive == PrimitiveKind.Register
                || type.Primitive == PrimitiveKind.Delay
                || type.Primitive == PrimitiveKind.Junction;
        }

        /// <summary>
        /// Le composant observé, entouré d'une ENTRÉE par broche d'entrée et d'une
        /// SORTIE par broche de sortie.
        /// </summary>
        private static CircuitDesign BuildHarness(ComponentType type, int width,
            PinSpec[] inputs, PinSpec[] outputs)
        {
            var design = new CircuitDesign("fiche", "fiche");
            // Pins are connected by index, in the order given by GetInstancePins, so input i feeds
            // pin i and output j reads pin j.
            var subject = design.Add(type.Id, 0, 0, width, "");

            for (int i = 0; i < inputs.Length; i++)
            {
                // Each port is named after the pin it feeds. Two pins with the same name would
                // collide here.
                var port = design.Add(ComponentLibrary.IdOf(PrimitiveKind.InputPort),
                    0, 0, inputs[i].Width, inputs[i].Name);
                design.Connect(new PinRef(port.Id, 0, true),
                               new PinRef(subject.Id, i, false));
            }

            for (int j = 0; j < outputs.Length; j++)
            {
                var port = design.Add(ComponentLibrary.IdOf(PrimitiveKind.OutputPort),
                    0, 0, outputs[j].Width, outputs[j].Name);
                design.Connect(new PinRef(subject.Id, j, true),
                               new PinRef(port.Id, 0, false));
            }

            return design;
        }
    }
}
