using System.Collections.Generic;

namespace OBDALIA.Core
{
    /// <summary>
    /// Player data: for each level, the design with which it solved it.  From
    /// it the library of complex components is built (<see cref="BuildLibrary"/>).
    /// </summary>
    public class GameProgress
    {
        private readonly Dictionary<string, CircuitDesign> _solutions =
            new Dictionary<string, CircuitDesign>();

        public IEnumerable<string> SolvedLevelIds { get { return _solutions.Keys; } }
        public int SolvedCount { get { return _solutions.Count; } }

        public bool IsSolved(string levelId)
        {
            return levelId != null && _solutions.ContainsKey(levelId);
        }

        public CircuitDesign SolutionOf(string levelId)
        {
            CircuitDesign design;
            return _solutions.TryGetValue(levelId, out design) ? design : null;
        }


        /// <summary>
        /// Saves a level: its design becomes a component of the library.
        /// The design's id and name are overwritten: inside the library it's
        /// identified by the level it solves.
        /// </summary>
        public void MarkSolved(LevelDefinition level, CircuitDesign design)
        {
            // Mutates the given design itself. The caller's object is the one stored and later
            // registered.
            design.Id = level.Id;
            design.Name = string.IsNullOrEmpty(level.ComponentName)
                ? level.Name
                : level.ComponentName;

            // Port order is part of the component, not of this particular
            // solution: whatever order the player drew them in, used later
            // the component always presents them in the order its level indicates.
            design.InputOrder.Clear();
            // Only the names of the level's ports are copied, in the level's order.
            foreach (LevelPort p in level.Inputs)
            {
                design.InputOrder.Add(p.Name);
            }

            design.OutputOrder.Clear();
            foreach (LevelPort p in level.Outputs)
            {
                design.OutputOrder.Add(p.Name);
            }

            // Solving a level again replaces the earlier solution.
            _solutions[level.Id] = design;
        }

        /// <summary>Clears a level so it can be done afresh.</summary>
        public void Forget(string levelId)
        {
            _solutions.Remove(levelId);
        }


        /// <summary>
        /// Player library: all the simulation primitives plus
        /// one complex component per solved level.
        /// </summary>
        public ComponentLibrary BuildLibrary()
        {
            ComponentLibrary library = ComponentLibrary.CreateDefault();

            // Each design is registered under its level id, so one component exists per solved
            // level.
            foreach (CircuitDesign design in _solutions.Values)
            {
                library.RegisterDesign(design);
            }

            return library;
        }


        /// <summary>
        /// Whether all of a level's prerequisites have been solved.
        /// </summary>
        public bool IsUnlocked(LevelDefinition level, IEnumerable<LevelDefinition> catalog)
        {
            // A level without a prerequisite list is always unlocked.
            if (level.Prerequisites == null)
            {
                return true;
            }

            foreach (string id in level.Prerequisites)
            {
                // One unsolved prerequisite is enough to keep the level locked.
                if (!IsSolved(id))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// First level not yet done and with its prerequisites completed, or null.
        /// </summary>
        public LevelDefinition NextLevel(List<LevelDefinition> catalog)
        {
            // Catalog order decides which level comes next.
            foreach (LevelDefinition level in catalog)
            {
                if (!IsSolved(level.Id) && IsUnlocked(level, catalog))
                {
                    return level;
                }
            }

            return null;
        }
    }
}
