/*
 * Exercises the core circuit model end to end: designs are built with CircuitDesign.Add and
 * Connect, compiled by CircuitCompiler against a ComponentLibrary, then either simulated with
 * Simulation or judged against a catalog level by LevelRunner. Build supplies the shared
 * NOT-from-NAND design and a helper that turns compile errors into strings, so most checks compare
 * exact French messages. Later groups cover progress unlocking levels and turning solved levels
 * into components, truth tables, board edits of wires and junctions, the manual and wire
 * orientation. Several cases depend on the fixed order in which NotFromNand adds its three
 * components and three wires.
 */
using System.Collections.Generic;
using System.Linq;
using OBDALIA.Core;
using Xunit;

namespace OBDALIA.Tests
{
    /// <summary>Designs built the way the board builds them, through CircuitDesign's own calls.</summary>
    static class Build
    {
        /// <summary>
        /// Type ids are looked up from the primitive kind instead of being written out; the message
        /// checked further down shows that the NAND id reads « nand ».
        /// </summary>
        public static readonly string Nand = ComponentLibrary.IdOf(PrimitiveKind.Nand);
        public static readonly string In = ComponentLibrary.IdOf(PrimitiveKind.InputPort);
        public static readonly string Out = ComponentLibrary.IdOf(PrimitiveKind.OutputPort);

        /// <summary>A NOT from one NAND, both of its inputs on port a.</summary>
        public static CircuitDesign NotFromNand()
        {
            var design = new CircuitDesign();
            // Components land in the order a, NAND, out, and wires in the order a to input 0, a to
            // input 1, NAND to out; other tests index Components and Wires by these positions.
            var a = design.Add(In, 0, 0, 1, "a");
            var nand = design.Add(Nand, 4, 0);
            var output = design.Add(Out, 8, 0, 1, "out");
            // Feeding the same signal to both NAND inputs gives NAND(a, a), which is the inverse
            // of a.
            design.Connect(a, 0, nand, 0);
            design.Connect(a, 0, nand, 1);
            design.Connect(nand, 0, output, 0);
            return design;
        }

        /// <summary>
        /// Compiles against the library that a fresh GameProgress builds unless one is passed in,
        /// and flattens each error to its text so callers can match on the message.
        /// </summary>
        public static List<string> Errors(CircuitDesign design, ComponentLibrary library = null)
        {
            var compiled = new CircuitCompiler(library ?? new GameProgress().BuildLibrary()).Compile(design);
            return compiled.Errors.Select(e => e.ToString()).ToList();
        }
    }

    public class CompileTests
    {
        [Fact]
        public void CompiledNotDrivesTheInverseOfItsInput()
        {
            var compiled = new CircuitCompiler(new GameProgress().BuildLibrary()).Compile(Build.NotFromNand());
            Assert.True(compiled.IsValid);
            var sim = new Simulation(compiled);
            // With a at 1 the NAND sees 1 and 1 and drives 0, so the settled output reads false.
            sim.SetInput("a", true);
            Assert.Equal(SettleStatus.Stable, sim.Settle());
            Assert.False(sim.GetOutputBit("out"));
        }

