/*
 * Collects coloured triangles for one component into three parallel lists, then uploads them in
 * one go to a Unity Mesh. Each Add method reads the vertex count first and offsets its triangle
 * indices by it, so every shape gets its own vertices and shapes never share any. The compound
 * shapes are built from the simple ones: polylines from AddLine and AddDisc, and rounded
 * rectangles from the point list of RoundedOutline. Apply leaves the lists as they are, so Clear
 * must run before a rebuild or the old geometry is drawn again.
 */
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.Rendering;

namespace OBDALIA.Game
{
    /// <summary>
    /// Batcheur de géométrie colorée : toute la géométrie d'un composant est
    /// réunie en UN seul mesh coloré, en coordonnées locales au composant.
    ///
    /// Les polygones pleins (AddPolygon) sont tracés en éventail depuis un
    /// point intérieur.
    /// </summary>
    public class MeshBuilder
    {
        /// <summary>
        /// _vertices and _colors grow together, one colour per vertex, so their counts stay equal;
        /// _triangles holds three indices into _vertices per triangle.
        /// </summary>
        private readonly List<Vector3> _vertices = new List<Vector3>();
        private readonly List<Color32> _colors = new List<Color32>();
        private readonly List<int> _triangles = new List<int>();

        public void Clear()
        {
            _vertices.Clear();
            _colors.Clear();
            _triangles.Clear();
        }

        /// <summary>
        /// Corners go min-min, min-max, max-max, max-min, round the rectangle in one direction, and
        /// both triangles share the diagonal from the first corner to the third. Example: min (0,0)
        /// and max (2,1) give (0,0), (0,1), (2,1), (2,0) and triangles (i, i+1, i+2) and (i, i+2,
        /// i+3).
        /// </summary>
        public void AddQuad(Vector2 min, Vector2 max, Color32 color)
        {
            int i = _vertices.Count;
            _vertices.Add(new Vector3(min.x, min.y, 0f));
            _vertices.Add(new Vector3(min.x, max.y, 0f));
            _vertices.Add(new Vector3(max.x, max.y, 0f));
            _vertices.Add(new Vector3(max.x, min.y, 0f));
            for (int v = 0; v < 4; v++)
            {
                _colors.Add(color);
            }
            _triangles.Add(i);
            _triangles.Add(i + 1);
            _triangles.Add(i + 2);
            _triangles.Add(i);
            _triangles.Add(i + 2);
            _triangles.Add(i + 3);
        }

        public void AddRect(Rect rect, Color32 color)
        {
            AddQuad(rect.min, rect.max, color);
        }

        /// <summary>Contour à bord net : quatre quads par le dedans.</summary>
        public void AddOutline(Rect rect, float thickness, Color32 color)
        {
            // The top and bottom bands span the full width, and the side bands stop one thickness
            // short of each, so the bands do not overlap at the corners. Example: a rect from
            // (0,0) to (10,10) with thickness 1 gives bands y 9..10 and y 0..1, and sides x 0..1
            // and x 9..10 over y 1..9.
            float t = thickness;
            AddQuad(
                new Vector2(rect.xMin, rect.yMax - t),
                new Vector2(rect.xMax, rect.yMax), color);
            AddQuad(
                new Vector2(rect.xMin, rect.yMin),
                new Vector2(rect.xMax, rect.yMin + t), color);
            AddQuad(
                new Vector2(rect.xMin, rect.yMin + t),
                new Vector2(rect.xMin + t, rect.yMax - t), color);
            AddQuad(
                new Vector2(rect.xMax - t, rect.yMin + t),
                new Vector2(rect.xMax, rect.yMax - t), color);
        }

        /// <summary>
        /// Contour du rectangle aux coins arrondis, parcouru dans le sens
        /// trigonométrique : quatre arcs de cercle de <paramref name="perCorner"/>
        /// pas.
        /// </summary>
        public static List<Vector2> RoundedOutline(Rect rect, float radius, int perCorner = 4)
        {
            // The radius is capped at half the shorter side: a 10 by 4 rectangle asked for radius
            // 5 gets radius 2.
            radius = Mathf.Min(radius, Mathf.Min(rect.width, rect.height) * 0.5f);
            var points = new List<Vector2>((perCorner + 1) * 4);
            if (radius <= 0.0001f)
            {
                points.Add(new Vector2(rect.xMin, rect.yMin));
                points.Add(new Vector2(rect.xMax, rect.yMin));
                points.Add(new Vector2(rect.xMax, rect.yMax));
                points.Add(new Vector2(rect.xMin, rect.yMax));
                return points;
            }
            var centers = new[]
            {
                new Vector2(rect.xMin + radius, rect.yMin + radius),
                new Vector2(rect.xMax - radius, rect.yMin + radius),
                new Vector2(rect.xMax - radius, rect.yMax - radius),
                new Vector2(rect.xMin + radius, rect.yMax - radius)
            };
            for (int corner = 0; corner < 4; corner++)
            {
                // Corner 0 sweeps from π to 3π/2, and each later corner starts a quarter turn
                // further on. The straight sides come from joining the last point of one arc to
                // the first point of the next. Each corner adds perCorner + 1 points, which makes
                // 20 with the default of 4.
                float start = Mathf.PI * (1f + corner * 0.5f);
                for (int i = 0; i <= perCorner; i++)
                {
                    float angle = start + (Mathf.PI * 0.5f) * i / perCorner;
                    points.Add(centers[corner] + new Vector2(Mathf.Cos(angle),
                        Mathf.Sin(angle)) * radius);
                }
            }
            return points;
        }

