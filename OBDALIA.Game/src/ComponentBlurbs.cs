using System.Collections.Generic;
using OBDALIA.Core;

namespace OBDALIA.Game
{
    /// <summary>
    /// The one place that turns a part into a sentence you can read.
    /// Every catalogue — the tooltip under the cursor, the send-off under
    /// the board — asks here, so the hover speech and the written entry
    /// can never drift apart.
    ///
    /// A primitive's meaning does not depend on the level, so it has one
    /// line. A level-made part describes itself, and its description is
    /// whatever its level's goal already says.
    /// </summary>
    public static class ComponentBlurbs
    {
        /// <summary>
        /// Keyed by kind, so a kind with no entry reads as empty rather than failing; adding a
        /// primitive without a line here leaves its tooltip blank.
        /// </summary>
        private static readonly Dictionary<PrimitiveKind, string> Sentences = new Dictionary<PrimitiveKind, string>
        {
            { PrimitiveKind.Nand, "Allumée, sauf quand ses deux entrées le sont." },
            { PrimitiveKind.Not,  "Renvoie le contraire de son entrée." },
            { PrimitiveKind.And,  "Allumée quand ses deux entrées sont allumées." },
            { PrimitiveKind.Or,   "Allumée quand n'importe laquelle des entrées est allumée." },
            { PrimitiveKind.Nor,  "Allumée seulement quand aucune entrée ne l'est." },
            { PrimitiveKind.Xor,  "Allumée quand ses deux entrées sont différentes." },
            { PrimitiveKind.Xnor, "Allumée quand ses deux entrées sont pareilles." },

            { PrimitiveKind.InputPort,  "Une entrée du circuit. C'est l'énoncé qui lui donne sa valeur." },
            { PrimitiveKind.OutputPort, "Une sortie du circuit. C'est elle que l'énoncé vient vérifier." },

            { PrimitiveKind.ConstOn,  "Toujours allumée, quoi qu'il arrive." },
            { PrimitiveKind.ConstOff, "Toujours éteinte, quoi qu'il arrive." },

            { PrimitiveKind.Delay, "Répète son entrée, avec un tic de retard." },
            { PrimitiveKind.Register, "Retient une valeur et la garde jusqu'à ce qu'on lui en donne une autre." },

            { PrimitiveKind.Splitter, "Éclate un octet en ses huit bits, du poids faible au poids fort." },
            { PrimitiveKind.Maker,    "Rassemble huit bits en un octet." },

            { PrimitiveKind.Junction, "Un nœud : il relie plusieurs câbles au même signal." }
        };

        /// <summary>
        /// One sentence for whatever stands in the design. Empty when there is
        /// nothing to say, so a catalogue can simply leave the space blank.
        /// </summary>
        public static string Of(ComponentType type, List<LevelDefinition> catalog)
        {
            // A null type has nothing to describe; empty rather than null keeps every catalogue
            // free of null checks.
            if (type == null)
            {
                return "";
            }

            // A priori first: it does not depend on which level you are on.
            if (type.IsPrimitive)
            {
                // Primitives never consult the catalogue, so they read the same on every level and
                // even with a null catalogue.
                return Sentences.TryGetValue(type.Primitive, out string sentence) ? sentence : "";
            }

            // A level-made part is described by that level — the catalogue is
            // how a part built from a level comes back to that level's goal.
            if (catalog == null)
            {
                return "";
            }

            // Linear search by id; the first level whose id matches wins, so a duplicate id would
            // hide any later one.
            foreach (LevelDefinition level in catalog)
            {
                if (level.Id == type.Id)
                {
                    // A matching level with no goal still yields empty, never null.
                    return level.Goal ?? "";
                }
            }

            // A level-made part whose level is not in the catalogue gets no sentence.
            return "";
        }
    }
}
