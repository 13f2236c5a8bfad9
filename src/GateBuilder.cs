using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using Object = UnityEngine.Object;
using PortalHeimSG1.Art;

namespace PortalHeimSG1;

/// <summary>
///     Builds ONE shared idle-gate model (cached), attaches an instance to every
///     stargate portal. Idempotent: a portal already carrying our model is left alone.
/// </summary>
internal static class GateBuilder
{
    /// <summary>Half the depth of the slab at the door, m: the ramps start there.</summary>
    internal const float SlabHalfDepth = 0.395f;
    internal const float SlabTop = 0.1f;        // slab surface height at the door
    /// <summary>Width passed to the ramp mesh where it meets the frame (m).</summary>
    private const float RampHalfWidth = 1.45f;

    /// <summary>The mesh we built for the configured approach slope (null until the art builds).</summary>
    private static Mesh? _ramp;

    /// <summary>
    ///     How often the art may be built. If a build throws, the next portals
    ///     try again until this many builds have failed; until then portals stay
    ///     as they are.
    /// </summary>
    private const int MaxBuildAttempts = 3;

    private static Mesh? _outerRing;     // the runestone ring (heavy ring is separate below)
    private static Mesh? _innerRing;
    private static Mesh? _chevrune;
    private static Mesh? _waterDisc;

    // The Stone-portal model (PortalHeimSG1Plugin.StonePortalStyle): a thicker, darker
    // ring of the same slab.

    /// <summary>Depth factor of the heavy rings against the standard ones.</summary>
    private const float HeavyDepth = 1.8f;

    /// <summary>Rune size, heavy ring: its arms are wider, so its runes need more room.</summary>
    private const float HeavyRuneScale = 1.4f;

    private static Mesh? _heavyOuter;
    private static Mesh? _heavyInner;
    private static Material? _heavyOuterMaterial;
    private static Material? _heavyInnerMaterial;

    /// <summary>
    ///     The nine runes we draw, as indices into the rune set.
    /// </summary>
    private static readonly int[] RuneAt = { 23, 7, 3, 20, 8, 18, 10, 19, 22 };
    private static Mesh?[]? _runes;
    private static Material? _outerMaterial;
    private static Material? _innerMaterial;

    /// <summary>The three states the glyphs switch between, shared by rings.</summary>
    public static Material? ChevruneOff { get; private set; }
    public static Material? ChevruneOn { get; private set; }

    /// <summary>
    ///     The dimmed state: the colour of <see cref="ChevruneOff" /> lifted towards
    ///     the chevrune colour by <see cref="PortalHeimSG1Plugin.DormantGlow" />.
    /// </summary>
    public static Material? ChevruneDim { get; private set; }

    /// <summary>
    /// This is read on each Attach, so a SinkRing change only moves gates attached afterwards.
    /// </summary>
    private static Vector3 GateCenter => new(0f, PortalHeimSG1Plugin.SinkRing.Value ? 1.16f : 1.5f, 0f);

    private static bool _built;              // art exists (cached, shared)

    private static int _failures;            // BUILDS that got as far as creating the art and then threw
    private static int _attached;            // instances added so far this session

    /// <summary>
    ///     The slope the approach runs at (rise/run of the ramp). Clamped to the
    ///     same range the settings allow, since hand edited config is fair game.
    /// </summary>
    internal static float RampSlope => Mathf.Clamp(PortalHeimSG1Plugin.RampSlope.Value, 0.15f, 1.2f);

    /// <summary>
    ///     The Stone-portal model only applies to vanilla stone portals.
    /// </summary>
    private static bool IsStonePortal(TeleportWorld portal) =>
        PortalHeimSG1Plugin.StonePortalStyle.Value &&
        Utils.GetPrefabName(portal.gameObject) == "portal_stone";

    /// <summary>
    ///     The rune layout in effect, exposed so the settings can show it without duplicating it.
    /// </summary>
    internal static int[] DefaultRunes => RuneAt;