        public void AddRoundedRect(Rect rect, float radius, Color32 color)
        {
            // A rounded rectangle is convex, so its centre sees the whole outline and can serve as
            // the fan kernel.
            AddPolygon(RoundedOutline(rect, radius), rect.center, color);
        }

        public void AddRoundedOutline(Rect rect, float radius, float thickness,
            Color32 color)
        {
            AddPolyline(RoundedOutline(rect, radius), thickness, color, true);
        }

        /// <summary>
        /// Segment épais (quad le long du segment) — à bord net. Les traits à
        /// bouts ronds passent par <see cref="AddCappedLine"/>.
        /// </summary>
        public void AddLine(Vector2 from, Vector2 to, float width, Color32 color)
        {
            // Segments shorter than this are dropped, which also keeps the division by length
            // below away from zero.
            var delta = to - from;
            float length = delta.magnitude;
            if (length < 0.00001f)
            {
                return;
            }
            // The normal is the direction turned a quarter turn and scaled to half the width.
            // Example: from (0,0) to (4,0) with width 2, the normal is (0,1), which gives the
            // corners (0,-1), (0,1), (4,1) and (4,-1).
            Vector2 normal = new Vector2(-delta.y, delta.x) * (width * 0.5f / length);
            int i = _vertices.Count;
            _vertices.Add(from - normal);
            _vertices.Add(from + normal);
            _vertices.Add(to + normal);
            _vertices.Add(to - normal);
            for (int v = 0; v < 4; v++)
            {
                _colors.Add(color);
            }
            _triangles.Add(i);
            _triangles.Add(i + 1);
            _triangles.Add(i + 2);
            _triangles.Add(i);
            _triangles.Add(i + 2);
            _triangles.Add(i + 3);
        }

        /// <summary>Disque, éventail depuis son centre.</summary>
        public void AddDisc(Vector2 center, float radius, Color32 color,
            int segments = 12)
        {
            // The centre comes first, then segments + 1 rim points. The last rim point, at angle
            // 2π, falls on the first, so triangle s uses rim points s and s + 1 with no
            // wrap-around. The default of 12 segments gives 14 vertices and 12 triangles.
            int i = _vertices.Count;
            _vertices.Add(new Vector3(center.x, center.y, 0f));
            _colors.Add(color);
            for (int s = 0; s <= segments; s++)
            {
                float angle = s * Mathf.PI * 2f / segments;
                _vertices.Add(new Vector3(
                    center.x + Mathf.Cos(angle) * radius,
                    center.y + Mathf.Sin(angle) * radius, 0f));
                _colors.Add(color);
            }
            for (int s = 0; s < segments; s++)
            {
                _triangles.Add(i);
                _triangles.Add(i + 1 + s);
                _triangles.Add(i + 2 + s);
            }
        }

        /// <summary>
        /// Polygone en éventail depuis <paramref name="kernel"/>, qui doit voir
        /// tout le contour depuis l'intérieur.
        /// </summary>
        public void AddPolygon(IList<Vector2> outline, Vector2 kernel, Color32 color)
        {
            if (outline == null || outline.Count < 3)
            {
                return;
            }
            int i = _vertices.Count;
            _vertices.Add(new Vector3(kernel.x, kernel.y, 0f));
            _colors.Add(color);
            for (int p = 0; p < outline.Count; p++)
            {
                _vertices.Add(new Vector3(outline[p].x, outline[p].y, 0f));
                _colors.Add(color);
            }
            // There is one triangle per edge, from the kernel to points p and p + 1, and the
            // modulo closes the last edge back to point 0. So n points give n + 1 vertices and n
            // triangles.
            for (int p = 0; p < outline.Count; p++)
            {
                _triangles.Add(i);
                _triangles.Add(i + 1 + p);
                _triangles.Add(i + 1 + (p + 1) % outline.Count);
            }
        }

        /// <summary>
        /// Polyligne épaisse : segments + disques de joint.
        /// </summary>
        public void AddPolyline(IList<Vector2> points, float width, Color32 color,
            bool closed)
        {
            if (points == null || points.Count < 2)
            {
                return;
            }
            // Example: three points give two segments and three discs when the polyline is open,
            // and three segments and three discs when it is closed.
            int segments = closed ? points.Count : points.Count - 1;
            for (int k = 0; k < segments; k++)
            {
                AddLine(points[k], points[(k + 1) % points.Count], width, color);
                // The disc at each segment's start point fills the notch where two segments meet
                // at an angle.
                AddDisc(points[k], width * 0.5f, color, 6);
            }
            if (!closed)
            {
                AddDisc(points[points.Count - 1], width * 0.5f, color, 6);
            }
        }

        /// <summary>
        /// Trait à bouts ronds, en coordonnées locales au composant.
        /// </summary>
        public void AddCappedLine(Vector2 from, Vector2 to, float width, Color32 color)
        {
            // A zero-length line adds no quad but still adds both discs, so it draws a dot.
            AddLine(from, to, width, color);
            AddDisc(from, width * 0.5f, color, 12);
            AddDisc(to, width * 0.5f, color, 12);
        }

        public void Apply(Mesh mesh)
        {
            // Clearing first drops the previous indices, so none of them can point past the new
            // vertex list. RecalculateBounds then gives culling the new extent.
            mesh.Clear();
            // Au-delà de 65 535 vertex, des index en uint16 ne suffisent plus,
            // d'où le format explicite ici.
            mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(_vertices);
            mesh.SetColors(_colors);
            mesh.SetTriangles(_triangles, 0);
            mesh.RecalculateBounds();
        }
    }
}
