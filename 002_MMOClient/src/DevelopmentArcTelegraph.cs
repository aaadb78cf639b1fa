/*
 * Draws the Axe Swipe ground telegraph as two dynamic child meshes: a translucent fill over the
 * vertex grid and a thin outline ribbon along its edges. Callers set the pose in one of two ways:
 * they carry it under a transform with Follow, or they place it at a world pose. They also pass
 * collision context and call SetState with visibility, progress and impact flash. Those calls
 * mostly just raise a shared refresh flag. LateUpdate then projects each grid column down onto
 * walkable colliders, hides vertices whose path from the anchor is blocked, and rebuilds fill
 * triangles and outline from the result. While active, it also reprojects every 0.05 seconds of
 * unscaled time even without a flagged change.
 */
using MMO.Shared.Simulation;
using UnityEngine;
using UnityEngine.Rendering;

namespace MMO.Client
{
    /// <summary>
    /// Projects the sampled Axe Swipe field onto connected, upward-facing
    /// collision surfaces. The ability follows the warrior during windup;
    /// on release it becomes fixed relative to world geometry.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class DevelopmentArcTelegraph : MonoBehaviour
    {
        /// <summary>
        /// Vertex grid is 25 angular columns by 13 radial rows, so VertexCount is 25 * 13 = 325;
        /// the columns are one more than this constant.
        /// </summary>
        private const int AngularSegmentCount = 24;
        private const int RadialSegmentCount = 12;
        private const int RadialVertexCount = RadialSegmentCount + 1;
        private const int VertexCount =
            (AngularSegmentCount + 1) * RadialVertexCount;
        /// <summary>
        /// At most 24 × 12 = 288 quads of two triangles each, so 1728 indices; RebuildFillGeometry
        /// writes only the prefix it needs.
        /// </summary>
        private const int MaximumFillIndexCount =
            AngularSegmentCount * RadialSegmentCount * 2 * 3;
        /// <summary>
        /// Matches the walk in UpdateOutline: 12 segments up one side, 24 along the outer arc and
        /// 12 back down the other side, 48 in total, each a quad of 4 vertices and 6 indices.
        /// </summary>
        private const int OutlineSegmentCount = 48;
        private const int MaximumOutlineVertexCount = OutlineSegmentCount * 4;
        private const int MaximumOutlineIndexCount = OutlineSegmentCount * 6;
        /// <summary>
        /// Size of the reusable downward-ray hit buffer; RaycastNonAlloc stores no more hits than
        /// this per sample, so further colliders under a point are not considered.
        /// </summary>
        private const int MaximumProjectionHits = 12;

        private const float AnchorOffsetMetres = 0.040f;
        private const float OutlineWidthMetres = 0.065f;
        private const float SurfaceOffsetMetres = 0.025f;
        private const float ProjectionRefreshSeconds = 0.05f;
        /// <summary>
        /// Hit normals with a smaller y component, steeper than about 57 degrees from horizontal,
        /// are treated as walls or steep slopes and rejected.
        /// </summary>
        private const float MinimumSurfaceNormalY = 0.55f;

        private static readonly Color OutlineColor =
            new Color(1.0f, 0.08f, 0.025f, 0.96f);
        private static readonly Color FillColor =
            new Color(1.0f, 0.08f, 0.025f, 0.40f);
        private static readonly Color ImpactOutlineColor =
            new Color(1.0f, 0.95f, 0.62f, 1.0f);
        private static readonly Color ImpactFillColor =
            new Color(1.0f, 0.72f, 0.18f, 0.82f);
        /// <summary>
        /// Ids are cached once; the material helpers write only the properties the shader has, so
        /// the same code serves shaders exposing _BaseColor, _Color or both.
        /// </summary>
        private static readonly int BaseColorId =
            Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int SurfaceId =
            Shader.PropertyToID("_Surface");
        private static readonly int ZWriteId =
            Shader.PropertyToID("_ZWrite");
        private static readonly int SrcBlendId =
            Shader.PropertyToID("_SrcBlend");
        private static readonly int DstBlendId =
            Shader.PropertyToID("_DstBlend");
        private static readonly int CullId = Shader.PropertyToID("_Cull");
        private static readonly int FillProgressId =
            Shader.PropertyToID("_FillProgress");
        private static readonly int ReachMetresId =
            Shader.PropertyToID("_ReachMetres");
        /// <summary>
        /// Shared by every instance and loaded from Resources on the first Initialize; if the load
        /// gives null, the caller's shader is used for the fill.
        /// </summary>
        private static Shader _continuousFillShader;

        private readonly Vector3[] _vertices = new Vector3[VertexCount];
        /// <summary>
        /// Per-vertex result of the last projection; a fill quad or outline segment is drawn only
        /// when all its grid corners are flagged.
        /// </summary>
        private readonly bool[] _vertexIsVisible = new bool[VertexCount];
        private readonly int[] _fillIndices =
            new int[MaximumFillIndexCount];
        private readonly RaycastHit[] _projectionHits =
            new RaycastHit[MaximumProjectionHits];
        private readonly Vector3[] _outlineVertices =
            new Vector3[MaximumOutlineVertexCount];
        private readonly int[] _outlineIndices =
            new int[MaximumOutlineIndexCount];

        private Material _outlineMaterial;
        private Material _fillMaterial;
        private Mesh _outlineMesh;
        private MeshRenderer _outlineRenderer;
        private Mesh _fillMesh;
        private MeshRenderer _fillRenderer;
        private Transform _followTarget;
        /// <summary>
        /// Starts at -1 so the first visible SetState, even with a flash of 0, differs from it and
        /// writes the base colours into both materials.
        /// </summary>
        private float _impactFlash = -1.0f;
        /// <summary>
        /// Unscaled time after which LateUpdate reprojects even when nothing flagged a change.
        /// </summary>
        private float _nextProjectionAt;
        private ulong _authoritySimulationTick;
        private ushort _authorityOpenDoorMask;
        /// <summary>
        /// Raised by pose, door mask, visibility, progress and flash changes that need new
        /// geometry; cleared by RebuildFillGeometry.
        /// </summary>
        private bool _projectionChanged = true;
        private bool _isAbilityAnchored;
        /// <summary>
        /// Whether the last rebuild produced any fill triangles; the fill renderer stays off
        /// without them whatever Progress is.
        /// </summary>
        private bool _fillHasGeometry;

        public float Progress { get; private set; }

        public bool IsWorldAnchored => _isAbilityAnchored;

        internal bool IsProjectionRefreshPending => _projectionChanged;

        /// <summary>
        /// Must run before the other calls. It caches the parent as follow target and creates both
        /// materials before the child renderers that use them. SetState needs the fill renderer
        /// that BuildFill creates, and the closing SetState(false, 0) deactivates the object until
        /// a caller shows it.
        /// </summary>
        public void Initialize(Shader shader)
        {
            gameObject.name = "AxeSwipe_ArcTelegraph";
            transform.localPosition = new Vector3(0.0f, AnchorOffsetMetres, 0.0f);
            transform.localRotation = Quaternion.identity;
            transform.localScale = Vector3.one;
            _followTarget = transform.parent;
            _outlineMaterial = CreateTransparentMaterial(shader, OutlineColor);
            if (_continuousFillShader == null)
                _continuousFillShader = Resources.Load<Shader>("ArcTelegraphFill");
            _fillMaterial = CreateTransparentMaterial(
                _continuousFillShader ?? shader, FillColor);
            _fillMaterial.SetFloat(FillProgressId, 0f);
            // Same reach that ProjectOntoConnectedAscendingSurfaces spreads over its 12 radial
            // steps.
            _fillMaterial.SetFloat(ReachMetresId, 7.2f);
            BuildOutline();
            BuildFill();
            SetState(false, 0.0f);
        }

        /// <summary>
        /// Null targets are ignored. Re-parenting happens only when the cached target or actual
        /// parent differs, with worldPositionStays false so the local pose is reset under the new
        /// parent; this also clears the world-anchored state and requests reprojection.
        /// </summary>
        public void Follow(Transform target)
        {
            if (target == null)
                return;

            if (_followTarget != target || transform.parent != target)
            {
                _followTarget = target;
                _isAbilityAnchored = false;
                transform.SetParent(target, false);
                transform.localPosition = new Vector3(
                    0.0f, AnchorOffsetMetres, 0.0f);
                transform.localRotation = Quaternion.identity;
                transform.localScale = Vector3.one;
                _projectionChanged = true;
            }
        }

        public void AnchorInWorld(Vector3 groundPosition, float yawDegrees)
        {
            SetAuthoritativeWorldPose(groundPosition, yawDegrees, true);
        }

        /// <summary>
        /// Places the telegraph at a world pose exactly like AnchorInWorld, but leaves
        /// IsWorldAnchored false.
        /// </summary>
        public void PresentCarriedAtAuthoritativePose(
            Vector3 groundPosition,
            float yawDegrees)
        {
            SetAuthoritativeWorldPose(
                groundPosition, yawDegrees, isAbilityAnchored: false);
        }

        /// <summary>
        /// Shared by both public pose setters, which differ only in the anchored flag; either way
        /// the object leaves its parent and stops following.
        /// </summary>
        private void SetAuthoritativeWorldPose(
            Vector3 groundPosition,
            float yawDegrees,
            bool isAbilityAnchored)
        {
            Vector3 desiredPosition =
                groundPosition + Vector3.up * AnchorOffsetMetres;
            Quaternion desiredRotation =
                Quaternion.AngleAxis(yawDegrees, Vector3.up);
            bool releaseParent = transform.parent != null;
            // Detaching always forces a rewrite; otherwise the pose is rewritten only if the
            // position moved more than 0.1 mm (squared distance 1e-8) or the rotation more than
            // 0.001 degrees, so repeating the same pose does not trigger reprojection.
            bool rewritePose = releaseParent ||
                (transform.position - desiredPosition).sqrMagnitude >
                    0.000_000_01f ||
                Quaternion.Angle(transform.rotation, desiredRotation) >
                    0.001f;
            bool resetScale = transform.localScale != Vector3.one;

            _followTarget = null;
            _isAbilityAnchored = isAbilityAnchored;
            // worldPositionStays true keeps the on-screen pose, so the comparison made above still
            // holds after detaching.
            if (releaseParent)
                transform.SetParent(null, true);
            if (rewritePose)
                transform.SetPositionAndRotation(desiredPosition, desiredRotation);
            if (resetScale)
                transform.localScale = Vector3.one;

            // OR-assignment keeps a refresh already requested elsewhere pending.
            _projectionChanged |= rewritePose || resetScale;
        }

        /// <summary>
        /// The tick is stored for the next projection but does not request one; only a changed door
        /// mask does, so tick changes take effect on the periodic refresh.
        /// </summary>
        public void SetAuthorityCollisionContext(
            ulong simulationTick,
            ushort openDoorMask)
        {
            _authoritySimulationTick = simulationTick;
            if (_authorityOpenDoorMask != openDoorMask)
            {
                _authorityOpenDoorMask = openDoorMask;
                _projectionChanged = true;
            }
        }

        /// <summary>
        /// Progress and flash are clamped to 0..1. Reprojection is requested when a flash starts
        /// from zero or below, when progress first reaches 1, or when visibility toggles. While
        /// hidden the method returns before touching materials, so _impactFlash keeps its old value
        /// and the colours catch up on the next visible call.
        /// </summary>
        public void SetState(bool visible, float progress, float impactFlash = 0.0f)
        {
            float previousProgress = Progress;
            Progress = Mathf.Clamp01(progress);
            float desiredImpactFlash = Mathf.Clamp01(impactFlash);
            bool impactStarted = desiredImpactFlash > 0f && _impactFlash <= 0f;
            bool releaseCompleted = previousProgress < 1f && Progress >= 1f;
            if (impactStarted || releaseCompleted)
                _projectionChanged = true;
            if (gameObject.activeSelf != visible)
            {
                gameObject.SetActive(visible);
                _projectionChanged = true;
            }
            if (!visible)
                return;

            _fillMaterial.SetFloat(FillProgressId, Progress);
            // The fill renderer is hidden at zero progress or when no quad survived projection.
            _fillRenderer.enabled = Progress > 0.0f && _fillHasGeometry;
            // Colours are rewritten only when the flash changes, each lerped from base at 0 to
            // impact colour at 1; a flash of 0.5 gives a fill alpha of (0.40 + 0.82) / 2 = 0.61.
            if (!Mathf.Approximately(_impactFlash, desiredImpactFlash))
            {
                _impactFlash = desiredImpactFlash;
                SetMaterialColor(
                    _outlineMaterial,
                    Color.Lerp(OutlineColor, ImpactOutlineColor,
                        desiredImpactFlash));
                SetMaterialColor(
                    _fillMaterial,
                    Color.Lerp(FillColor, ImpactFillColor, desiredImpactFlash));
            }
        }

        /// <summary>
        /// Skips work while inactive in the hierarchy; otherwise runs when flagged or every 0.05 s.
        /// Order matters: projection fills _vertices and their visibility, the fill rebuild
        /// consumes them and clears the flag, and the outline reads the same projected vertices.
        /// </summary>
        private void LateUpdate()
        {
            if (!gameObject.activeInHierarchy ||
                (!_projectionChanged && Time.unscaledTime < _nextProjectionAt))
            {
                return;
            }

            _nextProjectionAt = Time.unscaledTime + ProjectionRefreshSeconds;
            ProjectOntoConnectedAscendingSurfaces();
            RebuildFillGeometry();
            UpdateOutline();
        }

        /// <summary>
        /// Materials and meshes created with new are not freed along with the GameObject, so they
        /// are destroyed here; the null checks cover a component destroyed before Initialize.
        /// </summary>
        private void OnDestroy()
        {
            DestroyOwned(_outlineMaterial);
            DestroyOwned(_fillMaterial);
            DestroyOwned(_outlineMesh);
            DestroyOwned(_fillMesh);
        }

        /// <summary>
        /// Creates the outline child with an empty dynamic mesh and fixed bounds; it stays disabled
        /// until UpdateOutline finds a visible segment.
        /// </summary>
        private void BuildOutline()
        {
            var outlineObject = new GameObject("Projected_Outline");
            outlineObject.transform.SetParent(transform, false);
            var filter = outlineObject.AddComponent<MeshFilter>();
            _outlineRenderer = outlineObject.AddComponent<MeshRenderer>();
            _outlineRenderer.sharedMaterial = _outlineMaterial;
            _outlineRenderer.shadowCastingMode = ShadowCastingMode.Off;
            _outlineRenderer.receiveShadows = false;

            _outlineMesh = new Mesh { name = "Projected Axe Swipe Arc Outline" };
            _outlineMesh.MarkDynamic();
            _outlineMesh.bounds = TelegraphBounds();
            filter.sharedMesh = _outlineMesh;
            _outlineRenderer.enabled = false;
        }

        /// <summary>
        /// The flat grid is assigned before the empty triangle call so later indices are in range;
        /// RebuildFillGeometry then triangulates every quad, since BuildPlanarVertices marked all
        /// vertices visible.
        /// </summary>
        private void BuildFill()
        {
            var fillObject = new GameObject("Projected_ProgressFill");
            fillObject.transform.SetParent(transform, false);
            var filter = fillObject.AddComponent<MeshFilter>();
            _fillRenderer = fillObject.AddComponent<MeshRenderer>();
            _fillRenderer.sharedMaterial = _fillMaterial;
            _fillRenderer.shadowCastingMode = ShadowCastingMode.Off;
            _fillRenderer.receiveShadows = false;

            BuildPlanarVertices();
            _fillMesh = new Mesh { name = "Projected Axe Swipe Arc Fill" };
            _fillMesh.MarkDynamic();
            _fillMesh.vertices = _vertices;
            _fillMesh.SetTriangles(_fillIndices, 0, 0, 0, false);
            _fillMesh.bounds = TelegraphBounds();
            filter.sharedMesh = _fillMesh;
            RebuildFillGeometry();
        }

        /// <summary>
        /// Fills the grid with the ability's flat shape: the shared definition gives millimetre x
        /// and z for each angular and radial fraction, converted to metres and lifted by the
        /// surface offset. For example column 12 of 24 and row 6 of 12 ask for fractions 0.5 and
        /// 0.5.
        /// </summary>
        private void BuildPlanarVertices()
        {
            for (int angle = 0; angle <= AngularSegmentCount; angle++)
            {
                for (int radius = 0; radius <= RadialSegmentCount; radius++)
                {
                    AxeSwipeDefinition.GetLocalSurfacePointMillimetres(
                        angle / (double)AngularSegmentCount,
                        radius / (double)RadialSegmentCount,
                        out double x,
                        out double z);
                    int index = VertexIndex(angle, radius);
                    _vertices[index] = new Vector3(
                        (float)(x / 1000.0),
                        SurfaceOffsetMetres,
                        (float)(z / 1000.0));
                    _vertexIsVisible[index] = true;
                }
            }
        }

        /// <summary>
        /// Walks each of the 25 columns outward in 12 steps of 7.2 / 12 = 0.6 m, casting down at
        /// each step for a walkable surface connected to the previous one. A found surface becomes
        /// the new height; otherwise the height carries over, so the grid continues flat across
        /// gaps. Each vertex is stored back in local space and flagged visible unless the arena
        /// reports the segment from the anchor to it as blocked.
        /// </summary>
        private void ProjectOntoConnectedAscendingSurfaces()
        {
            float radialStepMetres = 7.2f / RadialSegmentCount;
            // About 1.28 × 0.6 ≈ 0.77 m, the largest climb accepted between neighbouring steps.
            float maximumRisePerStep =
                Mathf.Tan(0.9075712f) * radialStepMetres;
            Vector3 origin = transform.position;
            for (int angle = 0; angle <= AngularSegmentCount; angle++)
            {
                AxeSwipeDefinition.GetLocalSurfacePointMillimetres(
                    angle / (double)AngularSegmentCount,
                    1.0,
                    out double localX,
                    out double localZ);
                // The column's outer-edge point divided by the reach gives its offset per metre,
                // so each step samples along that column's spoke.
                float rayDirectionX = (float)(localX / AxeSwipeDefinition.ReachMillimetres);
                float rayDirectionZ = (float)(localZ / AxeSwipeDefinition.ReachMillimetres);

                // Each radius step may rise at most 52 degrees above the
                // previous surface.
                float currentSurfaceY = origin.y;
                // Highest surface reached so far in this column; TryFindConnectedSurface rejects
                // anything more than 0.22 m below it, so once the projection climbs it cannot drop
                // off a ledge.
                float highestConnectedSurfaceY = origin.y;
                for (int radius = 0; radius <= RadialSegmentCount; radius++)
                {
                    float horizontalDistanceMetres =
                        radialStepMetres * radius;
                    // Sampled at local y 0, so each sample's x and z follow the telegraph's
                    // position and yaw.
                    Vector3 worldPoint = transform.TransformPoint(new Vector3(
                        rayDirectionX * horizontalDistanceMetres,
                        0.0f,
                        rayDirectionZ * horizontalDistanceMetres));
                    float surfaceY = currentSurfaceY;
                    if (TryFindConnectedSurface(
                        worldPoint.x,
                        worldPoint.z,
                        currentSurfaceY,
                        highestConnectedSurfaceY,
                        maximumRisePerStep,
                        out float projectedSurfaceY))
                    {
                        surfaceY = projectedSurfaceY;
                        currentSurfaceY = projectedSurfaceY;
                        highestConnectedSurfaceY =
                            Mathf.Max(highestConnectedSurfaceY, projectedSurfaceY);
                    }
                    var worldSurfacePoint = new Vector3(
                        worldPoint.x,
                        surfaceY + SurfaceOffsetMetres,
                        worldPoint.z);
                    int vertexIndex = VertexIndex(angle, radius);
                    _vertices[vertexIndex] =
                        transform.InverseTransformPoint(worldSurfacePoint);
                    // Positions are passed as integer millimetres, heights with the anchor and
                    // surface offsets removed and both shifted by the same 1000; the tick and door
                    // mask are those last given to SetAuthorityCollisionContext.
                    _vertexIsVisible[vertexIndex] =
                        !CombatLabArena.SegmentIsBlockedForGameplay(
                            Mathf.RoundToInt(origin.x * 1000f),
                            Mathf.RoundToInt(
                                (origin.y - AnchorOffsetMetres) * 1000f) + 1000,
                            Mathf.RoundToInt(origin.z * 1000f),
                            Mathf.RoundToInt(worldSurfacePoint.x * 1000f),
                            Mathf.RoundToInt(
                                (worldSurfacePoint.y - SurfaceOffsetMetres) * 1000f) + 1000,
                            Mathf.RoundToInt(worldSurfacePoint.z * 1000f),
                            _authoritySimulationTick,
                            _authorityOpenDoorMask);
                }
            }
            // Uploads the projected positions; the triangles are replaced right after by
            // RebuildFillGeometry.
            _fillMesh.SetVertices(_vertices);
            _projectionChanged = true;
        }

        /// <summary>
        /// Casts one ray down from previous height + rise + 0.15 m and keeps the highest
        /// upward-facing hit between highest height − 0.22 m and previous height + rise. Example
        /// with both heights 0 and a 0.77 m rise: start 0.92, floor −0.22, ray length max(2, 0.92 +
        /// 0.22 + 0.5) = 2, accepted y −0.22 to 0.771. With nothing accepted it returns false and
        /// reports the previous height.
        /// </summary>
        private bool TryFindConnectedSurface(
            float worldX,
            float worldZ,
            float previousSurfaceY,
            float highestConnectedSurfaceY,
            float maximumRisePerStep,
            out float surfaceY)
        {
            float startY = previousSurfaceY + maximumRisePerStep + 0.15f;
            float minimumY = highestConnectedSurfaceY - 0.22f;
            // At least 2 m, and always 0.5 m past the lowest acceptable height so that height lies
            // within the ray.
            float rayDistance = Mathf.Max(2.0f, startY - minimumY + 0.5f);
            int hitCount = Physics.RaycastNonAlloc(
                new Vector3(worldX, startY, worldZ),
                Vector3.down,
                _projectionHits,
                rayDistance,
                Physics.AllLayers,
                QueryTriggerInteraction.Ignore);
            bool found = false;
            float bestSurfaceY = float.NegativeInfinity;
            // Triggers are excluded by the query; the loop keeps the highest qualifying hit
            // whatever order the hits come back in.
            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = _projectionHits[i];
                float candidateY = hit.point.y;
                if (hit.normal.y < MinimumSurfaceNormalY ||
                    candidateY < minimumY ||
                    candidateY > previousSurfaceY + maximumRisePerStep + 0.001f ||
                    candidateY <= bestSurfaceY)
                {
                    continue;
                }

                bestSurfaceY = candidateY;
                found = true;
            }

            surfaceY = found ? bestSurfaceY : previousSurfaceY;
            return found;
        }

