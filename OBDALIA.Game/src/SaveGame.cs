/*
 * Turns in-memory progress into serializable copies, writes them as JSON sealed by SaveVault, and
 * reads them back. Save copies each solution that is not null and each draft that is not null into
 * a SaveFile, seals the JSON, and replaces the file by way of a temporary one. Load accepts both
 * sealed files and plain ones; a file it cannot read is moved aside, and an empty GameSaveData is
 * returned. A readable file is first brought to the current format by Migrate, and then only the
 * designs whose level id is in the catalog are rebuilt.
 */
using System;
using System.Collections.Generic;
using System.IO;

using UnityEngine;

using OBDALIA.Core;

namespace OBDALIA.Game
{
    /// <summary>Progression écrite en mémoire, avant sauvegarde.</summary>
    public class GameSaveData
    {
        public string CurrentLevelId;
        public GameProgress Progress = new GameProgress();
        /// <summary>
        /// Draft keys are compared ordinally, so ids that differ only in case stay distinct.
        /// </summary>
        public readonly Dictionary<string, CircuitDesign> Drafts =
            new Dictionary<string, CircuitDesign>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Enregistre et relit la progression en <c>persistentDataPath</c>. Le
    /// fichier est écrit scellé (voir <see cref="SaveVault"/>) : de quoi
    /// repérer une sauvegarde abîmée ou retouchée, sans prétendre à une vraie
    /// sécurité.
    /// </summary>
    public static class SaveGame
    {
        /// <summary>
        /// This is written into every save, and Migrate compares a file's version against it to
        /// choose which conversions to run.
        /// </summary>
        private const int CurrentFormatVersion = 4;
        private const string FullAdderId = "full_adder";

        public static string DefaultPath
        {
            get
            {
                return Path.Combine(Application.persistentDataPath, "progression.json");
            }
        }

        /// <summary>
        /// JsonUtility serializes the public fields of [Serializable] classes, and a field missing
        /// from the JSON keeps its default. So a file with no version field reads as version 0 and
        /// goes through every migration step.
        /// </summary>
        [Serializable]
        private class SaveFile
        {
            public int version;
            public string currentLevel;
            public List<SavedDesign> solutions = new List<SavedDesign>();
            public List<SavedDesign> drafts = new List<SavedDesign>();
        }

        [Serializable]
        private class SavedDesign
        {
            public string id;
            public string name;
            public List<SavedComponent> components = new List<SavedComponent>();
            public List<SavedWire> wires = new List<SavedWire>();
        }

        [Serializable]
        private class SavedComponent
        {
            public int id;
            public string type;
            public int x;
            public int y;
            public int rotation;
            public int width;
            public string label;
            /// <summary>
            /// The stored type is long while the component value is ulong. In the default unchecked
            /// context the casts in ToDto and FromDto keep all 64 bits, so a value above
            /// long.MaxValue is saved as a negative number and restored intact.
            /// </summary>
            public long value;
            public bool locked;
        }

        [Serializable]
        private class SavedWire
        {
            public SavedPin a;
            public SavedPin b;
            public int color;
            public List<SavedPoint> points = new List<SavedPoint>();
        }

        [Serializable]
        private class SavedPoint
        {
            public int x;
            public int y;
        }

        [Serializable]
        private class SavedPin
        {
            public int component;
            public int pin;
            /// <summary>
            /// This says whether pin indexes an output; the adder migration renumbers inputs only.
            /// </summary>
            public bool output;
        }

        public static void Save(GameSaveData data, string path = null)
        {
            var file = new SaveFile
            {
                version = CurrentFormatVersion,
                currentLevel = data.CurrentLevelId
            };

            // A solved level for which SolutionOf returns null is left out of the file.
            foreach (string id in data.Progress.SolvedLevelIds)
            {
                CircuitDesign solution = data.Progress.SolutionOf(id);
                if (solution != null)
                {
                    file.solutions.Add(ToDto(solution));
                }
            }
            foreach (var pair in data.Drafts)
            {
                if (pair.Value != null)
                {
                    SavedDesign dto = ToDto(pair.Value);
                    // The dictionary key replaces the id that ToDto took from the design, so Load
                    // restores the draft under the same key.
                    dto.id = pair.Key;
                    file.drafts.Add(dto);
                }
            }

            path = path ?? DefaultPath;
            // The directory is created if it is missing, so the first save works before the folder
            // exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Écrit d'abord à côté, puis remplace l'original : jamais de
            // fichier à moitié écrit à la place de la sauvegarde.
            string fresh = path + ".tmp";
            // Seal draws a fresh random nonce each time, so saving the same progress twice gives
            // different bytes.
            File.WriteAllBytes(fresh, SaveVault.Seal(JsonUtility.ToJson(file, true)));
            // File.Move throws if the destination already exists, which is why the old save is
            // deleted first.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            File.Move(fresh, path);
            PushToBrowser();
        }