        [Fact]
        public void EachStructuralFaultIsReported()
        {
            var unknown = new CircuitDesign();
            // An id that no library entry matches is named in the error.
            unknown.Add("inexistant");
            Assert.Contains(Build.Errors(unknown), e => e.Contains("Type de composant inconnu : « inexistant »"));

            var widths = new CircuitDesign();
            // An 8-bit input wired straight to a 1-bit output makes the two ends of one wire
            // disagree on width.
            var wide = widths.Add(Build.In, 0, 0, 8, "a");
            var narrow = widths.Add(Build.Out, 0, 0, 1, "b");
            widths.Connect(wide, 0, narrow, 0);
            Assert.Contains(Build.Errors(widths), e => e.StartsWith("Largeurs incompatibles"));

            var drivers = new CircuitDesign();
            // Two input ports wired to the same output pin put two drivers on one net, and the
            // count appears in the message.
            var x = drivers.Add(Build.In, 0, 0, 1, "x");
            var y = drivers.Add(Build.In, 0, 0, 1, "y");
            var o = drivers.Add(Build.Out, 0, 0, 1, "o");
            drivers.Connect(x, 0, o, 0);
            drivers.Connect(y, 0, o, 0);
            Assert.Contains(Build.Errors(drivers), e => e == "Conflit : 2 sorties pilotent le même câble");

            var unnamed = new CircuitDesign();
            // An input port with an empty label cannot be addressed by name, so it is refused.
            unnamed.Add(Build.In, 0, 0, 1, "");
            Assert.Contains(Build.Errors(unnamed), e => e.Contains("doit porter un nom"));

            var twice = new CircuitDesign();
            // Two output ports that share the label « s » collide.
            twice.Add(Build.Out, 0, 0, 1, "s");
            twice.Add(Build.Out, 0, 0, 1, "s");
            Assert.Contains(Build.Errors(twice), e => e.Contains("Deux sorties portent le nom « s »"));
        }

        [Fact]
        public void ComponentContainingItselfIsRefused()
        {
            var library = ComponentLibrary.CreateDefault();
            // A design whose only part is of its own type is registered under that type id, so
            // placing it anywhere nests it inside itself without end; the compiler must report
            // this instead of expanding it.
            var inner = new CircuitDesign("boucle", "Boucle");
            inner.Add("boucle");
            library.RegisterDesign(inner);

            var outer = new CircuitDesign();
            outer.Add("boucle");
            Assert.Contains(Build.Errors(outer, library), e => e.Contains("« boucle » se contient lui-même"));
        }
    }

    public class SimulationTests
    {
        static Simulation Simulate(CircuitDesign design)
        {
            // Uses the plain default library and fails with the joined compile errors as the
            // message, so a broken design shows why before any simulation runs.
            var compiled = new CircuitCompiler(ComponentLibrary.CreateDefault()).Compile(design);
            Assert.True(compiled.IsValid, string.Join("; ", compiled.Errors));
            return new Simulation(compiled);
        }

        [Fact]
        public void DelayShowsItsInputOneTickLater()
        {
            var design = new CircuitDesign();
            var d = design.Add(Build.In, 0, 0, 1, "d");
            var delay = design.Add(ComponentLibrary.IdOf(PrimitiveKind.Delay));
            var q = design.Add(Build.Out, 0, 0, 1, "q");
            design.Connect(d, 0, delay, 0);
            design.Connect(delay, 0, q, 0);
            var sim = Simulate(design);

            // Settling alone leaves the delay's output at 0; only Tick carries the input across,
            // so q reads 1 afterwards.
            sim.SetInput("d", true);
            Assert.Equal(SettleStatus.Stable, sim.Settle());
            Assert.False(sim.GetOutputBit("q"));
            sim.Tick();
            Assert.True(sim.GetOutputBit("q"));
        }

        [Fact]
        public void RegisterLoadsOnlyWhileSaveIsOn()
        {
            var design = new CircuitDesign();
            var data = design.Add(Build.In, 0, 0, 8, "data");
            var save = design.Add(Build.In, 0, 0, 1, "save");
            // Pin 0 of the 8-bit register takes the data and pin 1 takes the save line.
            var register = design.Add(ComponentLibrary.IdOf(PrimitiveKind.Register), 0, 0, 8);
            var q = design.Add(Build.Out, 0, 0, 8, "q");
            design.Connect(data, 0, register, 0);
            design.Connect(save, 0, register, 1);
            design.Connect(register, 0, q, 0);
            var sim = Simulate(design);

            sim.SetInput("data", 42UL);
            sim.SetInput("save", true);
            sim.Tick();
            Assert.Equal(42UL, sim.GetOutput("q"));

            // With save off, the tick keeps the stored 42 even though data now reads 7.
            sim.SetInput("data", 7UL);
            sim.SetInput("save", false);
            sim.Tick();
            Assert.Equal(42UL, sim.GetOutput("q"));
        }