        /// <summary>
        /// Emits two triangles per grid quad whose four corners are all visible, using only a
        /// prefix of _fillIndices, then updates the renderer and clears the refresh flag.
        /// </summary>
        private void RebuildFillGeometry()
        {
            if (_fillMesh == null)
                return;

            int fillIndexCount = 0;
            for (int angle = 0; angle < AngularSegmentCount; angle++)
            {
                for (int radius = 0; radius < RadialSegmentCount; radius++)
                {
                    int a = VertexIndex(angle, radius);
                    int b = VertexIndex(angle + 1, radius);
                    int c = VertexIndex(angle, radius + 1);
                    int d = VertexIndex(angle + 1, radius + 1);
                    if (!_vertexIsVisible[a] || !_vertexIsVisible[b] ||
                        !_vertexIsVisible[c] || !_vertexIsVisible[d])
                    {
                        continue;
                    }

                    // Winding a, c, d then a, d, b splits the quad along its a–d diagonal.
                    _fillIndices[fillIndexCount++] = a;
                    _fillIndices[fillIndexCount++] = c;
                    _fillIndices[fillIndexCount++] = d;
                    _fillIndices[fillIndexCount++] = a;
                    _fillIndices[fillIndexCount++] = d;
                    _fillIndices[fillIndexCount++] = b;
                }
            }
            _fillHasGeometry = fillIndexCount > 0;
            _fillRenderer.enabled = Progress > 0.0f && _fillHasGeometry;
            _fillMesh.SetTriangles(_fillIndices, 0, fillIndexCount, 0, false);
            _projectionChanged = false;
        }