    /// <summary>
    ///     Attaches our gate instance under <paramref name="portal" /> and hides that
    ///     portal's own wooden frame. Cheap to call when the portal already has one.
    /// </summary>
    public static void Attach(TeleportWorld portal)
    {
        // Inactive children count too. A portal already carrying a GateRing is left untouched,
        // which makes repeated calls cheap.
        if (portal == null || portal.GetComponentInChildren<GateRing>(true) != null) return;

        EnsureAssets(portal);
        // After MaxBuildAttempts failed builds this stays false for the session, and no portal
        // gets a model.
        if (!_built) return;

        var holder = new GameObject("SG1Gate").transform;
        holder.SetParent(portal.transform, false);
        holder.localPosition = GateCenter;

        // The Stone-portal model: only the ring's depth, tint and rune size differ.
        var heavy = IsStonePortal(portal);
        if (heavy)
        {
            // This must come after EnsureAssets succeeds: the heavy materials are copies of the
            // standard ones.
            EnsureHeavy();
        }

        Add(holder, "OuterRing", heavy ? _heavyOuter : _outerRing, heavy ? _heavyOuterMaterial : _outerMaterial);
        var innerObj = Add(holder, "InnerRing", heavy ? _heavyInner : _innerRing, heavy ? _heavyInnerMaterial : _innerMaterial);

        // The approach ramps (PortalHeimSG1Plugin.Ramps).
        if (PortalHeimSG1Plugin.Ramps.Value)
        {
            AddRamps(portal, holder);
        }

        var chevrunes = new List<ChevruneParts>();

        const float chevRadius = 1.56f;
        for (var j = 0; j < GateMeshes.ChevruneCount; j++)
        {
            // The first chevrune sits at the top (90°) and the rest follow evenly around. With
            // nine, j = 1 sits at 130°. _runes has RuneAt.Length entries, so ChevruneCount must
            // not exceed it.
            var angle = 90f + 360f * j / GateMeshes.ChevruneCount;
            var slot = new GameObject($"Chevrune{j}").transform;
            slot.SetParent(holder, false);
            // Rotating the +X offset by the same angle as the slot puts each glyph on a circle of
            // radius 1.56 about the gate centre, pointing outward.
            slot.localPosition = Quaternion.Euler(0f, 0f, angle) * new Vector3(chevRadius, 0f, 0f);
            slot.localRotation = Quaternion.Euler(0f, 0f, angle);

            if (heavy)
            {
                slot.localScale = new Vector3(HeavyRuneScale, HeavyRuneScale, 2.1f);
            }

            var arrow = Add(slot, "Arrow", _chevrune!, ChevruneOff!).GetComponent<MeshRenderer>();
            var rune = Add(slot, "Rune", _runes![j], ChevruneOff!).GetComponent<MeshRenderer>();
            foreach (var r in new[] { arrow, rune })
            {
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
            }

            rune.enabled = false;          // shown only for glyphs legal for the destination
            // The glyph is hidden both by the disabled renderer and by the zero scale; whatever
            // shows it has to undo both.
            rune.transform.localScale = Vector3.zero;
            chevrunes.Add(new ChevruneParts { Arrow = arrow, Rune = rune });
        }

        // The wooden frame is only hidden, and only once the model is on.
        var woodHidden = HideWoodenFrame(portal, holder);

        // The water disc gets added only if the Water option wants one; building it eagerly
        // would litter every Off-mode gate with a disc nobody uses.
        MeshRenderer? water = null;
        // If WaterSurface has no material, no disc is added and water reaches Setup as null.
        if (PortalHeimSG1Plugin.Interior.Value == InteriorMode.Water && WaterSurface.Material != null)
        {
            var waterObj = Add(holder, "Water", _waterDisc!, WaterSurface.Material);
            waterObj.transform.localPosition = new Vector3(0f, 0f, 0f);
            water = waterObj.GetComponent<MeshRenderer>();
            water.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            water.receiveShadows = false;
            water.enabled = false; // the ring turns it on while a portal is open
        }

        // The vanilla effect's particle renderers, handed to the ring.
        var effects = portal.m_target_found != null
            ? portal.m_target_found.GetComponentsInChildren<ParticleSystemRenderer>(true)
            : new ParticleSystemRenderer[0];

        var gateRing = holder.gameObject.AddComponent<GateRing>();
        gateRing.TopDown = heavy;

        // The storage hatch at the doorway: two stone lids over an opening.
        if (PortalHeimSG1Plugin.Ramps.Value && PortalHeimSG1Plugin.StorageEnabled.Value)
        {
            try
            {
                var wings = AddHatch(holder, heavy ? _heavyOuterMaterial! : _outerMaterial!);
                gateRing.LidLeft = wings[0];
                gateRing.LidRight = wings[1];
                // CellarDoors gets -1; every other style gets +1.
                gateRing.LidSign = PortalHeimSG1Plugin.HatchStyle.Value == HatchStyles.CellarDoors ? -1f : +1f;
            }
            catch (Exception e)
            {
                PortalHeimSG1Plugin.Log.LogError($"Couldn't add the storage hatch (the gate itself is fine): {e}");
            }
        }

        // Setup comes after the lids are assigned. If the hatch threw, the lids stay unset and the
        // gate is still set up.
        gateRing.Setup(portal, innerObj.transform, chevrunes.ToArray(), water, effects);

        _attached++;
        Diagnostics.Attached++;
        // _attached is static and never reset, so only the first three gates of the session are
        // logged.
        if (_attached <= 3)
        {
            // The state that decides whether anyone sees the gate, logged from the instance itself.
            PortalHeimSG1Plugin.Log.LogInfo($"Gate #{_attached} attached to '{portal.name}': hid {woodHidden} frame renderer(s), " +
                      $"ring at {holder.position}, stone shader '{_outerMaterial.shader.name}', " +
                      $"portal enabled={portal.enabled}.");
        }
    }

