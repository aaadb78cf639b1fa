/*
 * Builds the client-side scene for the combat lab arena from the shared CombatLabArena and
 * BenchmarkWorldManifest data, turning their millimetre coordinates into Unity objects in metres.
 * EnsureExists either returns the one instance already in the scene or creates it and runs Build
 * once. Build first creates one parent transform per manifest cell, then places every box, pillar,
 * ramp, elevator, ladder, portal, teleporter and station marker under the cell that contains its
 * centre. After that, the only part that changes over time is the elevators, which
 * SetSimulationTick moves to the heights the shared simulation reports for a given tick.
 */
using System;
using System.Collections.Generic;
using MMO.Shared.Simulation;
using UnityEngine;

namespace MMO.Client;

/// <summary>
/// An execution order of -300 runs this component's Unity callbacks before components left at the
/// default order of 0.
/// </summary>
[DefaultExecutionOrder(-300)]
[DisallowMultipleComponent]
public sealed class DevelopmentCombatLabArenaView : MonoBehaviour
{
    private const string RootName = "Authoritative_CollisionGauntlet";

    private readonly List<Material> _ownedMaterials = new();
    /// <summary>
    /// Holds one entry per manifest cell, at the same index as BenchmarkWorldManifest.GetCell, and
    /// is filled by BuildWorldCellRoots.
    /// </summary>
    private readonly Transform[] _cellRoots = new Transform[BenchmarkWorldManifest.CellCount];
    /// <summary>
    /// Holds one entry per elevator, at the same index as CombatLabArena.GetElevator, so the
    /// elevator index can be used directly both for placement and for the visual height query.
    /// </summary>
    private readonly Transform[] _elevatorTransforms = new Transform[CombatLabArena.ElevatorCount];
    private readonly List<Mesh> _ownedMeshes = new();
    private Material _wallMaterial;
    private Material _platformMaterial;
    private Material _stepMaterial;
    private Material _hazardMaterial;
    private Material _elevatorMaterial;
    private Material _ladderMaterial;
    private Material _portalMaterial;
    private Material _stationMaterial;
    private Material _teleporterMaterial;
    private Transform _worldRoot;

    public bool IsBuilt { get; private set; }
    public double LastSimulationTick { get; private set; }

    public static DevelopmentCombatLabArenaView EnsureExists()
    {
        // A scene that already has an arena view keeps it, so repeated calls never build the
        // geometry twice.
        var existing = FindFirstObjectByType<DevelopmentCombatLabArenaView>();
        if (existing != null)
            return existing;

        // If an object named Authoritative_ArenaObstacles exists, it is deactivated rather than
        // destroyed before the gauntlet is built.
        var retired = GameObject.Find("Authoritative_ArenaObstacles");
        if (retired != null)
            retired.SetActive(false);

        var root = new GameObject(RootName);
        var view = root.AddComponent<DevelopmentCombatLabArenaView>();
        view.Build();
        return view;
    }

    public void SetSimulationTick(double simulationTick)
    {
        LastSimulationTick = simulationTick;
        for (var index = 0; index < _elevatorTransforms.Length; index++)
        {
            var transform = _elevatorTransforms[index];
            if (transform == null)
                continue;

            var elevator = CombatLabArena.GetElevator(index);
            // The shared simulation gives the platform's top surface in millimetres. Dividing by
            // 1000 converts it to metres.
            var topY = (float)(CombatLabArena.GetElevatorTopMillimetres(index, simulationTick) / 1000.0);
            // A Unity transform position is the centre of the cube, so half the platform thickness
            // is subtracted from the top. For example, a top of 2500 mm and a thickness of 200 mm
            // give a centre y of 2.5 - 0.1 = 2.4 m.
            transform.position = new Vector3(
                elevator.CentreXMillimetres / 1000f,
                topY - elevator.PlatformThicknessMillimetres / 2000f,
                elevator.CentreZMillimetres / 1000f);
        }
    }