        /// <summary>
        /// Builds the outline as a chain up the first column, along the outer arc, then back down
        /// the last column. Segments with a hidden endpoint are skipped, leaving gaps where the
        /// fill is cut.
        /// </summary>
        private void UpdateOutline()
        {
            int vertexWriteIndex = 0;
            int indexWriteIndex = 0;
            for (int radius = 0; radius < RadialSegmentCount; radius++)
            {
                AppendOutlineSegment(
                    VertexIndex(0, radius),
                    VertexIndex(0, radius + 1),
                    ref vertexWriteIndex,
                    ref indexWriteIndex);
            }
            for (int angle = 0; angle < AngularSegmentCount; angle++)
            {
                AppendOutlineSegment(
                    VertexIndex(angle, RadialSegmentCount),
                    VertexIndex(angle + 1, RadialSegmentCount),
                    ref vertexWriteIndex,
                    ref indexWriteIndex);
            }
            for (int radius = RadialSegmentCount; radius > 0; radius--)
            {
                AppendOutlineSegment(
                    VertexIndex(AngularSegmentCount, radius),
                    VertexIndex(AngularSegmentCount, radius - 1),
                    ref vertexWriteIndex,
                    ref indexWriteIndex);
            }

            _outlineRenderer.enabled = indexWriteIndex > 0;
            // The whole buffer is uploaded, but only the first indexWriteIndex indices are drawn,
            // so quads left past this pass are not rendered.
            _outlineMesh.SetVertices(_outlineVertices);
            _outlineMesh.SetTriangles(
                _outlineIndices, 0, indexWriteIndex, 0, false);
        }

