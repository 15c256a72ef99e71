using System.Collections.Generic;

namespace OBDALIA.Core
{
    /// <summary>
    /// The catalogue of every level the game ships with, in the order
    /// they are taught.
    ///
    /// It is a catalogue and not five files because several
    /// levels are the same kind of circuit at a different width — an
    /// 8-bit NOT is not a new idea over a 1-bit NOT, it is the same
    /// truth table, built word by word. Writing that out five times
    /// would copy the table and make it possible for the copies to
    /// disagree. Heavy content is generated from one definition ; this
    /// is the definition.
    ///
    /// Levels with few input bits are generated from the reference
    /// function by <see cref="LevelDefinition.BuildTruthTable" />. Levels
    /// taking two bytes are checked on chosen samples, and the memories,
    /// whose outputs depend on what came before, are written out, because
    /// a table built the same way for all of them would test a circuit
    /// that never remembers.
    /// </summary>
    public static class LevelCatalog
    {
        /// <summary>
        /// Each id is the key that prerequisites, ResolveAvailability and Find match on. Renaming
        /// one changes which levels unlock from it, so the value must stay the same everywhere it
        /// is used.
        /// </summary>
        public const string NotGate        = "not_gate";
        public const string AndGate        = "and_gate";
        public const string OrGate         = "or_gate";
        public const string NorGate        = "nor_gate";
        public const string XorGate        = "xor_gate";
        public const string HalfAdder      = "half_adder";
        public const string FullAdder      = "full_adder";
        public const string OneBitMemory   = "memoire_1bit";
        public const string ByteNot        = "not_octet";
        public const string ByteAdder      = "add_octet";
        public const string ByteMemory     = "memoire_octet";
        public const string ByteMux        = "mux_octet";
        public const string ByteZero       = "zero_octet";
        public const string ByteEqual      = "eq_octet";
        public const string ByteDouble     = "double_octet";
        public const string ByteNegate     = "neg_octet";
        public const string ByteSubtract   = "sub_octet";
        public const string ByteLogic      = "logique_octet";
        public const string ByteAlu        = "alu_octet";
        public const string ByteCompare    = "cmp_octet";
        public const string ProgramCounter = "compteur";
        public const string OneHotDecoder  = "decodeur";

        /// <summary>Every level, in the order the player meets them.</summary>
        public static List<LevelDefinition> BuildAll()
        {
            // This list order is the teaching order. It is kept apart from the prerequisite chain,
            // which each builder sets on its own, so the two must be reordered together.
            var all = new List<LevelDefinition>
            {
                BuildNot(),
                BuildAnd(),
                BuildOr(),
                BuildNor(),
                BuildXor(),
                BuildHalfAdder(),
                BuildFullAdder(),
                BuildOneBitMemory(),
                BuildByteNot(),
                BuildByteMemory(),
                BuildByteAdder(),
                BuildByteMux(),
                BuildByteZero(),
                BuildByteEqual(),
                BuildByteDouble(),
                BuildByteNegate(),
                BuildByteSubtract(),
                BuildByteLogic(),
                BuildByteAlu(),
                BuildByteCompare(),
                BuildProgramCounter(),
                BuildOneHotDecoder(),
            };
            // Availability can be resolved only after every level exists, because a prerequisite
            // may be defined later in the list than the level that names it.
            ResolveAvailability(all);
            return all;
        }

        /// <summary>
        /// Fills each level's <see cref="LevelDefinition.AvailableComponentIds" />
        /// from its prerequisites.
        ///
        /// Done once, here, rather than at every call site : a level gets its
        /// prerequisites' prerequisites too, all the way down, so a level that
        /// asks for the 1-bit memory also finds the adders and every gate
        /// before them.
        /// </summary>
        static void ResolveAvailability(List<LevelDefinition> levels)
        {
            // If two levels shared an id, the later one would win here, and every prerequisite
            // lookup would follow it.
            var byId = new Dictionary<string, LevelDefinition>();
            foreach (var level in levels) byId[level.Id] = level;

            foreach (var level in levels)
            {
                // Clearing first makes a second resolution over the same instances give the same
                // list, not one with doubled entries.
                level.AvailableComponentIds.Clear();
                CollectPrerequisites(level, byId, level.AvailableComponentIds);
            }
        }

        /// <summary>
        /// This walks depth-first through the prerequisites. For NOT to XOR, XOR's list comes out
        /// as NOR, OR, AND, NOT: nearest first, then each one's own chain.
        /// </summary>
        static void CollectPrerequisites(
            LevelDefinition level,
            Dictionary<string, LevelDefinition> byId,
            List<string> into)
        {
            foreach (var id in level.Prerequisites)
            {
                // An id already collected is skipped along with its whole subtree. That stops
                // duplicates when two chains meet, and it also ends the walk if prerequisites ever
                // form a loop.
                if (into.Contains(id)) continue;

                // An id with no matching level is still recorded, but there is nothing further to
                // follow from it.
                into.Add(id);

                if (byId.TryGetValue(id, out var prerequisite))
                    CollectPrerequisites(prerequisite, byId, into);
            }
        }