    internal bool TryGetElevatorVisualTopMillimetres(int elevatorIndex, out double topMillimetres)
    {
        // The unsigned cast makes negative indices wrap to large values, so a single comparison
        // rejects both negative and too-large indices.
        if ((uint)elevatorIndex >= (uint)_elevatorTransforms.Length)
        {
            topMillimetres = 0;
            return false;
        }

        var transform = _elevatorTransforms[elevatorIndex];
        if (transform == null)
        {
            topMillimetres = 0;
            return false;
        }

        // This reverses the placement in SetSimulationTick: centre y plus half the world-space
        // height, converted back to millimetres. With a centre of 2.4 and a scale of 0.2, the
        // result is 2.5 m, or 2500 mm.
        topMillimetres = (transform.position.y + transform.lossyScale.y * 0.5f) * 1000.0;
        return true;
    }

    /// <summary>
    /// The materials and meshes here were created with new in code rather than loaded as assets, so
    /// Unity does not release them along with the GameObjects. They are destroyed explicitly.
    /// </summary>
    private void OnDestroy()
    {
        for (var index = 0; index < _ownedMaterials.Count; index++)
        {
            if (_ownedMaterials[index] != null)
                Destroy(_ownedMaterials[index]);
        }
        for (var index = 0; index < _ownedMeshes.Count; index++)
        {
            if (_ownedMeshes[index] != null)
                Destroy(_ownedMeshes[index]);
        }
    }

    private void Build()
    {
        // If the URP shaders cannot be found, lit falls back to the built-in Standard shader and
        // unlit falls back to whichever lit shader was found.
        var lit = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
        var unlit = Shader.Find("Universal Render Pipeline/Unlit") ?? lit;
        _wallMaterial = CreateMaterial(lit, new Color(0.25f, 0.29f, 0.34f));
        _platformMaterial = CreateMaterial(lit, new Color(0.20f, 0.36f, 0.42f));
        _stepMaterial = CreateMaterial(lit, new Color(0.36f, 0.42f, 0.24f));
        _hazardMaterial = CreateMaterial(lit, new Color(0.62f, 0.20f, 0.12f));
        _elevatorMaterial = CreateMaterial(lit, new Color(0.88f, 0.58f, 0.08f));
        _ladderMaterial = CreateMaterial(lit, new Color(0.70f, 0.46f, 0.18f));
        _portalMaterial = CreateMaterial(unlit, new Color(0.35f, 0.35f, 1.00f));
        _stationMaterial = CreateMaterial(unlit, new Color(0.08f, 0.72f, 0.68f));
        _teleporterMaterial = CreateMaterial(unlit, new Color(0.76f, 0.15f, 0.92f));

        // The order matters. Cell roots must exist before any builder calls CellParentFor, and
        // elevators must exist before SetSimulationTick(0) can place them at their starting
        // heights.
        EnsureGroundCoverage();
        BuildWorldCellRoots();
        BuildStationMarkers();
        BuildStaticBoxes();
        BuildCylinders();
        BuildRamps();
        BuildElevators();
        BuildLadders();
        BuildPortals();
        BuildTeleporters();
        SetSimulationTick(0);
        IsBuilt = true;
    }

    /// <summary>
    /// Only an existing object named Ground is resized; nothing is created if it is missing.
    /// </summary>
    private void EnsureGroundCoverage()
    {
        var modularGround = GameObject.Find("Ground");
        if (modularGround == null)
            return;

        const float requiredX = 258f;
        const float requiredZ = 192f;
        modularGround.transform.position = new Vector3(33f, 0f, 0f);
        // The scale is the required size divided by 10, which covers 258 by 192 m with Unity's
        // built-in 10 m plane. Centred at x = 33, it spans x from -96 to 162 and z from -96 to 96.
        modularGround.transform.localScale = new Vector3(requiredX / 10f, 1f, requiredZ / 10f);
    }