        [Fact]
        public void LoopThatCannotSettleIsNamedByTheRunner()
        {
            var design = Build.NotFromNand();
            var loop = design.Add(ComponentLibrary.IdOf(PrimitiveKind.Not), 0, 0, 1, "");
            // A NOT whose output is wired to its own input flips on every pass and can never
            // settle.
            design.Connect(loop, 0, loop, 0);
            var library = ComponentLibrary.CreateDefault();

            var sim = new Simulation(new CircuitCompiler(library).Compile(design));
            Assert.Equal(SettleStatus.Oscillating, sim.Settle());

            var level = LevelCatalog.Find(LevelCatalog.NotGate);
            // Allowing NOT on this level keeps the extra part from being turned away as
            // unavailable, so the report reaches simulation and names the looping part by its type
            // and id.
            level.AllowedPrimitiveIds.Add(ComponentLibrary.IdOf(PrimitiveKind.Not));
            var report = LevelRunner.Run(level, design, library);
            Assert.False(report.Passed);
            Assert.Contains("le circuit oscille autour de NOT#" + loop.Id, report.Summary());
        }
    }

    public class LevelRunTests
    {
        static LevelReport RunNot(CircuitDesign design, LevelDefinition level = null)
        {
            // Runs the NOT level unless another definition is passed in, using the library of a
            // fresh GameProgress.
            return LevelRunner.Run(level ?? LevelCatalog.Find(LevelCatalog.NotGate), design,
                new GameProgress().BuildLibrary());
        }

        [Fact]
        public void NotGateFromOneNandPasses()
        {
            var report = RunNot(Build.NotFromNand());
            Assert.True(report.Passed);
            // One 1-bit input gives two cases, a=0 and a=1, and both must match.
            Assert.Equal("Résolu — 2 cas sur 2.", report.Summary());
        }

        [Fact]
        public void WrongWiringFailsOnTheFirstWrongCase()
        {
            var design = Build.NotFromNand();
            // The output reads the input straight, so a=0 gives 0 where 1 is expected.
            design.Wires.RemoveAt(2);
            // Indexes follow NotFromNand's order: removing the third wire drops the NAND-to-out
            // link, and the new wire runs from port a to port out.
            design.Connect(design.Components[0], 0, design.Components[2], 0);
            var report = RunNot(design);
            Assert.False(report.Passed);
            Assert.Equal("Échec au cas 1 : avec a=0, attendu out=1, obtenu out=0.", report.Summary());
        }

        [Fact]
        public void ForbiddenAndUnavailableComponentsAreReported()
        {
            var level = LevelCatalog.Find(LevelCatalog.NotGate);
            // Forbidding NAND on the NOT level and adding an XOR that the level does not offer
            // yields two separate problems, and both are collected instead of the check stopping
            // at the first.
            level.ForbiddenTypeIds.Add(Build.Nand);
            var design = Build.NotFromNand();
            design.Add(ComponentLibrary.IdOf(PrimitiveKind.Xor));
            var report = RunNot(design, level);
            Assert.Contains("Ce niveau interdit « nand » : il faut s'en passer.", report.Problems);
            Assert.Contains("Composant non disponible à ce niveau : « xor »", report.Problems);
        }

