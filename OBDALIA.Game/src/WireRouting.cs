/*
 * Finds a path for a wire that avoids rectangles lying across its straight line, returning only
 * the turning points. Detour keeps the obstacles the straight segment crosses, builds a graph from
 * both ends plus each blocking rectangle's four corners, and lets ShortestPath run Dijkstra over
 * it. Blocked and Crosses decide which edges exist, so an edge may run along a rectangle's border
 * but not through its inside. The caller's list is reused as output and is always cleared first.
 */
using System.Collections.Generic;
using UnityEngine;

namespace OBDALIA.Game
{
    /// <summary>
    /// Contournement des postes par un fil.
    ///
    /// Le fil est une droite entre ses extrémités ; un poste posé dans cette droite serait
    /// traversé. Le détour passe par l'extérieur du poste, par le plus court chemin.
    ///
    /// Détour = plus court chemin dans le graphe des coins des obstacles croisés, arêtes les
    /// traits qui ne recoupent aucun obstacle.
    /// </summary>
    public static class WireRouting
    {
        /// <summary>Marge autour des postes.</summary>
        public const float Clearance = 0.7f;

        // Au-delà, ne pas chercher plus de chemin qu'une vignette n'en a besoin et rendre le
        // fil droit. Un poste est un rectangle, donc chacun n'apporte que ses quatre coins.
        const int MaxObstacles = 6;

        /// <summary>
        /// Points intermédiaires du chemin de from à to. Liste vide si rien n'est touché (le fil
        /// reste droit, c'est l'appelant qui le trace) ou si aucun chemin n'existe.
        /// </summary>
        public static void Detour(Vector2 from, Vector2 to, IList<Rect> obstacles, List<Vector2> detour)
        {
            // Cleared first, so an early return always means "draw the wire straight".
            detour.Clear();
            if (obstacles == null || obstacles.Count == 0)
            {
                return;
            }

            // Only rectangles hit by the straight segment take part; others never become nodes or
            // block edges, so a detour edge could in principle cross one of them.
            var blocking = new List<Rect>();
            for (int i = 0; i < obstacles.Count; i++)
            {
                if (Crosses(from, to, obstacles[i]))
                {
                    blocking.Add(obstacles[i]);
                }
            }
            // No crossing means the straight wire is fine; too many means no detour is searched
            // and the wire stays straight.
            if (blocking.Count == 0 || blocking.Count > MaxObstacles)
            {
                return;
            }

            // Index 0 est la source, 1 la destination, 2..n-1 les coins des obstacles.
            var nodes = new List<Vector2> { from, to };
            foreach (var rect in blocking)
            {
                // Corners lie on the borders, so edges between corners of the same side run along
                // an edge and do not count as crossing.
                nodes.Add(new Vector2(rect.xMin, rect.yMin));
                nodes.Add(new Vector2(rect.xMax, rect.yMin));
                nodes.Add(new Vector2(rect.xMax, rect.yMax));
                nodes.Add(new Vector2(rect.xMin, rect.yMax));
            }

            int[] parent = ShortestPath(nodes, blocking);
            if (parent == null)
            {
                return;
            }

            // Walks predecessors back from the destination (node 1) to the source (node 0). Both
            // ends are excluded: 1 is skipped explicitly and the loop stops at 0. The corners are
            // gathered from the end backwards.
            for (int node = 1; node != 0; node = parent[node])
            {
                if (node != 1)
                {
                    detour.Add(nodes[node]);
                }
            }
            // Reversing puts the corners in order from `from` to `to`.
            detour.Reverse();
        }