        /// <summary>
        /// This rebuilds the whole catalogue on each call, so every caller gets fresh instances
        /// that share no lists. It returns null when no level has the id.
        /// </summary>
        public static LevelDefinition Find(string id)
        {
            foreach (var level in BuildAll())
                if (level.Id == id) return level;

            return null;
        }

        // ------------------------------------------------------------------
        // The one-bit gates
        // ------------------------------------------------------------------

        // Library ids of the primitives the levels hand out.
        static readonly string Nand = ComponentLibrary.IdOf(PrimitiveKind.Nand);
        /// <summary>
        /// These fields are static readonly, so each id is fetched once from the library when the
        /// class is first used.
        /// </summary>
        static readonly string Delay = ComponentLibrary.IdOf(PrimitiveKind.Delay);
        static readonly string Splitter = ComponentLibrary.IdOf(PrimitiveKind.Splitter);
        static readonly string Maker = ComponentLibrary.IdOf(PrimitiveKind.Maker);
        static readonly string On = ComponentLibrary.IdOf(PrimitiveKind.ConstOn);
        static readonly string Off = ComponentLibrary.IdOf(PrimitiveKind.ConstOff);

        /// <summary>
        /// One 1-bit input gives a two-row table: a=0 gives 1, and a=1 gives 0.
        /// </summary>
        static LevelDefinition BuildNot()
        {
            var level = new LevelDefinition(
                NotGate,
                "NOT — l'inverseur",
                "Avec une seule NAND, fabrique une porte qui renvoie le contraire de son entrée.")
            { ComponentName = "NOT" };

            level.Inputs.Add(new LevelPort("a"));
            level.Outputs.Add(new LevelPort("out"));
            // Only NAND is on offer. NOT is the first level, so it has no prerequisites, and the
            // player has nothing else to build from.
            level.AllowedPrimitiveIds.Add(Nand);

            // XOR with 1 flips a single bit. BuildTruthTable also masks the result to the port
            // width.
            level.BuildTruthTable(inputs => new[] { inputs[0] ^ 1 });
            return level;
        }

        static LevelDefinition BuildAnd()
        {
            var level = new LevelDefinition(
                AndGate,
                "AND — la conjonction",
                "Sort 1 quand les deux entrées valent 1, et seulement dans ce cas.")
            { ComponentName = "AND" };

            level.Inputs.Add(new LevelPort("a"));
            level.Inputs.Add(new LevelPort("b"));
            level.Outputs.Add(new LevelPort("out"));
            level.AllowedPrimitiveIds.Add(Nand);
            level.Prerequisites.Add(NotGate);

            // With two 1-bit inputs the table has four rows. Input "a" is taken from bit 0 of the
            // row number and "b" from bit 1.
            level.BuildTruthTable(inputs => new[] { inputs[0] & inputs[1] });
            return level;
        }

        static LevelDefinition BuildOr()
        {
            var level = new LevelDefinition(
                OrGate,
                "OR — la disjonction",
                "Sort 1 dès qu'au moins une des deux entrées vaut 1.")
            { ComponentName = "OR" };

            level.Inputs.Add(new LevelPort("a"));
            level.Inputs.Add(new LevelPort("b"));
            level.Outputs.Add(new LevelPort("out"));
            level.AllowedPrimitiveIds.Add(Nand);
            level.Prerequisites.Add(AndGate);

            level.BuildTruthTable(inputs => new[] { inputs[0] | inputs[1] });
            return level;
        }

        static LevelDefinition BuildNor()
        {
            var level = new LevelDefinition(
                NorGate,
                "NOR — ni l'un ni l'autre",
                "Sort 1 uniquement quand les deux entrées sont à 0.")
            { ComponentName = "NOR" };

            level.Inputs.Add(new LevelPort("a"));
            level.Inputs.Add(new LevelPort("b"));
            level.Outputs.Add(new LevelPort("out"));
            level.AllowedPrimitiveIds.Add(Nand);
            level.Prerequisites.Add(OrGate);

            // This is OR followed by inversion. Only the row a=0, b=0 gives 1.
            level.BuildTruthTable(inputs => new[] { (inputs[0] | inputs[1]) ^ 1 });
            return level;
        }