        [Fact]
        public void PortsMustMatchTheLevel()
        {
            var design = Build.NotFromNand();
            design.Components[2].Label = "sortie";
            // All three parts widen to 2 bits together, so every wire still matches in width and
            // the only problems left are the level's port checks.
            design.Components[0].Width = 2;
            design.Components[1].Width = 2;
            design.Components[2].Width = 2;
            var report = RunNot(design);
            // Problems come in this order: input widths, then missing outputs, then extra ones.
            Assert.Equal(new[]
            {
                "L'entrée « a » doit faire 1 bit, elle en fait 2 bits.",
                "Sortie manquante : « out »",
                "Sortie en trop : « sortie »"
            }, report.Problems);
            // The summary quotes only the first problem in the list.
            Assert.Equal("Circuit invalide : L'entrée « a » doit faire 1 bit, elle en fait 2 bits.", report.Summary());
        }
    }

    public class ProgressTests
    {
        [Fact]
        public void SolvedLevelBecomesAComponentOfLaterLevels()
        {
            var catalog = LevelCatalog.BuildAll();
            // A fresh progress offers NOT first and keeps AND locked until NOT is solved; solving
            // it makes AND both unlocked and next.
            var progress = new GameProgress();
            Assert.Equal(LevelCatalog.NotGate, progress.NextLevel(catalog).Id);
            var and = catalog.First(l => l.Id == LevelCatalog.AndGate);
            Assert.False(progress.IsUnlocked(and, catalog));

            progress.MarkSolved(catalog[0], Build.NotFromNand());
            Assert.True(progress.IsUnlocked(and, catalog));
            Assert.Equal(LevelCatalog.AndGate, progress.NextLevel(catalog).Id);

            // AND as a NAND followed by the NOT just built.
            var library = progress.BuildLibrary();
            var design = new CircuitDesign();
            var a = design.Add(Build.In, 0, 0, 1, "a");
            var b = design.Add(Build.In, 0, 0, 1, "b");
            var nand = design.Add(Build.Nand);
            // The solved NOT level's id now names a part that can be placed from the progress
            // library.
            var not = design.Add(LevelCatalog.NotGate);
            var output = design.Add(Build.Out, 0, 0, 1, "out");
            design.Connect(a, 0, nand, 0);
            design.Connect(b, 0, nand, 1);
            design.Connect(nand, 0, not, 0);
            design.Connect(not, 0, output, 0);

            var compiled = new CircuitCompiler(library).Compile(design);
            // Compiling inlines the NOT's inner NAND and tags it with the id of the NOT part
            // placed here as its root, beside the design's own NAND.
            Assert.Contains(compiled.Components, c => c.Kind == PrimitiveKind.Nand && c.RootComponentId == not.Id);
            Assert.True(LevelRunner.Run(and, design, library).Passed);
        }
    }

    public class TruthTableTests
    {
        [Fact]
        public void TableListsEveryCombinationOrNothing()
        {
            var library = ComponentLibrary.CreateDefault();
            var table = TruthTables.For(library.Resolve("nand"), library, 1);
            Assert.Equal(new[] { "a", "b" }, table.InputNames);
            // The NAND's only 0 comes when both inputs are 1, so that combination is the last row.
            Assert.Equal(new ulong[] { 1, 1, 1, 0 }, table.Rows.Select(r => r.ExpectedOutputs[0]));

            // For returns null instead of a table for a register and for a NAND at width 4, so
            // callers must handle null.
            Assert.Null(TruthTables.For(library.Resolve("register"), library, 1));
            Assert.Null(TruthTables.For(library.Resolve("nand"), library, 4));
        }
    }

    public class DesignEditTests
    {
        static Wire Bent(CircuitDesign design)
        {
            // Wires[2] is the NAND-to-out wire; three bends at x 5, 6 and 7 on row 0 give it
            // points to split at.
            var wire = design.Wires[2];
            wire.Points.AddRange(new[] { new GridPoint(5, 0), new GridPoint(6, 0), new GridPoint(7, 0) });
            return wire;
        }