        /// <summary>
        /// Suite d'une sauvegarde écrite ; rien à faire sur cette plateforme.
        /// </summary>
        private static void PushToBrowser()
        {
        }

        /// <summary>
        /// Chemin où mettre de côté une sauvegarde illisible, pour qu'elle ne
        /// soit pas relue telle quelle au prochain démarrage.
        /// </summary>
        private static string SetAsidePath(string path)
        {
            return path + ".illisible";
        }

        /// <summary>
        /// Le contenu en clair du fichier, qu'il soit scellé ou écrit en clair
        /// par une version antérieure.
        /// </summary>
        private static string ReadContent(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            // A file that begins with SaveVault's magic bytes and is at least header-long is
            // opened, and Open throws if the seal does not match. Anything else is decoded as
            // UTF-8 text, the plain format of older saves.
            return SaveVault.LooksSealed(bytes)
                ? SaveVault.Open(bytes)
                : System.Text.Encoding.UTF8.GetString(bytes);
        }

        public static GameSaveData Load(List<LevelDefinition> catalog, string path = null)
        {
            var data = new GameSaveData();
            path = path ?? DefaultPath;
            // With no file there is nothing to load, and the result has no current level, no
            // solutions and no drafts.
            if (!File.Exists(path))
            {
                return data;
            }

            SaveFile file;
            try
            {
                // Every failure here, whether in reading, a broken seal or malformed JSON, lands
                // in the catch below.
                file = JsonUtility.FromJson<SaveFile>(ReadContent(path));
            }
            catch (Exception ex)
            {
                Debug.LogWarning("Sauvegarde illisible, on repart de zéro : " + ex.Message);
                try
                {
                    // The file is renamed so the next start does not trip on it again. Any earlier
                    // set-aside copy is replaced, and if the rename itself fails, only a warning
                    // is logged.
                    string aside = SetAsidePath(path);
                    if (File.Exists(aside))
                    {
                        File.Delete(aside);
                    }
                    File.Move(path, aside);
                    Debug.LogWarning("Sauvegarde mise de côté : " + aside);
                }
                catch (Exception mvEx)
                {
                    Debug.LogWarning("Impossible de la mettre de côté : " + mvEx.Message);
                }
                return data;
            }
            if (file == null)
            {
                return data;
            }

            // Remise au format courant des sauvegardes plus anciennes.
            Migrate(file);

            // The current level id is kept even when it is not in the catalog; only solutions and
            // drafts are filtered.
            data.CurrentLevelId = file.currentLevel;

            if (file.solutions != null)
            {
                foreach (SavedDesign dto in file.solutions)
                {
                    // Designs whose level id is missing from the catalog are skipped, so the next
                    // Save drops them from the file.
                    LevelDefinition level = Find(catalog, dto.id);
                    if (level != null)
                    {
                        data.Progress.MarkSolved(level, FromDto(dto));
                    }
                }
            }
            if (file.drafts != null)
            {
                foreach (SavedDesign dto in file.drafts)
                {
                    if (Find(catalog, dto.id) != null)
                    {
                        // The indexer overwrites, so a later draft with the same id replaces an
                        // earlier one.
                        data.Drafts[dto.id] = FromDto(dto);
                    }
                }
            }
            return data;
        }

        /// <summary>
        /// Mise à jour des plans sauvegardés : coordonnées doublées avant le
        /// format 2 et de nouveau avant le 4, ports de report renommés avant
        /// le 3.
        /// </summary>
        private static void Migrate(SaveFile file)
        {
            // A file at the current version or newer is left untouched.
            if (file.version >= CurrentFormatVersion)
            {
                return;
            }
            // The steps add up and run in order. A version 1 file is doubled, has its carry ports
            // renamed, then is doubled again, so a component at x 3 ends at x 12. A version 3 file
            // only gets the last doubling, so 3 becomes 6.
            if (file.version < 2)
            {
                foreach (SavedDesign design in AllDesigns(file))
                {
                    Rescale(design, 2);
                }
            }
            if (file.version < 3)
            {
                foreach (SavedDesign design in AllDesigns(file))
                {
                    RenameCarryPorts(design);
                }
            }
            if (file.version < 4)
            {
                foreach (SavedDesign design in AllDesigns(file))
                {
                    Rescale(design, 2);
                }
            }
            file.version = CurrentFormatVersion;
        }

        /// <summary>Solutions puis brouillons du fichier.</summary>
        private static IEnumerable<SavedDesign> AllDesigns(SaveFile file)
        {
            // This yields lazily and skips a list that is null; the migrations change the yielded
            // objects in place.
            if (file.solutions != null)
            {
                foreach (SavedDesign design in file.solutions)
                {
                    yield return design;
                }
            }
            if (file.drafts != null)
            {
                foreach (SavedDesign design in file.drafts)
                {
                    yield return design;
                }
            }
        }