        static LevelDefinition BuildXor()
        {
            var level = new LevelDefinition(
                XorGate,
                "XOR — l'un ou l'autre, pas les deux",
                "Sort 1 quand les entrées diffèrent. C'est la brique du calcul binaire.")
            { ComponentName = "XOR" };

            level.Inputs.Add(new LevelPort("a"));
            level.Inputs.Add(new LevelPort("b"));
            level.Outputs.Add(new LevelPort("out"));
            level.AllowedPrimitiveIds.Add(Nand);
            level.Prerequisites.Add(NorGate);

            level.BuildTruthTable(inputs => new[] { inputs[0] ^ inputs[1] });
            return level;
        }

        // ------------------------------------------------------------------
        // Addition
        // ------------------------------------------------------------------

        static LevelDefinition BuildHalfAdder()
        {
            var level = new LevelDefinition(
                HalfAdder,
                "1/2 ADD — le demi-additionneur",
                "Additionne deux bits : « sum » porte le résultat, « carry » la retenue.")
            { ComponentName = "1/2 ADD" };

            level.Inputs.Add(new LevelPort("a"));
            level.Inputs.Add(new LevelPort("b"));

            // The carry first, then the sum.
            level.Outputs.Add(new LevelPort("carry"));
            // The reference function returns its values in this same order, carry then sum.
            // Swapping the ports without swapping the array would silently invert the test.
            level.Outputs.Add(new LevelPort("sum"));

            level.AllowedPrimitiveIds.Add(Nand);
            level.Prerequisites.Add(XorGate);

            level.BuildTruthTable(inputs =>
            {
                // The total is at most 2. Bit 1 is the carry and bit 0 is the sum: 1+1=2 gives
                // carry 1, sum 0.
                ulong total = inputs[0] + inputs[1];
                return new[] { total >> 1, total & 1 };
            });
            return level;
        }

        static LevelDefinition BuildFullAdder()
        {
            var level = new LevelDefinition(
                FullAdder,
                "ADD — l'additionneur complet",
                "Additionne deux bits et une retenue entrante. Assemblé en chaîne, il additionne des octets.")
            { ComponentName = "ADD" };

            // The carry comes in first.
            level.Inputs.Add(new LevelPort("carry"));
            // The expected outputs follow the order of the inputs, so the reference below reads
            // index 0 as the incoming carry.
            level.Inputs.Add(new LevelPort("a"));
            level.Inputs.Add(new LevelPort("b"));
            level.Outputs.Add(new LevelPort("carry"));
            level.Outputs.Add(new LevelPort("sum"));

            level.AllowedPrimitiveIds.Add(Nand);
            level.Prerequisites.Add(HalfAdder);

            level.BuildTruthTable(inputs =>
            {
                // The total is at most 3. For 1+1+1=3 the carry is 1 and the sum is 1.
                ulong total = inputs[0] + inputs[1] + inputs[2];
                return new[] { total >> 1, total & 1 };
            });
            return level;
        }

        // ------------------------------------------------------------------
        // Memory
        // ------------------------------------------------------------------

        static LevelDefinition BuildOneBitMemory()
        {
            var level = new LevelDefinition(
                OneBitMemory,
                "BIT — se souvenir d'un bit",
                "Retiens un bit : quand « save » vaut 1, mémorise « data » ; sinon, garde la valeur précédente.")
            { ComponentName = "BIT" };

            level.Inputs.Add(new LevelPort("data"));
            level.Inputs.Add(new LevelPort("save"));
            level.Outputs.Add(new LevelPort("out"));

            level.AllowedPrimitiveIds.Add(Nand);
            level.AllowedPrimitiveIds.Add(Delay);
            // This unlocks the memory after the full adder. Through the transitive resolution,
            // every gate and adder before it becomes available too.
            level.Prerequisites.Add(FullAdder);

            // The level is marked sequential because the cases below only make sense applied in
            // order, each one starting from the state the previous one left behind.
            level.Sequential = true;

            // Holding, then overwriting, then holding a new value.
            level.Cases.Add(new LevelCase(new ulong[] { 1, 1 }, new ulong[] { 1 }));
            // With save at 0, the value stored by the first case must still come out, whatever
            // data is.
            level.Cases.Add(new LevelCase(new ulong[] { 0, 0 }, new ulong[] { 1 }));
            level.Cases.Add(new LevelCase(new ulong[] { 1, 0 }, new ulong[] { 1 }));
            // This is the one case that overwrites a 1 with a 0. Without it, a circuit stuck at 1
            // would pass.
            level.Cases.Add(new LevelCase(new ulong[] { 0, 1 }, new ulong[] { 0 }));
            level.Cases.Add(new LevelCase(new ulong[] { 1, 0 }, new ulong[] { 0 }));
            level.Cases.Add(new LevelCase(new ulong[] { 1, 1 }, new ulong[] { 1 }));
            return level;
        }