    private void BuildStationMarkers()
    {
        for (var index = 0; index < BenchmarkWorldManifest.StationCount; index++)
        {
            var station = BenchmarkWorldManifest.GetStation(index);
            // The station id is cast to ushort and padded to three digits, so station 7 becomes
            // Station_007_ followed by its code.
            var root = new GameObject($"Station_{(ushort)station.Id:000}_{station.Code}");
            root.transform.SetParent(CellParentFor(station.CellId), false);
            // Each station outline is four 60 mm wide strips, 8 to 18 mm above the ground, lying
            // along the inside of its bounds. Their colliders are removed, so the strips are
            // visual only.
            CreateBox(root.transform, "Boundary_North", station.MinimumXMillimetres, station.MaximumXMillimetres, 8, 18, station.MaximumZMillimetres - 60, station.MaximumZMillimetres, _stationMaterial, false);
            CreateBox(root.transform, "Boundary_South", station.MinimumXMillimetres, station.MaximumXMillimetres, 8, 18, station.MinimumZMillimetres, station.MinimumZMillimetres + 60, _stationMaterial, false);
            CreateBox(root.transform, "Boundary_West", station.MinimumXMillimetres, station.MinimumXMillimetres + 60, 8, 18, station.MinimumZMillimetres, station.MaximumZMillimetres, _stationMaterial, false);
            CreateBox(root.transform, "Boundary_East", station.MaximumXMillimetres - 60, station.MaximumXMillimetres, 8, 18, station.MinimumZMillimetres, station.MaximumZMillimetres, _stationMaterial, false);
        }
    }

    private void BuildStaticBoxes()
    {
        for (var index = 0; index < CombatLabArena.StaticBoxCount; index++)
        {
            var box = CombatLabArena.GetStaticBox(index);
            var material = MaterialFor(box.Purpose);
            // The parent cell is chosen from the box's integer-division midpoint. keepCollider is
            // true, so these boxes are physically solid.
            CreateBox(
                CellParentFor((box.MinimumXMillimetres + box.MaximumXMillimetres) / 2, (box.MinimumZMillimetres + box.MaximumZMillimetres) / 2),
                $"Solid_Box_{index:00}_{box.Purpose}",
                box.MinimumXMillimetres, box.MaximumXMillimetres,
                box.MinimumYMillimetres, box.MaximumYMillimetres,
                box.MinimumZMillimetres, box.MaximumZMillimetres,
                material,
                keepCollider: true);
        }
    }

    private void BuildCylinders()
    {
        for (var index = 0; index < CombatLabArena.CylinderCount; index++)
        {
            var cylinder = CombatLabArena.GetCylinder(index);
            var primitive = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            primitive.name = $"Solid_Pillar_{index:00}";
            primitive.transform.SetParent(CellParentFor(cylinder.CentreXMillimetres, cylinder.CentreZMillimetres), false);
            var heightMetres = (cylinder.MaximumYMillimetres - cylinder.MinimumYMillimetres) / 1000f;
            primitive.transform.position = new Vector3(
                cylinder.CentreXMillimetres / 1000f,
                (cylinder.MinimumYMillimetres + cylinder.MaximumYMillimetres) / 2000f,
                cylinder.CentreZMillimetres / 1000f);
            // Unity's cylinder primitive is 1 unit wide and 2 units tall. The diameter is
            // therefore radius times 2 divided by 1000 (radius 400 gives 0.8), and the y scale is
            // half the height in metres.
            var diameter = cylinder.RadiusMillimetres / 500f;
            primitive.transform.localScale = new Vector3(diameter, heightMetres * 0.5f, diameter);
            primitive.GetComponent<Renderer>().sharedMaterial = _platformMaterial;
        }
    }

    private void BuildElevators()
    {
        for (var index = 0; index < CombatLabArena.ElevatorCount; index++)
        {
            var elevator = CombatLabArena.GetElevator(index);
            var platform = GameObject.CreatePrimitive(PrimitiveType.Cube);
            platform.name = $"Mechanism_Elevator_{index:00}";
            platform.transform.SetParent(CellParentFor(elevator.CentreXMillimetres, elevator.CentreZMillimetres), false);
            // The cube primitive is 1 unit per side, so a half size divided by 500 gives the full
            // size in metres. For example, a half size of 1500 mm gives 3 m.
            platform.transform.localScale = new Vector3(
                elevator.HalfSizeXMillimetres / 500f,
                elevator.PlatformThicknessMillimetres / 1000f,
                elevator.HalfSizeZMillimetres / 500f);
            platform.GetComponent<Renderer>().sharedMaterial = _elevatorMaterial;
            // Only the scale is set here; position is left to SetSimulationTick. The primitive's
            // default collider is kept.
            _elevatorTransforms[index] = platform.transform;
        }
    }

