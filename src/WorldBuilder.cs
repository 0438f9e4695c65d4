/*
 * Builds and rebuilds a procedural flight site under one root object, tracks in-order passage
 * through gate rings, and follows the aircraft and camera each frame. Build destroys the previous
 * root and every asset recorded in ownedAssets, then makes the terrain. Next comes either a civil
 * district or an airfield with scenery and gates, then sky, light, fog and rain, and finally it
 * batches the renderers gathered in staticSurfaces. SetGraphics needs Build to have run, because
 * it writes to Terrain, Sun and the contact shadow.
 */
using System.Collections.Generic; using UnityEngine; using UnityEngine.Rendering;
// Validated flight site: local relief inside a crash-safe coordinate envelope, cool gate lighting, and a legible airfield.
namespace CalroNia
{
    public sealed class WorldBuilder : MonoBehaviour
    {
        /// <summary>
        /// Set by whichever instance most recently ran Build, and cleared in OnDestroy only when it
        /// still points here, so destroying another builder does not wipe the active one.
        /// </summary>
        public static WorldBuilder Current { get; private set; }
        /// <summary>
        /// Raised by RegisterGate with the new passed count, which runs from 1 for the first gate
        /// up to GateCount for the last; ResetGates does not raise it.
        /// </summary>
        public System.Action<int> GatePassed;
        public Transform CameraTarget;
        public Multirotor Aircraft;
        Transform root;
        /// <summary>
        /// Renderers gathered while building so that Build can hand them to art.BatchOpaqueSurfaces
        /// in one pass; the list is emptied afterwards and at the start of every build.
        /// </summary>
        readonly List<MeshRenderer> staticSurfaces = new List<MeshRenderer>();
        /// <summary>
        /// gateRenderers and gates are filled in the same loop, so index i in both lists refers to
        /// the same ring.
        /// </summary>
        readonly List<MeshRenderer> gateRenderers = new List<MeshRenderer>();
        readonly List<GateVolume> gates = new List<GateVolume>();
        /// <summary>
        /// Cleared on every Build; the code here only resets it and never reads it.
        /// </summary>
        internal bool MissionHandlesGates { get; set; }
        public int GatesPassed { get; private set; }
        public int GateCount { get { return gates.Count; } }
        // Assets that MUST be destroyed by Build() before rebuilding, so repeated
        // environment rebuilds do not keep growing memory.
        readonly List<Object> ownedAssets = new List<Object>();
        /// <summary>
        /// Destroys every recorded asset that is still alive; already-destroyed entries compare
        /// equal to null in Unity and are skipped, and the list is emptied so nothing is destroyed
        /// twice.
        /// </summary>
        void ReleaseAssets()
        {
            for (int i = 0; i < ownedAssets.Count; i++) if (ownedAssets[i] != null) Destroy(ownedAssets[i]);
            ownedAssets.Clear();
        }
        void OnDestroy() { ReleaseAssets(); if (Current == this) Current = null; }
        // Shared material instances, one per color.
        static readonly Dictionary<Color, Material> materials = new Dictionary<Color, Material>();