        /// <summary>
        /// Turns one grid edge into a flat ribbon 0.065 m wide. Crossing up with the edge gives a
        /// horizontal perpendicular, scaled to 0.0325 m each side. A vertical or zero-length edge
        /// has none, so world-right is used.
        /// </summary>
        private void AppendOutlineSegment(
            int firstVertex,
            int secondVertex,
            ref int vertexWriteIndex,
            ref int indexWriteIndex)
        {
            if (!_vertexIsVisible[firstVertex] || !_vertexIsVisible[secondVertex])
                return;

            Vector3 first = _vertices[firstVertex];
            Vector3 second = _vertices[secondVertex];
            Vector3 normal = Vector3.Cross(Vector3.up, second - first);
            if (normal.sqrMagnitude < 0.000_001f)
                normal = Vector3.right;
            else
                normal.Normalize();
            normal *= OutlineWidthMetres / 2.0f;

            int vertexIndex = vertexWriteIndex;
            _outlineVertices[vertexWriteIndex++] = first - normal;
            _outlineVertices[vertexWriteIndex++] = first + normal;
            _outlineVertices[vertexWriteIndex++] = second - normal;
            _outlineVertices[vertexWriteIndex++] = second + normal;
            _outlineIndices[indexWriteIndex++] = vertexIndex;
            _outlineIndices[indexWriteIndex++] = vertexIndex + 2;
            _outlineIndices[indexWriteIndex++] = vertexIndex + 3;
            _outlineIndices[indexWriteIndex++] = vertexIndex;
            _outlineIndices[indexWriteIndex++] = vertexIndex + 3;
            _outlineIndices[indexWriteIndex++] = vertexIndex + 1;
        }