    /// <summary>
    ///     Sets the storage hatch up at the doorway, tilted by HatchClosedAngle to
    ///     the slope of the ramps. Returns the two lids, left and right, each
    ///     pivoted on its own transform.
    /// </summary>
    private static Transform[] AddHatch(Transform gateRoot, Material stone)
    {
        var hinge = new GameObject("StorageHatch").transform;
        hinge.SetParent(gateRoot, false);

        // Right at the door, back at the portal's ground level.
        hinge.localPosition = -gateRoot.localPosition
                              + new Vector3(0f, 0.13f, 0.405f);
        // With a RampSlope of 0.5 the tilt is atan(0.5), about 26.6°.
        hinge.localRotation = Quaternion.Euler(HatchClosedAngle, 0f, 0f);

        // The opening the lids cover, set just below them.
        var opening = Add(hinge, "Opening", Box(2f, 0.01f, 0.85f), ChevruneOff!);
        // Centred at half the 0.95 lid length, the 0.85 opening runs from 0.05 to 0.9, inside the
        // lids' span.
        opening.transform.localPosition = new Vector3(0f, -0.02f, 0.475f);
        opening.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

        var gullWing = PortalHeimSG1Plugin.HatchStyle.Value == HatchStyles.GullWing;
        const float halfWidth = 1.05f;   // doorway 2 m wide: each wing half that, give or take
        var wings = new Transform[2];
        for (var side = 0; side < 2; side++)
        {
            var s = side == 0 ? -1f : 1f;
            var wing = new GameObject(side == 0 ? "LidLeft" : "LidRight").transform;
            wing.SetParent(hinge, false);
            // A gull wing's halves share one centre hinge, the cellar doors'
            // hinges stand at each side edge of the doorway.
            wing.localPosition = new Vector3(gullWing ? 0f : s * halfWidth, 0f, 0f);
            // The lid sits just above the opening.
            var lid = Add(wing, "Lid", Box(halfWidth - 0.012f, 0.07f, 0.95f), stone);
            // Both styles put each lid at the same final place; only the pivot differs. Gull wing:
            // the pivot is at 0 and the left lid is centred at -0.525. Cellar doors: the pivot is
            // at -1.05 and the lid is offset +0.525, so again at -0.525. Each lid is 1.038 wide,
            // leaving a 12 mm gap at the middle.
            lid.transform.localPosition = new Vector3(gullWing ? s * halfWidth / 2f : -s * halfWidth / 2f, 0.01f, 0.475f);
            lid.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            wings[side] = wing;
        }
        return wings;
    }

