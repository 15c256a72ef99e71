/*
 * Plays the whole game through typed commands such as click, drag, tap, hold, scroll, pinch, key
 * and wait, each fed to Player.Play, and then reads the result from the engine's drawn controls
 * and from the board's LevelSession and CircuitView. PlayedGame points the game at its own save
 * folder, can seed a save with solved levels and starts the player. On Dispose it quits, clears
 * its settings, deletes the folder and fails if the engine logged an error. Its helpers turn board
 * positions into screen points measured from the top left, so commands land on pins and bodies.
 * The tests cover placing, wiring, solving, choosing levels, the manual, clearing, ticking, tools,
 * the camera, the pen colour and saving.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using OBDALIA.Core;
using OBDALIA.Game;
using OBDALIA.Player;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

// The stand-in engine is one scene for the whole process, so its tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OBDALIA.Tests
{
    /// <summary>The game started by the player, on a save folder of its own, played by typed commands.</summary>
    public sealed class PlayedGame : IDisposable
    {
        /// <summary>
        /// Created together with the game so the data path setting can point at it before the
        /// player starts.
        /// </summary>
        public readonly TempFolder Folder = new TempFolder();

        /// <param name="solved">Levels already solved in the save the game starts from.</param>
        public PlayedGame(params string[] solved)
        {
            // Set before anything else, so the seeded save and the game itself both use this
            // test's folder.
            Settings.Set("OBDALIA_DATA_PATH", Folder.Path);
            // No update server listens there, so the gate lets the game in at once.
            Settings.Set("OBDALIA_URL_MAP", UpdateGate.BaseUrl + "=http://127.0.0.1:9/");
            if (solved.Length > 0)
            {
                var data = new GameSaveData();
                // Each listed level is recorded as solved, with the NOT design as its solution.
                foreach (string id in solved) data.Progress.MarkSolved(LevelCatalog.Find(id), Build.NotFromNand());
                SaveGame.Save(data, SaveGame.DefaultPath);
            }
            OBDALIA.Player.Player.Start();
            // A short wait lets the game loop run before the first command.
            Do("wait 0.1");
        }

        public string Do(params string[] lines)
        {
            var output = new StringWriter();
            // Every command writes its report into one shared writer, which is returned as a
            // single string.
            foreach (string line in lines) OBDALIA.Player.Player.Play(line, output);
            return output.ToString();
        }

        /// <summary>
        /// The first scene object that carries a BoardInput; First throws if the board is not up
        /// yet.
        /// </summary>
        public BoardInput Input => Engine.Objects.Select(o => o.GetComponent<BoardInput>()).First(b => b != null);
        public LevelSession Session => Input.Session;
        public CircuitView View => Input.View;

        /// <summary>The topmost control on screen with this text or tooltip, else the topmost label.</summary>
        public Drawn Shown(string name)
        {
            Func<Drawn, bool> named = d => d.Text == name || d.Tooltip == name;
            // Later entries in Engine.Shown are drawn on top, so the last match is the topmost;
            // buttons and toggles win over labels, and a miss fails with every shown item in the
            // message.
            return Engine.Shown.LastOrDefault(d => (d.Kind == "button" || d.Kind == "toggle") && named(d))
                ?? Engine.Shown.LastOrDefault(d => d.Kind == "label" && named(d))
                ?? throw new Xunit.Sdk.XunitException("« " + name + " » n'est pas à l'écran :\n" + string.Join("\n", Engine.Shown));
        }

        /// <summary>
        /// Invariant culture keeps the decimal point a dot, so the numbers in a command are written
        /// the same whatever the thread culture.
        /// </summary>
        public static string At(Vector2 p) => p.x.ToString(CultureInfo.InvariantCulture) + " " + p.y.ToString(CultureInfo.InvariantCulture);

        public void Click(string name) => Do("click " + At(Shown(name).Rect.center));

        public void Drag(Vector2 from, Vector2 to) => Do("drag " + At(from) + " " + At(to));

        /// <summary>The level's port with this label.</summary>
        public PlacedComponent Port(string label) => View.Design.Components.First(c => c.Label == label);

        /// <summary>A board point on screen, from the top left.</summary>
        public static Vector2 OnScreen(Vector2 world)
        {
            Vector3 p = Camera.main.WorldToScreenPoint(new Vector3(world.x, world.y, 0f));
            // WorldToScreenPoint counts y up from the bottom; subtracting it from Screen.height
            // gives the top-left origin that the commands use.
            return new Vector2(p.x, Screen.height - p.y);
        }

        public Vector2 Pin(PlacedComponent placed, int pin, bool output) =>
            OnScreen(ComponentLayout.PinPosition(View.Library.Resolve(placed.TypeId), placed, pin, output));

        public Vector2 Body(PlacedComponent placed) =>
            OnScreen(ComponentLayout.Body(View.Library.Resolve(placed.TypeId), placed).center);

        /// <summary>Places a NAND from the 1-bit shelf at a screen point.</summary>
        public PlacedComponent PlaceNand(float x, float y)
        {
            // Opens the 1-bit shelf, picks the NAND tile, clicks the board and presses escape to
            // leave the placing tool, then returns the newest NAND.
            Click("1 bit");
            Click("NAND");
            Do("click " + x + " " + y, "key escape");
            return View.Design.Components.Last(c => c.TypeId == Build.Nand);
        }

        public void Dispose()
        {
            // Quitting first lets the game write its save while the folder still exists, and
            // clearing the settings lets the next game start from scratch.
            Engine.Quit();
            Settings.Set("OBDALIA_DATA_PATH", null);
            Settings.Set("OBDALIA_URL_MAP", null);
            Folder.Dispose();
            // The loop logs what a script throws and goes on, as the engine does; here it is a fault.
            Assert.Empty(Engine.Errors);
        }
    }

    public class BoardJobTests
    {
        [Fact]
        public void PartFromAShelfLandsOnTheBoard()
        {
            using (var game = new PlayedGame())
            {
                game.Click("1 bit");
                // A long press on the tile only shows its card, so the click after it places nothing.
                game.Do("hold " + PlayedGame.At(game.Shown("NAND").Rect.center) + " 1", "click 640 300");
                Assert.DoesNotContain(game.View.Design.Components, c => c.TypeId == Build.Nand);
                // Clicking the tile itself arms it, and the next click on the board places a NAND
                // whose caption is drawn.
                game.Click("NAND");
                game.Do("click 640 300");
                Assert.Contains(game.View.Design.Components, c => c.TypeId == Build.Nand);
                Assert.Contains(Engine.Shown, d => d.Kind == "caption" && d.Text == "NAND");
            }
        }

        [Fact]
        public void DraggingFromPinToPinDrawsAWire()
        {
            using (var game = new PlayedGame())
            {
                var nand = game.PlaceNand(640, 300);
                var a = game.Port("a");
                game.Drag(game.Pin(a, 0, true), game.Pin(nand, 0, false));
                Wire wire = Assert.Single(game.View.Design.Wires);
                // Both sides are sorted by component id, so the check does not care which end the
                // board stored as A.
                Assert.Equal(new[] { new PinRef(a.Id, 0, true), new PinRef(nand.Id, 0, false) }.OrderBy(p => p.ComponentId),
                             new[] { wire.A, wire.B }.OrderBy(p => p.ComponentId));
            }
        }

        [Fact]
        public void TapFlipsAnInputLever()
        {
            using (var game = new PlayedGame())
            {
                var a = game.Port("a");
                // A tap on the body of input port a flips its value from 0 to 1.
                game.Do("tap " + PlayedGame.At(game.Body(a)));
                Assert.Equal(1UL, a.Value);
            }
        }

        [Fact]
        public void RightNotGateIsSolvedAndSaved()
        {
            using (var game = new PlayedGame())
            {
                var nand = game.PlaceNand(640, 300);
                var a = game.Port("a");
                var output = game.Port("out");
                game.Drag(game.Pin(a, 0, true), game.Pin(nand, 0, false));
                // This drag starts at the NAND's input and ends at a's output, and it still joins
                // a to input 1.
                game.Drag(game.Pin(nand, 1, false), game.Pin(a, 0, true));
                game.Drag(game.Pin(nand, 0, true), game.Pin(output, 0, false));
                game.Click("Vérifier");
                game.Shown("Niveau résolu");
                // A new LevelSession with no path reads the game's default save, which must
                // already record NOT as solved.
                Assert.True(new LevelSession().Progress.IsSolved(LevelCatalog.NotGate));
                game.Click("Poursuivre");
                Assert.DoesNotContain(Engine.Shown, d => d.Text == "Niveau résolu");
            }
        }

        [Fact]
        public void LevelListStartsAnotherLevel()
        {
            using (var game = new PlayedGame(LevelCatalog.NotGate))
            {
                // With NOT solved in the seeded save, the game opens on AND.
                Assert.Equal(LevelCatalog.AndGate, game.Session.Current.Id);
                game.Click("Niveaux");
                // The list marks solved levels with [ok], and choosing NOT restarts that level and
                // shows its brief.
                game.Click("[ok] NOT — l'inverseur");
                Assert.Equal(LevelCatalog.NotGate, game.Session.Current.Id);
                game.Shown("Avec une seule NAND, fabrique une porte qui renvoie le contraire de son entrée.");
            }
        }

        [Fact]
        public void ManualOpensOnceAPageIsUnlocked()
        {
            using (var fresh = new PlayedGame())
            {
                // With no level solved, the manual's button, found by its tooltip, is not drawn.
                Assert.DoesNotContain(Engine.Shown, d => d.Tooltip == "Manuel");
            }
            using (var game = new PlayedGame(LevelCatalog.NotGate))
            {
                game.Click("Manuel");
                game.Shown("Une seule porte suffit");
            }
        }

        [Fact]
        public void ClearingAsksFirst()
        {
            using (var game = new PlayedGame())
            {
                game.PlaceNand(640, 300);
                game.Click("Effacer tout");
                game.Click("Non");
                // Answering Non keeps a, out and the NAND; Oui then removes the NAND and leaves
                // the two locked ports.
                Assert.Equal(3, game.View.Design.Components.Count);
                game.Click("Effacer tout");
                game.Click("Oui");
                Assert.All(game.View.Design.Components, c => Assert.True(c.Locked));
                Assert.Equal(2, game.View.Design.Components.Count);
            }
        }

        [Fact]
        public void TicAndResetDriveASequentialLevel()
        {
            using (var game = new PlayedGame(LevelCatalog.NotGate, LevelCatalog.AndGate, LevelCatalog.OrGate, LevelCatalog.NorGate,
                                             LevelCatalog.XorGate, LevelCatalog.HalfAdder, LevelCatalog.FullAdder))
            {
                // Solving the seven levels before it makes the one-bit memory the opening level.
                Assert.Equal(LevelCatalog.OneBitMemory, game.Session.Current.Id);
                game.Click("1 bit");
                game.Click("Delay");
                game.Do("click 640 300", "key escape");
                var delay = game.View.Design.Components.Single(c => c.TypeId == "delay");
                var data = game.Port("data");
                var output = game.Port("out");
                game.Drag(game.Pin(data, 0, true), game.Pin(delay, 0, false));
                game.Drag(game.Pin(delay, 0, true), game.Pin(output, 0, false));
                // A tap sets data to 1, yet out reads 0 until Tic advances the delay, and Reset
                // brings it back to 0.
                game.Do("tap " + PlayedGame.At(game.Body(data)));
                var outPin = new PinRef(output.Id, 0, false);
                Assert.True(game.View.TryGetSignal(outPin, out ulong before));
                Assert.Equal(0UL, before);
                game.Click("Tic");
                Assert.True(game.View.TryGetSignal(outPin, out ulong ticked));
                Assert.Equal(1UL, ticked);
                game.Click("Reset");
                Assert.True(game.View.TryGetSignal(outPin, out ulong reset));
                Assert.Equal(0UL, reset);
            }
        }

        [Fact]
        public void ToolsRotateDeleteAndMoveASelection()
        {
            using (var game = new PlayedGame())
            {
                var nand = game.PlaceNand(640, 300);
                game.Click("Rotation");
                game.Do("click " + PlayedGame.At(game.Body(nand)));
                // With the rotation tool active, a click on the body turns the NAND once.
                Assert.Equal(1, nand.Rotation);

                game.Click("Sélection");
                Vector2 body = game.Body(nand);
                // A box dragged 60 pixels beyond the body on each side selects the NAND; after the
                // tool button is clicked again, dragging the body 100 pixels to the right moves it
                // to a larger X.
                game.Drag(body - new Vector2(60f, 60f), body + new Vector2(60f, 60f));
                game.Click("Sélection");
                int x = nand.X;
                game.Drag(body, body + new Vector2(100f, 0f));
                Assert.True(nand.X > x);

                game.Click("Supprimer");
                // The delete tool removes the clicked part from the design.
                game.Do("click " + PlayedGame.At(game.Body(nand)));
                Assert.DoesNotContain(nand, game.View.Design.Components);
            }
        }

        [Fact]
        public void BoardPansAndZooms()
        {
            using (var game = new PlayedGame())
            {
                Camera cam = Camera.main;
                Vector3 start = cam.transform.position;
                // Dragging empty board to the left moves the camera to the right.
                game.Do("drag 640 250 540 250");
                Assert.True(cam.transform.position.x > start.x);

                float size = cam.orthographicSize;
                // Scrolling one step shrinks the orthographic size, which zooms in; the pinch
                // command then enlarges it again.
                game.Do("scroll 640 250 1");
                Assert.True(cam.orthographicSize < size);
                size = cam.orthographicSize;
                game.Do("pinch 640 250 200 100");
                Assert.True(cam.orthographicSize > size);
            }
        }

        [Fact]
        public void PenColourGoesOnTheNextWire()
        {
            using (var game = new PlayedGame())
            {
                var nand = game.PlaceNand(640, 300);
                var a = game.Port("a");
                // The colour menu button is found by the start of its tooltip and clicked by that
                // full tooltip.
                game.Click(Engine.Shown.First(d => d.Tooltip != null && d.Tooltip.StartsWith("Couleur du câble")).Tooltip);
                game.Click(WireColors.NameOf(3));
                // Picking colour 3 sets the pen, and the next wire drawn carries index 3.
                Assert.Equal(3, game.View.PenColorIndex);
                game.Drag(game.Pin(a, 0, true), game.Pin(nand, 0, false));
                Assert.Equal(3, Assert.Single(game.View.Design.Wires).ColorIndex);
            }
        }

        [Fact]
        public void ChangesAreSavedAfterAPauseAndOnQuit()
        {
            using (var game = new PlayedGame())
            {
                game.PlaceNand(640, 300);
                // After four idle seconds the draft with a, out and one NAND is in the save; the
                // second NAND reaches the save only through Quit, with no wait.
                game.Do("wait 4");
                Assert.Equal(3, SaveGame.Load(LevelCatalog.BuildAll()).Drafts[LevelCatalog.NotGate].Components.Count);

                game.PlaceNand(640, 200);
                Engine.Quit();
                Assert.Equal(4, SaveGame.Load(LevelCatalog.BuildAll()).Drafts[LevelCatalog.NotGate].Components.Count);
            }
        }
    }
}
