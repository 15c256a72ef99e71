using System;
using System.Collections.Generic;

namespace OBDALIA.Core
{
    /// <summary>
    /// The component library: the simulation primitives plus the complex
    /// components registered from designs, looked up by type id.
    /// </summary>
    public class ComponentLibrary
    {
        private readonly Dictionary<string, ComponentType> _types =
            new Dictionary<string, ComponentType>(StringComparer.Ordinal);

        /// <summary>Every registered type.</summary>
        public IEnumerable<ComponentType> All { get { return _types.Values; } }


        /// <summary>
        /// A fresh library preloaded with the simulation primitives only.
        /// Designs already saved by the player are added with <see cref=
        /// "GameProgress.BuildLibrary"/>.
        /// </summary>
        public static ComponentLibrary CreateDefault()
        {
            ComponentLibrary library = new ComponentLibrary();

            // Registers every PrimitiveKind value, including junctions and ports, so designs can
            // resolve them.
            Array kinds = Enum.GetValues(typeof(PrimitiveKind));

            for (int i = 0; i < kinds.Length; i++)
            {
                library.Register(ComponentType.FromPrimitive((PrimitiveKind)kinds.GetValue(i)));
            }

            return library;
        }


        public void Register(ComponentType type)
        {
            if (type == null)
            {
                throw new ArgumentNullException("type");
            }

            if (string.IsNullOrEmpty(type.Id))
            {
                throw new ArgumentException("Un type de composant doit avoir un id.", "type");
            }

            // A type with an id already registered silently replaces the old entry.
            _types[type.Id] = type;
        }

        /// <summary>Registers (or replaces) the type derived from a complex component design and returns it.</summary>
        public ComponentType RegisterDesign(CircuitDesign design)
        {
            // Port detection in FromDesign only needs the primitives, which CreateDefault
            // registers first.
            ComponentType type = ComponentType.FromDesign(design, this);
            Register(type);
            return type;
        }


        /// <summary>Type registered with that identifier, or null if there is none.</summary>
        public ComponentType Resolve(string typeId)
        {
            // Guards against a null key, which Dictionary lookups reject.
            if (typeId == null)
            {
                return null;
            }

            ComponentType type;
            return _types.TryGetValue(typeId, out type) ? type : null;
        }

        public bool Contains(string typeId)
        {
            return typeId != null && _types.ContainsKey(typeId);
        }


        /// <summary>The identifier the library gives its simulation primitives.</summary>
        public static string IdOf(PrimitiveKind kind)
        {
            // Must give the same id as ComponentType.FromPrimitive, or primitives would not
            // resolve.
            return kind.ToString().ToLowerInvariant();
        }
    }
}