    /// <summary>
    ///     The hatch's tilt, degrees: the slope the ramps lead up at.
    /// </summary>
    internal static float HatchClosedAngle => Mathf.Atan(RampSlope) * Mathf.Rad2Deg;

    /// <summary>An axis-aligned box mesh, built in code like the rings.</summary>
    private static Mesh Box(float width, float height, float length)
    {
        var verts = new List<Vector3>();
        var uvs = new List<Vector2>();
        var tris = new List<int>();
        float w = width / 2f, h = height / 2f, l = length / 2f;
        foreach (var face in new[]
                 {
                     (Vector3.up,
                         new Vector3(-w, h, -l), new Vector3(-w, h, l), new Vector3(w, h, l),
                         new Vector3(w, h, -l)),
                     (Vector3.down,
                         new Vector3(-w, -h, -l), new Vector3(w, -h, -l), new Vector3(w, -h, l),
                         new Vector3(-w, -h, l)),
                     (Vector3.forward,
                         new Vector3(-w, -h, l), new Vector3(w, -h, l), new Vector3(w, h, l),
                         new Vector3(-w, h, l)),
                     (Vector3.back,
                         new Vector3(-w, -h, -l), new Vector3(-w, h, -l), new Vector3(w, h, -l),
                         new Vector3(w, -h, -l)),
                     (Vector3.right,
                         new Vector3(w, -h, -l), new Vector3(w, h, -l), new Vector3(w, h, l),
                         new Vector3(w, -h, l)),
                     (Vector3.left,
                         new Vector3(-w, -h, -l), new Vector3(-w, -h, l), new Vector3(-w, h, l),
                         new Vector3(-w, h, -l))
                 })
        {
            var start = verts.Count;
            // Each face gets its own four vertices rather than shared corners, so
            // RecalculateNormals gives flat per-face normals and hard edges.
            verts.AddRange(new[] { face.Item2, face.Item3, face.Item4, face.Item5 });
            foreach (var v in new[] { face.Item2, face.Item3, face.Item4, face.Item5 })
            {
                // UVs come from x and z only: top and bottom show the whole texture once, while
                // the side faces get stretched rows from its edges.
                uvs.Add(new Vector2(v.x / width + 0.5f, v.z / length + 0.5f));
            }

            // Unity draws the front of a triangle whose corners run clockwise. When the corners'
            // cross product points against the face's normal, the order is reversed so that every
            // face shows outward, whatever order its corners are listed in.
            var towardOutside =
                Vector3.Dot(Vector3.Cross(face.Item3 - face.Item2, face.Item4 - face.Item2), face.Item1) < 0f;
            tris.AddRange(towardOutside
                ? new[] { start, start + 2, start + 1, start, start + 3, start + 2 }
                : new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
        }

        var mesh = new Mesh { name = "SG1Box" };
        mesh.SetVertices(verts);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    ///     The Stone-portal model, built once: rings of the standard radii,
    ///     HeavyDepth times as deep, on darker tinted copies of the stone materials.
    /// </summary>
    private static void EnsureHeavy()
    {
        if (_heavyOuter != null) return;

        _heavyOuter = GateMeshes.Annulus("SG1HeavyOuter", GateMeshes.OuterRingIn, GateMeshes.OuterRadius, GateMeshes.OuterHalfDepth * HeavyDepth);
        _heavyInner = GateMeshes.Annulus("SG1HeavyInner", GateMeshes.InnerRingIn, GateMeshes.InnerRingOut, GateMeshes.InnerHalfDepth * HeavyDepth);

        var tint = new Color(0.72f, 0.78f, 0.90f, 1f);
        // Copies, so the tint never touches the standard stone shared by the other gates.
        _heavyOuterMaterial = new Material(_outerMaterial) { name = "SG1HeavyOuterStone", color = tint };
        _heavyInnerMaterial = new Material(_innerMaterial) { name = "SG1HeavyInnerStone", color = tint };

        foreach (var o in new Object[] { _heavyOuter, _heavyInner, _heavyOuterMaterial, _heavyInnerMaterial })
        {
            // Resources.UnloadUnusedAssets leaves these alone even while no gate uses them.
            o.hideFlags |= HideFlags.DontUnloadUnusedAsset;     // shared cache
        }
    }

    /// <summary>
    ///     The ramps, front and (optionally) back, sharing the one ramp mesh and
    ///     the outer ring's stone.
    /// </summary>
    private static void AddRamps(TeleportWorld portal, Transform gateRoot)
    {
        // The ramps go on the layer of the portal's first solid collider.
        var ourLayer = 0;
        // The search includes inactive children and skips triggers and anything under our gate. If
        // no collider qualifies, the ramps stay on layer 0.
        foreach (var col in portal.GetComponentsInChildren<Collider>(true))
        {
            if (!col.isTrigger && !col.transform.IsChildOf(gateRoot))
            {
                ourLayer = col.gameObject.layer;
                break;
            }
        }

        foreach (var outside in PortalHeimSG1Plugin.BackRamp.Value ? new[] { 1f, -1f } : new[] { 1f })
        {
            var ramp = new GameObject(outside > 0 ? "RampFront" : "RampBack");
            ramp.transform.SetParent(gateRoot, false);
            // As with the hatch, this cancels GateCenter so the ramp mesh sits relative to the
            // portal's ground origin.
            ramp.transform.localPosition = -gateRoot.localPosition;
            // The back ramp is the front one turned 180° about Y.
            ramp.transform.localRotation = Quaternion.Euler(0f, outside > 0 ? 0f : 180f, 0f);
            ramp.layer = ourLayer;
            ramp.AddComponent<MeshFilter>().sharedMesh = _ramp;
            var renderer = ramp.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = _outerMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var collider = ramp.AddComponent<MeshCollider>();
            collider.sharedMesh = _ramp;
            // A convex collider is the hull of the mesh, so any hollow in the ramp mesh collides
            // as solid.
            collider.convex = true;
        }
    }

    private static GameObject Add(Transform parent, string name, Mesh mesh, Material material)
    {
        var obj = new GameObject(name);
        obj.transform.SetParent(parent, false);
        obj.AddComponent<MeshFilter>().sharedMesh = mesh;
        obj.AddComponent<MeshRenderer>().sharedMaterial = material;
        return obj;
    }

    /// <summary>
    ///     Disables the portal's wooden <c>LODGroup</c> and forces off every renderer
    ///     that isn't part of our own gate. Particle, trail and line renderers and
    ///     effect renderers are kept. Returns how many renderers were hidden.
    /// </summary>
    private static int HideWoodenFrame(TeleportWorld portal, Transform ourGate)
    {
        var hidden = 0;
        foreach (var lod in portal.GetComponentsInChildren<LODGroup>(true))
        {
            lod.enabled = false;
        }

        foreach (var renderer in portal.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer is ParticleSystemRenderer or TrailRenderer or LineRenderer)
            {
                continue;
            }

            if (renderer.transform.IsChildOf(ourGate))
            {
                continue;
            }

            // Effects and debris stay as they are; the portal's own model never does.
            if (IsEffectOrDebris(renderer.transform, portal.transform) && renderer != portal.m_model)
            {
                continue;
            }

            // forceRenderingOff leaves the renderer enabled but undrawn, so other code toggling
            // enabled does not bring it back.
            renderer.forceRenderingOff = true;
            hidden++;
        }

        // This covers m_model wherever it sits. It is counted only if the sweep did not already
        // hide it.
        if (portal.m_model != null && !portal.m_model.forceRenderingOff)
        {
            portal.m_model.forceRenderingOff = true;
            hidden++;
        }

        return hidden;
    }

    /// <summary>Named effect/loot renderers the structure sweep always skips.</summary>
    private static bool IsEffectOrDebris(Transform t, Transform portalRoot)
    {
        // This walks up from the renderer to the portal root, excluding the root, matching
        // substrings case-insensitively. A transform outside the portal is walked up to the scene
        // root.
        for (; t != null && t != portalRoot; t = t.parent)
        {
            var n = t.name.ToLowerInvariant();
            if (n.Contains("destruction") || n.Contains("target_found") || n.Contains("particle"))
                return true;
        }
        return false;
    }

    private static void EnsureAssets(TeleportWorld portal)
    {
        // A successful build is cached for every later portal. After MaxBuildAttempts failures no
        // further build is tried.
        if (_built || _failures >= MaxBuildAttempts) return;

        // The step label names the failing phase in the error log and diagnostics.
        var step = "start";
        try
        {
            step = "meshes";
            _outerRing = GateMeshes.Annulus("SG1OuterRing", GateMeshes.OuterRingIn, GateMeshes.OuterRadius, GateMeshes.OuterHalfDepth);
            _innerRing = GateMeshes.Annulus("SG1InnerRing", GateMeshes.InnerRingIn, GateMeshes.InnerRingOut, GateMeshes.InnerHalfDepth);
            _chevrune = GateMeshes.Chevrune();
            // _runes[j] is the mesh for rune RuneAt[j].
            _runes = Array.ConvertAll<int, Mesh>(RuneAt, GateMeshes.Rune);

            // The approach ramp (PortalHeimSG1Plugin.Ramps): from the slab at the door,
            // down at the configured slope until the surface has fallen
            // PortalHeimSG1Plugin.RampDepth.
            {
                var rampDepth = PortalHeimSG1Plugin.RampDepth.Value;
                // Division is safe because RampSlope is clamped to at least 0.15. With a RampDepth
                // of 0.5 and a slope of 0.5, the run is (0.1 + 0.5) / 0.5 = 1.2 m, so the ramp
                // runs from 0.395 to 1.595 while falling from 0.1 to -0.5.
                var innerLen = (SlabTop + rampDepth) / RampSlope;   // horizontal run
                _ramp = GateMeshes.Ramp(RampHalfWidth, SlabHalfDepth, SlabHalfDepth + innerLen,
                    SlabTop, -rampDepth);
            }

            _waterDisc = GateMeshes.Disc(1.17f, 64);

            step = "stone textures";
            // Procedural stone textures for both rings, the inner one finer.
            var outerTex = Textures.OuterRing(GateMeshes.OuterRadius, GateMeshes.OuterRingIn, GateMeshes.OuterRadius);
            var innerTex = Textures.InnerRing(GateMeshes.OuterRadius, GateMeshes.InnerRingIn, GateMeshes.InnerRingOut, 36);

            step = "stone materials";
            // The portal's own model material as template, when the shading mode wants it.
            var template = PortalHeimSG1Plugin.Shading.Value == ShadingMode.PortalShader && portal.m_model != null
                ? portal.m_model.sharedMaterial
                : null;
            _outerMaterial = StoneMaterial(template, outerTex, "SG1OuterStone");
            _innerMaterial = StoneMaterial(template, innerTex, "SG1InnerStone");

            step = "chevrune materials";
            // Shader.Find returns null when a shader is missing, so the chain falls back until one
            // is found, ending at the stone's own shader.
            var flat = Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default") ?? _outerMaterial.shader;
            ChevruneOff = Flat(flat, "SG1ChevruneOff", GateRing.Dark);
            ChevruneOn = Flat(flat, "SG1ChevruneOn", PortalHeimSG1Plugin.ChevruneColor.Value);
            ChevruneDim = Flat(flat, "SG1ChevruneDim", DimColor());
            // The chevrune materials are shared, so retinting them here updates every gate at
            // once.
            PortalHeimSG1Plugin.ChevruneColor.SettingChanged += (_, _) =>
            {
                Tint(ChevruneOn, PortalHeimSG1Plugin.ChevruneColor.Value);
                Tint(ChevruneDim, DimColor());
            };
            PortalHeimSG1Plugin.DormantGlow.SettingChanged += (_, _) => Tint(ChevruneDim, DimColor());

            foreach (var o in new Object[]
                     { _outerRing, _innerRing, _chevrune, _waterDisc, _ramp, _outerMaterial, _innerMaterial, ChevruneOff, ChevruneOn, ChevruneDim })
            {
                // This skips any mesh or material that came back null.
                if (o != null)
                {
                    o.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                }
            }

            _built = true;
            PortalHeimSG1Plugin.Log.LogInfo($"Gate art built. Stone shader '{_outerMaterial.shader.name}', chevrune shader '{flat.name}', " +
                "shading mode " + PortalHeimSG1Plugin.Shading.Value + ".");
        }
        catch (Exception e)
        {
            // The next portal tries again, up to MaxBuildAttempts builds.
            _failures++;
            // Anything built before the throw is replaced on the next attempt.
            _built = false;
            Diagnostics.RecordFailure(step, e);
            PortalHeimSG1Plugin.Log.LogError($"Couldn't build the gate art (failed at: {step}, attempt {_failures} of {MaxBuildAttempts}); " +
                      $"portals stay as they are for now. {e}");
        }
    }

    /// <summary>The dimmed colour: the dark colour lifted towards the chevrune colour.</summary>
    internal static Color DimColor() => Color.Lerp(GateRing.Dark, PortalHeimSG1Plugin.ChevruneColor.Value,
        Mathf.Clamp01(PortalHeimSG1Plugin.DormantGlow.Value));

    private static Material Flat(Shader shader, string name, Color color)
    {
        var material = new Material(shader);
        material.name = name;
        Tint(material, color);
        return material;
    }

    internal static void Tint(Material material, Color color)
    {
        if (material == null)
        {
            return;
        }

        material.color = color;
        // Emissive shaders get the same colour as glow, so a lit glyph stays bright in the dark.
        if (material.HasProperty("_EmissionColor"))
        {
            material.SetColor("_EmissionColor", color);
        }
    }

    /// <summary>
    ///     A stone material: a copy of <paramref name="template" /> when there is one,
    ///     with its extra texture maps cleared, its emission off and its colour white;
    ///     otherwise a Standard material. Either way our built texture is the main
    ///     texture, with low gloss and no metal.
    /// </summary>
    private static Material StoneMaterial(Material? template, Pixels canvas, string name)
    {
        var texture = new Texture2D(canvas.Width, canvas.Height, TextureFormat.RGBA32, mipChain: true);
        texture.name = name + "Tex";
        texture.SetPixelData(canvas.Rgba, 0);
        texture.filterMode = FilterMode.Trilinear;
        texture.anisoLevel = 4;
        // Clamping keeps the ring edges from sampling the opposite side of the texture.
        texture.wrapMode = TextureWrapMode.Clamp;
        // This frees the CPU copy of the pixels; they can't be read back afterwards.
        texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        texture.hideFlags |= HideFlags.DontUnloadUnusedAsset;

        Material material;
        if (template != null)
        {
            material = new Material(template);
            material.name = name;

            // Only our main texture is used: the template's extra maps come out.
            foreach (var prop in ExtraTextures)
            {
                if (material.HasProperty(prop))
                {
                    // Clearing the template's maps leaves our built texture as the only one used.
                    material.SetTexture(prop, null);
                }
            }

            // No glow from the body, and no tint over our texture.
            if (material.HasProperty("_EmissionColor"))
            {
                material.SetColor("_EmissionColor", Color.black);
            }

            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", Color.white);
            }
        }
        else
        {
            // The Standard shader is tried first, with Sprites/Default if it isn't found.
            material = new Material(Shader.Find("Standard") ?? Shader.Find("Sprites/Default"));
            material.name = name;
        }

        material.mainTexture = texture;
        if (material.HasProperty("_Glossiness"))
        {
            material.SetFloat("_Glossiness", 0.12f); // weathered stone, not chrome
        }

        if (material.HasProperty("_Metallic"))
        {
            material.SetFloat("_Metallic", 0f);
        }

        return material;
    }

    /// <summary>
    ///     The texture properties a shader may use besides its main one (normal maps,
    ///     gloss, emission, occlusion, parallax, detail maps). Our built texture is a
    ///     main texture only, so the template's copies of these come out.
    /// </summary>
    private static readonly string[] ExtraTextures =
    {
        "_BumpMap", "_MetallicGlossMap", "_EmissiveTex", "_EmissionMap", "_OcclusionMap",
        "_ParallaxMap", "_DetailAlbedoMap", "_DetailNormalMap"
    };
}