        // ------------------------------------------------------------------
        // Bytes — the same gates, one bus at a time
        // ------------------------------------------------------------------
        //
        // A byte level with a single byte in is built with BuildTruthTable,
        // which makes the expectation mechanical : there is no second copy
        // of the cases for the two to drift apart. Levels taking two bytes
        // are checked on chosen samples, and the memories are written out
        // by hand, because their outputs depend on what they held before.

        static LevelDefinition BuildByteNot()
        {
            var level = new LevelDefinition(
                ByteNot,
                "NOT 8 — l'inverseur d'octet",
                "Inverse les huit bits d'un coup. Le Splitter éclate un octet en bits, le Maker les rassemble.")
            { ComponentName = "NOT" };

            // The width is 8, so BuildTruthTable enumerates all 256 input values.
            level.Inputs.Add(new LevelPort("in", 8));
            level.Outputs.Add(new LevelPort("out", 8));
            level.AllowedPrimitiveIds.AddRange(new[] { Splitter, Maker });
            level.Prerequisites.Add(OneBitMemory);

            // The ~ operator sets the 56 unused high bits of the ulong too. BuildTruthTable masks
            // the result to 8 bits, so 0 expects 255.
            level.BuildTruthTable(inputs => new[] { ~inputs[0] });
            return level;
        }

        /// <summary>
        /// Two bytes make 16 input bits. The level uses chosen samples rather than the full table,
        /// as the section note above says.
        /// </summary>
        static LevelDefinition BuildByteAdder()
        {
            var level = new LevelDefinition(
                ByteAdder,
                "ADD 8 — l'additionneur d'octets",
                "Additionne deux octets. « carry » signale le débordement au-delà de 255.")
            { ComponentName = "ADD" };

            level.Inputs.Add(new LevelPort("a", 8));
            level.Inputs.Add(new LevelPort("b", 8));

            // The carry, then the sum.
            level.Outputs.Add(new LevelPort("carry"));
            level.Outputs.Add(new LevelPort("sum", 8));

            level.AllowedPrimitiveIds.AddRange(new[] { Splitter, Maker });
            // The byte memory comes before the adder in BuildAll, and this prerequisite matches
            // that order.
            level.Prerequisites.Add(ByteMemory);

            var samples = new[]
            {
                new[] { 0UL, 0UL },     // zero
                new[] { 1UL, 0UL },     // one
                new[] { 0UL, 1UL },
                new[] { 1UL, 1UL },
                new[] { 3UL, 1UL },
                new[] { 7UL, 1UL },
                new[] { 127UL, 1UL },
                new[] { 255UL, 1UL },   // wraps to zero, carry 1
                new[] { 255UL, 255UL }, // the widest possible carry into the tail
                new[] { 128UL, 128UL },
                new[] { 170UL, 85UL },  // every bit disjoint : a dropped carry shows
                new[] { 171UL, 85UL },
                new[] { 200UL, 55UL },
                new[] { 200UL, 56UL },
                new[] { 15UL, 240UL },  // complementary halves, no carry at all
                new[] { 99UL, 199UL },  // = 298, so the carry is 1
            };

            foreach (var sample in samples)
            {
                // The raw sum is at most 510, so bit 8 is the carry and the low byte is the sum.
                // For 99+199=298 that gives carry 1 and sum 42.
                ulong raw = sample[0] + sample[1];
                level.Cases.Add(new LevelCase(
                    sample,
                    new[] { raw >> 8, raw & 0xFF }));
            }

            return level;
        }

        /// <summary>
        /// This is where the hierarchy goes the other way : a bigger level
        /// is solved with a smaller component already in hand, because the
        /// catalogue holds it once it has been built.
        /// </summary>
        static LevelDefinition BuildByteMemory()
        {
            var level = new LevelDefinition(
                ByteMemory,
                "OCTET — se souvenir d'un octet",
                "Retiens un octet entier. Un seul « save » commande les huit bits à la fois.")
            { ComponentName = "OCTET" };

            level.Inputs.Add(new LevelPort("data", 8));
            level.Inputs.Add(new LevelPort("save"));
            level.Outputs.Add(new LevelPort("out", 8));
            level.AllowedPrimitiveIds.AddRange(new[] { Splitter, Maker });
            level.Prerequisites.Add(ByteNot);
            // Each case starts from the value left by the one before it, so reordering these cases
            // changes what they expect.
            level.Sequential = true;

            // Save, hold, then overwrite and hold again, several times over.
            level.Cases.Add(new LevelCase(new[] { 165UL, 1UL }, new[] { 165UL }));
            level.Cases.Add(new LevelCase(new[] { 0UL, 0UL }, new[] { 165UL }));       // hold
            // Data is 255 while save is 0. A circuit that leaks data through without a save would
            // show 255 here instead of 165.
            level.Cases.Add(new LevelCase(new[] { 255UL, 0UL }, new[] { 165UL }));     // save off

            level.Cases.Add(new LevelCase(new[] { 60UL, 1UL }, new[] { 60UL }));
            level.Cases.Add(new LevelCase(new[] { 0UL, 0UL }, new[] { 60UL }));

            level.Cases.Add(new LevelCase(new[] { 255UL, 1UL }, new[] { 255UL }));
            level.Cases.Add(new LevelCase(new[] { 0UL, 0UL }, new[] { 255UL }));

            // The last case stores 0 over 255, so every bit is shown being cleared.
            level.Cases.Add(new LevelCase(new[] { 0UL, 1UL }, new[] { 0UL }));
            return level;
        }

