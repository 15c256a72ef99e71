using System.Collections.Generic;
using OBDALIA.Core;

namespace OBDALIA.Game
{
    public struct PaletteEntry
    {
        public readonly string TypeId;
        public readonly bool Enabled;
        /// <summary>Has more than one lane, so its stencil is drawn in one card's space.</summary>
        public readonly bool ByteWide;

        public PaletteEntry(string typeId, bool enabled, bool byteWide)
        {
            TypeId = typeId;
            Enabled = enabled;
            ByteWide = byteWide;
        }
    }

    /// <summary>
    /// Which level is being played, the design being worked, and the
    /// library it resolves against. Saves the design itself as it is
    /// worked, so quitting and coming back finds the board where it was.
    /// </summary>
    public class LevelSession
    {
        private readonly GameSaveData _save;
        private readonly string _savePath;
        private bool _dirty;
        /// <summary>
        /// Ports in one column stack 12 apart; outputs sit 16 to the right.
        /// </summary>
        private const int PortSpacing = 12;
        private const int PortColumnDistance = 16;

        public GameProgress Progress => _save.Progress;
        public List<LevelDefinition> Catalog { get; private set; }
        public LevelDefinition Current { get; private set; }
        public CircuitDesign Design { get; private set; }
        public ComponentLibrary Library { get; private set; }
        public LevelReport LastReport { get; private set; }

        public LevelSession(string savePath = null)
        {
            Catalog = LevelCatalog.BuildAll();

            // Null reads and writes the real save file; a path lets a test
            // exercise this exact code against a file of its own.
            _savePath = savePath;
            // Load receives the catalogue, so the save is read against the levels built above.
            _save = SaveGame.Load(Catalog, _savePath);
        }

        /// <summary>
        /// The level a player should land on: the one they were last working
        /// on, else the first level still open to them. Never a solved one.
        /// </summary>
        public LevelDefinition FirstPlayable()
        {
            if (!string.IsNullOrEmpty(_save.CurrentLevelId))
            {
                foreach (LevelDefinition candidate in Catalog)
                {
                    // A remembered level that is locked or solved now is skipped in favour of the
                    // next open one.
                    if (candidate.Id == _save.CurrentLevelId && IsUnlocked(candidate) && !IsSolved(candidate))
                    {
                        return candidate;
                    }
                }
            }

            // Falls back to the first level when no level is left open; an empty catalogue would
            // throw here.
            return Progress.NextLevel(Catalog) ?? Catalog[0];
        }

        /// <summary>
        /// Bit-width a freshly found part arrives with: its level's own
        /// stream, not a blanket 1, so a byte-wide level does not start
        /// every adder smaller than its neighbours.
        /// </summary>
        public int DefaultPlaceWidth
        {
            get
            {
                if (Current == null)
                {
                    return 1;
                }
                int width = 1;
                foreach (LevelPort port in Current.Inputs)
                {
                    // The widest port on either side sets the width: an 8-bit input and a 1-bit
                    // output give 8.
                    width = System.Math.Max(width, port.Width);
                }
                foreach (LevelPort port in Current.Outputs)
                {
                    width = System.Math.Max(width, port.Width);
                }
                return width;
            }
        }

        public bool IsUnlocked(LevelDefinition level)
        {
            return Progress.IsUnlocked(level, Catalog);
        }

        public bool IsSolved(LevelDefinition level)
        {
            return Progress.IsSolved(level.Id);
        }

        /// <summary>
        /// Open a level. A solved one offers its own record back as a
        /// starting point for a cleaner answer, not an empty board.
        /// </summary>
        public void Start(LevelDefinition level)
        {
            Current = level;
            // The library is rebuilt on every start, so parts from levels solved since then
            // appear.
            Library = Progress.BuildLibrary();
            LastReport = null;

            // A draft already waiting for this exact level takes precedence
            // over any earlier solution, so a half-finished redesign is not
            // lost by opening the level back up.
            if (_save.Drafts.TryGetValue(level.Id, out CircuitDesign draft) && draft != null)
            {
                // The saved draft is used as it is, not copied, so edits go straight into the save
                // data.
                Design = draft;
            }
            else
            {
                CircuitDesign solution = Progress.SolutionOf(level.Id);
                // A solution is cloned so editing it never changes the stored record.
                Design = solution != null ? solution.Clone() : BuildBlankDesign(level);
                _save.Drafts[level.Id] = Design;
            }

            // Body edges sit on the 2-unit grid now. A design saved on the
            // old grid is pulled onto it here, or its wires never land on a
            // usable grid line and its parts cannot be moved freely.
            if (GridMigration.SnapToNodeStep(Design, Library))
            {
                // The line below also marks dirty, so every start is saved whether or not
                // migration moved anything.
                _dirty = true;
            }

            // Opening a level records it as the one to return to.
            _save.CurrentLevelId = level.Id;
            _dirty = true;

        }

