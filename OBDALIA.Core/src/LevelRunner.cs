/*
 * Checks a player's circuit against a level and then runs the level's cases, recording everything
 * in a LevelReport. Run goes in a fixed order: component types, compilation, port names and
 * widths, then simulation. Type problems do not stop compilation, but a compile failure returns at
 * once. Any type or port problem stops the run before simulation. Simulation stops at the first
 * wrong or oscillating case and describes it in FirstFailure; Passed is set only when at least one
 * case ran and all of them matched.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace OBDALIA.Core
{
    /// <summary>
    /// Validation de la fiche d'un niveau, et exécution des cas de vérité.
    /// C'est le seul chemin par lequel un joueur valide sa machine.
    /// </summary>
    public static class LevelRunner
    {
        public static LevelReport Run(LevelDefinition level, CircuitDesign design, ComponentLibrary library)
        {
            var report = new LevelReport();

            // Problems found here are recorded without returning, so a design with both a
            // forbidden part and a wiring error reports both.
            CheckAllowedComponents(level, design, library, report);

            var compiled = new CircuitCompiler(library).Compile(design);
            // Port checks need the compiled port tables, so an invalid compilation returns with
            // only the type problems and the compile errors.
            if (!compiled.IsValid)
            {
                foreach (var e in compiled.Errors) report.Problems.Add(e.ToString());
                return report;
            }

            CheckPorts(level, compiled, report);
            // This count includes the type problems added earlier, so a disallowed component also
            // prevents any case from running.
            if (report.Problems.Count > 0) return report;

            RunCases(level, compiled, design, library, report);
            return report;
        }

        /// <summary>
        /// Les types qu'un niveau autorise, de l'Atelier comme du terrain adverse.
        /// Les primitives de service (entrée, sortie, nœud) y figurent toujours : elles
        /// ne se choisissent pas, c'est l'écran qui les pose.
        /// </summary>
        public static HashSet<string> AllowedTypes(LevelDefinition level, ComponentLibrary library)
        {
            // Worked example: AllowedPrimitiveIds ["nand"], AvailableComponentIds ["x"] with "x"
            // in the library, and ForbiddenTypeIds ["nand"] give {"x"} plus the three service ids.
            var allowed = new HashSet<string>();

            // A null or empty primitive list means every primitive type in the library.
            if (level.AllowedPrimitiveIds != null && level.AllowedPrimitiveIds.Count > 0)
                foreach (var id in level.AllowedPrimitiveIds) allowed.Add(id);
            else
                foreach (var t in library.All)
                    if (t.IsPrimitive) allowed.Add(t.Id);

            // Ids the library does not contain are skipped silently.
            if (level.AvailableComponentIds != null)
                foreach (var id in level.AvailableComponentIds)
                    if (library.Contains(id)) allowed.Add(id);

            // Removal happens before the service types are added, so forbidding them has no
            // effect.
            if (level.ForbiddenTypeIds != null)
                foreach (var id in level.ForbiddenTypeIds) allowed.Remove(id);

            allowed.Add(ComponentLibrary.IdOf(PrimitiveKind.InputPort));
            allowed.Add(ComponentLibrary.IdOf(PrimitiveKind.OutputPort));
            allowed.Add(ComponentLibrary.IdOf(PrimitiveKind.Junction));
            return allowed;
        }

        /// <summary>
        /// Each disallowed type is reported once, however many copies are placed. The message
        /// differs for a type the level explicitly forbids and one that is simply unavailable.
        /// </summary>
        private static void CheckAllowedComponents(LevelDefinition level, CircuitDesign design,
            ComponentLibrary library, LevelReport report)
        {
            var allowed = AllowedTypes(level, library);

            var reported = new HashSet<string>();
            foreach (var comp in design.Components)
            {
                if (allowed.Contains(comp.TypeId)) continue;
                // HashSet.Add returns false for a type already reported.
                if (!reported.Add(comp.TypeId)) continue;

                bool forbidden = level.ForbiddenTypeIds != null && level.ForbiddenTypeIds.Contains(comp.TypeId);
                report.Problems.Add(forbidden
                    ? "Ce niveau interdit « " + comp.TypeId + " » : il faut s'en passer."
                    : "Composant non disponible à ce niveau : « " + comp.TypeId + " »");
            }
        }

        private static void CheckPorts(LevelDefinition level, CompiledCircuit compiled, LevelReport report)
        {
            CheckPortSet(level.Inputs, compiled.InputPorts, compiled, "Entrée", "L'entrée", report);
            CheckPortSet(level.Outputs, compiled.OutputPorts, compiled, "Sortie", "La sortie", report);
        }

        /// <summary>
        /// For example, 1 gives "1 bit" and 8 gives "8 bits"; 0 and negative widths also take the
        /// singular.
        /// </summary>
        private static string Bits(int width)
        {
            return width <= 1 ? width + " bit" : width + " bits";
        }

        /// <summary>
        /// actual maps each port name to its component index in the compiled circuit. The check
        /// reports expected ports that are missing, ports whose width differs, and ports the level
        /// does not expect. noun is used in the missing and extra messages, and definite in the
        /// width sentence.
        /// </summary>
        private static void CheckPortSet(List<LevelPort> expected, Dictionary<string, int> actual,
            CompiledCircuit compiled, string noun, string definite, LevelReport report)
        {
            var expectedNames = new HashSet<string>();
            foreach (var p in expected)
            {
                expectedNames.Add(p.Name);
                if (!actual.TryGetValue(p.Name, out var componentIndex))
                {
                    report.Problems.Add(noun + " manquante : « " + p.Name + " »");
                    continue;
                }
                // The width is read from the compiled component behind the port, not from the
                // design.
                int width = compiled.Components[componentIndex].Width;
                if (width != p.Width)
                    report.Problems.Add(definite + " « " + p.Name + " » doit faire " + Bits(p.Width)
                        + ", elle en fait " + Bits(width) + ".");
            }
            // Extra ports are listed in dictionary enumeration order.
            foreach (var name in actual.Keys)
                if (!expectedNames.Contains(name)) report.Problems.Add(noun + " en trop : « " + name + " »");
        }

        private static void RunCases(LevelDefinition level, CompiledCircuit compiled,
            CircuitDesign design, ComponentLibrary library, LevelReport report)
        {
            var sim = new Simulation(compiled);
            sim.Reset();

            for (int i = 0; i < level.Cases.Count; i++)
            {
                var c = level.Cases[i];

                // Circuit combinatoire : chaque cas part d'un état vierge.
                if (!level.Sequential) sim.Reset();

                // Case values are matched to ports by position: c.Inputs[p] goes to
                // level.Inputs[p].
                for (int p = 0; p < level.Inputs.Count; p++)
                    sim.SetInput(level.Inputs[p].Name, c.Inputs[p]);

                // Tick settles, samples delays and registers, then settles again; Settle only
                // propagates the new inputs.
                var status = level.Sequential ? sim.Tick() : sim.Settle();
                // Counted before the result is checked, so CasesRun includes the case that failed.
                report.CasesRun++;

                // An oscillating case has no outputs to compare, so Actual is null. If
                // CircuitNaming.Describe returns an empty string, a generic message without
                // component names is used instead.
                if (status == SettleStatus.Oscillating)
                {
                    report.Trace.Add(new CaseTrace { Inputs = c.Inputs, Expected = c.ExpectedOutputs, Actual = null, Ok = false });
                    string culprits = CircuitNaming.Describe(design, library, sim.OscillatingRootIds, 4);
                    report.FirstFailure = new LevelFailure
                    {
                        CaseIndex = i, Inputs = c.Inputs, Expected = c.ExpectedOutputs, Actual = null,
                        Description = Describe(level, c.Inputs)
                            + (culprits.Length > 0
                                ? "le circuit oscille autour de " + culprits + " — cette boucle ne peut pas se stabiliser."
                                : "le circuit oscille : une boucle ne se stabilise pas.")
                    };
                    return;
                }

                // Outputs are read and compared by position against ExpectedOutputs[o].
                var actual = new ulong[level.Outputs.Count];
                bool ok = true;
                for (int o = 0; o < level.Outputs.Count; o++)
                {
                    actual[o] = sim.GetOutput(level.Outputs[o].Name);
                    if (actual[o] != c.ExpectedOutputs[o]) ok = false;
                }

                report.Trace.Add(new CaseTrace { Inputs = c.Inputs, Expected = c.ExpectedOutputs, Actual = actual, Ok = ok });
                if (ok)
                {
                    report.CasesPassed++;
                }
                else
                {
                    report.FirstFailure = new LevelFailure
                    {
                        CaseIndex = i,
                        Inputs = c.Inputs,
                        Expected = c.ExpectedOutputs,
                        Actual = actual,
                        Description = Describe(level, c.Inputs) + "attendu " + Format(level.Outputs, c.ExpectedOutputs)
                                    + ", obtenu " + Format(level.Outputs, actual) + "."
                    };
                    // Returning here skips the line that sets Passed, so Passed stays unset after
                    // any failure.
                    return;
                }
            }

            // A level with zero cases does not pass.
            report.Passed = report.CasesRun > 0 && report.CasesPassed == report.CasesRun;
        }

        /// <summary>
        /// Ends with ", " so the caller can append the verdict directly, as in "avec a=1, b=0,
        /// attendu ...".
        /// </summary>
        private static string Describe(LevelDefinition level, ulong[] inputs)
        {
            return "avec " + Format(level.Inputs, inputs) + ", ";
        }

        /// <summary>
        /// Pairs names and values by index and prints values in decimal; for example, ports a and b
        /// with values {1, 0} give "a=1, b=0".
        /// </summary>
        private static string Format(List<LevelPort> ports, ulong[] values)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < ports.Count; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(ports[i].Name).Append('=').Append(values[i]);
            }
            return sb.ToString();
        }
    }
}
