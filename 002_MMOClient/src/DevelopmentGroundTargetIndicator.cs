/*
 * Draws a flat circular ground marker made of an outline ring and a translucent filled disc, both
 * built once at a fixed radius and recolored by a validity flag. Initialize must run first: it
 * picks a shader, creates two materials, builds the child objects and disc mesh, applies the
 * invalid colors and hides the object. Show then places the marker on a surface point, tilts it to
 * the surface normal, and recolors only when validity differs from what was last applied. Hide
 * only deactivates it, and the materials and mesh created here are destroyed with the component.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace MMO.Client
{
    [DisallowMultipleComponent]
    public sealed class DevelopmentGroundTargetIndicator : MonoBehaviour
    {
        /// <summary>
        /// Number of points on the outline and of triangles in the disc, so both shapes share the
        /// same rim positions.
        /// </summary>
        private const int SegmentCount = 64;
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        /// <summary>
        /// These IDs are used only to switch a shader that exposes _Surface into alpha-blended
        /// transparency.
        /// </summary>
        private static readonly int SurfaceId = Shader.PropertyToID("_Surface");
        private static readonly int ZWriteId = Shader.PropertyToID("_ZWrite");
        private static readonly int SrcBlendId = Shader.PropertyToID("_SrcBlend");
        private static readonly int DstBlendId = Shader.PropertyToID("_DstBlend");

        private Material _lineMaterial;
        private Material _fillMaterial;
        private Mesh _fillMesh;
        private float _radius;
        /// <summary>
        /// Records which color set is currently applied so Show can skip material updates when
        /// validity is unchanged.
        /// </summary>
        private bool _lastValidity;

        public void Initialize(float radius)
        {
            _radius = radius;
            gameObject.name = "FrozenRain_GroundTargetPreview";
            // Tries the URP unlit shader first, then falls back in order to the legacy shaders.
            Shader shader = Shader.Find("Universal Render Pipeline/Unlit")
                ?? Shader.Find("Unlit/Color")
                ?? Shader.Find("Standard");
            _lineMaterial = CreateMaterial(shader);
            _fillMaterial = CreateMaterial(shader);
            BuildCircle();
            // Applying false explicitly keeps the materials in step with _lastValidity's default
            // of false.
            ApplyValidity(false);
            gameObject.SetActive(false);
        }

        public void Show(Vector3 groundPosition, Vector3 groundNormal, bool valid)
        {
            // The 0.035 offset along the normal lifts the marker just off the ground so it does
            // not fight the surface for depth. The rotation maps local up onto the normal, so the
            // circle built in the XZ plane lies flat on slopes.
            transform.SetPositionAndRotation(
                groundPosition + groundNormal * 0.035f,
                Quaternion.FromToRotation(Vector3.up, groundNormal));
            if (valid != _lastValidity)
            {
                ApplyValidity(valid);
            }

            gameObject.SetActive(true);
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            DestroyOwned(_lineMaterial);
            DestroyOwned(_fillMaterial);
            DestroyOwned(_fillMesh);
        }

        private void BuildCircle()
        {
            var outline = new GameObject("Placement_Outline");
            outline.transform.SetParent(transform, false);
            var renderer = outline.AddComponent<LineRenderer>();
            renderer.sharedMaterial = _lineMaterial;
            // Points are in local space and follow the transform set in Show, so the ring never
            // needs rebuilding.
            renderer.useWorldSpace = false;
            renderer.loop = true;
            renderer.positionCount = SegmentCount;
            renderer.startWidth = 0.09f;
            renderer.endWidth = 0.09f;
            renderer.numCornerVertices = 2;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            for (int index = 0; index < SegmentCount; index++)
            {
                // With 64 segments, index 0 gives angle 0 and the point (0, 0, radius), while
                // index 16 gives π/2 and the point (radius, 0, 0).
                float angle = index * Mathf.PI * 2f / SegmentCount;
                renderer.SetPosition(
                    index,
                    new Vector3(Mathf.Sin(angle) * _radius, 0f, Mathf.Cos(angle) * _radius));
            }

            var fill = new GameObject("Placement_Fill");
            fill.transform.SetParent(transform, false);
            MeshFilter filter = fill.AddComponent<MeshFilter>();
            MeshRenderer fillRenderer = fill.AddComponent<MeshRenderer>();
            fillRenderer.sharedMaterial = _fillMaterial;
            fillRenderer.shadowCastingMode = ShadowCastingMode.Off;
            fillRenderer.receiveShadows = false;
            var vertices = new Vector3[SegmentCount + 1];
            var triangles = new int[SegmentCount * 3];
            // Vertex 0 is the disc center and vertices 1 to SegmentCount are the rim, forming a
            // triangle fan.
            vertices[0] = Vector3.zero;
            for (int index = 0; index < SegmentCount; index++)
            {
                float angle = index * Mathf.PI * 2f / SegmentCount;
                vertices[index + 1] = new Vector3(Mathf.Sin(angle) * _radius, 0f, Mathf.Cos(angle) * _radius);
                // Wraps the last triangle back to the first rim vertex: for index 63, (64 % 64) +
                // 1 = 1.
                int next = (index + 1) % SegmentCount + 1;
                int triangle = index * 3;
                triangles[triangle] = 0;
                triangles[triangle + 1] = index + 1;
                triangles[triangle + 2] = next;
            }

            _fillMesh = new Mesh
            {
                name = "Frozen Rain Placement Disc",
                vertices = vertices,
                triangles = triangles
            };
            _fillMesh.RecalculateBounds();
            filter.sharedMesh = _fillMesh;
        }

        private void ApplyValidity(bool valid)
        {
            _lastValidity = valid;
            Color line = valid
                ? new Color(0.22f, 0.82f, 1f, 0.96f)
                : new Color(1f, 0.16f, 0.08f, 0.96f);
            Color fill = valid
                ? new Color(0.16f, 0.62f, 1f, 0.20f)
                : new Color(1f, 0.08f, 0.04f, 0.18f);
            SetMaterialColor(_lineMaterial, line);
            SetMaterialColor(_fillMaterial, fill);
        }

        private static Material CreateMaterial(Shader shader)
        {
            var material = new Material(shader);
            // Only shaders exposing _Surface get the transparent blend setup; any other shader
            // keeps its defaults.
            if (material.HasProperty(SurfaceId))
            {
                material.SetFloat(SurfaceId, 1f);
                material.SetFloat(ZWriteId, 0f);
                material.SetFloat(SrcBlendId, (float)BlendMode.SrcAlpha);
                material.SetFloat(DstBlendId, (float)BlendMode.OneMinusSrcAlpha);
                material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                // The transparent queue draws after opaque geometry, so the translucent fill
                // blends over the ground.
                material.renderQueue = (int)RenderQueue.Transparent;
            }

            return material;
        }

        private static void SetMaterialColor(Material material, Color color)
        {
            // Both color properties are checked, so the same call works with shaders using either
            // _BaseColor or _Color.
            if (material.HasProperty(BaseColorId))
            {
                material.SetColor(BaseColorId, color);
            }

            if (material.HasProperty(ColorId))
            {
                material.SetColor(ColorId, color);
            }
        }

        private static void DestroyOwned(Object ownedObject)
        {
            // The null check covers OnDestroy running on a component whose Initialize never ran,
            // which leaves these fields unset.
            if (ownedObject != null)
            {
                Destroy(ownedObject);
            }
        }
    }
}