        static LevelDefinition BuildByteMux()
        {
            var level = new LevelDefinition(
                ByteMux,
                "MUX — le sélecteur",
                "Laisse passer « a » quand « sel » vaut 0, et « b » quand il vaut 1.")
            { ComponentName = "MUX" };

            level.Inputs.Add(new LevelPort("a", 8));
            level.Inputs.Add(new LevelPort("b", 8));
            level.Inputs.Add(new LevelPort("sel"));
            level.Outputs.Add(new LevelPort("out", 8));
            level.AllowedPrimitiveIds.AddRange(new[] { Splitter, Maker });
            level.Prerequisites.Add(ByteAdder);

            // The two 8-bit buses and the select line make 17 bits. The mux is checked on these
            // pairs, each tried with both values of sel.
            var pairs = new[]
            {
                new[] { 165UL, 60UL },   // distinct values, so the choice is visible
                new[] { 0UL, 255UL },    // all of one, none of the other
                new[] { 255UL, 0UL },
                new[] { 170UL, 85UL },   // alternating, opposite phases
                new[] { 1UL, 128UL },    // a single bit each : a one-line bus fault shows
            };

            foreach (var pair in pairs)
            {
                // Every pair is tested with both select values. A mux that always passes the same
                // bus fails on one half.
                level.Cases.Add(new LevelCase(new[] { pair[0], pair[1], 0UL }, new[] { pair[0] }));
                level.Cases.Add(new LevelCase(new[] { pair[0], pair[1], 1UL }, new[] { pair[1] }));
            }

            return level;
        }

        static LevelDefinition BuildByteZero()
        {
            var level = new LevelDefinition(
                ByteZero,
                "ZERO — le détecteur de zéro",
                "Sort 1 quand l'octet vaut exactement zéro, et 0 dès qu'un seul de ses bits est allumé.")
            { ComponentName = "ZERO" };

            level.Inputs.Add(new LevelPort("in", 8));
            level.Outputs.Add(new LevelPort("out"));
            level.AllowedPrimitiveIds.AddRange(new[] { Splitter, Maker });
            level.Prerequisites.Add(ByteMux);

            // This is the full 256-row table. Only input 0 expects 1.
            level.BuildTruthTable(inputs => new[] { inputs[0] == 0 ? 1UL : 0UL });
            return level;
        }

        static LevelDefinition BuildByteEqual()
        {
            var level = new LevelDefinition(
                ByteEqual,
                "EQ — l'égalité",
                "Sort 1 quand les deux octets sont identiques, 0 dès qu'un seul bit diffère.")
            { ComponentName = "EQ" };

            level.Inputs.Add(new LevelPort("a", 8));
            level.Inputs.Add(new LevelPort("b", 8));
            level.Outputs.Add(new LevelPort("out"));
            level.AllowedPrimitiveIds.AddRange(new[] { Splitter, Maker });
            level.Prerequisites.Add(ByteZero);

            // Equal pairs at several magnitudes, and pairs that differ by
            // one bit so a single lost cable cannot go unnoticed.
            var samples = new[]
            {
                new[] { 0UL, 0UL },
                new[] { 255UL, 255UL },
                new[] { 165UL, 165UL },
                new[] { 60UL, 60UL },
                new[] { 0UL, 1UL },
                new[] { 0UL, 128UL },
                new[] { 165UL, 164UL },
                new[] { 165UL, 37UL },  // same low bits, different high one
                new[] { 255UL, 254UL },
                new[] { 15UL, 240UL },
                new[] { 85UL, 170UL },
            };

            // The samples are fed in unchanged, so each sample's two values land on "a" and "b" in
            // that order.
            foreach (var sample in samples)
                level.Cases.Add(new LevelCase(
                    sample,
                    new[] { sample[0] == sample[1] ? 1UL : 0UL }));

            return level;
        }