        /// <summary>
        /// Column-major layout: column 2, row 5 is 2 × 13 + 5 = 31, and the last vertex (24, 12) is
        /// 324.
        /// </summary>
        private static int VertexIndex(int angleIndex, int radialIndex)
        {
            return angleIndex * RadialVertexCount + radialIndex;
        }

        /// <summary>
        /// Fixed bounds shared by both meshes so culling needs no recalculation: centre z 3.6 and
        /// size 14.4 span local x −7.2..7.2, z −3.6..10.8 and y −2..6.
        /// </summary>
        private static Bounds TelegraphBounds()
        {
            return new Bounds(
                new Vector3(0.0f, 2.0f, 3.6f),
                new Vector3(14.4f, 8.0f, 14.4f));
        }

        /// <summary>
        /// Writes the colour to whichever of _BaseColor and _Color exists. When the shader has
        /// _Surface, it switches to alpha blending without depth writes in the transparent queue. A
        /// _Cull of 0 turns face culling off so fill and ribbons show from either side.
        /// </summary>
        private static Material CreateTransparentMaterial(Shader shader, Color color)
        {
            var material = new Material(shader);
            if (material.HasProperty(BaseColorId))
                material.SetColor(BaseColorId, color);
            if (material.HasProperty(ColorId))
                material.SetColor(ColorId, color);
            if (material.HasProperty(SurfaceId))
            {
                material.SetFloat(SurfaceId, 1.0f);
                material.SetFloat(ZWriteId, 0.0f);
                material.SetFloat(SrcBlendId, (float)BlendMode.SrcAlpha);
                material.SetFloat(DstBlendId, (float)BlendMode.OneMinusSrcAlpha);
                material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                material.renderQueue = (int)RenderQueue.Transparent;
            }
            if (material.HasProperty(CullId))
                material.SetFloat(CullId, 0.0f);
            return material;
        }

        private static void SetMaterialColor(Material material, Color color)
        {
            if (material.HasProperty(BaseColorId))
                material.SetColor(BaseColorId, color);
            if (material.HasProperty(ColorId))
                material.SetColor(ColorId, color);
        }

        private static void DestroyOwned(Object ownedObject)
        {
            if (ownedObject != null)
                Destroy(ownedObject);
        }
    }
}