        /// <summary>
        /// A level's design arrives with its ports already placed and locked:
        /// nothing else here is part of the answer. Inputs in, outputs out,
        /// stacked on a shared x per side, exactly the shape a player is shown
        /// them in and the runner expects them in.
        /// </summary>
        private static CircuitDesign BuildBlankDesign(LevelDefinition level)
        {
            var design = new CircuitDesign(level.Id, level.Name);

            // Ports on one side stack PortSpacing apart.
            PlacePorts(design, level.Inputs, ComponentLibrary.IdOf(PrimitiveKind.InputPort), -PortColumnDistance);
            PlacePorts(design, level.Outputs, ComponentLibrary.IdOf(PrimitiveKind.OutputPort), PortColumnDistance);

            return design;
        }

        private static void PlacePorts(CircuitDesign design, List<LevelPort> ports, string typeId, int x)
        {
            // Each column is centred on the same row, so input and output
            // columns line up with each other.
            int span = (ports.Count - 1) * PortSpacing;
            // Centring: three ports give a span of 24, placed at y 12, 0 and -12; integer division
            // puts an even count half a step high.
            int bottom = span / 2;
            for (int i = 0; i < ports.Count; i++)
            {
                PlacedComponent placed = design.Add(typeId, x, bottom - i * PortSpacing, ports[i].Width, ports[i].Name);
                // Locked so the player cannot move or delete the level's ports.
                placed.Locked = true;
            }
        }

        public void MarkDirty()
        {
            _dirty = true;
        }

        /// <summary>
        /// Put the working design on disk if anything hasn't been stored
        /// yet. The view calls this while idle, instead of writing on every
        /// single change of every drag.
        /// </summary>
        public bool SaveIfDirty()
        {
            if (!_dirty)
            {
                return false;
            }
            SaveNow();
            return true;
        }

        public void SaveNow()
        {
            // Cleared before writing, so if Save throws the unsaved changes are not retried until
            // marked again.
            _dirty = false;
            if (Current != null && Design != null)
            {
                _save.CurrentLevelId = Current.Id;
                // Re-stores the draft in case the design was replaced since Start.
                _save.Drafts[Current.Id] = Design;
            }
            SaveGame.Save(_save, _savePath);
        }

        /// <summary>
        /// Run the level and, if it passes, mark it solved, store this design
        /// as its record, and rebuild the library so its part is available.
        /// </summary>
        public LevelReport Verify()
        {
            LastReport = LevelRunner.Run(Current, Design, Library);

            if (LastReport.Passed)
            {
                // A clone is stored so later edits to the board do not change the solved record.
                Progress.MarkSolved(Current, Design.Clone());
                // The library is rebuilt after solving so the level's own part resolves; the
                // current design keeps its old library until then.
                Library = Progress.BuildLibrary();
                SaveNow();
            }

            return LastReport;
        }

        /// <summary>Primitives first, then solved levels' parts, in palette order.</summary>
        public List<PaletteEntry> PaletteEntries()
        {
            var entries = new List<PaletteEntry>();
            if (Current == null)
            {
                return entries;
            }

            HashSet<string> allowed = LevelRunner.AllowedTypes(Current, Library);
            string junction = ComponentLibrary.IdOf(PrimitiveKind.Junction);

            // A level that lists its primitives shows only those, in its own order; otherwise
            // every primitive but the junction is shown.
            if (Current.AllowedPrimitiveIds.Count > 0)
            {
                foreach (string typeId in Current.AllowedPrimitiveIds)
                {
                    if (Library.Contains(typeId))
                    {
                        // Entries outside the allowed set are still shown, just disabled.
                        entries.Add(new PaletteEntry(typeId, allowed.Contains(typeId), IsByteWide(typeId)));
                    }
                }
            }
            else
            {
                foreach (ComponentType type in Library.All)
                {
                    if (type.IsPrimitive && type.Id != junction)
                    {
                        entries.Add(new PaletteEntry(type.Id, allowed.Contains(type.Id), IsByteWide(type.Id)));
                    }
                }
            }

            foreach (LevelDefinition level in Catalog)
            {
                // Level parts appear in catalogue order, and only once solved and offered by this
                // level.
                if (Library.Contains(level.Id) && Current.AvailableComponentIds.Contains(level.Id))
                {
                    entries.Add(new PaletteEntry(level.Id, allowed.Contains(level.Id), IsByteWide(level.Id)));
                }
            }

            return entries;
        }

        public bool IsByteWide(string typeId)
        {
            ComponentType type = Library.Resolve(typeId);
            if (type == null)
            {
                return false;
            }
            if (!type.IsPrimitive)
            {
                // A level-made part counts as byte-wide when any of its ports is wider than one
                // bit.
                return type.MaxPortWidth > 1;
            }
            return type.Primitive == PrimitiveKind.Splitter ||
                type.Primitive == PrimitiveKind.Maker;
        }

        public string DisplayNameOf(string typeId)
        {
            ComponentType type = Library.Resolve(typeId);
            // An unknown id shows as itself, so the palette never displays a blank name.
            return type == null ? typeId : type.DisplayName;
        }
    }
}