    private void BuildRamps()
    {
        for (var index = 0; index < CombatLabArena.RampCount; index++)
        {
            var ramp = CombatLabArena.GetRamp(index);
            var root = new GameObject($"Solid_Ramp_{index:00}_Uphill");
            root.transform.SetParent(CellParentFor(ramp.CentreXMillimetres, ramp.CentreZMillimetres), false);
            root.transform.position = new Vector3(ramp.CentreXMillimetres / 1000f, 0f, ramp.CentreZMillimetres / 1000f);
            // Yaw is stored as 65536 units per full turn. For example, 16384 converts to 90
            // degrees about the y axis.
            root.transform.rotation = Quaternion.Euler(0f, ramp.UphillYaw * 360f / 65536f, 0f);

            var halfWidth = ramp.HalfWidthMillimetres / 1000f;
            var halfLength = ramp.HalfLengthMillimetres / 1000f;
            // The root sits at y = 0, so low and high are absolute heights. The slope rises from
            // low at -halfLength to high at +halfLength along the local z axis.
            var low = ramp.MinimumYMillimetres / 1000f;
            var high = ramp.MaximumYMillimetres / 1000f;
            var mesh = new Mesh { name = $"Authoritative Ramp {index:00}" };
            // Vertices 0 and 1 form the low front edge, 2 and 3 the high back edge, and 4 and 5
            // the ground corners directly under the high edge.
            mesh.vertices = new[]
            {
                new Vector3(-halfWidth, low, -halfLength),
                new Vector3(halfWidth, low, -halfLength),
                new Vector3(-halfWidth, high, halfLength),
                new Vector3(halfWidth, high, halfLength),
                new Vector3(-halfWidth, low, halfLength),
                new Vector3(halfWidth, low, halfLength)
            };
            // Eight triangles close the wedge: two for the slope, two for the vertical back face,
            // one for each side, and two for the base.
            mesh.triangles = new[] { 0, 2, 3, 0, 3, 1, 2, 4, 5, 2, 5, 3, 0, 4, 2, 1, 3, 5, 0, 1, 5, 0, 5, 4 };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            // The mesh is tracked so OnDestroy can free it. The same mesh feeds both the renderer
            // and the MeshCollider.
            _ownedMeshes.Add(mesh);
            root.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = root.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = _platformMaterial;
            root.AddComponent<MeshCollider>().sharedMesh = mesh;
        }
    }

    private void BuildLadders()
    {
        for (var index = 0; index < CombatLabArena.LadderCount; index++)
        {
            var ladder = CombatLabArena.GetLadder(index);
            var root = new GameObject($"Mechanism_Ladder_{index:00}");
            root.transform.SetParent(CellParentFor(ladder.CentreXMillimetres, ladder.CentreZMillimetres), false);
            root.transform.position = new Vector3(ladder.CentreXMillimetres / 1000f, 0f, ladder.CentreZMillimetres / 1000f);
            var height = (ladder.MaximumYMillimetres - ladder.MinimumYMillimetres) / 1000f;
            // The half width is never below 0.25 m, even for very narrow authored ladders.
            var halfWidth = Mathf.Max(0.25f, ladder.HalfSizeXMillimetres / 1200f);
            CreateVisualBar(root.transform, "Rail_Left", new Vector3(-halfWidth, ladder.MinimumYMillimetres / 1000f + height * 0.5f, 0f), new Vector3(0.08f, height, 0.08f), _ladderMaterial);
            CreateVisualBar(root.transform, "Rail_Right", new Vector3(halfWidth, ladder.MinimumYMillimetres / 1000f + height * 0.5f, 0f), new Vector3(0.08f, height, 0.08f), _ladderMaterial);
            // At least two rung intervals are used, spaced about 0.35 m apart. The loop includes
            // both ends, so a 3 m ladder gets floor(3 / 0.35) = 8 intervals, 9 rungs, and a
            // spacing of 0.375 m.
            var rungs = Mathf.Max(2, Mathf.FloorToInt(height / 0.35f));
            for (var rung = 0; rung <= rungs; rung++)
            {
                var y = ladder.MinimumYMillimetres / 1000f + height * rung / rungs;
                CreateVisualBar(root.transform, $"Rung_{rung:00}", new Vector3(0f, y, 0f), new Vector3(halfWidth * 2f + 0.08f, 0.06f, 0.08f), _ladderMaterial);
            }
        }
    }