        [Fact]
        public void SplitThenDissolveGivesBackOneWire()
        {
            var design = Build.NotFromNand();
            var wire = Bent(design);
            // Splitting at bend index 1 replaces the wire with two halves that meet at a junction,
            // so three wires become four, and the first half keeps only the bend at (5, 0).
            PinRef node = design.SplitWireAtPoint(wire, 1, 1);
            Assert.Equal(4, design.Wires.Count);
            Assert.Equal(new GridPoint(5, 0), design.Wires[2].Points.Single());

            // Dissolving the junction joins the halves again and turns its place back into the
            // middle bend, which restores x 5, 6, 7; the circuit still solves the NOT level.
            Assert.True(design.TryDissolveJunction(design.Find(node.ComponentId)));
            Assert.Equal(3, design.Wires.Count);
            Assert.Equal(new[] { 5, 6, 7 }, design.Wires[2].Points.Select(p => p.X));
            Assert.True(LevelRunner.Run(LevelCatalog.Find(LevelCatalog.NotGate), design, ComponentLibrary.CreateDefault()).Passed);
        }

        [Fact]
        public void JunctionOnAPinMergesBack()
        {
            var design = Build.NotFromNand();
            var aOut = new PinRef(design.Components[0].Id, 0, true);
            // Moving a's output wires onto a new junction at (2, 0) leaves the pin itself bare.
            PinRef node = design.ReplacePinWithJunction(aOut, new GridPoint(2, 0), 1);
            Assert.False(design.HasWireOn(aOut));
            // Merging the junction into its own pin is refused; merging it into a's output gives
            // both wires back to a and removes the junction.
            Assert.False(design.MergeJunctionIntoPin(design.Find(node.ComponentId), node));

            Assert.True(design.MergeJunctionIntoPin(design.Find(node.ComponentId), aOut));
            Assert.Equal(2, design.WiresOf(design.Components[0].Id).Count);
            Assert.Null(design.Find(node.ComponentId));
        }

        [Fact]
        public void OrphanJunctionsGoAndClearKeepsLockedParts()
        {
            var design = Build.NotFromNand();
            // Component 99 does not exist in this design, so the junction made for it has no wires
            // and is the one orphan removed.
            design.ReplacePinWithJunction(new PinRef(99, 0, false), new GridPoint(1, 1), 1);
            Assert.Equal(1, design.RemoveOrphanJunctions());

            design.Components[0].Locked = true;
            design.Wires[0].ColorIndex = 3;
            // The clone is taken before Clear, and it keeps every part, wire and wire colour
            // afterwards.
            var copy = design.Clone();
            // Clear keeps only locked parts, here port a, and drops every wire; a second Clear has
            // nothing to remove and returns false.
            Assert.True(design.Clear());
            Assert.Single(design.Components);
            Assert.Empty(design.Wires);
            Assert.False(design.Clear());
            Assert.Equal(3, copy.Components.Count);
            Assert.Equal(3, copy.Wires.Count);
            Assert.Equal(3, copy.Wires[0].ColorIndex);
        }
    }

    public class ManualAndWireTests
    {
        [Fact]
        public void ManualPagesFollowProgress()
        {
            var progress = new GameProgress();
            // A fresh progress opens no manual page, and solving NOT opens exactly one.
            Assert.Empty(Manual.Unlocked(progress));
            progress.MarkSolved(LevelCatalog.Find(LevelCatalog.NotGate), Build.NotFromNand());
            Assert.Equal("portes_universelles", Manual.Unlocked(progress).Single().Id);
        }

        [Fact]
        public void WireDrawnFromAnInputIsFlagged()
        {
            var design = Build.NotFromNand();
            var last = design.Wires[2];
            // Swapping the ends makes the third wire start at out's input pin and end at the
            // NAND's output.
            design.Wires[2] = new Wire(last.B, last.A);
            var reversed = new List<bool>();
            // Orient writes one flag per wire in list order, true only where the wire was drawn
            // from its input end.
            WireFlow.Orient(design, reversed);
            Assert.Equal(new[] { false, false, true }, reversed);
        }
    }
}