        static LevelDefinition BuildByteDouble()
        {
            var level = new LevelDefinition(
                ByteDouble,
                "DOUBLE — le décalage",
                "Multiplie l'octet par deux. Ce qui dépasse 255 est perdu.")
            { ComponentName = "DOUBLE" };

            level.Inputs.Add(new LevelPort("in", 8));
            level.Outputs.Add(new LevelPort("out", 8));

            // On and Off are the shift's other fuel : each output bit is taken
            // from one input bit or nothing at all, and a Maker cannot leave a
            // line unconnected.
            level.AllowedPrimitiveIds.AddRange(new[] { Splitter, Maker, On, Off });
            level.Prerequisites.Add(ByteEqual);

            // Bit 7 is shifted out by the mask. For example, 200 doubled is 400, and 400 & 0xFF
            // gives 144.
            level.BuildTruthTable(inputs => new[] { (inputs[0] << 1) & 0xFF });
            return level;
        }

        static LevelDefinition BuildByteNegate()
        {
            var level = new LevelDefinition(
                ByteNegate,
                "NEG — l'opposé",
                "Donne l'opposé de l'octet : le nombre qu'il faut lui ajouter pour retomber sur zéro.")
            { ComponentName = "NEG" };

            level.Inputs.Add(new LevelPort("in", 8));
            level.Outputs.Add(new LevelPort("out", 8));
            level.AllowedPrimitiveIds.AddRange(new[] { Splitter, Maker, On, Off });
            level.Prerequisites.Add(ByteDouble);

            // The subtraction wraps in ulong and the mask keeps the low byte. So 1 gives 255, 128
            // gives 128, and 0 gives 0.
            level.BuildTruthTable(inputs => new[] { (0UL - inputs[0]) & 0xFF });
            return level;
        }

        static LevelDefinition BuildByteSubtract()
        {
            var level = new LevelDefinition(
                ByteSubtract,
                "SUB — la soustraction",
                "Retranche « b » de « a ». « carry » vaut 1 tant que le résultat ne passe pas sous zéro.")
            { ComponentName = "SUB" };

            level.Inputs.Add(new LevelPort("a", 8));
            level.Inputs.Add(new LevelPort("b", 8));

            // Same order as the adder : the outgoing flag, then the octet.
            level.Outputs.Add(new LevelPort("carry"));
            level.Outputs.Add(new LevelPort("out", 8));

            level.AllowedPrimitiveIds.AddRange(new[] { Splitter, Maker, On, Off });
            level.Prerequisites.Add(ByteNegate);

            var samples = new[]
            {
                new[] { 0UL, 0UL },
                new[] { 7UL, 0UL },
                new[] { 255UL, 0UL },
                new[] { 128UL, 0UL },
                new[] { 5UL, 3UL },
                new[] { 3UL, 5UL },     // under zero : carry 0, wraps to 254
                new[] { 0UL, 1UL },
                new[] { 1UL, 1UL },
                new[] { 255UL, 255UL },
                new[] { 255UL, 1UL },
                new[] { 0UL, 255UL },   // the longest borrow chain there is
                new[] { 0UL, 128UL },
                new[] { 128UL, 128UL },
                new[] { 200UL, 100UL },
                new[] { 100UL, 200UL },
                new[] { 170UL, 85UL },  // alternating bits, opposite phases
                new[] { 85UL, 170UL },
                new[] { 16UL, 15UL },
                new[] { 15UL, 16UL },
            };

            foreach (var sample in samples)
            {
                // The ulong subtraction wraps when b > a, and the mask reduces it to the byte: 3-5
                // gives 254.
                ulong difference = (sample[0] - sample[1]) & 0xFF;
                // The carry here means "no borrow". It is 1 when a >= b, so 0-0 gives carry 1 and
                // 3-5 gives carry 0.
                ulong carry = sample[0] >= sample[1] ? 1UL : 0UL;

                level.Cases.Add(new LevelCase(
                    sample,
                    new[] { carry, difference }));
            }

            return level;
        }

