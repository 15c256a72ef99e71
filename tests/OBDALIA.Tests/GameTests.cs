/*
 * Checks the game layer built on the core: LevelSession starting, verifying and persisting a
 * level; SaveGame writing sealed saves, reading them back, setting damaged files aside and
 * migrating plain version 1 saves; and the board maths of snapping, pin placement and sampled
 * table rows. Every file goes into a TempFolder that is created for one test and deleted with all
 * its contents on Dispose, so no run sees another run's save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OBDALIA.Core;
using OBDALIA.Game;
using UnityEngine;
using Xunit;

namespace OBDALIA.Tests
{
    /// <summary>A folder of its own for each test, removed afterwards.</summary>
    public sealed class TempFolder : IDisposable
    {
        /// <summary>
        /// A fresh GUID in its compact form keeps the folders of repeated or concurrent runs apart
        /// under the system temp directory.
        /// </summary>
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "obdalia-" + Guid.NewGuid().ToString("N"));

        public TempFolder()
        {
            Directory.CreateDirectory(Path);
        }

        public string File(string name) => System.IO.Path.Combine(Path, name);

        public void Dispose()
        {
            // The recursive delete also removes whatever the code under test wrote inside the
            // folder.
            Directory.Delete(Path, true);
        }
    }

    public class LevelSessionTests
    {
        [Fact]
        public void SolvedLevelIsSavedAndOffersItsPartNext()
        {
            using (var folder = new TempFolder())
            {
                string path = folder.File("progression.json");
                var session = new LevelSession(path);
                // Starting the first playable level on a path with no save gives the NOT level,
                // whose design holds only its two locked ports, a and then out.
                session.Start(session.FirstPlayable());
                Assert.Equal(LevelCatalog.NotGate, session.Current.Id);
                Assert.Equal(new[] { "a", "out" }, session.Design.Components.Select(c => c.Label));
                Assert.All(session.Design.Components, c => Assert.True(c.Locked));

                var a = session.Design.Components[0];
                var output = session.Design.Components[1];
                var nand = session.Design.Add(Build.Nand);
                session.Design.Connect(a, 0, nand, 0);
                session.Design.Connect(a, 0, nand, 1);
                session.Design.Connect(nand, 0, output, 0);
                // Verify passes and writes the progress to the path at once, with no separate save
                // call.
                Assert.True(session.Verify().Passed);
                Assert.True(File.Exists(path));

                // A second session on the same file reads NOT as solved, moves on to AND and lists
                // the solved NOT as an enabled palette part.
                var again = new LevelSession(path);
                Assert.True(again.Progress.IsSolved(LevelCatalog.NotGate));
                LevelDefinition next = again.FirstPlayable();
                Assert.Equal(LevelCatalog.AndGate, next.Id);
                again.Start(next);
                Assert.Contains(again.PaletteEntries(), e => e.TypeId == LevelCatalog.NotGate && e.Enabled);
            }
        }
    }

    public class SaveGameTests
    {
        static List<LevelDefinition> Catalog => LevelCatalog.BuildAll();

        [Fact]
        public void SealedSaveReadsBack()
        {
            using (var folder = new TempFolder())
            {
                string path = folder.File("save.json");
                var data = new GameSaveData { CurrentLevelId = LevelCatalog.AndGate };
                data.Progress.MarkSolved(LevelCatalog.Find(LevelCatalog.NotGate), Build.NotFromNand());
                data.Drafts[LevelCatalog.AndGate] = Build.NotFromNand();
                // The draft is a NOT design with one extra bend on its first wire, so the round
                // trip must keep bends.
                data.Drafts[LevelCatalog.AndGate].Wires[0].Points.Add(new GridPoint(2, 4));
                SaveGame.Save(data, path);
                // The bytes on disk must pass LooksSealed.
                Assert.True(SaveVault.LooksSealed(File.ReadAllBytes(path)));

                GameSaveData back = SaveGame.Load(Catalog, path);
                Assert.Equal(LevelCatalog.AndGate, back.CurrentLevelId);
                Assert.True(back.Progress.IsSolved(LevelCatalog.NotGate));
                CircuitDesign draft = back.Drafts[LevelCatalog.AndGate];
                Assert.Equal(new GridPoint(2, 4), draft.Wires[0].Points.Single());
                // The second wire still ends on input 1 of the NAND, so pin references survive the
                // read.
                Assert.Equal(new PinRef(draft.Components[1].Id, 1, false), draft.Wires[1].B);
            }
        }

        [Fact]
        public void ChangedByteSetsTheSaveAside()
        {
            using (var folder = new TempFolder())
            {
                string path = folder.File("save.json");
                var data = new GameSaveData();
                data.Progress.MarkSolved(LevelCatalog.Find(LevelCatalog.NotGate), Build.NotFromNand());
                SaveGame.Save(data, path);
                byte[] bytes = File.ReadAllBytes(path);
                // Flipping one bit in the middle of the sealed file must make it fail to read.
                bytes[bytes.Length / 2] ^= 0x20;
                File.WriteAllBytes(path, bytes);

                // Load then starts from empty progress and renames the bad file with the
                // .illisible suffix instead of overwriting it.
                GameSaveData fresh = SaveGame.Load(Catalog, path);
                Assert.Equal(0, fresh.Progress.SolvedCount);
                Assert.False(File.Exists(path));
                Assert.True(File.Exists(path + ".illisible"));
            }
        }

        [Fact]
        public void PlainVersionOneSaveIsMigrated()
        {
            using (var folder = new TempFolder())
            {
                string path = folder.File("save.json");
                // A plain, unsealed version 1 save: a full adder solution with one port labelled
                // cin at (1, 2), and an 8-bit adder draft whose wire runs from pin 0 of part 9 to
                // input pin 2 of a full adder part and bends at (1, 1).
                File.WriteAllText(path, @"{""version"":1,""currentLevel"":""add_octet"",
                    ""solutions"":[{""id"":""full_adder"",""name"":""ADD"",""components"":[
                        {""id"":1,""type"":""inputport"",""x"":1,""y"":2,""width"":1,""label"":""cin"",""locked"":true}],""wires"":[]}],
                    ""drafts"":[{""id"":""add_octet"",""name"":""ADD 8"",""components"":[
                        {""id"":5,""type"":""full_adder"",""x"":3,""y"":0,""width"":1,""label"":""""}],
                        ""wires"":[{""a"":{""component"":9,""pin"":0,""output"":true},""b"":{""component"":5,""pin"":2,""output"":false},
                                    ""color"":0,""points"":[{""x"":1,""y"":1}]}]}]}");

                GameSaveData data = SaveGame.Load(Catalog, path);
                // Loading renames cin to carry, scales coordinates by four so that (1, 2) becomes
                // (4, 8) and (1, 1) becomes (4, 4), and maps full adder input pin 2 to pin 0.
                PlacedComponent port = data.Progress.SolutionOf(LevelCatalog.FullAdder).Components.Single();
                Assert.Equal("carry", port.Label);
                Assert.Equal((4, 8), (port.X, port.Y));
                Wire wire = data.Drafts[LevelCatalog.ByteAdder].Wires.Single();
                Assert.Equal(new PinRef(5, 0, false), wire.B);
                Assert.Equal(new PinRef(9, 0, true), wire.A);
                Assert.Equal(new GridPoint(4, 4), wire.Points.Single());
            }
        }
    }

    public class BoardMathsTests
    {
        static readonly ComponentLibrary Library = ComponentLibrary.CreateDefault();

        [Fact]
        public void PartsAndBendsMoveOntoTheNodeGridOnce()
        {
            var design = new CircuitDesign();
            var nand = design.Add(Build.Nand, 1, 1);
            // A NAND at (1, 1) with a wire looping from its output back to its own input 0, bent
            // once at (3, 3).
            var wire = design.Connect(new PinRef(nand.Id, 0, true), new PinRef(nand.Id, 0, false),
                                      new List<GridPoint> { new GridPoint(3, 3) });
            // One pass moves the part to (0, 1) and the bend to (4, 4) and returns true; a second
            // pass finds nothing to move and returns false.
            Assert.True(GridMigration.SnapToNodeStep(design, Library));
            Assert.Equal((0, 1), (nand.X, nand.Y));
            Assert.Equal(new GridPoint(4, 4), wire.Points.Single());
            Assert.False(GridMigration.SnapToNodeStep(design, Library));
        }

        [Fact]
        public void PlacementPutsTheFirstPinOnANodeAndPinsTurnWithThePart()
        {
            ComponentType nand = Library.Resolve(Build.Nand);
            var placed = new PlacedComponent(1, nand.Id, 0, 0);
            // At (0, 0) the NAND's inputs sit at (0, 5) and (0, 1) and its output sits at (6, 3).
            Assert.Equal(new Vector2(0f, 5f), ComponentLayout.PinPosition(nand, placed, 0, false));
            Assert.Equal(new Vector2(0f, 1f), ComponentLayout.PinPosition(nand, placed, 1, false));
            Assert.Equal(new Vector2(6f, 3f), ComponentLayout.PinPosition(nand, placed, 0, true));

            // Asked for a spot near (10, 10), PlacementFor picks the part position that puts input
            // 0 on (8, 12); turning the part once then moves that pin to (13, 13).
            ComponentLayout.PlacementFor(nand, placed, new Vector2(10f, 10f), out int x, out int y);
            placed.X = x;
            placed.Y = y;
            Assert.Equal(new Vector2(8f, 12f), ComponentLayout.PinPosition(nand, placed, 0, false));

            placed.Rotation = 1;
            Assert.Equal(new Vector2(13f, 13f), ComponentLayout.PinPosition(nand, placed, 0, false));
        }

        [Fact]
        public void TableShowsEveryCaseOrElidesTheMiddle()
        {
            var columns = new List<int> { 7 };
            // Of clears the list first, so the 7 left in it is gone; four cases fit in ten slots,
            // so all four are listed.
            TableSample.Of(4, 10, columns);
            Assert.Equal(new[] { 0, 1, 2, 3 }, columns);
            // Sixteen cases in five slots keep the first three and the last, with -1 marking the
            // elided middle.
            TableSample.Of(16, 5, columns);
            Assert.Equal(new[] { 0, 1, 2, -1, 15 }, columns);
        }
    }
}