        /// <summary>Dijkstra sur un graphe de 26 sommets au plus.
        /// Renvoie le prédécesseur de chaque sommet, ou null si l'arrivée n'est pas atteinte.</summary>
        static int[] ShortestPath(List<Vector2> nodes, List<Rect> blocking)
        {
            // Plain Dijkstra with a linear scan for the closest unsettled node, enough for 26
            // nodes; edges are every unblocked pair, weighted by Euclidean length.
            int count = nodes.Count;
            var distance = new float[count];
            var parent = new int[count];
            var done = new bool[count];
            for (int i = 0; i < count; i++)
            {
                distance[i] = float.PositiveInfinity;
                parent[i] = -1;
            }
            distance[0] = 0f;

            for (int step = 0; step < count; step++)
            {
                int current = -1;
                for (int i = 0; i < count; i++)
                {
                    if (!done[i] && (current < 0 || distance[i] < distance[current]))
                    {
                        current = i;
                    }
                }
                // The smallest distance being infinite means every reachable node is already
                // settled.
                if (current < 0 || float.IsPositiveInfinity(distance[current]))
                {
                    break;  // reste isolé : pas de chemin
                }
                // The search stops as soon as the destination is settled, since its predecessor
                // chain is final by then.
                if (current == 1)
                {
                    return parent;
                }
                done[current] = true;

                for (int next = 0; next < count; next++)
                {
                    // Each candidate edge is tested against every blocking rectangle, about 26 ×
                    // 26 × 6 Crosses calls at most.
                    if (done[next] || next == current || Blocked(nodes[current], nodes[next], blocking))
                    {
                        continue;
                    }
                    float candidate = distance[current] + Vector2.Distance(nodes[current], nodes[next]);
                    if (candidate < distance[next])
                    {
                        distance[next] = candidate;
                        parent[next] = current;
                    }
                }
            }

            // Reached when the loop exits without settling node 1; parent[1] stays -1 if it was
            // never reached.
            return parent[1] < 0 ? null : parent;
        }

        static bool Blocked(Vector2 a, Vector2 b, List<Rect> blocking)
        {
            for (int i = 0; i < blocking.Count; i++)
            {
                if (Crosses(a, b, blocking[i]))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Le segment [from, to] recoupe-t-il le rectangle plus d'un contact de bord ; toucher
        /// un poste où il se termine n'est pas l'intérieur.
        /// Test paramétrique de Liang-Barsky.
        /// </summary>
        public static bool Crosses(Vector2 from, Vector2 to, Rect rect)
        {
            // enter and leave are the parameter bounds, from 0 at `from` to 1 at `to`, of the part
            // of the segment inside all four slabs.
            float enter = 0f, leave = 1f;
            Vector2 step = to - from;

            if (!Narrow(-step.x, from.x - rect.xMin, ref enter, ref leave)) return false;
            if (!Narrow(step.x, rect.xMax - from.x, ref enter, ref leave)) return false;
            if (!Narrow(-step.y, from.y - rect.yMin, ref enter, ref leave)) return false;
            if (!Narrow(step.y, rect.yMax - from.y, ref enter, ref leave)) return false;

            // Touching a corner or ending on a border gives enter equal to leave; only an overlap
            // longer than 1e-4 of the segment counts. Example: (0,0) to (10,0) against x 4..6, y
            // -1..1 gives enter 0.4 and leave 0.6, so it crosses.
            return leave - enter > 1e-4f;
        }

        /// <summary>
        /// Applies one edge's constraint: a negative direction means the segment enters through
        /// this edge, so the crossing raises enter; a positive one means it leaves, so the crossing
        /// lowers leave. Returns false once the interval is empty.
        /// </summary>
        static bool Narrow(float direction, float room, ref float enter, ref float leave)
        {
            if (Mathf.Abs(direction) < 1e-6f)
            {
                // room is 0 on the edge line itself, so a segment lying along a border counts as
                // outside.
                return room > 0f;   // parallèle à ce bord : dedans seulement du bon côté
            }
            // Example: direction -10 and room -4 give 0.4, the fraction of the segment where it
            // meets the left edge.
            float crossing = room / direction;   // position le long du segment
            if (direction < 0f)
            {
                // Contrainte par le bord entrant en premier sur la ligne.
                if (crossing > leave)
                {
                    return false;
                }
                if (crossing > enter)
                {
                    enter = crossing;
                }
            }
            else
            {
                if (crossing < enter)
                {
                    return false;
                }
                if (crossing < leave)
                {
                    leave = crossing;
                }
            }
            return true;
        }
    }
}