    private void BuildPortals()
    {
        for (var index = 0; index < CombatLabArena.PortalCount; index++)
        {
            var portal = CombatLabArena.GetPortal(index);
            var root = new GameObject($"Traversal_Portal_{index:00}");
            root.transform.SetParent(CellParentFor(portal.CentreXMillimetres, portal.CentreZMillimetres), false);
            root.transform.position = new Vector3(portal.CentreXMillimetres / 1000f, portal.CentreYMillimetres / 1000f, portal.CentreZMillimetres / 1000f);
            root.transform.rotation = Quaternion.Euler(0f, portal.EntryYaw * 360f / 65536f, 0f);
            var halfWidth = portal.HalfWidthMillimetres / 1000f;
            var height = portal.HeightMillimetres / 1000f;
            // Each post is 0.16 m thick and centred 0.08 m outside the opening, so the inner edges
            // sit exactly at plus and minus halfWidth. All positions are local to the rotated root
            // at the portal's centre height.
            CreateVisualBar(root.transform, "Frame_Left", new Vector3(-halfWidth - 0.08f, height * 0.5f, 0f), new Vector3(0.16f, height, 0.16f), _portalMaterial);
            CreateVisualBar(root.transform, "Frame_Right", new Vector3(halfWidth + 0.08f, height * 0.5f, 0f), new Vector3(0.16f, height, 0.16f), _portalMaterial);
            // The top bar's width of 2 * halfWidth + 0.32 reaches the outer edges of both posts.
            // Its centre sits at the opening height.
            CreateVisualBar(root.transform, "Frame_Top", new Vector3(0f, height, 0f), new Vector3(halfWidth * 2f + 0.32f, 0.16f, 0.16f), _portalMaterial);
        }
    }

    private void BuildTeleporters()
    {
        for (var index = 0; index < CombatLabArena.TeleporterCount; index++)
        {
            var teleporter = CombatLabArena.GetTeleporter(index);
            var pad = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            pad.name = $"Traversal_Teleporter_{index:00}";
            pad.transform.SetParent(CellParentFor(teleporter.CentreXMillimetres, teleporter.CentreZMillimetres), false);
            // A cylinder primitive is 2 units tall, so a y scale of 0.035 gives a 0.07 m pad.
            // Centring it at 0.035 puts its base on y = 0.
            pad.transform.position = new Vector3(teleporter.CentreXMillimetres / 1000f, 0.035f, teleporter.CentreZMillimetres / 1000f);
            var diameter = teleporter.RadiusMillimetres / 500f;
            pad.transform.localScale = new Vector3(diameter, 0.035f, diameter);
            pad.GetComponent<Renderer>().sharedMaterial = _teleporterMaterial;
            // The collider is removed, so the pad is visual only. Destroy takes effect at the end
            // of the frame rather than immediately.
            Destroy(pad.GetComponent<Collider>());
        }
    }

    private void BuildWorldCellRoots()
    {
        var contentHash = BenchmarkWorldManifest.CalculateContentHash();
        // The world root's name includes the manifest content hash as 16 lowercase hex digits.
        var root = new GameObject($"BenchmarkWorld_combat-lab_r13_{contentHash:x16}");
        root.transform.SetParent(transform, false);
        _worldRoot = root.transform;
        for (var index = 0; index < BenchmarkWorldManifest.CellCount; index++)
        {
            var cell = BenchmarkWorldManifest.GetCell(index);
            // Slashes in the asset module key become underscores in the object name. The cell id
            // is printed as an unsigned number padded to five digits.
            var cellRoot = new GameObject($"Cell_{(uint)cell.Id:00000}_{cell.Code}_{cell.AssetModuleKey.Replace('/', '_')}");
            cellRoot.transform.SetParent(_worldRoot, false);
            cellRoot.transform.position = new Vector3(
                cell.OriginXMillimetres / 1000f,
                cell.OriginYMillimetres / 1000f,
                cell.OriginZMillimetres / 1000f);
            _cellRoots[index] = cellRoot.transform;
        }
    }