        /// <summary>
        /// Returns one cached Standard-shader material per exact color value, so all boxes of one
        /// color share a material and can be instanced or batched together. The cache is static and
        /// not recorded in ownedAssets, so it survives rebuilds; a destroyed entry reads as null
        /// and is recreated. Callers must not edit the returned material; Emissive copies it first.
        /// </summary>
        public static Material Material(Color color)
        {
            Material material;
            if (materials.TryGetValue(color, out material) && material != null) return material;
            material = new Material(Shader.Find("Standard")) { color = color, enableInstancing = true };
            material.SetFloat("_Glossiness", 0.18f);
            materials[color] = material;
            return material;
        }
        public Terrain Terrain { get; private set; }
        internal bool HasCivilDistrict { get { return district != null; } }
        public Light Sun { get; private set; }
        /// <summary>
        /// SampleHeight answers relative to the terrain object, so the terrain's world y is added
        /// back; on the harbor site that offset is negative. Before any terrain exists the ground
        /// is taken as y = 0.
        /// </summary>
        public float GroundHeight(Vector3 position)
        {
            return Terrain != null ? Terrain.SampleHeight(position) + Terrain.transform.position.y : 0f;
        }
        public void Build(EnvironmentConfig env)
        {
            Current = this;
            // Destroy is deferred to the end of the frame, so the old root is deactivated first to
            // take its colliders and renderers out of the current frame at once.
            if (root != null) { root.gameObject.SetActive(false); Destroy(root.gameObject); }
            rain = null; staticSurfaces.Clear();
            ReleaseAssets();
            root = new GameObject("Environment").transform; root.SetParent(transform, false);
            // WorldArt receives ownedAssets so the meshes and materials it creates are released by
            // the next ReleaseAssets call. It must exist before MakeTerrain, which calls
            // art.PaintTerrain.
            art = new WorldArt(root, ownedAssets);
            gates.Clear(); gateRenderers.Clear(); GatesPassed = 0; MissionHandlesGates = false;
            // Terrain comes before everything that samples GroundHeight: the district build, the
            // vegetation, the rocks and the verge.
            MakeTerrain(env.site);
            district = null;
            // District sites replace the airfield, scenery and gates entirely, so GateCount is 0
            // there, and only these sites check for water contact in FixedUpdate.
            if (CivilDistrict.Supports(env.site)) { district = new CivilDistrict(root, ownedAssets, env.site, env.weather); district.Build(GroundHeight); }
            else
            {
                MakeAirfield(env); MakeMountainsDecor(); MakeVegetation(); art.Verge(GroundHeight);
                MakeGates(); if (env.site == SiteKind.Industrial) MakeIndustrial();
            }
            art.MountainHorizon(env.site);
            art.Clouds(env.weather);
            // MakeWeather creates Sun, which SetGraphics at the end of Build writes to.
            MakeWeather(env);
            contactShadow = art.GroundShadow();
            // The art and district surfaces are finished before gameplay starts, so
            // combine their meshes once and keep exactly one draw path per material.
            // Gate toruses stay individual because gate progress repaints their
            // shared runtime materials at any time.
            art.BatchOpaqueSurfaces(staticSurfaces);
            staticSurfaces.Clear();
            // Applied last because it needs Terrain, Sun, the contact shadow and the rain system;
            // it also overwrites the rain particle limits set in MakeWeather.
            SetGraphics(graphics);
        }
        public void SetGraphics(GraphicsPreset preset)
        {
            graphics = preset;
            bool low = preset == GraphicsPreset.Low, high = preset == GraphicsPreset.Detailed;
            // Low, default and Detailed give pixel error 16, 9 and 5, basemap distance 105, 255
            // and 530, and no, hard or soft sun shadows; any preset other than Low and Detailed
            // takes the middle values.
            Terrain.heightmapPixelError = low ? 16 : high ? 5 : 9;
            Terrain.basemapDistance = low ? 105 : high ? 530 : 255;
            Sun.shadows = low ? LightShadows.None : high ? LightShadows.Soft : LightShadows.Hard;
            art.SetGraphics(preset);
            if (district != null) district.UpdateDetail(CameraTarget, preset);
            // The contact shadow is hidden on every preset change; LateUpdate turns it back on
            // only under Low and within 5 m of the ground.
            contactShadow.enabled = false;
            // Rain, when present, scales from 2200 particles at 1500 per second on Detailed to 650
            // at 430 by default and 180 at 115 on Low.
            if (rain != null) { var main = rain.main; main.maxParticles = low ? 180 : high ? 2200 : 650; var emission = rain.emission; emission.rateOverTime = low ? 115 : high ? 1500 : 430; }
        }
        void MakeTerrain(SiteKind kind)
        {
            // District sites share one explicit terrain envelope with their buildings.
            bool civil = CivilDistrict.Supports(kind);
            bool water = kind == SiteKind.Harbor;
            // The heightmap has 513 samples across 2000 m, about 3.9 m per sample, with normalized
            // heights scaled to 180 m.
            TerrainData data = new TerrainData { heightmapResolution = 513, size = new Vector3(2000, 180, 2000), alphamapResolution = 128 };
            float[,] heights = new float[513, 513];
            for (int z = 0; z < 513; z++)
            for (int x = 0; x < 513; x++)
            {
                // Sample index maps to world space centered on the origin: x = 0 gives -1000, x =
                // 256 gives 0 and x = 512 gives 1000.
                float worldX = x / 512f * 2000f - 1000f, worldZ = z / 512f * 2000f - 1000f;
                float distance = new Vector2(worldX, worldZ - 120f).magnitude;
                // Outside the civil case, relief rises from flat within 180 m of the runway's
                // centre (z = 120) to full strength beyond 430 m, which keeps the airfield area,
                // its runway and its gates level.
                float falloff = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(180, 430, distance));
                // Two Perlin octaves weighted 0.65 and 0.15 sum to at most 0.8 of the terrain
                // height.
                float noise = Mathf.PerlinNoise(x * .019f + 4.3f, z * .019f + 8.2f) * .65f + Mathf.PerlinNoise(x * .063f, z * .063f) * .15f;
                if (civil)
                {
                    // outside is the distance beyond the rectangle |x| ≤ 190, -80 ≤ z ≤ 320, and
                    // is negative inside it. For worldX = 300 and worldZ = 100 it is max(110,
                    // -180, -220) = 110, so the relief factor is SmoothStep of 0.61, about 0.66,
                    // times up to 45 m.
                    float outside = Mathf.Max(Mathf.Abs(worldX) - 190f, Mathf.Max(-worldZ - 80f, worldZ - 320f));
                    float height = noise * 45f * Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0, 180, outside));
                    height *= CivilDistrict.ExitTerrainBlend(worldX, worldZ, water);
                    if (water)
                    {
                        // The harbor basin starts between z = 236 and 250. A noisy shoreline 205
                        // to 245 m from the centerline, plus a 96 m blend, holds it back from the
                        // sides, and it fades out again between z = 565 and 760.
                        float apron = Mathf.InverseLerp(236f, 250f, worldZ);
                        float shore = 205f + 40f * Mathf.PerlinNoise(worldZ * .012f, worldX < 0 ? 11 : 25);
                        float inland = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(shore, shore + 96f, Mathf.Abs(worldX)));
                        float farEnd = 1f - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(565f, 760f, worldZ));
                        // Inside the basin the height is pulled toward -6.5 m. The constant added
                        // here matches the amount the harbor terrain is lowered in world space, so
                        // land keeps its world height while the basin floor stays above zero in
                        // the heightmap, which stores no negative values.
                        height = Mathf.Lerp(height, -6.5f, apron * (1f - inland) * farEnd) + 7.998535f;
                    }
                    // Heights are normalized by the 180 m terrain height; the array is indexed [z,
                    // x] because SetHeights takes rows along z.
                    heights[z, x] = height / 180f;
                }
                else heights[z, x] = falloff * noise * (kind == SiteKind.Mountain ? 1f : kind == SiteKind.Industrial ? .22f : .38f);
            }
            // Recorded in ownedAssets so the next build destroys this TerrainData.
            ownedAssets.Add(data); data.SetHeights(0, 0, heights);
            art.PaintTerrain(data, kind);
            GameObject terrain = Terrain.CreateTerrainGameObject(data); terrain.name = "Terrain with collision";
            // The -1000 offset on x and z centers the 2000 m square on the world origin; the
            // harbor terrain is also lowered by the constant added to its heights.
            terrain.transform.SetParent(root); terrain.transform.position = new Vector3(-1000, water ? -7.998535f : 0, -1000);
            // These values are provisional; SetGraphics at the end of Build replaces them
            // according to the preset.
            Terrain = terrain.GetComponent<Terrain>(); Terrain.heightmapPixelError = 5; Terrain.basemapDistance = 610;
            // Use a lit per-pixel terrain material from the bundled Resources folder so the
            // ground receives scene lighting and shadows.
            Material ground = Resources.Load<Material>("CalroNiaTerrain");
            if (ground != null)
            {
                // The loaded asset is copied so that instancing can be turned on without editing
                // the project material, and the copy is released with the other owned assets.
                Material terrainMaterial = new Material(ground) { enableInstancing = true };
                ownedAssets.Add(terrainMaterial);
                Terrain.materialTemplate = terrainMaterial;
            }
            Terrain.drawInstanced = true; Terrain.shadowCastingMode = ShadowCastingMode.Off;
        }
        /// <summary>
        /// Every box is a cube primitive placed in world coordinates under root. Boxes with a
        /// collider are solid scenery. Boxes without one have their collider destroyed at the end
        /// of the frame and become decoration that casts no shadows. Either way the renderer joins
        /// staticSurfaces for batching.
        /// </summary>
        Transform Box(string name, Vector3 pos, Vector3 size, Color color, bool collider = true)
        {
            GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cube); g.name = name; g.transform.SetParent(root, false); g.transform.position = pos; g.transform.localScale = size;
            MeshRenderer renderer = g.GetComponent<MeshRenderer>(); renderer.sharedMaterial = Material(color);
            if (!collider) Destroy(g.GetComponent<Collider>());
            if (collider) staticSurfaces.Add(renderer); else MarkDecoration(renderer);
            return g.transform;
        }
        // Fine paint, markings and lights cast no shadows, but still receive them.
        void MarkDecoration(MeshRenderer renderer) { renderer.shadowCastingMode = ShadowCastingMode.Off; staticSurfaces.Add(renderer); }
        void MakeAirfield(EnvironmentConfig env)
        {
            // The runway collider is a hidden 20 by 330 m slab whose top sits at y = 0 and spans z
            // = -45 to 285; the visible runway comes from art.Runway.
            Transform runwayCollision = Box("Runway collision", new Vector3(0, -.04f, 120), new Vector3(20, .08f, 330), new Color(.18f, .21f, .23f), true);
            runwayCollision.GetComponent<MeshRenderer>().enabled = false;
            art.Runway(env.weather == WeatherKind.Rain);
            art.AirfieldMarkings(env.site);
            // 22 dashes, each 6 m long, placed every 15 m with centers from z = -35 to z = 280.
            Color paint = new Color(.88f, .88f, .82f); for (int i = 0; i < 22; i++) Box("Centerline", new Vector3(0, .026f, -35 + i * 15), new Vector3(.33f, .009f, 6), paint, false);
            // Emission strength is 0.85 at night and 0.16 otherwise, applied to an owned copy of
            // the blue color material.
            Material edgeGlow = Emissive("Runway edge light", new Color(.25f, .67f, .96f), env.weather == WeatherKind.Night ? .85f : .16f);
            // s is -1 then 1, mirroring each edge item across the centerline.
            for (int s = -1; s <= 1; s += 2)
            {
                Box("Runway edge paint", new Vector3(s * 9.4f, .026f, 120), new Vector3(.19f, .009f, 330), paint, false);
                // Four bars per side at each end, 2.7 to 7.35 m from the centerline, at z = -38
                // and z = 278.
                for (int stripe = 0; stripe < 2; stripe++) for (int m = 0; m < 4; m++) Box("Threshold paint", new Vector3(s * (2.7f + m * 1.55f), .026f, stripe == 0 ? -38 : 278), new Vector3(.63f, .009f, 7), paint, false);
                for (int i = 0; i < 16; i++)
                {
                    // 16 marker posts per side, every 20 m from z = -25 to 275.
                    float z = -25 + i * 20;
                    GameObject marker = GameObject.CreatePrimitive(PrimitiveType.Cylinder); marker.name = "Edge marker"; marker.transform.SetParent(root, false); marker.transform.position = new Vector3(s * 12f, .2f, z); marker.transform.localScale = Vector3.one * .2f; MeshRenderer markerRenderer = marker.GetComponent<MeshRenderer>(); markerRenderer.sharedMaterial = Material(new Color(.89f, .46f, .18f)); MarkDecoration(markerRenderer);
                    // One low emissive fixture on every marker keeps the runway edge readable.
                    Box("Edge light", new Vector3(s * 12f, .385f, z), new Vector3(.15f, .055f, .15f), Color.white, false).GetComponent<MeshRenderer>().sharedMaterial = edgeGlow;
                }
            }
            // The pad is invisible and only carries collision. Its primitive capsule collider is
            // swapped below for a mesh collider built from the cylinder mesh, which gives a flat 5
            // m wide top at y = 0.
            GameObject pad = GameObject.CreatePrimitive(PrimitiveType.Cylinder); pad.name = "Launch pad"; pad.transform.SetParent(root); pad.transform.position = new Vector3(0, -.025f, 0); pad.transform.localScale = new Vector3(5, .025f, 5); pad.GetComponent<Renderer>().enabled = false;
            // The visible disk sits just above the pad, with its top at y = 0.031, and has no
            // collider, so contact happens on the invisible pad.
            GameObject visibleDisk = GameObject.CreatePrimitive(PrimitiveType.Cylinder); visibleDisk.name = "Raised launch disk surface"; visibleDisk.transform.SetParent(root, false); visibleDisk.transform.position = new Vector3(0, .019f, 0); visibleDisk.transform.localScale = new Vector3(5, .012f, 5); visibleDisk.GetComponent<Renderer>().sharedMaterial = Material(new Color(.19f, .24f, .27f)); Destroy(visibleDisk.GetComponent<Collider>());
            Destroy(pad.GetComponent<Collider>()); MeshCollider padCollider = pad.AddComponent<MeshCollider>(); padCollider.sharedMesh = pad.GetComponent<MeshFilter>().sharedMesh;
            // The H marking floats just above the disk, at y = 0.033.
            Box("H left", new Vector3(-.45f, .033f, 0), new Vector3(.14f, .002f, 1.2f), new Color(.75f, .73f, .44f), false);
            Box("H right", new Vector3(.45f, .033f, 0), new Vector3(.14f, .002f, 1.2f), new Color(.75f, .73f, .44f), false);
            Box("H crossbar", new Vector3(0, .033f, 0), new Vector3(.9f, .002f, .14f), new Color(.75f, .73f, .44f), false);
            // The three hangars step back diagonally: h = 0, 1 and 2 give (x, z) = (-36, 60),
            // (-61, 105) and (-86, 150).
            for (int h = 0; h < 3; h++)
            {
                float x = -36 - h * 25, z = 60 + h * 45;
                Box("Hangar", new Vector3(x, 4, z), new Vector3(18, 8, 24), new Color(.50f, .56f, .57f));
                Box("Hangar roof", new Vector3(x, 8.2f, z), new Vector3(19, .4f, 25), new Color(.34f, .4f, .43f));
                // Hangar front: roller-shutter door with seams, safety-yellow jamb stripes,
                // glazing above the door and a standing-seam roof, all as decoration.
                float doorZ = z - 12.035f;
                // A hangar 24 m deep has its front face at z - 12; the door sits 0.035 m further
                // out and the other front details slightly beyond it, so no two surfaces are
                // coplanar.
                Box("Hangar door", new Vector3(x, 3.2f, doorZ), new Vector3(12, 6.3f, .055f), new Color(.22f, .29f, .32f), false);
                for (int line = 1; line < 8; line++) Box("Roller shutter seam", new Vector3(x, .34f + .74f * line, doorZ - .04f), new Vector3(12, .028f, .026f), new Color(.15f, .20f, .22f), false);
                for (int jamb = -1; jamb <= 1; jamb += 2)
                {
                    Box("Safety stripe", new Vector3(x + jamb * 6.15f, 2.05f, doorZ - .12f), new Vector3(.19f, 4.1f, .16f), new Color(.82f, .51f, .18f), false);
                    Box("Hangar glazing", new Vector3(x + jamb * 3.2f, 7.06f, doorZ - .02f), new Vector3(5.75f, .57f, .12f), new Color(.27f, .46f, .55f), false);
                }
                // Nine seams run from x - 8 to x + 8 along the roof top.
                for (int seam = -4; seam <= 4; seam++) Box("Roof standing seam", new Vector3(x + seam * 2, 8.43f, z), new Vector3(.075f, .08f, 24.5f), new Color(.45f, .5f, .51f), false);
            }
            Box("Tower", new Vector3(-24, 5, -14), new Vector3(4, 10, 4), new Color(.51f, .53f, .52f));
            Box("Tower cabin", new Vector3(-24, 10.8f, -14), new Vector3(6, 2, 6), new Color(.24f, .37f, .43f));
            Box("Tower roof fascia", new Vector3(-24, 11.95f, -14), new Vector3(6.35f, .3f, 6.35f), new Color(.71f, .73f, .71f), false);
            // Mullions sit just outside the cabin's front face at z = -17.
            for (int window = -1; window <= 1; window++) Box("Tower window mullion", new Vector3(-24 + window * 1.46f, 10.9f, -14 - 3.05f), new Vector3(.08f, 1.8f, .12f), new Color(.15f, .21f, .24f), false);
        }
        void MakeVegetation()
        {
            // A fixed seed gives the same tree layout on every build.
            System.Random random = new System.Random(1042);
            // Cheap but organic crowns: two lathe meshes shared by every tree.
            Mesh conifer = TreeCrown(true), broadleaf = TreeCrown(false); Mesh groundedTrunk = null;
            for (int i = 0; i < 150; i++)
            {
                // Trees spread over x from -600 to 600 and z from -360 to 840.
                float x = (float)(random.NextDouble() - .5) * 1200, z = (float)(random.NextDouble() - .3) * 1200;
                // Skips a clearing around the runway and gate course, where |x| < 100 and z lies
                // between -70 and 420.
                if (Mathf.Abs(x) < 100 && z > -70 && z < 420) continue;
                float height = 5 + (float)random.NextDouble() * 9, y = GroundHeight(new Vector3(x, 0, z));
                // The cylinder primitive is 2 units tall, so a y scale of 0.3 height centered 0.3
                // height above the ground puts its base exactly on the terrain.
                GameObject trunk = GameObject.CreatePrimitive(PrimitiveType.Cylinder); trunk.name = "Tree trunk"; trunk.transform.SetParent(root); trunk.transform.position = new Vector3(x, y + height * .3f, z); trunk.transform.localScale = new Vector3(.35f, height * .3f, .35f); trunk.GetComponent<Renderer>().sharedMaterial = Material(new Color(.23f, .19f, .14f));
                // Trunk bases reach below the terrain so trees on slopes stay rooted. One
                // shared trunk mesh serves all trees.
                MeshFilter filter = trunk.GetComponent<MeshFilter>(); if (groundedTrunk == null) { groundedTrunk = Object.Instantiate(filter.sharedMesh); groundedTrunk.name = "Tree trunk with buried base"; Vector3[] vertices = groundedTrunk.vertices; for (int v = 0; v < vertices.Length; v++) if (vertices[v].y < 0) vertices[v].y *= 1.6f; groundedTrunk.vertices = vertices; groundedTrunk.RecalculateBounds(); ownedAssets.Add(groundedTrunk); } filter.sharedMesh = groundedTrunk;
                // Every third tree (i = 0, 3, 6 and so on) gets the broadleaf crown and a lighter
                // green, the others the conifer crown; yaw steps by 37 degrees so that neighboring
                // crowns do not line up.
                GameObject canopy = GameObject.CreatePrimitive(PrimitiveType.Sphere); canopy.name = "Tree canopy"; canopy.transform.SetParent(root); canopy.transform.position = new Vector3(x, y + height * .72f, z); canopy.transform.localScale = new Vector3(height * .55f, height * .8f, height * .55f); canopy.GetComponent<MeshFilter>().sharedMesh = i % 3 == 0 ? broadleaf : conifer; canopy.transform.localRotation = Quaternion.Euler(0, i * 37 % 360, 0); MeshRenderer crown = canopy.GetComponent<MeshRenderer>(); crown.sharedMaterial = Material(i % 3 == 0 ? new Color(.32f, .43f, .2f) : i % 3 == 1 ? new Color(.2f, .34f, .23f) : new Color(.26f, .38f, .22f));
                staticSurfaces.Add(trunk.GetComponent<MeshRenderer>()); staticSurfaces.Add(crown);
            }
        }
        /// <summary>
        /// Builds a lathe shape from eight rings of 12 vertices, stacked evenly from y = -0.5 to
        /// 0.5. Each ring's radius comes from the profile, jittered by Perlin noise to between 82%
        /// and 100%. Adjacent rings are joined by two triangles per segment, with (s + 1) % 12
        /// closing the seam, for 7 × 12 × 2 = 168 triangles. The mesh is recorded in ownedAssets.
        /// </summary>
        Mesh TreeCrown(bool evergreen)
        {
            float[] radii = evergreen ? new[] { .12f, .49f, .29f, .39f, .2f, .28f, .06f, .006f } : new[] { .09f, .3f, .47f, .47f, .39f, .29f, .14f, .008f };
            Vector3[] vertices = new Vector3[radii.Length * 12]; List<int> triangles = new List<int>();
            for (int ring = 0; ring < radii.Length; ring++) for (int s = 0; s < 12; s++)
            {
                float angle = Mathf.PI * 2 * s / 12, radius = radii[ring] * Mathf.Lerp(.82f, 1, Mathf.PerlinNoise(s * .75f, ring * 1.3f));
                int index = ring * 12 + s; vertices[index] = new Vector3(radius * Mathf.Cos(angle), ring / (float)(radii.Length - 1) - .5f, radius * Mathf.Sin(angle));
                if (ring == radii.Length - 1) continue;
                int next = ring * 12 + (s + 1) % 12;
                triangles.AddRange(new[] { index, index + 12, next, next, index + 12, next + 12 });
            }
            Mesh mesh = new Mesh { name = evergreen ? "Conifer crown" : "Broadleaf crown", vertices = vertices, triangles = triangles.ToArray() };
            mesh.RecalculateNormals(); mesh.RecalculateBounds(); ownedAssets.Add(mesh); return mesh;
        }
        Material Emissive(string name, Color color, float glow)
        {
            // The cached color material is copied, so the glow never reaches boxes that share that
            // color; the copy is owned and released on rebuild.
            Material material = new Material(Material(color)) { name = name }; material.EnableKeyword("_EMISSION"); material.SetColor("_EmissionColor", color * glow); ownedAssets.Add(material); return material;
        }
        void MakeMountainsDecor()
        {
            // Five rocks from (260, 180) to (440, 320), each lifted 2 m above the sampled ground;
            // they are not added to staticSurfaces, so they stay outside the batch.
            for (int i = 0; i < 5; i++) { float x = 260 + i * 45, z = 180 + i * 35, y = GroundHeight(new Vector3(x, 0, z)); GameObject rock = GameObject.CreatePrimitive(PrimitiveType.Sphere); rock.name = "Rock"; rock.transform.SetParent(root); rock.transform.position = new Vector3(x, y + 2, z); rock.transform.localScale = new Vector3(8 + i, 5 + i, 10); rock.GetComponent<Renderer>().sharedMaterial = Material(new Color(.4f, .41f, .39f)); }
        }
        void MakeIndustrial()
        {
            for (int i = 0; i < 18; i++)
            {
                // Blocks alternate sides and pair up in rows. For i = 5, x = -(24 + 2 × 18) = -60,
                // z = 30 + 2 × 28 = 86 and the height is 5 + 1 × 4 = 9. Heights cycle through 5,
                // 9, 13 and 17, and each box is raised by half its height so it stands on y = 0.
                float x = (i % 2 == 0 ? 1 : -1) * (24 + i % 3 * 18), z = 30 + i / 2 * 28, h = 5 + i % 4 * 4;
                Box("Industrial block " + i, new Vector3(x, h / 2, z), new Vector3(11, h, 17), i % 2 == 0 ? new Color(.48f,.5f,.48f) : new Color(.33f,.39f,.42f));
                // Three windows sit 2 m below the roof, 0.03 m in front of the block's front face
                // at z - 8.5.
                for (int window = 0; window < 3; window++) Box("Window", new Vector3(x - 3 + window*3, h - 2, z - 8.53f), new Vector3(1.6f,1.1f,.05f), new Color(.3f,.47f,.5f), false);
            }
            // Six containers stand in a row from x = 16 to 41 at z = -18.
            for (int index = 0; index < 6; index++) Box("Container", new Vector3(16 + index*5, 1.4f, -18), new Vector3(4,2.8f,8), index % 2 == 0 ? new Color(.45f,.23f,.15f) : new Color(.22f,.36f,.4f));
        }
        void MakeGates()
        {
            // The three materials are owned copies, so PaintGateProgress can swap them on the
            // rings without touching other boxes.
            activeGate = Emissive("Next gate", new Color(.58f, .91f, .33f), .33f);
            upcomingGate = Emissive("Upcoming gate", new Color(.92f, .57f, .2f), .19f);
            completedGate = Emissive("Completed gate", new Color(.23f, .58f, .63f), .13f);
            // Gates run from z = 25 to 280 along the runway, weaving up to 8 m sideways at heights
            // of 4 to 7 m.
            Vector3[] points = { new Vector3(0,4,25), new Vector3(7,5,55), new Vector3(-8,6,90), new Vector3(4,4,125), new Vector3(-6,7,160), new Vector3(8,5,200), new Vector3(-5,4,240), new Vector3(0,4,280) };
            // Ring radius 2.6 m with a 0.1 m tube leaves a clear opening 5 m across.
            Mesh sharedTorus = Torus(2.6f, .1f, 48, 8); ownedAssets.Add(sharedTorus);
            for (int i = 0; i < points.Length; i++)
            {
                GameObject gate = new GameObject("Gate " + (i+1)); gate.transform.SetParent(root); gate.transform.position = points[i];
                // Every ring shares the same immutable mesh.
                MeshFilter filter = gate.AddComponent<MeshFilter>(); filter.sharedMesh = sharedTorus;
                MeshRenderer r = gate.AddComponent<MeshRenderer>(); r.shadowCastingMode = ShadowCastingMode.Off; gateRenderers.Add(r);
                // A mesh collider on the ring makes the tube itself solid.
                MeshCollider collider = gate.AddComponent<MeshCollider>(); collider.sharedMesh = sharedTorus;
                // The 4.5 m square trigger fits inside the 5 m opening and is only 0.3 m deep,
                // lying in the ring's XY plane, so passage runs along z. It carries the gate's
                // order index and a link back to this builder.
                GameObject volume = new GameObject("Gate passage"); volume.transform.SetParent(gate.transform, false); BoxCollider b = volume.AddComponent<BoxCollider>(); b.isTrigger = true; b.size = new Vector3(4.5f,4.5f,.3f); GateVolume g = volume.AddComponent<GateVolume>(); g.Index = i; g.Owner = this; gates.Add(g);
                // The post fills the gap from the ground to the ring's bottom at y - 2.6: for a
                // gate at y = 4 it is 1.4 m tall and centered at 0.7; Max keeps it positive for
                // low gates.
                Box("Gate support", new Vector3(points[i].x, Mathf.Max(.1f, (points[i].y - 2.6f) / 2), points[i].z), new Vector3(.1f, Mathf.Max(.2f, points[i].y - 2.6f), .1f), new Color(.5f,.54f,.54f));
            }
            // Paints the starting state: the first gate active and the rest upcoming.
            PaintGateProgress();
        }
        /// <summary>
        /// For GatesPassed = 2, rings 0 and 1 show completed, ring 2 active and the rest upcoming;
        /// once every gate is passed, all show completed.
        /// </summary>
        void PaintGateProgress()
        {
            // Passed gates, the next gate and all later gates each get their own material.
            for (int i = 0; i < gateRenderers.Count; i++) gateRenderers[i].sharedMaterial = i < GatesPassed ? completedGate : i == GatesPassed ? activeGate : upcomingGate;
        }
        /// <summary>
        /// Only the next gate in order counts: passing a gate again, skipping ahead or any index
        /// past the last gate is ignored, so each gate raises GatePassed once.
        /// </summary>
        public void RegisterGate(int index)
        {
            if (index != GatesPassed || index >= GateCount) return;
            GatesPassed++; PaintGateProgress(); GatePassed?.Invoke(GatesPassed);
        }
        /// <summary>
        /// Restarts the course without raising GatePassed.
        /// </summary>
        public void ResetGates() { GatesPassed = 0; PaintGateProgress(); }
        /// <summary>
        /// Builds a torus in the XY plane around the local origin, with major segments around the
        /// ring and minor segments around the tube. An extra row and column duplicate the seam
        /// vertices so each quad can index i + 1 and j + 1 directly; 48 by 8 gives 441 vertices and
        /// 2304 indices. The caller takes ownership of the mesh, as MakeGates does through
        /// ownedAssets.
        /// </summary>
        public static Mesh Torus(float radius, float tube, int major, int minor)
        {
            Vector3[] vertices = new Vector3[(major + 1) * (minor + 1)]; Vector3[] normals = new Vector3[vertices.Length]; int[] triangles = new int[major * minor * 6]; int t = 0;
            for (int i = 0; i <= major; i++) for (int j = 0; j <= minor; j++) { float a = i / (float)major * Mathf.PI * 2, b = j / (float)minor * Mathf.PI * 2; Vector3 n = new Vector3(Mathf.Cos(a)*Mathf.Cos(b), Mathf.Sin(a)*Mathf.Cos(b), Mathf.Sin(b)); int idx = i * (minor + 1) + j; vertices[idx] = new Vector3(Mathf.Cos(a) * radius, Mathf.Sin(a) * radius, 0) + n * tube; normals[idx] = n; if (i < major && j < minor) { int n0 = idx + minor + 1; triangles[t++] = idx; triangles[t++] = n0; triangles[t++] = idx + 1; triangles[t++] = idx + 1; triangles[t++] = n0; triangles[t++] = n0 + 1; } }
            Mesh mesh = new Mesh { name = "Gate torus", vertices = vertices, normals = normals, triangles = triangles }; mesh.RecalculateBounds(); return mesh; }
        void MakeWeather(EnvironmentConfig e)
        {
            // The sun is created fresh under root on each build, so it goes away with the old
            // environment.
            GameObject sunObject = new GameObject("Sun"); sunObject.transform.SetParent(root); Sun = sunObject.AddComponent<Light>(); Sun.type = LightType.Directional; Sun.shadows = LightShadows.Soft; Sun.shadowStrength = .72f; Sun.shadowNormalBias = .22f; sunObject.transform.rotation = Quaternion.Euler(31, 134, 0);
            bool night = e.weather == WeatherKind.Night, rainy = e.weather == WeatherKind.Rain, fog = e.weather == WeatherKind.Fog, cloudy = e.weather == WeatherKind.Cloudy;
            bool openWater = night && e.site == SiteKind.Harbor;
            // Harbor night keeps a cooler, brighter open-water palette so the sea
            // stays readable in the dark.
            Sun.intensity = openWater ? .4f : night ? .22f : rainy ? .56f : cloudy ? .92f : 1.58f;
            Sun.color = night ? new Color(.58f, .7f, 1f) : rainy ? new Color(.83f, .9f, 1f) : new Color(1, .93f, .81f);
            RenderSettings.ambientMode = AmbientMode.Trilight; RenderSettings.ambientSkyColor = openWater ? new Color(.22f,.30f,.44f) : night ? new Color(.13f,.19f,.30f) : new Color(.62f,.72f,.80f);
            RenderSettings.ambientEquatorColor = openWater ? new Color(.13f,.19f,.28f) : night ? new Color(.09f,.13f,.17f) : new Color(.51f,.55f,.53f);
            RenderSettings.ambientGroundColor = openWater ? new Color(.09f,.12f,.17f) : night ? new Color(.065f,.085f,.105f) : new Color(.3f,.29f,.24f);
            RenderSettings.fog = true; RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.fogColor = night ? new Color(.075f, .105f, .16f) : fog ? new Color(.68f, .72f, .73f) : rainy ? new Color(.52f, .59f, .65f) : new Color(.64f,.73f,.79f);
            // Fog is checked before rain, cloud and night, giving densities from 0.009 down to
            // 0.00057 in clear weather.
            RenderSettings.fogDensity = fog ? .009f : rainy ? .0036f : cloudy ? .0013f : night ? .0011f : .00057f;
            // The atmosphere is a procedural skybox material tuned to the weather.
            Shader skyShader = Shader.Find("Skybox/Procedural");
            if (skyShader != null)
            {
                Material sky = new Material(skyShader); ownedAssets.Add(sky);
                sky.SetFloat("_SunSize", night ? .018f : .028f);
                sky.SetFloat("_SunSizeConvergence", 6); sky.SetColor("_SkyTint", night ? new Color(.18f,.24f,.38f) : rainy || fog ? new Color(.53f,.58f,.64f) : new Color(.41f,.57f,.73f));
                // The sky's ground color reuses the fog color chosen above, so the lower sky
                // matches the fogged horizon.
                sky.SetColor("_GroundColor", RenderSettings.fogColor); sky.SetFloat("_AtmosphereThickness", rainy || fog ? .64f : cloudy ? 1.03f : .88f);
                sky.SetFloat("_Exposure", night ? .28f : cloudy ? 1.0f : 1.18f);
                RenderSettings.skybox = sky; RenderSettings.sun = Sun;
            }
            if (rainy)
            {
                // The emitter covers only a 35 m square and follows the camera target in
                // LateUpdate rather than covering the whole site.
                GameObject rainObject = new GameObject("Local rainfall"); rainObject.transform.SetParent(root); rain = rainObject.AddComponent<ParticleSystem>();
                // Drops start at rest and are driven by a -25 m/s velocity, so over 1.3 s they
                // fall 32.5 m, past the 20 m the emitter sits above the camera target. World
                // simulation space leaves drops where they spawned when the emitter moves.
                var main = rain.main; main.startLifetime = 1.3f; main.startSpeed = 0; main.startSize = .035f; main.startColor = new Color(.8f,.9f,1f,.6f); main.maxParticles = 4000; main.simulationSpace = ParticleSystemSimulationSpace.World;
                var emission = rain.emission; emission.rateOverTime = 1600; var shape = rain.shape; shape.shapeType = ParticleSystemShapeType.Box; shape.scale = new Vector3(35,1,35);
                var velocity = rain.velocityOverLifetime; velocity.enabled = true; velocity.y = -25;
                // Stretch rendering draws each drop as a streak along its velocity.
                ParticleSystemRenderer renderer = rainObject.GetComponent<ParticleSystemRenderer>(); renderer.renderMode = ParticleSystemRenderMode.Stretch; renderer.lengthScale = 3; renderer.velocityScale = .025f;
                Material particles = new Material(Shader.Find("Particles/Standard Unlit")); ownedAssets.Add(particles); renderer.sharedMaterial = particles;
            }
        }
        /// <summary>
        /// graphics holds the last preset given to SetGraphics and is reapplied by every Build;
        /// rain stays null unless the weather is rain.
        /// </summary>
        GraphicsPreset graphics; ParticleSystem rain;
        /// <summary>
        /// district is null on airfield sites; HasCivilDistrict, FixedUpdate and LateUpdate branch
        /// on it.
        /// </summary>
        WorldArt art; CivilDistrict district; MeshRenderer contactShadow;
        Material activeGate, upcomingGate, completedGate;
        void FixedUpdate()
        {
            // Water contact is checked only on district sites and only while the aircraft reports
            // Running.
            if (district == null || Aircraft == null || !Aircraft.Running) return;
            Vector3 p = Aircraft.Body.position;
            if (!district.IsWaterContact(p, Aircraft.Clearance, GroundHeight(p))) return;
            // The same reason text goes to End and then, when set, to the Impact callback.
            Aircraft.End("Касание воды");
            Aircraft.Impact?.Invoke("Касание воды");
        }
        void LateUpdate()
        {
            // District detail follows the camera every frame, not only on preset changes.
            if (district != null) district.UpdateDetail(CameraTarget, graphics);
            if (rain != null && CameraTarget != null) rain.transform.position = CameraTarget.position + Vector3.up * 20;
            // The contact shadow is drawn only under the Low preset, where SetGraphics turns the
            // sun's shadows off.
            if (contactShadow == null || Aircraft == null || graphics != GraphicsPreset.Low) return;
            Vector3 aircraft = Aircraft.transform.position;
            // Height above ground is clamped at 0, so an aircraft below the sampled terrain counts
            // as touching it.
            float ground = GroundHeight(aircraft), agl = Mathf.Max(0, aircraft.y - ground);
            contactShadow.enabled = agl < 5;
            if (!contactShadow.enabled) return;
            // Align the shadow quad with the terrain slope below the aircraft.
            TerrainData data = Terrain.terrainData; Vector3 local = aircraft - Terrain.transform.position; Vector3 normal = data.GetInterpolatedNormal(local.x / data.size.x, local.z / data.size.z);
            contactShadow.transform.SetPositionAndRotation(new Vector3(aircraft.x, ground + .04f, aircraft.z), Quaternion.FromToRotation(Vector3.up, normal));
            // The size grows with height: 1.45 frame diameters plus 0.22 per meter above ground.
            float size = Aircraft.Config.frameDiameterM * 1.45f + agl * .22f; contactShadow.transform.localScale = new Vector3(size,1,size);
            // Opacity fades linearly from 0.52 on the ground to 0 at 5 m; at 2 m it is 0.52 × 0.6
            // ≈ 0.31. This writes the shared material's color, so every renderer using that
            // material changes too.
            contactShadow.sharedMaterial.color = new Color(1,1,1, .52f * Mathf.Clamp01(1 - agl / 5));
        }
    }
}
