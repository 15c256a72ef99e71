using System;
using System.Collections.Generic;

namespace OBDALIA.Core
{
    /// <summary>
    /// One circuit the player must produce, and the test it must pass.
    ///
    /// The task is the size of the instruction : "build a one-bit memory,
    /// say which gates you used". The components the player has at their
    /// disposal are trimmed down to what the task needs, so that the
    /// lesson stays readable.
    /// </summary>
    /// <remarks>
    /// A plain class rather than a record : the catalogue holds one instance
    /// per level and they are built with object initializers.
    /// </remarks>
    public class LevelDefinition
    {
        public string Id;
        public string Name;

        /// <summary>What the player is asked to build, in the game's words.</summary>
        public string Goal;

        /// <summary>The name the finished circuit carries as a component.</summary>
        public string ComponentName;

        public List<LevelPort> Inputs = new List<LevelPort>();
        public List<LevelPort> Outputs = new List<LevelPort>();

        /// <summary>
        /// Primitive kinds the laboratory makes available, as library ids.
        ///
        /// Widths are deliberately absent : the level's ports say how wide
        /// the buses are.
        /// </summary>
        public List<string> AllowedPrimitiveIds = new List<string>();

        /// <summary>Levels that come directly before this one, by id.</summary>
        public List<string> Prerequisites = new List<string>();

        /// <summary>
        /// Components the laboratory offers beyond the level's own palette,
        /// as ids.
        ///
        /// This is what stops the hierarchy from going stale. A component built
        /// in level 2 is worth nothing if level 3 cannot be played with it, so
        /// every level is given its prerequisites and theirs.
        /// </summary>
        public List<string> AvailableComponentIds = new List<string>();

        /// <summary>
        /// Component types the level forbids.
        ///
        /// A level that forbids something is a level testing whether the
        /// player can solve it without using it : that is its secondary
        /// objective.
        /// </summary>
        public List<string> ForbiddenTypeIds = new List<string>();

        /// <summary>The reference behaviour and the cases that exercise it.</summary>
        public List<LevelCase> Cases = new List<LevelCase>();

        /// <summary>
        /// Whether the circuit is a memory : the expected outputs then
        /// depend on the order the cases were applied in, not only on the
        /// inputs.
        /// </summary>
        public bool Sequential;

        public LevelDefinition() { }

        public LevelDefinition(string id, string name, string goal)
        {
            Id = id;
            Name = name;
            Goal = goal;
        }

        /// <summary>
        /// Fills <see cref="Cases" /> with the full truth table of
        /// <paramref name="function" />, for every combination of input
        /// values that fits the ports' widths.
        ///
        /// Only for circuits whose outputs depend on the inputs alone. A
        /// memory, or anything with state, has to write its cases out.
        /// </summary>
        /// <param name="function">
        /// Expected outputs, one value per declared <see cref="Outputs" />,
        /// for the given input values, ordered as <see cref="Inputs" />.
        /// </param>
        public void BuildTruthTable(Func<ulong[], ulong[]> function)
        {
            // Any existing cases are replaced, not added to.
            Cases.Clear();

            int bits = 0;
            foreach (var input in Inputs) bits += input.Width;
            // The limit of 20 bits caps the table at 1,048,576 cases. Wider levels must list their
            // cases some other way.
            if (bits > 20)
                throw new InvalidOperationException(
                    $"Table de vérité trop large ({bits} bits) : à énumérer autrement.");

            // This cannot overflow because of the cap above. With no inputs, bits is 0 and the
            // table has one case.
            ulong combinations = 1UL << bits;

            for (ulong code = 0; code < combinations; code++)
            {
                var values = new ulong[Inputs.Count];

                int shift = 0;
                for (int i = 0; i < Inputs.Count; i++)
                {
                    // The first input takes the lowest bits of the row number. For a 1-bit "a" and
                    // 8-bit "b", code 5 gives a=1 and b=2.
                    values[i] = (code >> shift) & Signal.Mask(Inputs[i].Width);
                    shift += Inputs[i].Width;
                }

                // The function must return no more values than there are Outputs, because each one
                // is masked using the width of the matching output port.
                var expected = function(values);
                for (int i = 0; i < expected.Length; i++)
                    expected[i] = Signal.Truncate(expected[i], Outputs[i].Width);

                // Each case holds its own fresh arrays, so the cases share no storage with one
                // another.
                Cases.Add(new LevelCase(values, expected));
            }
        }
    }

    /// <summary>An input or an output, with the number of cables it uses.</summary>
    public class LevelPort
    {
        public string Name;

        /// <summary>Number of cables : <c>1</c> for a single truth, <c>8</c> for a byte.</summary>
        public int Width;

        public LevelPort() { }

        public LevelPort(string name, int width = 1)
        {
            Name = name;
            Width = width;
        }
    }

    /// <summary>One cell of the truth table, with the values every port must reach.</summary>
    public class LevelCase
    {
        public ulong[] Inputs;
        public ulong[] ExpectedOutputs;

        public LevelCase() { }

        public LevelCase(ulong[] inputs, ulong[] expectedOutputs)
        {
            Inputs = inputs;
            ExpectedOutputs = expectedOutputs;
        }
    }

    /// <summary>The outcome of running a <see cref="LevelDefinition" /> against a circuit.</summary>
    public class LevelReport
    {
        /// <summary>True only when every case passed and the circuit was valid.</summary>
        public bool Passed;

        public int CasesRun;
        public int CasesPassed;
        public LevelFailure FirstFailure;

        /// <summary>Every case that ran, in order, pass or fail.</summary>
        public readonly List<CaseTrace> Trace = new List<CaseTrace>();

        /// <summary>Structural problems found before any case ran.</summary>
        public readonly List<string> Problems = new List<string>();

        /// <summary>A short sentence the laboratory console can show as is.</summary>
        public string Summary()
        {
            // Structural problems take priority. Only the first problem is shown, even when
            // several were recorded.
            if (Problems.Count > 0) return "Circuit invalide : " + Problems[0];
            if (Passed) return $"Résolu — {CasesPassed} cas sur {CasesRun}.";
            if (FirstFailure != null)
                return $"Échec au cas {FirstFailure.CaseIndex + 1} : {FirstFailure.Description}";
            return "Échec.";
        }
    }

    /// <summary>What one case did, whether or not it passed.</summary>
    public class CaseTrace
    {
        public ulong[] Inputs;
        public ulong[] Expected;
        public ulong[] Actual;
        public bool Ok;
    }

    /// <summary>The first case a circuit got wrong, with everything needed to show why.</summary>
    public class LevelFailure
    {
        public int CaseIndex;
        public ulong[] Inputs;
        public ulong[] Expected;
        public ulong[] Actual;

        /// <summary>One readable line : what was given, what was expected.</summary>
        public string Description;

        public override string ToString() => Description;
    }
}