    private Transform CellParentFor(BenchmarkWorldCellId cellId)
    {
        // This is a linear search over the manifest that returns the root stored at the matching
        // index. It throws an exception rather than falling back to any default parent.
        for (var index = 0; index < BenchmarkWorldManifest.CellCount; index++)
        {
            if (BenchmarkWorldManifest.GetCell(index).Id == cellId)
                return _cellRoots[index];
        }

        throw new InvalidOperationException($"Unknown benchmark world cell {cellId}.");
    }

    /// <summary>
    /// The centre point chooses the cell. Geometry whose centre lies outside every manifest cell
    /// stops Build with an exception.
    /// </summary>
    private Transform CellParentFor(int positionXMillimetres, int positionZMillimetres)
    {
        if (BenchmarkWorldManifest.TryGetContainingCell(
            positionXMillimetres,
            positionZMillimetres,
            out var cell))
        {
            return CellParentFor(cell.Id);
        }

        throw new InvalidOperationException(
            "Authoritative geometry centre has no benchmark world cell: " +
            $"({positionXMillimetres}, {positionZMillimetres}).");
    }

    private Material MaterialFor(ArenaSolidPurpose purpose)
    {
        // Platforms and stairs share the platform colour, and moving crossings and elevators share
        // the hazard colour. Every other purpose uses the wall colour.
        return purpose switch
        {
            ArenaSolidPurpose.Platform => _platformMaterial,
            ArenaSolidPurpose.Stairs => _platformMaterial,
            ArenaSolidPurpose.Step => _stepMaterial,
            ArenaSolidPurpose.MovingCrossing => _hazardMaterial,
            ArenaSolidPurpose.Elevator => _hazardMaterial,
            _ => _wallMaterial
        };
    }

    private Material CreateMaterial(Shader shader, Color color)
    {
        var material = new Material(shader) { color = color };
        // Every material made through this method is recorded so OnDestroy can destroy it.
        _ownedMaterials.Add(material);
        return material;
    }

    private static void CreateBox(
        Transform parent,
        string objectName,
        int minimumX,
        int maximumX,
        int minimumY,
        int maximumY,
        int minimumZ,
        int maximumZ,
        Material material,
        bool keepCollider)
    {
        var visual = GameObject.CreatePrimitive(PrimitiveType.Cube);
        visual.name = objectName;
        visual.transform.SetParent(parent, false);
        // The millimetre bounds become a centre and a size in metres. For example, x from 0 to
        // 2000 gives a centre of 1 m and a width of 2 m. The position is world space, set after
        // parenting.
        visual.transform.position = new Vector3(
            (minimumX + maximumX) / 2000f,
            (minimumY + maximumY) / 2000f,
            (minimumZ + maximumZ) / 2000f);
        visual.transform.localScale = new Vector3(
            (maximumX - minimumX) / 1000f,
            (maximumY - minimumY) / 1000f,
            (maximumZ - minimumZ) / 1000f);
        visual.GetComponent<Renderer>().sharedMaterial = material;
        // Boxes created without keepCollider lose their collider at the end of the frame and are
        // only visible.
        if (!keepCollider)
            UnityEngine.Object.Destroy(visual.GetComponent<Collider>());
    }

    private static void CreateVisualBar(Transform parent, string objectName, Vector3 localPosition, Vector3 localScale, Material material)
    {
        var bar = GameObject.CreatePrimitive(PrimitiveType.Cube);
        bar.name = objectName;
        bar.transform.SetParent(parent, false);
        // The position and scale are local, so the bar follows its parent root's position and yaw.
        bar.transform.localPosition = localPosition;
        bar.transform.localScale = localScale;
        bar.GetComponent<Renderer>().sharedMaterial = material;
        Destroy(bar.GetComponent<Collider>());
    }
}