        static LevelDefinition BuildByteLogic()
        {
            var level = new LevelDefinition(
                ByteLogic,
                "LOGIQUE — les trois d'un coup",
                "Applique le et, le ou et le ou-exclusif bit à bit sur deux octets, en même temps.")
            { ComponentName = "LOG" };

            // Two inputs, three outputs : the shape no level had asked for
            // before, and the reason for building this one.
            level.Inputs.Add(new LevelPort("a", 8));
            level.Inputs.Add(new LevelPort("b", 8));
            // The three results are listed in the same order as the array in the loop below: and,
            // or, xor.
            level.Outputs.Add(new LevelPort("and", 8));
            level.Outputs.Add(new LevelPort("or", 8));
            level.Outputs.Add(new LevelPort("xor", 8));

            level.AllowedPrimitiveIds.AddRange(new[] { Splitter, Maker });
            level.Prerequisites.Add(ByteSubtract);

            var samples = new[]
            {
                new[] { 0UL, 0UL },
                new[] { 255UL, 255UL },
                new[] { 255UL, 0UL },
                new[] { 0UL, 255UL },
                new[] { 170UL, 85UL },      // disjoint bits : and is 0, xor is all
                new[] { 165UL, 60UL },
                new[] { 15UL, 240UL },      // complementary halves
                new[] { 1UL, 128UL },
                new[] { 255UL, 1UL },       // an operand that is a single bit
                new[] { 60UL, 60UL },       // identical : and = or, xor = 0
                new[] { 18UL, 52UL },
            };

            foreach (var sample in samples)
            {
                level.Cases.Add(new LevelCase(
                    sample,
                    new[] { sample[0] & sample[1], sample[0] | sample[1], sample[0] ^ sample[1] }));
            }

            return level;
        }

        /// <summary>
        /// Four operations in the width of one, chosen by a two-bit code.
        /// </summary>
        static LevelDefinition BuildByteAlu()
        {
            var level = new LevelDefinition(
                ByteAlu,
                "ALU — l'unité de calcul",
                "Un seul circuit pour quatre opérations, choisies par « op » : "
                + "0 pour le et, 1 pour le ou, 2 pour l'addition, 3 pour la soustraction.")
            { ComponentName = "ALU" };

            level.Inputs.Add(new LevelPort("a", 8));
            level.Inputs.Add(new LevelPort("b", 8));

            // op is a number from 0 to 3 : two cables carry its code,
            // exactly as a decoder's address is.
            level.Inputs.Add(new LevelPort("op", 2));

            level.Outputs.Add(new LevelPort("out", 8));

            level.AllowedPrimitiveIds.AddRange(new[] { Splitter, Maker, On, Off });
            level.Prerequisites.Add(ByteLogic);

            // Every operation on every pair of operands, chosen to separate
            // them : an addition and a subtraction that happen to agree is
            // exactly how the wrong one ships.
            var operands = new[]
            {
                new[] { 0UL, 0UL },
                new[] { 255UL, 255UL },
                new[] { 165UL, 60UL },
                new[] { 170UL, 85UL },
                new[] { 15UL, 240UL },
                new[] { 18UL, 52UL },
                new[] { 128UL, 128UL },
                new[] { 3UL, 5UL },         // subtraction borrows
                new[] { 255UL, 1UL },       // addition wraps to zero
                new[] { 64UL, 0UL },        // a zero operand
            };

            foreach (var operand in operands)
            {
                // Every operand pair is crossed with every op value, giving 10 pairs × 4 = 40
                // cases.
                for (ulong op = 0; op < 4; op++)
                {
                    ulong result;
                    switch (op)
                    {
                        case 0: result = operand[0] & operand[1]; break;
                        case 1: result = operand[0] | operand[1]; break;
                        // The sum is masked to 8 bits and the carry is dropped. For example, 255+1
                        // gives 0.
                        case 2: result = (operand[0] + operand[1]) & 0xFF; break;
                        // This wraps the same way as the subtraction level: 3-5 gives 254. No
                        // borrow flag is output.
                        default: result = (operand[0] - operand[1]) & 0xFF; break;
                    }

                    level.Cases.Add(new LevelCase(
                        new[] { operand[0], operand[1], op },
                        new[] { result }));
                }
            }

            return level;
        }

