/*
 * Builds the component names shown to the player. The single-id overload finds the component in
 * the design and returns its label, or else its type's display name (or its raw type id) followed
 * by "#" and the id. The list overload joins several of these names with commas.
 */
using System.Collections.Generic;
using System.Text;

namespace OBDALIA.Core
{
    /// <summary>
    /// Name of a component instance shown to the player: the placed component's own label
    /// first, otherwise its type's display name plus the instance id.
    /// </summary>
    public static class CircuitNaming
    {
        public static string Describe(CircuitDesign design, ComponentLibrary library, int componentId)
        {
            PlacedComponent placed = design != null ? design.Find(componentId) : null;

            // A null design or an unknown id still yields a name, for example "#7".
            if (placed == null) { return "#" + componentId; }

            if (!string.IsNullOrEmpty(placed.Label)) { return placed.Label; }

            ComponentType type = library != null ? library.Resolve(placed.TypeId) : null;

            return (type != null ? type.DisplayName : placed.TypeId) + "#" + componentId;
        }

        public static string Describe(CircuitDesign design, ComponentLibrary library,
                                      IList<int> componentIds, int max = 4)
        {
            if (componentIds == null || componentIds.Count == 0) { return ""; }

            StringBuilder sb = new StringBuilder();
            // For example, six ids with max 4 give four names then "…"; a max of zero or less
            // gives only "…".
            int count = System.Math.Min(max, componentIds.Count);

            for (int i = 0; i < count; i++)
            {
                if (i > 0) { sb.Append(", "); }
                sb.Append(Describe(design, library, componentIds[i]));
            }

            if (componentIds.Count > count) { sb.Append("…"); }

            return sb.ToString();
        }
    }
}
