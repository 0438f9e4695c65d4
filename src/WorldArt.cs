/*
 * Generates the airfield's textures, materials and meshes at run time and places every generated
 * object under one root transform. Texture fills a pixel grid from a per-pixel callback, Noise
 * gives that callback seamless tiling noise, and Surface layers three noise scales between two
 * colours. MeshObject turns raw arrays into a parented renderer with recalculated normals; Quad
 * and the Stroke helper inside AirfieldMarkings build on it. Every texture, material, mesh and
 * terrain layer goes through Own, so the caller's asset list ends up holding all of them. Verge
 * fills a private list that SetGraphics later toggles, and BatchOpaqueSurfaces can merge the plain
 * single-material meshes afterwards.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace CalroNia
{
    // Procedural textures and meshes for the world. Every mesh here has UVs
    // for its own surface finish and vertex normals for smooth lighting.
    internal sealed class WorldArt
    {
        /// <summary>
        /// Parent for every object created here; children are attached with worldPositionStays
        /// false, so their coordinates are relative to this transform.
        /// </summary>
        private readonly Transform root;
        /// <summary>
        /// Caller-supplied list, kept by reference, that receives each generated asset through Own.
        /// </summary>
        private readonly List<UnityEngine.Object> assets;
        /// <summary>
        /// Renderers built by Verge; SetGraphics acts only on these, so calling it before Verge
        /// changes nothing.
        /// </summary>
        private readonly List<MeshRenderer> verge = new List<MeshRenderer>();

        public WorldArt(Transform root, List<UnityEngine.Object> assets)
        {
            this.root = root;
            this.assets = assets;
        }

        /// <summary>
        /// Records the asset in the shared list and hands back the same instance, so creation and
        /// registration fit in one expression.
        /// </summary>
        private T Own<T>(T asset) where T : UnityEngine.Object
        {
            assets.Add(asset);
            return asset;
        }

        public void SetGraphics(GraphicsPreset preset)
        {
            // Only the Low preset hides the roadside grass; every other preset turns it back
            // on.
            foreach (MeshRenderer renderer in verge)
                renderer.enabled = preset != GraphicsPreset.Low;
        }

        // Merges enabled, readable single-submesh renderers that share a 160 m
        // cell, material and shadow mode, keeping every material and shadow
        // setting intact. The original renderers are disabled afterwards.
        public void BatchOpaqueSurfaces(IEnumerable<MeshRenderer> renderers)
        {
            // The key combines a 160 m grid cell with material and shadow mode, so only renderers
            // that can share one draw state and sit near each other are merged.
            var groups = new Dictionary<(int x, int z, Material material, ShadowCastingMode mode), List<MeshRenderer>>();
            foreach (MeshRenderer renderer in renderers)
            {
                Mesh mesh = renderer.GetComponent<MeshFilter>().sharedMesh;
                // Disabled renderers, meshes without a CPU copy and multi-submesh meshes such as
                // the two-material verge grass are left untouched.
                if (!renderer.enabled || !mesh.isReadable || mesh.subMeshCount != 1) continue;
                Vector3 point = renderer.bounds.center;
                // FloorToInt puts negative positions in the correct cell: a centre at x = 170, z =
                // -5 maps to cell (1, -1).
                var key = (Mathf.FloorToInt(point.x / 160f), Mathf.FloorToInt(point.z / 160f),
                    renderer.sharedMaterial, renderer.shadowCastingMode);
                if (!groups.TryGetValue(key, out List<MeshRenderer> list))
                    groups.Add(key, list = new List<MeshRenderer>());
                list.Add(renderer);
            }

            foreach (KeyValuePair<(int x, int z, Material material, ShadowCastingMode mode), List<MeshRenderer>> pair in groups)
            {
                List<MeshRenderer> members = pair.Value;
                // A single renderer gains nothing from merging, so lone groups keep their original
                // objects.
                if (members.Count < 2) continue;
                int vertices = 0;
                foreach (MeshRenderer renderer in members)
                    vertices += renderer.GetComponent<MeshFilter>().sharedMesh.vertexCount;
                // Groups of more than 65535 vertices need 32-bit indices; they are skipped on
                // hardware that lacks them instead of being merged incorrectly.
                if (vertices > 65535 && !SystemInfo.supports32bitsIndexBuffer) continue;

                (int x, int z, Material material, ShadowCastingMode mode) key = pair.Key;
                var combined = new GameObject("Scenery batch");
                combined.transform.SetParent(root, false);
                // The batch sits at its cell's corner, so cell (1, -1) becomes (160, 0, -160).
                combined.transform.position = new Vector3(key.x * 160f, 0f, key.z * 160f);
                var instances = new CombineInstance[members.Count];
                for (int index = 0; index < members.Count; index++)
                {
                    MeshRenderer renderer = members[index];
                    instances[index] = new CombineInstance
                    {
                        mesh = renderer.GetComponent<MeshFilter>().sharedMesh,
                        transform = combined.transform.worldToLocalMatrix * renderer.localToWorldMatrix
                    };
                }
                Mesh owned = Own(new Mesh { name = "Combined scenery" });
                if (vertices > 65535) owned.indexFormat = IndexFormat.UInt32;
                // Merging into one submesh and applying the transforms is why only single-submesh,
                // single-material members are accepted.
                owned.CombineMeshes(instances, true, true);
                // Discarding the CPU copy makes the merged mesh unreadable, so a later call skips
                // it instead of merging it again.
                owned.UploadMeshData(true);
                combined.AddComponent<MeshFilter>().sharedMesh = owned;
                var combinedRenderer = combined.AddComponent<MeshRenderer>();
                combinedRenderer.sharedMaterial = key.material;
                combinedRenderer.shadowCastingMode = key.mode;
                // Members are only disabled, not destroyed, so their objects and meshes stay in
                // the scene.
                foreach (MeshRenderer renderer in members) renderer.enabled = false;
            }
        }

        // Smooth periodic texture coordinates prevent noise cells from becoming
        // visible edges when the same procedural surface tiles at a larger scale.
        private static float Noise(float x, float y, int frequency, float seed)
        {
            float fx = x * frequency;
            float fy = y * frequency;
            // The blend weights use the raw 0..1 coordinate, not the scaled one, so the sample and
            // its copy shifted by one full period meet at the edges.
            float tx = Mathf.SmoothStep(0f, 1f, x);
            float ty = Mathf.SmoothStep(0f, 1f, y);
            // Worked at x = 0: the weight is 0 and a = Perlin(seed, fy). At x = 1, fx = frequency,
            // so the shifted sample is again Perlin(seed, fy) and the tile edges match.
            float a = Mathf.Lerp(Mathf.PerlinNoise(fx + seed, fy),
                Mathf.PerlinNoise(fx - frequency + seed, fy), tx);
            float b = Mathf.Lerp(Mathf.PerlinNoise(fx + seed, fy - frequency),
                Mathf.PerlinNoise(fx - frequency + seed, fy - frequency), tx);
            // The same wrap is applied along y, so the result repeats with period 1 on both axes
            // at any integer frequency.
            return Mathf.Lerp(a, b, ty);
        }

        private Texture2D Texture(string name, int size, Func<float, float, Color> pixel)
        {
            // The texture is created with mipmaps, and trilinear filtering with anisotropy 8
            // softens distant, steeply viewed tiling.
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, true);
            texture.name = name;
            texture.anisoLevel = 8;
            texture.filterMode = FilterMode.Trilinear;
            texture.wrapMode = TextureWrapMode.Repeat;
            Texture2D owned = Own(texture);
            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    pixels[y * size + x] = pixel((x + 0.5f) / size, (y + 0.5f) / size);
            owned.SetPixels32(pixels);
            // Builds the mipmaps and frees the CPU copy, so pixels cannot be changed afterwards;
            // sampler settings such as wrapMode still can.
            owned.Apply(true, true);
            return owned;
        }

        private Texture2D Surface(string name, Color dark, Color light, int seed, float grains, float alpha = 1f)
        {
            return Texture(name, 256, (x, y) =>
            {
                // Three octaves at frequencies 5, 37 and 121, each with a shifted seed, so the
                // layers do not line up.
                float broad = Noise(x, y, 5, seed);
                float detail = Noise(x, y, 37, seed + 11f);
                float crumb = Noise(x, y, 121, seed + 23f);
                // Each octave moves the value away from 0.5 by its own weight. With broad 0.7,
                // detail 0.4, crumb 0.5 and grains 0.5 the result is 0.5 + 0.124 - 0.048 + 0 =
                // 0.576.
                float value = Mathf.Clamp01(0.5f + (broad - 0.5f) * 0.62f + (detail - 0.5f) * 0.48f
                    + (crumb - 0.5f) * grains);
                Color color = Color.Lerp(dark, light, value);
                // Alpha is the same for every pixel and does not depend on the noise.
                color.a = alpha;
                return color;
            });
        }

        private Material Standard(string name, Color color, Texture2D albedo = null, float gloss = 0.13f)
        {
            // Uses the built-in Standard shader, whose _Glossiness property sets smoothness.
            var material = new Material(Shader.Find("Standard"));
            material.name = name;
            material.color = color;
            Material owned = Own(material);
            owned.SetFloat("_Glossiness", gloss);
            if (albedo != null) owned.mainTexture = albedo;
            return owned;
        }

        private MeshRenderer MeshObject(string name, Vector3[] vertices, Vector2[] uv, int[] indices, Material material,
            bool shadows)
        {
            Mesh owned = Own(new Mesh { name = name });
            // Vertices must be assigned before the triangles that index them.
            owned.vertices = vertices;
            owned.uv = uv;
            owned.triangles = indices;
            // Normals are averaged from the triangles, so vertices shared by triangles give smooth
            // shading; callers may overwrite them afterwards, as Verge does.
            owned.RecalculateNormals();
            owned.RecalculateBounds();

            var go = new GameObject(name);
            go.transform.SetParent(root, false);
            go.AddComponent<MeshFilter>().sharedMesh = owned;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            return renderer;
        }

        /// <summary>
        /// Loads four noise textures as terrain layers and writes a matching alphamap whose
        /// channels always sum to 1 at each sample.
        /// </summary>
        public void PaintTerrain(TerrainData data, SiteKind site)
        {
            bool mountain = site == SiteKind.Mountain;
            bool industrial = site == SiteKind.Industrial;
            bool civil = CivilDistrict.Supports(site);
            Color meadowA = mountain ? new Color(0.17f, 0.27f, 0.22f, 1f)
                : industrial ? new Color(0.28f, 0.32f, 0.22f, 1f) : new Color(0.24f, 0.32f, 0.17f, 1f);
            Color meadowB = mountain ? new Color(0.43f, 0.52f, 0.36f, 1f)
                : industrial ? new Color(0.49f, 0.50f, 0.34f, 1f) : new Color(0.51f, 0.56f, 0.32f, 1f);
            Texture2D meadow = Surface("Meadow • close detail", meadowA, meadowB, 15, 0.50f, 0.06f);
            Texture2D grass = Surface("Dry grass and moss", new Color(0.31f, 0.31f, 0.19f, 1f),
                new Color(0.54f, 0.51f, 0.32f, 1f), 26, 0.64f, 0.06f);
            Texture2D rock = Surface("Stone and exposed soil", new Color(0.28f, 0.30f, 0.31f, 1f),
                new Color(0.63f, 0.60f, 0.53f, 1f), 43, 0.70f, 0.06f);
            Texture2D gravel = Surface("Gravel shoulder", new Color(0.38f, 0.36f, 0.31f, 1f),
                new Color(0.72f, 0.68f, 0.58f, 1f), 61, 1.10f, 0.06f);

            // The layer order sets the alphamap channel: 0 meadow, 1 grass, 2 rock, 3 gravel.
            data.terrainLayers = new[]
            {
                Layer(meadow, 7f), Layer(grass, 12f), Layer(rock, 18f), Layer(gravel, 3f)
            };

            int res = data.alphamapResolution;
            var map = new float[res, res, 4];
            for (int z = 0; z < res; z++)
            {
                for (int x = 0; x < res; x++)
                {
                    // Dividing by res - 1 makes the first and last samples land exactly on the
                    // terrain's edges.
                    float u = x / (float)(res - 1);
                    float v = z / (float)(res - 1);
                    // Positions are measured from the terrain's centre, so the runway band is
                    // centred on x = 0.
                    float worldX = (u - 0.5f) * data.size.x;
                    float worldZ = (v - 0.5f) * data.size.z;
                    // GetSteepness returns degrees; 13° gives 0 and 39° gives 1. At 26°, steep =
                    // 0.5 and rock = 0.25 × 0.72 = 0.18 on non-mountain sites.
                    float steep = Mathf.InverseLerp(13f, 39f, data.GetSteepness(u, v));
                    float rockWeight = steep * steep * (mountain ? 0.93f : 0.72f);
                    float colorNoise = 0.72f * Mathf.PerlinNoise(u * 21f + 2.3f, v * 21f)
                        + 0.28f * Mathf.PerlinNoise(u * 90f, v * 90f + 7.2f);
                    // Industrial sites use a higher ceiling, which raises the dry-grass share.
                    float grassWeight = Mathf.SmoothStep(0.07f, industrial ? 0.89f : 0.68f,
                        Mathf.InverseLerp(0.36f, 0.72f, colorNoise));
                    // Weight 1 within 9 m of the centreline, fading to 0 by 27 m.
                    float runway = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(9f, 27f, Mathf.Abs(worldX)));
                    // Rises over z = -62..-36 and falls over z = 281..306, limiting grading to the
                    // airfield's length.
                    float apron = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-62f, -36f, worldZ))
                        * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(281f, 306f, worldZ)));
                    // Civil sites get no graded gravel from the runway band; elsewhere it peaks at
                    // 0.9, so some natural cover always remains.
                    float graded = civil ? 0f : runway * apron * 0.90f;
                    if (industrial)
                    {
                        float taxiway = 1f - Mathf.SmoothStep(0f, 1f,
                            Mathf.InverseLerp(42f, 138f, Mathf.Abs(worldX)));
                        // The wider industrial band reaches 138 m and is broken up by colorNoise;
                        // Max keeps the stronger of the two gravel masks.
                        graded = Mathf.Max(graded, taxiway * apron * colorNoise);
                    }
                    // Graded ground replaces both natural and rock cover, so the four weights add
                    // up to (1 - graded) + graded = 1.
                    float natural = (1f - rockWeight) * (1f - graded);
                    // The map is indexed [z, x] because SetAlphamaps expects rows first.
                    map[z, x, 0] = natural * (1f - grassWeight);
                    map[z, x, 1] = natural * grassWeight;
                    map[z, x, 2] = rockWeight * (1f - graded);
                    map[z, x, 3] = graded;
                }
            }
            data.SetAlphamaps(0, 0, map);
        }

        private TerrainLayer Layer(Texture2D texture, float meters)
        {
            return Own(new TerrainLayer
            {
                diffuseTexture = texture,
                tileSize = Vector2.one * meters,
                smoothness = 0.07f
            });
        }

        public void Runway(bool wet)
        {
            Texture2D asphalt = Surface("Bitumen aggregate", new Color(0.13f, 0.15f, 0.16f, 1f),
                new Color(0.39f, 0.40f, 0.41f, 1f), 80, 1.35f);
            Material material = Standard("Runway asphalt",
                wet ? new Color(0.69f, 0.73f, 0.78f, 1f) : Color.white, asphalt, wet ? 0.51f : 0.14f);
            // One texture repeat every 3 m on the 20 × 330 m strip.
            material.mainTextureScale = new Vector2(20f / 3f, 330f / 3f);
            // Centred at z = 120, the strip runs from z = -45 to 285.
            Quad("Textured asphalt", new Vector3(0f, 0.018f, 120f), 20f, 330f, material);

            Texture2D gravel = Surface("Compacted shoulder", new Color(0.24f, 0.25f, 0.23f, 1f),
                new Color(0.57f, 0.54f, 0.45f, 1f), 94, 0.90f);
            Material shoulder = Standard("Runway shoulders", Color.white, gravel, 0.13f);
            shoulder.mainTextureScale = new Vector2(1f, 110f);
            // Shoulders cover x = 10..11.5 on each side, just outside the asphalt, and sit 8 mm
            // lower, so each overlapping strip has its own height.
            Quad("West shoulder", new Vector3(-10.75f, 0.010f, 120f), 1.5f, 330f, shoulder);
            Quad("East shoulder", new Vector3(10.75f, 0.010f, 120f), 1.5f, 330f, shoulder);

            Texture2D rubber = Texture("Rubber streaks", 128, (x, y) =>
            {
                // Zero at every edge and peaking mid-texture, giving each track a soft border.
                float tireCenter = Mathf.Sin(y * Mathf.PI) * Mathf.Pow(Mathf.Sin(x * Mathf.PI), 1.2f);
                float grainy = Mathf.Pow(Noise(x, y * 0.18f, 37, 82f), 1.3f);
                return new Color(0.075f, 0.085f, 0.088f, tireCenter * grainy * 0.68f);
            });
            // Clamping stops the faded edges from wrapping onto the opposite side.
            rubber.wrapMode = TextureWrapMode.Clamp;
            Material wear = Transparent("Tire wear", rubber, Color.white);
            for (int side = -1; side <= 1; side += 2)
                for (int lane = -1; lane <= 1; lane += 2)
                    Quad("Rubber tracks", new Vector3(lane * 2.2f, 0.021f, side > 0 ? 251f : -21f), 0.92f, 29f, wear);
        }

        // Runway numerals, distance bars and a hold-short line are written as
        // world-space geometry rather than baked into the paved texture. The
        // numbers at the far threshold are turned toward the arriving pilot.
        public void AirfieldMarkings(SiteKind site)
        {
            Material apron = Standard("Service apron", new Color(0.34f, 0.36f, 0.37f, 1f),
                Surface("Apron concrete", new Color(0.44f, 0.45f, 0.44f, 1f),
                    new Color(0.74f, 0.74f, 0.70f, 1f), 72, 0.62f));
            apron.mainTextureScale = new Vector2(6f, 8f);
            // The apron spans x = -37.3..-11.5 and z = 30.5..55.5.
            Quad("Hangar apron", new Vector3(-24.4f, 0.012f, 43f), 25.8f, 25f, apron);

            var vertices = new List<Vector3>();
            var indices = new List<int>();
            // Corners of a digit cell 1.04 m wide and 2.3 m tall, centred on the digit position.
            var dots = new Vector2[]
            {
                new Vector2(-0.52f, 1.15f), new Vector2(0.52f, 1.15f),
                new Vector2(-0.52f, 0f), new Vector2(0.52f, 0f),
                new Vector2(-0.52f, -1.15f), new Vector2(0.52f, -1.15f)
            };
            // Each pair joins two dots; bit i of a digit mask selects pair i.
            var strokes = new[]
            {
                (0, 1), (1, 3), (3, 5), (4, 5), (2, 4), (0, 2), (2, 3)
            };
            // Builds one flat quad along a segment. Example: (0,0) to (2,0) at width 0.2 gives
            // offset (0, 0.1) and corners y = ±0.1 along the segment.
            void Stroke(Vector2 start, Vector2 end, float width, float height)
            {
                // The direction is scaled to half the width, then rotated 90° on the next line to
                // give the sideways offset.
                Vector2 along = (end - start).normalized * (width * 0.5f);
                Vector2 offset = new Vector2(-along.y, along.x);
                int first = vertices.Count;
                vertices.Add(new Vector3(start.x - offset.x, height, start.y - offset.y));
                vertices.Add(new Vector3(end.x - offset.x, height, end.y - offset.y));
                vertices.Add(new Vector3(end.x + offset.x, height, end.y + offset.y));
                vertices.Add(new Vector3(start.x + offset.x, height, start.y + offset.y));
                // The same winding as Quad, so the marking faces up.
                indices.AddRange(new[] { first, first + 2, first + 1, first, first + 3, first + 2 });
            }
            void Digit(int segments, float x, float z, int direction)
            {
                for (int i = 0; i < strokes.Length; i++)
                {
                    if ((segments & (1 << i)) == 0) continue;
                    (int a, int b) = strokes[i];
                    Vector2 center = new Vector2(x, z);
                    // Direction -1 mirrors the dot offsets through the digit's centre, turning the
                    // glyph by 180°.
                    Stroke(center + dots[a] * direction, center + dots[b] * direction,
                        0.18f, 0.031f);
                }
            }
            // The two masks at z = -29 are upright; the two at z = 269 are turned.
            Digit(0b1001111, -1.05f, -29f, 1);
            Digit(0b1111101, 1.05f, -29f, 1);
            Digit(0b0000110, 1.05f, 269f, -1);
            Digit(0b1111111, -1.05f, 269f, -1);

            for (int side = -1; side <= 1; side += 2)
            {
                for (int count = 1; count <= 3; count++)
                {
                    // Groups of 1, 2 and 3 bars start at z = 69, 134 and 199; bars within a group
                    // are 0.48 m apart.
                    float start = count * 65f + 4f;
                    for (int bar = 0; bar < count; bar++)
                    {
                        Vector2 center = new Vector2(side * 8.95f, start + bar * 0.48f);
                        // Each bar runs 1.65 m inward from x = ±8.95, ending at ±7.3.
                        Stroke(center, center + new Vector2(-side * 1.65f, 0f), 0.20f, 0.031f);
                    }
                }
            }
            // The UVs are all zero because the paint material has no texture; ToArray copies the
            // data, so the lists can be reused below.
            MeshObject("Runway bearings and distance ticks", vertices.ToArray(), new Vector2[vertices.Count],
                indices.ToArray(), Standard("Pavement marking", new Color(0.90f, 0.89f, 0.80f, 1f)), false);

            vertices.Clear();
            indices.Clear();
            var holdShort = new[]
            {
                new Vector2(-9.4f, 53f), new Vector2(-14f, 53f), new Vector2(-19f, 50f),
                new Vector2(-23f, 45f), new Vector2(-32f, 45f)
            };
            // Each polyline leg is its own stroke, so the corners overlap instead of being joined.
            for (int segment = 1; segment < holdShort.Length; segment++)
                Stroke(holdShort[segment - 1], holdShort[segment], 0.20f, 0.032f);
            for (int side = -1; side <= 1; side += 2)
            {
                Vector2 center = new Vector2(-27f, 45f);
                // Two short strokes leaving one point at ±0.8 m in z form a chevron.
                Stroke(center, center + new Vector2(1.7f, side * 0.8f), 0.22f, 0.032f);
            }
            if (site == SiteKind.Industrial)
            {
                for (int j = 0; j < 10; j++)
                {
                    // Ten slanted dashes, 0.65 m apart, starting at x = -18, added only on
                    // industrial sites.
                    Vector2 center = new Vector2(-18f + j * 0.65f, 33f);
                    Stroke(center, center + new Vector2(0.55f, 1.35f), 0.22f, 0.032f);
                }
            }
            MeshObject("Taxiway and apron guidance", vertices.ToArray(), new Vector2[vertices.Count],
                indices.ToArray(), Standard("Taxi guidance paint", new Color(0.89f, 0.62f, 0.19f, 1f)), false);
        }

        private void Quad(string name, Vector3 center, float width, float length, Material material)
        {
            float x = width * 0.5f, z = length * 0.5f;
            MeshObject(name,
                new[] { center + new Vector3(-x, 0, -z), center + new Vector3(-x, 0, z),
                        center + new Vector3(x, 0, z), center + new Vector3(x, 0, -z) },
                new[] { Vector2.zero, Vector2.up, Vector2.one, Vector2.right },
                new[] { 0, 1, 2, 0, 2, 3 }, material, false);
        }

        private Material Transparent(string name, Texture2D texture, Color color)
        {
            // UI/Default blends by texture alpha times tint, which the wear, shadow and cloud
            // textures rely on.
            var material = new Material(Shader.Find("UI/Default"));
            material.name = name;
            material.mainTexture = texture;
            material.color = color;
            return Own(material);
        }

        public MeshRenderer GroundShadow()
        {
            Texture2D shadow = Texture("Soft aircraft shadow", 32, (x, y) =>
            {
                // The radius is 0 at the centre and 1 at the edge midpoints, so the corners fall
                // beyond 1.
                float radius = new Vector2(x - 0.5f, y - 0.5f).magnitude * 2f;
                // Fully opaque within radius 0.16, fading to zero by 1; the corners therefore stay
                // clear.
                float alpha = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.16f, 1f, radius));
                return new Color(0.014f, 0.021f, 0.029f, alpha);
            });
            shadow.wrapMode = TextureWrapMode.Clamp;
            Material material = Transparent("Aircraft ground shadow", shadow, Color.white);
            // A 1 m quad centred on the origin, returned so the caller can place and scale it.
            return MeshObject("Aircraft ground shadow", new[] {
                new Vector3(-.5f, 0, -.5f), new Vector3(-.5f, 0, .5f),
                new Vector3(.5f, 0, .5f), new Vector3(.5f, 0, -.5f)
            }, new[] { Vector2.zero, Vector2.up, Vector2.one, Vector2.right },
                new[] { 0, 1, 2, 0, 2, 3 }, material, false);
        }

        public void Clouds(WeatherKind weather)
        {
            bool storm = weather == WeatherKind.Rain;
            bool cloudy = weather == WeatherKind.Cloudy;
            bool night = weather == WeatherKind.Night;
            // Rain has the lowest threshold, so it has the most cover.
            float coverage = storm ? 0.38f : cloudy ? 0.47f : night ? 0.58f : 0.56f;
            float strength = storm ? 0.94f : cloudy ? 0.78f : night ? 0.36f : 0.76f;
            Texture2D clouds = Texture("Clouds • shaped layer", 512, (x, y) =>
            {
                float billow = Noise(x, y, 11, 7.7f);
                float value = 0.72f * billow + 0.20f * Noise(x, y, 26, 15.2f)
                    + 0.08f * Noise(x, y, 63, 48.6f);
                // Alpha rises from coverage to coverage + 0.12. Example for clear weather: value
                // 0.62 gives 0.5, then 0.76 × 0.5 = 0.38.
                float alpha = strength * Mathf.SmoothStep(0f, 1f,
                    Mathf.InverseLerp(coverage, coverage + 0.12f, value));
                Color shadowed = night ? new Color(0.12f, 0.16f, 0.24f, 1f)
                    : storm ? new Color(0.54f, 0.60f, 0.67f, 1f) : new Color(0.72f, 0.78f, 0.84f, 1f);
                // The colour shifts toward the shadowed tone up to coverage + 0.21, so the densest
                // cloud looks darker underneath.
                Color bright = Color.Lerp(night ? new Color(0.37f, 0.42f, 0.55f, 1f)
                    : storm ? new Color(0.82f, 0.85f, 0.89f, 1f) : new Color(0.99f, 0.97f, 0.93f, 1f),
                    shadowed, Mathf.InverseLerp(coverage, coverage + 0.21f, value));
                return new Color(bright.r, bright.g, bright.b, alpha);
            });
            Material material = Transparent("High atmosphere", clouds, Color.white);

            var vertices = new List<Vector3>();
            var uv = new List<Vector2>();
            var indices = new List<int>();
            const int divisions = 18;
            for (int z = 0; z <= divisions; z++)
            {
                for (int x = 0; x <= divisions; x++)
                {
                    Vector2 grid = new Vector2(x, z) / divisions;
                    // A 19 × 19 vertex grid covering ±3000 m.
                    Vector2 plan = (grid * 2f - Vector2.one) * 3000f;
                    // A dome drop of 128 m per 3000² m² from the centre: the centre sits at 510 m
                    // (340 in rain), edge midpoints 128 m lower and corners 256 m lower.
                    float height = (storm ? 340f : 510f) - plan.sqrMagnitude / 9000000f * 128f;
                    vertices.Add(new Vector3(plan.x, height, plan.y));
                    // Scaling by 1.15 makes the seamless texture repeat a little more than once
                    // across the deck.
                    uv.Add(grid * 1.15f + new Vector2(0.11f, 0.37f));
                    if (x < divisions && z < divisions)
                    {
                        int a = z * (divisions + 1) + x;
                        int b = a + divisions + 1;
                        // Viewed from above these triangles wind anticlockwise, so their front
                        // faces point down toward the ground.
                        indices.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
                    }
                }
            }
            MeshObject("Atmosphere cloud deck", vertices.ToArray(), uv.ToArray(), indices.ToArray(), material, false);
        }

        public void Verge(Func<Vector3, float> groundHeight)
        {
            Material grass = Standard("Tall verge grass", new Color(0.43f, 0.48f, 0.24f, 1f));
            Material seedHeads = Standard("Verge seed heads", new Color(0.63f, 0.58f, 0.37f, 1f));
            // A fixed seed repeats the same grass layout every run.
            var random = new System.Random(4186);
            for (int side = -1; side <= 1; side += 2)
            {
                var vertices = new List<Vector3>();
                var uv = new List<Vector2>();
                var bladeIndices = new List<int>();
                var headIndices = new List<int>();
                for (int i = 0; i < 560; i++)
                {
                    // Tufts fill z = -49..301 and |x| = 12.9..33.9, beside the runway's paved
                    // edge.
                    float z = -49f + (float)random.NextDouble() * 350f;
                    float x = side * (12.9f + (float)random.NextDouble() * 21f);
                    Vector3 foot = new Vector3(x, 0f, z);
                    // Each foot is sunk 1.5 cm so blade bases do not hover on uneven ground.
                    foot.y = groundHeight(foot) - 0.015f;
                    // About 35% of tufts go to the seed-head submesh; all five blades of a tuft
                    // share one submesh.
                    var target = random.NextDouble() > 0.65 ? headIndices : bladeIndices;
                    for (int segment = 0; segment < 5; segment++)
                    {
                        float angle = (float)random.NextDouble() * Mathf.PI * 2f;
                        float height = 0.12f + (float)random.NextDouble() * 0.36f;
                        Vector3 lean = new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle));
                        float width = 0.007f + (float)random.NextDouble() * 0.015f;
                        Vector3 center = foot + lean * ((float)random.NextDouble() * 0.18f);
                        // Perpendicular to the lean, so the base spans twice the random width.
                        Vector3 side2 = new Vector3(lean.z, 0, -lean.x) * width;
                        int first = vertices.Count;
                        vertices.Add(center - side2);
                        vertices.Add(center + side2);
                        // A bent blade of four vertices: two at the base, one mid-height leaning
                        // slightly, and one tip leaning further.
                        vertices.Add(center + Vector3.up * height * 0.55f + lean * height * 0.17f);
                        vertices.Add(center + Vector3.up * height + lean * height * 0.55f);
                        uv.AddRange(new[] { Vector2.zero, Vector2.right, Vector2.one * 0.55f, Vector2.up });
                        // Each triangle is listed in both windings, so the blades are visible from
                        // either side.
                        target.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3,
                            first + 2, first + 1, first, first + 3, first + 2, first });
                    }
                }
                MeshRenderer renderer = MeshObject("Grass along the taxiway", vertices.ToArray(), uv.ToArray(),
                    bladeIndices.ToArray(), grass, false);
                verge.Add(renderer);
                Mesh shared = renderer.GetComponent<MeshFilter>().sharedMesh;
                // Blade triangles were set as submesh 0 by MeshObject; seed heads are added as
                // submesh 1, matching the two-material array.
                shared.subMeshCount = 2;
                shared.SetTriangles(headIndices, 1);
                renderer.sharedMaterials = new[] { grass, seedHeads };
                // Opposite faces share vertices, so the recalculated normals cancel; upward
                // normals light the grass like the ground.
                var normals = new Vector3[vertices.Count];
                for (int index = 0; index < normals.Length; index++) normals[index] = Vector3.up;
                shared.normals = normals;
            }
        }

        // Distant massifs live in a separate seamless skirt beyond the terrain.
        // The Mountain site gets higher ridges than the other sites.
        public void MountainHorizon(SiteKind site)
        {
            // Ring 0 and ring 3 sit below ground and rings 1 and 2 carry the ridge, so the band
            // rises and falls back and leaves no open edge.
            float[] radii = { 1240f, 1600f, 2020f, 2520f };
            bool mountain = site == SiteKind.Mountain;
            var vertices = new Vector3[144 * radii.Length];
            var uv = new Vector2[vertices.Length];
            for (int slice = 0; slice < 144; slice++)
            {
                // 144 slices, 2.5° apart. The noise is sampled on the unit circle, so its values
                // at the first and last slices join smoothly.
                float azimuth = Mathf.PI * 2f * slice / 144f;
                Vector2 direction = new Vector2(Mathf.Sin(azimuth), Mathf.Cos(azimuth));
                float broad = Mathf.PerlinNoise(direction.x * 3.2f + 17f, direction.y * 3.2f + 4f);
                float serrated = Mathf.PerlinNoise(direction.x * 16f + 8f, direction.y * 16f + 7f);
                // ridgeline peaks near 0.8 + 0.27 = 1.07, so Mountain ridges reach about 674 m and
                // others about 385 m.
                float ridgeline = Mathf.Pow(broad, 1.35f) * 0.80f + serrated * 0.27f;
                for (int ring = 0; ring < radii.Length; ring++)
                {
                    // Shifts each slice's rings by up to ±85 m.
                    float radius = radii[ring] + (serrated - 0.5f) * 170f;
                    float height = ring switch
                    {
                        0 => -28f,
                        1 => (mountain ? 630f : 360f) * ridgeline,
                        2 => (mountain ? 510f : 280f) * (0.75f * broad + 0.25f * serrated),
                        _ => -20f
                    };
                    int index = slice * radii.Length + ring;
                    vertices[index] = new Vector3(direction.x * radius, height, direction.y * radius);
                    // u runs up to the far side and back, so the last slice joins slice 0 without a jump.
                    uv[index] = new Vector2(Mathf.Min(slice, 144 - slice) * 0.12f, ring * 2f);
                }
            }
            var indices = new List<int>();
            for (int slice = 0; slice < 144; slice++)
            {
                for (int ring = 0; ring + 1 < radii.Length; ring++)
                {
                    int a = slice * radii.Length + ring;
                    // The modulo links the last slice back to slice 0, closing the ring without a
                    // seam.
                    int b = ((slice + 1) % 144) * radii.Length + ring;
                    indices.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
                }
            }
            Texture2D rock = Surface("Distant rock", new Color(0.24f, 0.31f, 0.38f, 1f),
                new Color(0.50f, 0.54f, 0.56f, 1f), 29, 0.58f);
            MeshRenderer renderer = MeshObject("Ridges beyond the flight area", vertices, uv, indices.ToArray(),
                Standard("Distant slate", Color.white, rock), false);
            // The horizon receives no shadows from nearer objects.
            renderer.receiveShadows = false;
        }
    }
}