        /// <summary>
        /// Fils d'un plan qui visaient les entrées d'un additionneur : l'entrée
        /// 2 passe en 0, les autres se décalent d'un cran.
        /// </summary>
        private static void RemapAdderWires(SavedDesign design)
        {
            if (design.wires == null || design.components == null)
            {
                return;
            }
            // The ids of the full adders are collected first, because wires refer to components
            // only by id.
            HashSet<int> adders = new HashSet<int>();
            foreach (SavedComponent component in design.components)
            {
                if (component.type == FullAdderId)
                {
                    adders.Add(component.id);
                }
            }
            if (adders.Count == 0)
            {
                return;
            }
            foreach (SavedWire wire in design.wires)
            {
                Remap(wire.a, adders);
                Remap(wire.b, adders);
            }
        }

        private static void Remap(SavedPin pin, HashSet<int> adders)
        {
            // Output pins, pins of other components and null wire ends are left alone.
            if (pin == null || pin.output || !adders.Contains(pin.component))
            {
                return;
            }
            // With three inputs this rotates them: 2 becomes 0, 0 becomes 1 and 1 becomes 2. Any
            // index above 2 also moves up by one.
            pin.pin = pin.pin == 2 ? 0 : pin.pin + 1;
        }

        /// <summary>
        /// Les libellés "cin" et "cout" de l'additionneur deviennent "carry",
        /// puis ses fils d'entrée sont renumérotés.
        /// </summary>
        private static void RenameCarryPorts(SavedDesign design)
        {
            // Any component labelled cin or cout is renamed, whatever its type.
            if (design.components != null)
            {
                foreach (SavedComponent component in design.components)
                {
                    if (component.label == "cin" || component.label == "cout")
                    {
                        component.label = "carry";
                    }
                }
            }
            RemapAdderWires(design);
        }

        /// <summary>
        /// Only component positions and wire bend points are scaled, because pins are referenced by
        /// index. With factor 2, (5,7) becomes (10,14).
        /// </summary>
        private static void Rescale(SavedDesign design, int factor)
        {
            if (design.components != null)
            {
                foreach (SavedComponent component in design.components)
                {
                    component.x *= factor;
                    component.y *= factor;
                }
            }
            if (design.wires != null)
            {
                foreach (SavedWire wire in design.wires)
                {
                    if (wire.points != null)
                    {
                        foreach (SavedPoint point in wire.points)
                        {
                            point.x *= factor;
                            point.y *= factor;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A linear search by exact id in which the first match wins; null means the level is not
        /// in the catalog.
        /// </summary>
        private static LevelDefinition Find(List<LevelDefinition> catalog, string id)
        {
            foreach (LevelDefinition level in catalog)
            {
                if (level.Id == id)
                {
                    return level;
                }
            }
            return null;
        }

        private static SavedDesign ToDto(CircuitDesign design)
        {
            // The components and wires lists start empty from their field initializers, and the
            // loops below fill them one item at a time.
            var dto = new SavedDesign { id = design.Id, name = design.Name };
            foreach (PlacedComponent c in design.Components)
            {
                dto.components.Add(new SavedComponent
                {
                    id = c.Id, type = c.TypeId, x = c.X, y = c.Y, rotation = c.Rotation,
                    width = c.Width, label = c.Label, value = (long)c.Value, locked = c.Locked
                });
            }
            foreach (Wire w in design.Wires)
            {
                var sw = new SavedWire { a = ToDto(w.A), b = ToDto(w.B), color = w.ColorIndex };
                foreach (GridPoint p in w.Points)
                {
                    sw.points.Add(new SavedPoint { x = p.X, y = p.Y });
                }
                dto.wires.Add(sw);
            }
            return dto;
        }

        private static CircuitDesign FromDto(SavedDesign dto)
        {
            var design = new CircuitDesign(dto.id, dto.name);
            foreach (SavedComponent c in dto.components)
            {
                design.Components.Add(new PlacedComponent
                {
                    Id = c.id, TypeId = c.type, X = c.x, Y = c.y, Rotation = c.rotation,
                    Width = c.width, Label = c.label, Value = (ulong)c.value, Locked = c.locked
                });
            }
            foreach (SavedWire w in dto.wires)
            {
                var wire = new Wire(FromDto(w.a), FromDto(w.b)) { ColorIndex = w.color };
                // The points list is checked for null before its points are copied.
                if (w.points != null)
                {
                    foreach (SavedPoint p in w.points)
                    {
                        wire.Points.Add(new GridPoint(p.x, p.y));
                    }
                }
                design.Wires.Add(wire);
            }
            return design;
        }

        private static SavedPin ToDto(PinRef pin)
        {
            return new SavedPin { component = pin.ComponentId, pin = pin.PinIndex, output = pin.IsOutput };
        }

        private static PinRef FromDto(SavedPin dto)
        {
            return new PinRef(dto.component, dto.pin, dto.output);
        }
    }
}
