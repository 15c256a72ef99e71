/*
 * Keeps a background grid mesh covering exactly the camera's visible area. Awake builds a dynamic
 * mesh, a renderer and a white-textured material. LateUpdate compares the camera's position and
 * size with the values from the last build and calls Rebuild only when either changed. Rebuild
 * refills the shared builder with vertical, then horizontal, lines and writes it into the mesh.
 */
using UnityEngine;

namespace OBDALIA.Game
{
    /// <summary>
    /// The grid behind the circuit, rebuilt for whatever the camera shows right now.
    ///
    /// Spacing grows in steps of four rather than tracking the size continuously, so the
    /// line count stays bounded while the pattern stays stable between steps.
    /// </summary>
    public class BoardGrid : MonoBehaviour
    {
        public Camera Target;

        readonly MeshBuilder _builder = new MeshBuilder();
        Mesh _mesh;
        /// <summary>
        /// These impossible starting values make the first LateUpdate always rebuild.
        /// </summary>
        Vector3 _lastPosition = Vector3.positiveInfinity;
        float _lastSize = -1f;

        void Awake()
        {
            if (Target == null) Target = Camera.main;
            // At z 3 the grid is farther from a camera at z -10 than anything drawn at z 0.
            transform.localPosition = new Vector3(0, 0, 3f);
            _mesh = new Mesh { name = "Grille" };
            _mesh.MarkDynamic();
            gameObject.AddComponent<MeshFilter>().sharedMesh = _mesh;

            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null) shader = Shader.Find("Unlit/Transparent");
            Material mat = new Material(shader);
            mat.mainTexture = Texture2D.whiteTexture;
            MeshRenderer mr = gameObject.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
        }

        void LateUpdate()
        {
            if (Target == null) return;

            // Rebuild only when the view moved or zoomed.
            Vector3 pos = Target.transform.position;
            if (pos == _lastPosition && Mathf.Approximately(Target.orthographicSize, _lastSize)) return;
            _lastPosition = pos;
            _lastSize = Target.orthographicSize;
            Rebuild();
        }

        void Rebuild()
        {
            float height = Target.orthographicSize;
            // orthographicSize is the half-height, so height and width here are half-extents.
            float width = height * Target.aspect;
            Vector2 c = Target.transform.position;
            float left = c.x - width, right = c.x + width;
            float bottom = c.y - height, top = c.y + height;

            // With size 48 and aspect 2 the view is 192 wide: 96 lines at spacing 2. At size 240
            // it is 960 wide, which needs spacing 8 for 120 lines.
            float spacing = 2f;
            while ((right - left) / spacing > 280f) spacing *= 4f;

            // Scaling with the view height keeps the on-screen thickness constant while zooming.
            float lineWidth = height * 0.0035f;
            _builder.Clear();

            int first = Mathf.FloorToInt(left / spacing), last = Mathf.CeilToInt(right / spacing);
            for (int i = first; i <= last; i++)
            {
                float x = i * spacing;
                // A major line sits on a multiple of 4 × spacing, which is where the next spacing
                // step draws its lines. Negative indices such as -4 still give remainder 0.
                bool major = (i % 4) == 0;
                _builder.AddLine(new Vector2(x, bottom), new Vector2(x, top),
                    major ? lineWidth * 1.6f : lineWidth,
                    major ? BoardTheme.GridLineMajor : BoardTheme.GridLine);
            }

            first = Mathf.FloorToInt(bottom / spacing); last = Mathf.CeilToInt(top / spacing);
            for (int j = first; j <= last; j++)
            {
                float y = j * spacing;
                bool major = (j % 4) == 0;
                _builder.AddLine(new Vector2(left, y), new Vector2(right, y),
                    major ? lineWidth * 1.6f : lineWidth,
                    major ? BoardTheme.GridLineMajor : BoardTheme.GridLine);
            }

            _builder.Apply(_mesh);
        }
    }
}