        /// <summary>
        /// The third thing two buses can be : the relation between them.
        ///
        /// Everything the game has built so far gives an answer of the shape
        /// "here is a number". This one answers with three independent truths
        /// at once, which is the shape the program counter is about to need :
        /// it must know whether it has reached an address.
        /// </summary>
        static LevelDefinition BuildByteCompare()
        {
            var level = new LevelDefinition(
                ByteCompare,
                "CMP — la comparaison",
                "Compare deux octets : « inf » quand a est plus petit, « eq » "
                + "quand ils sont égaux, « sup » quand a est plus grand. Une "
                + "seule des trois s'allume.")
            { ComponentName = "CMP" };

            level.Inputs.Add(new LevelPort("a", 8));
            level.Inputs.Add(new LevelPort("b", 8));

            // Three outputs, each a single truth.
            level.Outputs.Add(new LevelPort("inf"));
            level.Outputs.Add(new LevelPort("eq"));
            level.Outputs.Add(new LevelPort("sup"));

            level.AllowedPrimitiveIds.AddRange(new[] { Splitter, Maker, On, Off });
            level.Prerequisites.Add(ByteAlu);

            var operands = new[]
            {
                new[] { 0UL, 0UL },         // equal at zero
                new[] { 255UL, 255UL },     // equal at the top
                new[] { 0UL, 255UL },       // the two ends of every comparator
                new[] { 255UL, 0UL },
                new[] { 0UL, 1UL },         // one bit apart, separated by
                new[] { 1UL, 0UL },         // whichever is highest
                new[] { 127UL, 128UL },     // adjacent, across the byte's middle
                new[] { 128UL, 127UL },
                new[] { 128UL, 128UL },
                new[] { 100UL, 200UL },
                new[] { 200UL, 100UL },     // the same pair decided the other way
                new[] { 170UL, 85UL },      // a difference in a high bit beats a
                new[] { 85UL, 170UL },      // difference in a lower one
                new[] { 16UL, 15UL },
                new[] { 15UL, 16UL },
            };

            foreach (var operand in operands)
            {
                // Exactly one of the three is 1 : a comparison that allowed
                // two at once would be testing a condition, not a relation.
                ulong below = operand[0] < operand[1] ? 1UL : 0UL;
                ulong equal = operand[0] == operand[1] ? 1UL : 0UL;
                ulong above = operand[0] > operand[1] ? 1UL : 0UL;

                // The comparison is unsigned on bytes, so 128 is greater than 127.
                level.Cases.Add(new LevelCase(operand, new[] { below, equal, above }));
            }

            return level;
        }

        /// <summary>
        /// The program counter : its output changes between ticks while
        /// nothing changes at the inputs.
        /// </summary>
        static LevelDefinition BuildProgramCounter()
        {
            var level = new LevelDefinition(
                ProgramCounter,
                "PC — le compteur",
                "À chaque tic, l'adresse avance d'un pas. Quand « jump » vaut "
                + "1, elle saute plutôt à « cible ».")
            { ComponentName = "PC" };

            // The port order puts jump first, then the target. The cases below list their inputs
            // in that order.
            level.Inputs.Add(new LevelPort("jump"));
            level.Inputs.Add(new LevelPort("cible", 8));
            level.Outputs.Add(new LevelPort("addr", 8));

            // Delay is the memory a counter is built from.
            level.AllowedPrimitiveIds.AddRange(
                new[] { Splitter, Maker, On, Off, Delay });
            level.Prerequisites.Add(ByteCompare);
            // Each case's expectation depends on the address left by the previous case. The first
            // case expects 1, so the address starts from 0 before the first tick.
            level.Sequential = true;

            // Free-running : with jump at 0 the address steps on, whatever
            // the target says.
            level.Cases.Add(new LevelCase(new[] { 0UL, 0UL }, new[] { 1UL }));
            level.Cases.Add(new LevelCase(new[] { 0UL, 0UL }, new[] { 2UL }));
            level.Cases.Add(new LevelCase(new[] { 0UL, 7UL }, new[] { 3UL }));

            // Taken jumps, wherever they point.
            level.Cases.Add(new LevelCase(new[] { 1UL, 100UL }, new[] { 100UL }));
            level.Cases.Add(new LevelCase(new[] { 0UL, 0UL }, new[] { 101UL }));
            level.Cases.Add(new LevelCase(new[] { 0UL, 0UL }, new[] { 102UL }));

            // The ceiling of the byte : 255 wraps round to 0.
            level.Cases.Add(new LevelCase(new[] { 1UL, 255UL }, new[] { 255UL }));
            // The count wraps from 255 to 0, so the next step gives 1.
            level.Cases.Add(new LevelCase(new[] { 0UL, 0UL }, new[] { 0UL }));
            level.Cases.Add(new LevelCase(new[] { 0UL, 0UL }, new[] { 1UL }));

            // A jump back to zero.
            level.Cases.Add(new LevelCase(new[] { 1UL, 0UL }, new[] { 0UL }));
            return level;
        }

        // ------------------------------------------------------------------
        // The one-hot decoder
        // ------------------------------------------------------------------

        static LevelDefinition BuildOneHotDecoder()
        {
            var level = new LevelDefinition(
                OneHotDecoder,
                "DEC — le décodeur",
                "Trois câbles portent un nombre de 0 à 7. Allume la sortie de ce rang, et elle seule.")
            { ComponentName = "DEC" };

            // The 3-bit select gives an 8-row table.
            level.Inputs.Add(new LevelPort("sel", 3));
            level.Outputs.Add(new LevelPort("out", 8));

            level.AllowedPrimitiveIds.AddRange(new[] { Splitter, Maker, On, Off });
            level.Prerequisites.Add(ProgramCounter);

            // The output has exactly one bit set, at the rank given by sel. For example, sel=5
            // gives 32.
            level.BuildTruthTable(inputs => new[] { 1UL << (int)inputs[0] });
            return level;
        }
    }
}
