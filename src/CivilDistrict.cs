/*
 * Builds a district as a grid of 60 m cells and adds outskirts around it. Build walks six columns
 * by six rows, or five rows for a harbour, whose last row becomes a quay. Each cell fills a Sector
 * with four mesh buckets: surface, buildings, detail and collision. Roads are then laid over the
 * cell, and Bake turns each non-empty bucket into a child renderer that uses the shared atlas
 * material, with a MeshCollider built from the collision bucket. Seeded copses, curved exit roads
 * draped over a supplied height function and harbour water come last. Detail renderers recorded
 * during baking are later shown or hidden by UpdateDetail.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CalroNia
{
    // Generates the civic site terrains from one shared module grid and
    // one atlas-backed material. Meshes are grouped by 60 x 60 m chunks.
    sealed class CivilDistrict
    {
        /// <summary>
        /// Bake puts every cell and copse parent object on this layer, and their MeshColliders sit
        /// on those objects. Exit roads and water are added by AddRenderer directly under root and
        /// are not given this layer.
        /// </summary>
        public const int ObstacleLayer = 26;
        /// <summary>
        /// Cell centres are at x = -150 + 60c and z = -30 + 60r, so the road grid lies on the cell
        /// edges at ±30 m local, for example world x = -180, -120, ..., 180.
        /// </summary>
        const float CellSize = 60f;
        /// <summary>
        /// Half of this, 7.7 m, is also the offset of every exit departure from the outer edge line
        /// of the grid, such as z = -60 - 7.7 = -67.7.
        /// </summary>
        const float RoadWidth = 15.4f;
        /// <summary>
        /// Water tiles are 30 m squares with centres from z 261 to 831 and x -360 to 360, so their
        /// outer edges are exactly z 246 to 846 and |x| &lt;= 375, matching these limits.
        /// </summary>
        const float WaterHeight = -1.75f;
        const float WaterStart = 246f;
        const float WaterEnd = 846f;
        const float WaterHalfWidth = 375f;

        readonly Transform root;
        readonly List<UnityEngine.Object> owned;
        readonly SiteKind site;
        readonly Material atlas;
        /// <summary>
        /// Camera position and preset of the last detail pass that was actually applied. A null
        /// preset makes the first UpdateDetail call always run.
        /// </summary>
        Vector3 lastDetailPosition;
        GraphicsPreset? lastDetailPreset;

        /// <summary>
        /// Block sends every site that is not Downtown, Village or Residential to Cargo, so only
        /// these four kinds get a deliberate layout.
        /// </summary>
        public static bool Supports(SiteKind site) =>
            site == SiteKind.Downtown || site == SiteKind.Village ||
            site == SiteKind.Residential || site == SiteKind.Harbor;

        /// <summary>
        /// Bounds are read once, when the cell is baked, and are never refreshed, so the distance
        /// tests assume the baked objects stay where they were placed.
        /// </summary>
        readonly List<(MeshRenderer renderer, Bounds bounds)> nearDetails =
            new List<(MeshRenderer, Bounds)>();

        public CivilDistrict(Transform environment, List<UnityEngine.Object> ownedAssets,
                             SiteKind site, WeatherKind weather)
        {
            // Every generated object hangs under this root, named after the site. Passing false to
            // SetParent keeps its local transform relative to the environment.
            root = new GameObject(site.ToString()).transform;
            root.SetParent(environment, false);
            owned = ownedAssets;
            this.site = site;
            // The night variant of the atlas is requested only for a harbour at night. Every other
            // site and weather gets the normal atlas.
            atlas = DistrictAtlas.Create(owned, site == SiteKind.Harbor && weather == WeatherKind.Night);
        }

        // One generated cell is 60 x 60 m.
        public void Build(Func<Vector3, float> height)
        {
            // A harbour stops one row earlier, so its grid ends at world z 240. The quay row and
            // its piers then reach into the water, which starts at z 246.
            bool harbor = site == SiteKind.Harbor;
            int lastRow = harbor ? 4 : 5;
            for (int r = 0; r <= lastRow; r++)
                for (int c = 0; c < 6; c++)
                {
                    float x = -150f + c * CellSize;
                    float z = -30f + r * CellSize;
                    var sector = new Sector();
                    // On a harbour the last row is always a quay, never a normal block.
                    if (harbor && r == lastRow) Quay(sector, c);
                    else Block(sector, r, c);
                    // Roads run after the block is filled. A residential quarter turn has
                    // therefore already happened, and the road edges stay aligned with the grid.
                    Roads(sector, r, c, lastRow);
                    // Names are one-based, so the cell at column 0, row 0 is "Block 1.1".
                    Bake(sector, new Vector3(x, 0f, z), $"Block {c + 1}.{r + 1}");
                }
            // Outskirts come after the grid and read the same height function. Water is added only
            // for a harbour, past the quay row.
            Outskirts(height, harbor);
            if (harbor) Water();
        }

        public void UpdateDetail(Transform camera, GraphicsPreset preset)
        {
            Vector3 p = camera != null ? camera.position : Vector3.zero;
            // A new pass runs only if the preset changed or the camera moved at least 2 m
            // (Detailed) or 1 m (other presets). Squared lengths avoid a square root.
            float hysteresis = preset == GraphicsPreset.Detailed ? 2f : 1f;
            if (lastDetailPreset == preset && (p - lastDetailPosition).sqrMagnitude < hysteresis * hysteresis)
                return;
            lastDetailPosition = p;
            lastDetailPreset = preset;
            // Detailed shows detail within 145 m, Low within 55 m, and every other preset within
            // 95 m.
            float radius = preset == GraphicsPreset.Detailed ? 145f :
                preset == GraphicsPreset.Low ? 55f : 95f;
            foreach (var d in nearDetails)
            {
                bool shown = d.renderer.enabled;
                // Renderers that are already shown get 17 m extra before they hide. With Low, a
                // hidden detail appears at 55 m but only hides again beyond 72 m, so it does not
                // flicker at the edge.
                float show = radius + (shown ? 17f : 0f);
                // SqrDistance is zero when the camera is inside the bounds, so detail around the
                // camera always counts as visible.
                bool visible = d.bounds.SqrDistance(p) < show * show;
                // The enabled flag is written only when the state changes.
                if (shown != visible) d.renderer.enabled = visible;
            }
        }

        void Bake(Sector sector, Vector3 center, string name)
        {
            // The cell parent sits at its cell centre, so every coordinate in the Sector is local
            // to the cell and each mesh is named after the cell.
            Transform part = new GameObject(name) { layer = ObstacleLayer }.transform;
            part.SetParent(root, false);
            part.localPosition = center;
            // Ground and detail never cast shadows. Only the building bucket, which also holds
            // trees, cars and other solids, casts them.
            AddRenderer(part, sector.surface, "Paving", UnityEngine.Rendering.ShadowCastingMode.Off);
            AddRenderer(part, sector.buildings, "Architecture", UnityEngine.Rendering.ShadowCastingMode.On);
            var detail = AddRenderer(part, sector.detail, "Near detail", UnityEngine.Rendering.ShadowCastingMode.Off);
            // Only detail renderers take part in distance culling. Paving and architecture always
            // stay enabled.
            if (detail != null) nearDetails.Add((detail, detail.bounds));
            // A cell or copse with no collision geometry gets no collider at all.
            if (!sector.collision.Empty)
                part.gameObject.AddComponent<MeshCollider>().sharedMesh = sector.collision.Bake(name + " collision", owned);
        }

        MeshRenderer AddRenderer(Transform parent, DistrictMesh data, string name,
                                 UnityEngine.Rendering.ShadowCastingMode shadows)
        {
            // Returns null for an empty bucket, so callers must check before using the renderer.
            if (data.Empty) return null;
            var child = new GameObject(name);
            child.transform.SetParent(parent, false);
            // The mesh name joins the parent's name with the child name, for example "Block 2.3
            // Paving" or "<site> Outbound road" for exits baked under root.
            child.AddComponent<MeshFilter>().sharedMesh = data.Bake(parent.name + " " + name, owned);
            var renderer = child.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = atlas;
            renderer.shadowCastingMode = shadows;
            return renderer;
        }

        // Roads remain full-width through every 60 m boundary and extend to
        // the boundary, giving continuous surfaces.
        void Roads(Sector s, int row, int col, int lastRow)
        {
            // Each cell draws only its south-west corner and its west and south arms. The east
            // edge is added only in column 5 and the north edge only on the last row, so every
            // shared edge is drawn exactly once.
            var road = site == SiteKind.Village
                ? DistrictTile.Soil : DistrictTile.Asphalt;
            RoadCorner(s, -30f, -30f, road);
            if (col == 5) RoadCorner(s, 30f, -30f, road);
            if (row == lastRow) { RoadCorner(s, -30f, 30f, road); if (col == 5) RoadCorner(s, 30f, 30f, road); }
            RoadArm(s, true, -30f, road);
            RoadArm(s, false, -30f, road);
            if (col == 5) RoadArm(s, true, 30f, road);
            if (row == lastRow) RoadArm(s, false, 30f, road);
            var edgePaving = site == SiteKind.Village
                ? DistrictTile.Grass : site == SiteKind.Harbor ? DistrictTile.Concrete : DistrictTile.Pavers;
            // The inner square, 60 - 15.4 = 44.6 m, exactly fills the space between the road edges
            // at ±22.3. The 40 m walk or grass square on top leaves a 2.3 m band of the edge
            // paving showing on each side.
            float innerSize = CellSize - RoadWidth;
            // Vertical offsets of a few millimetres stack the layers: a piece drawn higher covers
            // the ones below it instead of fighting them at the same height.
            s.surface.Ground(0f, 0.027f, 0f, innerSize, innerSize, edgePaving);
            s.surface.Ground(0f, 0.034f, 0f, 40f, 40f,
                site == SiteKind.Village ? DistrictTile.Grass : DistrictTile.Walk);
        }

        void RoadCorner(Sector s, float x, float z, DistrictTile road)
        {
            // A village corner is a full grass square with two crossing 8.6 m clay strips on top,
            // so its lane is narrower than the 15.4 m road slot.
            if (site == SiteKind.Village)
            {
                s.surface.Ground(x, 0.027f, z, RoadWidth, RoadWidth, DistrictTile.Grass);
                s.surface.Ground(x, 0.035f, z, RoadWidth, 8.6f, road);
                s.surface.Ground(x, 0.037f, z, 8.6f, RoadWidth, road);
            }
            else s.surface.Ground(x, 0.027f, z, RoadWidth, RoadWidth, road);
        }

        void RoadArm(Sector s, bool northSouth, float fixedCoordinate, DistrictTile road)
        {
            // An arm covers the 44.6 m between two corners. It is cut into four 11.15 m pieces
            // whose centres fall at -16.725, -5.575, 5.575 and 16.725 along the edge.
            float total = CellSize - RoadWidth;
            float length = total / 4f;
            for (int i = 0; i < 4; i++)
            {
                float along = (i + .5f) * length - total / 2f;
                bool village = site == SiteKind.Village;
                if (village) RoadQuad(s, northSouth, fixedCoordinate, along, RoadWidth, length, .027f, DistrictTile.Grass);
                RoadQuad(s, northSouth, fixedCoordinate, along, village ? 8.6f : RoadWidth,
                    length, village ? .035f : .027f, road);
            }
            // Village arms get two thin soil strips at ±5.85 m across the full length and return
            // early, so they never get paint markings.
            if (site == SiteKind.Village)
            {
                for (int side = -1; side <= 1; side += 2)
                    RoadQuad(s, northSouth, fixedCoordinate + side * 5.85f, 0f,
                        0.48f, total, 0.035f, DistrictTile.Soil);
                return;
            }
            // Seven dashes, 2.15 m long, are placed at 5 m spacing from -15 to 15 along the centre
            // of the arm.
            for (int d = -3; d <= 3; d++)
                RoadQuad(s, northSouth, fixedCoordinate, d * 5f, .15f, 2.15f, .033f, DistrictTile.Ochre);
            for (int side = -1; side <= 1; side += 2)
            {
                // Two full-length lines run at ±6.65 m from the centre. Near each end, nine short
                // stripes spaced 1.22 m apart span the road across ±4.88 m, 20.3 m from the arm's
                // middle.
                RoadQuad(s, northSouth, fixedCoordinate + side * 6.65f, 0f, .16f, total, .035f, DistrictTile.Paint);
                for (int d = -4; d <= 4; d++)
                    RoadQuad(s, northSouth, fixedCoordinate + d * 1.22f, side * (total / 2f - 2f),
                        .56f, 1.8f, .035f, DistrictTile.Paint);
            }
        }

        static void RoadQuad(Sector s, bool northSouth, float across, float along,
            float width, float length, float y, DistrictTile tile)
        {
            // Across always means the coordinate held fixed by the arm. For an east-west arm the x
            // and z arguments and the two sizes are swapped, so width stays the size across the
            // road.
            if (northSouth) s.surface.Ground(across, y, along, width, length, tile);
            else s.surface.Ground(along, y, across, length, width, tile);
        }

        void Block(Sector s, int row, int col)
        {
            // The variant is plain arithmetic on row and column, so the same cell always gets the
            // same layout. Column 2, row 1 gives 2·29 + 53 = 111.
            int variant = col * 29 + row * 53;
            if (site == SiteKind.Downtown)
            {
                // Downtown parks fall where (row + 3·col) % 8 == 3, such as row 0, column 1, and
                // always at row 0, column 2.
                if ((row + col * 3) % 8 == 3 || (row == 0 && col == 2)) Park(s, variant, false);
                else Downtown(s, row, col, variant);
            }
            else if (site == SiteKind.Village)
            {
                if ((row + col * 2) % 7 == 4) Park(s, variant, true); else Village(s, row, col, variant);
            }
            else if (site == SiteKind.Residential)
            {
                // A residential park falls where (row + 2·col) % 7 == 0. Non-park cells where (col
                // + 2·row) % 4 == 2 are turned a quarter turn, for example column 2, row 0.
                if ((row + col * 2) % 7 == 0) Park(s, variant, false);
                else { Residential(s, variant); if ((col + row * 2) % 4 == 2) s.RotateQuarterTurn(); }
            }
            else Cargo(s, row, col, variant);
            // Lamps are added after any rotation, so they always stand at the same two opposite
            // corners. Villages get none.
            if (site != SiteKind.Village) { Lamp(s, -19.8f, -19.8f); Lamp(s, 19.8f, 19.8f); }
        }

        void Downtown(Sector s, int row, int col, int variant)
        {
            var glazing = new[] { DistrictTile.Glass, DistrictTile.GlassTeal, DistrictTile.GlassBlue };
            var masonry = new[] { DistrictTile.SandBay, DistrictTile.BrickBay, DistrictTile.CreamBay };
            // Four towers sit in the quadrants at ±10.2 m: i = 0 is south-west, 1 south-east, 2
            // north-west and 3 north-east. Each tower's seed is the variant plus 17·i.
            for (int i = 0; i < 4; i++)
            {
                float x = i % 2 == 0 ? -10.2f : 10.2f;
                float z = i < 2 ? -10.2f : 10.2f;
                int seed = variant + i * 17;
                // Floors range from 4 to 12. The north-east tower of the central cells (columns
                // 2–3, rows 1–2) gets 5 more.
                int floors = 4 + seed % 9;
                if ((col == 2 || col == 3) && (row == 1 || row == 2) && i == 3) floors += 5;
                // Two thirds of the seeds, those with seed % 3 != 1, use glass walls; the rest use
                // masonry.
                bool glass = seed % 3 != 1;
                float w = 12.6f + seed % 5f;
                float d = 13.2f + seed % 4f;
                var wall = glass ? glazing[(seed / 3) % glazing.Length] : masonry[(seed / 3) % masonry.Length];
                // A one-storey, 3.8 m shop base is 1.2 m wider and 1 m deeper than the tower,
                // which starts on its top. With seed 0: the shop top is 3.8, there are 4 floors, w
                // = 12.6, and the tower top is 3.8 + 4·2.95 = 15.6.
                float shop = Building(s, x, z, w + 1.2f, d + 1f, 0f, 1, 3.8f, Shop(seed), DistrictTile.Slate);
                float bottom = Building(s, x, z, w, d, shop, floors, 2.95f, wall, DistrictTile.Roof);
                // Towers taller than 8 floors get a set-back upper tier: 71% by 72% of the
                // footprint, shifted 0.9 m in x, 2 to 4 floors high. Roof details then go on that
                // tier, and a mast is added when seed % 4 == 2.
                if (floors > 8)
                {
                    float top = Building(s, x + .9f, z, w * .71f, d * .72f, bottom,
                        2 + seed % 3, 2.85f, wall, DistrictTile.Roof);
                    RoofDetails(s, x + .9f, z, w * .71f, d * .72f, top, seed);
                    if (seed % 4 == 2) s.Solid(new Vector3(x + .9f, top + 2.4f, z),
                        new Vector3(.35f, 4.8f, .35f), DistrictTile.Steel, DistrictTile.Paint);
                }
                else RoofDetails(s, x, z, w, d, bottom, seed);
                // Masonry towers get a band at the top of their first storey above the shop.
                if (!glass) Cornice(s, x, z, w, d, shop + 2.95f, DistrictTile.Stone);
            }
            Tree(s, 0f, 0f, 6f, variant);
        }

        void Village(Sector s, int row, int col, int variant)
        {
            var walls = new[] { DistrictTile.PlasterBay, DistrictTile.CreamBay, DistrictTile.TimberBay, DistrictTile.BrickBay, DistrictTile.SandBay };
            var roofs = new[] { DistrictTile.RedRoof, DistrictTile.Slate, DistrictTile.RedRoof, DistrictTile.Wood, DistrictTile.Copper };
            // Column 2, row 1 and column 3, row 1 have fixed layouts instead of houses. The park
            // test above never selects these cells, because (1 + 4) % 7 and (1 + 6) % 7 are not 4.
            if (col == 2 && row == 1)
            {
                float bottom = Building(s, 3f, 3f, 14f, 21f, 0f, 2, 3.5f, walls[col], DistrictTile.Slate);
                s.Roof(3f, 3f, 14.7f, 21.7f, bottom, 3.6f, DistrictTile.Cream, DistrictTile.Slate);
                float towerTop = Building(s, 3f, -10.5f, 6.7f, 6.7f, 0f, 4, 3.15f,
                    DistrictTile.CreamBay, DistrictTile.Slate);
                s.Roof(3f, -10.5f, 7.3f, 7.3f, towerTop, 3.5f, DistrictTile.Cream, DistrictTile.Copper);
                Tree(s, -14f, 11f, 6f, variant);
                Tree(s, 14f, 12f, 5f, variant + 1);
                return;
            }
            if (col == 3 && row == 1)
            {
                float bottom = Building(s, 1.5f, 2.7f, 26f, 12f, 0f, 2, 2.85f,
                    DistrictTile.BrickBay, DistrictTile.RedRoof);
                s.Roof(1.5f, 2.7f, 26.6f, 12.6f, bottom, 3.4f, DistrictTile.Brick, DistrictTile.RedRoof);
                s.surface.Ground(0f, .052f, -10.5f, 24f, 10.2f, DistrictTile.Walk);
                Tree(s, -14f, 11f, 6f, variant);
                Tree(s, 14f, 12f, 5f, variant + 1);
                Bench(s, -10f, -12f); Bench(s, 10f, -12f);
                return;
            }
            // Six houses stand in two rows of three, at x = -13, 0, 13 and z = ±12. A depth offset
            // of -1, 0 or 1 jitters them by up to 1 m in z and 0.7 m in x.
            for (int i = 0; i < 6; i++)
            {
                int depthOffset = (variant + i * 5) % 3 - 1;
                float x = (i % 3) * 13f - 13f + depthOffset * .7f;
                float z = (i < 3 ? -12f : 12f) + depthOffset;
                int seed = variant + i * 13;
                float w = 7f + seed % 3, d = 8.5f + seed % 4;
                // One index, seed % 5, picks both the wall and the roof, so colours always pair.
                // Two floors are used only when seed % 4 == 0.
                int kind = seed % roofs.Length;
                float bottom = Building(s, x, z, w, d, 0f, seed % 4 == 0 ? 2 : 1, 2.78f, walls[kind], roofs[kind]);
                s.Roof(x, z, w + .7f, d + .7f, bottom, 1.9f + (seed % 3) * .32f, DistrictTile.Cream, roofs[kind]);
                // A brick column stands near one back corner, rising from the wall top through the
                // roof.
                s.Solid(new Vector3(x + w * .23f, bottom + 1.38f, z + d * .23f), new Vector3(.5f, 2.76f, .55f),
                    DistrictTile.Brick, DistrictTile.Stone);
                // A stone step sits 0.8 m in front of each house's south face.
                s.Solid(new Vector3(x, .45f, z - d / 2f - .8f), new Vector3(1.7f, .9f, 1.55f), DistrictTile.Stone, DistrictTile.Walk);
                // The garden plot is placed 7.1 m toward the gap between the two rows.
                Plot(s, x, z + (i < 3 ? 7.1f : -7.1f));
            }
            Tree(s, -19f, 0f, 5f, variant); Tree(s, 19f, 0f, 6f, variant + 1);
        }

        void Residential(Sector s, int variant)
        {
            var walls = new[] { DistrictTile.CreamBay, DistrictTile.TerracottaBay, DistrictTile.ConcreteBay, DistrictTile.SandBay };
            for (int b = -1; b <= 1; b += 2)
            {
                // The two slabs use seeds variant and variant + 2 and stand at x = ±14.5. Each is
                // 9.8 m wide and 36 m long, with 4 to 8 floors of 2.75 m.
                int seed = variant + b + 1;
                float x = 14.5f * b;
                float top = Building(s, x, 0f, 9.8f, 36f, 0f, 4 + seed % 5, 2.75f, walls[seed % 4], DistrictTile.Slate);
                RoofDetails(s, x, 0f, 9.8f, 36f, top, seed);
                // A parking bank lines the inner edge of each building.
                for (int i = -2; i <= 2; i++)
                {
                    s.surface.Ground(8.32f * b, .044f, i * 3.8f, 4.3f, 3.35f, DistrictTile.Asphalt);
                    s.surface.Ground(8.32f * b, .052f, i * 3.8f - 1.72f, 4.3f, .12f, DistrictTile.Paint);
                    // C# remainders keep their sign, so a sum such as -2 % 3 = -2 is non-zero and
                    // still gets a car. The car seed adds 3 so that it is never negative.
                    if ((i + seed) % 3 != 0) Car(s, 8.05f * b, i * 3.8f, seed + i + 3);
                }
                Tree(s, 4.1f * b, -14.6f, 5.2f, seed);
                Tree(s, 4.1f * b, 14.6f, 6.2f, seed + 2);
            }
            s.surface.Ground(0f, .048f, 0f, 10.2f, 14.5f, DistrictTile.Copper);
            s.surface.Ground(0f, .053f, 0f, 7f, .15f, DistrictTile.Paint);
            Bench(s, -4.5f, -10f); Bench(s, 4.5f, 10f);
            // The variant's parity puts the fountain at the south or the north end of the centre
            // strip.
            Fountain(s, 0f, variant % 2 == 0 ? -16.3f : 16.3f);
        }

        void Park(Sector s, int variant, bool rural)
        {
            // The 40 m grass square is the same size as the walk inset from Roads. The two 41 m
            // paths cross it and overlap its edge slightly.
            s.surface.Ground(0f, .041f, 0f, 40f, 40f, DistrictTile.Grass);
            s.surface.Ground(0f, .051f, 0f, 1.9f, 41f, rural ? DistrictTile.Soil : DistrictTile.Walk);
            s.surface.Ground(0f, .052f, 0f, 41f, 1.9f, rural ? DistrictTile.Soil : DistrictTile.Walk);
            s.surface.Ground(0f, .054f, 0f, 11f, 11f, DistrictTile.Pavers);
            if (rural)
            {
                s.Solid(new Vector3(0f, 1.15f, 0f), new Vector3(5f, 2.3f, 5f), DistrictTile.Sand, DistrictTile.Wood);
                s.Roof(0f, 0f, 5.6f, 5.6f, 2.3f, 1.7f, DistrictTile.Wood, DistrictTile.RedRoof);
            }
            else Fountain(s, 0f, 0f);
            // Each side has an outer row of five trees at x = ±15.2. An inner row at ±6.5 skips i
            // = 0, leaving the east-west path clear where the benches stand.
            for (int side = -1; side <= 1; side += 2)
            {
                for (int i = -2; i <= 2; i++)
                {
                    // The seed variant + i + side + 3 is at least 0, because i >= -2 and side >=
                    // -1. This keeps Tree's foliage index non-negative.
                    Tree(s, side * 15.2f, i * 7.8f, 4.4f + (variant + i + 3) % 4, variant + i + side + 3);
                    if (i != 0) Tree(s, side * 6.5f, i * 7.3f, 4.4f, variant + i + 3);
                }
                Bench(s, side * 6.5f, -2.35f); Bench(s, side * 6.5f, 2.35f);
            }
        }

        void Cargo(Sector s, int row, int col, int variant)
        {
            // Yards fall where (row + col) % 3 == 0, and always at row 1, column 2. Three yellow
            // lines, 30 m long at x = -12.6, 0 and 12.6, mark the lanes between container stacks.
            if ((row + col) % 3 == 0 || (row == 1 && col == 2))
            {
                Containers(s, variant, 0f);
                for (int i = -1; i <= 1; i++) s.surface.Ground(i * 12.6f, .047f, 0f, .14f, 30f, DistrictTile.Yellow);
                return;
            }
            for (int side = -1; side <= 1; side += 2)
            {
                float x = side * 10.9f;
                // Steel walls are used when (side + variant) % 3 == 0, which C# can reach with
                // side = -1 and variant % 3 == 1.
                var wall = (side + variant) % 3 == 0 ? DistrictTile.ShedBay : DistrictTile.ConcreteBay;
                // Each shed is a single 6.6 m storey, 15.8 by 31 m, at x = ±10.9, with a gabled
                // roof and a car parked 17.5 m south.
                float bottom = Building(s, x, 2f, 15.8f, 31f, 0f, 1, 6.6f, wall, DistrictTile.Slate);
                s.Roof(x, 2f, 16.5f, 31.7f, bottom, 2.4f, DistrictTile.Steel, DistrictTile.Slate);
                Car(s, x, -17.5f, variant);
            }
            if (variant % 4 == 0) Tree(s, 0f, -18.1f, 5.3f, variant);
        }

        static void Containers(Sector s, int variant, float dz)
        {
            var colours = new[] { DistrictTile.ContainersRed, DistrictTile.ContainersGreen,
                                  DistrictTile.ContainersBlue, DistrictTile.ContainersYellow };
            // Three bays at z = -12, 0 and 12 (shifted by dz) hold five stacks each, at 7.1 m
            // spacing. Each stack has one to three levels of 2.6 m.
            for (int bay = -1; bay <= 1; bay++)
                for (int stack = -2; stack <= 2; stack++)
                {
                    // The smallest offset is -3 - 2 + 7 = 2, so the seed, and with it the colour
                    // index, stays non-negative for any non-negative variant.
                    int seed = variant + bay * 3 + stack + 7;
                    float z = bay * 12f + dz, x = stack * 7.1f;
                    int levels = 1 + seed % 3;
                    for (int level = 0; level < levels; level++)
                        s.Solid(new Vector3(x, 1.30f + level * 2.6f, z), new Vector3(2.62f, 2.6f, 9.3f),
                            colours[(seed + level) % 4], colours[(seed + level) % 4]);
                }
        }

        void Quay(Sector s, int col)
        {
            // Quay lamps sit 1.3 m closer to the cell's x centre than block lamps.
            Lamp(s, -18.5f, -19.8f); Lamp(s, 18.5f, 19.8f);
            // Columns 1 and 4 get cranes, shifted 2 m toward the middle, and columns 2 and 3 get
            // container stacks. Columns 0 and 5 go to Cargo with row 4: column 0 gives sheds and
            // column 5 a yard, because (4 + 5) % 3 == 0.
            if (col == 1 || col == 4) Crane(s, col == 1 ? 2f : -2f);
            else if (col == 2 || col == 3) Containers(s, col * 4, -1.5f);
            else Cargo(s, 4, col, col * 11);
            // The quay wall spans z 22 to 37.6 local with its top at ground level. Its width, just
            // under 60 m, stops the walls of neighbouring cells from meeting on the same face.
            s.Solid(new Vector3(0f, -0.62f, 29.8f), new Vector3(59.99f, 1.24f, 15.6f), DistrictTile.Stone, DistrictTile.Concrete);
            s.surface.Ground(0f, .05f, 35.9f, CellSize, .28f, DistrictTile.Yellow);
            // Five bollards at 10 m spacing stand along the quay edge, beside the yellow line.
            for (int i = -2; i <= 2; i++)
                s.Solid(new Vector3(i * 10f, .45f, 36f), new Vector3(.62f, .9f, .62f), DistrictTile.Black, DistrictTile.Yellow);
            // Piers are built in columns 1, 3 and 4. The one in column 3 is shifted 11 m east.
            if (col == 1 || col == 3 || col == 4)
            {
                float x = col == 3 ? 11f : 0f;
                // The deck spans z 35.5 to 84.5 local with its top at 0. Five pairs of piles at
                // ±5.1 m run from -6.4 to -0.4, every 9 m from z 43.
                s.Solid(new Vector3(x, -.49f, CellSize), new Vector3(13f, .98f, 49f), DistrictTile.Stone, DistrictTile.Wood);
                for (int i = 0; i < 5; i++)
                {
                    s.Solid(new Vector3(x - 5.1f, -3.40f, 43f + i * 9f), new Vector3(.9f, 6f, .9f), DistrictTile.Stone, DistrictTile.Steel);
                    s.Solid(new Vector3(x + 5.1f, -3.40f, 43f + i * 9f), new Vector3(.9f, 6f, .9f), DistrictTile.Stone, DistrictTile.Steel);
                }
                // The boat lies 13 m beside the pier: to the west in column 3, to the east
                // otherwise. Column 4 gets the red hull and columns 1 and 3 the green one.
                Boat(s, x + (col == 3 ? -13f : 13f), 61f, col % 2 == 0 ? DistrictTile.Red : DistrictTile.Teal);
            }
        }

        static void Crane(Sector s, float x)
        {
            // Two 17.6 m legs stand at ±4.6 m with wider feet. A boom deck at 17.3 m runs from z
            // -3.55 to 22.15, carrying a cab, a hanging line and a spreader block.
            for (int side = -1; side <= 1; side += 2)
            {
                s.Solid(new Vector3(x + side * 4.6f, 8.8f, 6f), new Vector3(1.05f, 17.6f, 1.2f),
                    DistrictTile.Yellow, DistrictTile.Black);
                s.Solid(new Vector3(x + side * 4.6f, 1f, 6f), new Vector3(1.55f, 2f, 7f),
                    DistrictTile.Black, DistrictTile.Yellow);
            }
            s.Solid(new Vector3(x, 17.3f, 9.3f), new Vector3(11.9f, 1.35f, 25.7f), DistrictTile.Yellow, DistrictTile.Ochre);
            s.Solid(new Vector3(x + 3.5f, 15.6f, 7f), new Vector3(2.6f, 2.25f, 3f), DistrictTile.Steel, DistrictTile.Glass);
            s.Solid(new Vector3(x, 12.6f, 19.7f), new Vector3(.15f, 8.1f, .18f), DistrictTile.Black, DistrictTile.Black);
            s.Solid(new Vector3(x, 8.55f, 19.7f), new Vector3(2.7f, .48f, 3.5f), DistrictTile.Steel, DistrictTile.Black);
        }

        // Hull deliberately dips below the water plane.
        static void Boat(Sector s, float x, float z, DistrictTile hull)
        {
            // The hull box spans -2.65 to 0.1 in height and 19 m in z. Three blocks, 6.1, 4.3 and
            // 2.5 m wide, step past its +z end to form a narrowing bow.
            Vector3 min = new Vector3(x - 3.7f, -2.65f, z - 10.5f), max = new Vector3(x + 3.7f, .1f, z + 8.5f);
            s.Solid((min + max) / 2f, max - min, hull, DistrictTile.White);
            for (int i = 0; i < 3; i++)
            {
                float width = 6.1f - i * 1.8f;
                s.Solid(new Vector3(x, -1.28f, z + 9.4f + i * 1.55f), new Vector3(width, 2.75f, 2.01f), hull, DistrictTile.White);
            }
            // The cabin sits 3.8 m toward the stern, with a mast behind it.
            s.Solid(new Vector3(x, 1.18f, z - 3.8f), new Vector3(5.45f, 2.16f, 6.55f), DistrictTile.GlassBlue, DistrictTile.White);
            s.Solid(new Vector3(x, 3.7f, z - 5.1f), new Vector3(.22f, 2.88f, .23f), DistrictTile.White, DistrictTile.Yellow);
        }

        // Block-scale scatter, generated from deterministic seeds; trees
        // avoid the exit roads.
        void Outskirts(Func<Vector3, float> height, bool harbor)
        {
            // Side copses stand at x = ±(205 + 13·(j % 3)) and z = -60 to 236 in 74 m steps. The
            // west side uses seeds 0–4 and the east side 38–42, so no copse repeats another.
            for (int side = -1; side <= 1; side += 2)
                for (int j = 0; j < 5; j++)
                    Copse(new Vector3(side * (205f + j % 3 * 13f), 0f, -60f + j * 74f), height, j + 19 * (side + 1));
            for (int i = 0; i < 5; i++)
            {
                Copse(new Vector3(-155f + i * 67f, 0f, -84f - i % 3 * 19f), height, i + 7);
                // The northern copse row and the northern exit are skipped for a harbour, where
                // that side is water.
                if (!harbor) Copse(new Vector3(-153f + i * 66f, 0f, 330f + i % 3 * 22f), height, i + 23);
            }
            // Exits are deliberately sinuous and draped over the terrain.
            ExitRoad(new Vector3(0f, 0f, -67.7f), Vector3.back, height);
            // Departures sit 7.7 m past the outer grid edge, on the road lines at z = 60 (west)
            // and z = 120 (east). These same constants are repeated in DistanceFromExits and
            // ExitTerrainBlend.
            ExitRoad(new Vector3(-187.7f, 0f, CellSize), Vector3.left, height);
            ExitRoad(new Vector3(187.7f, 0f, CellSize * 2f), Vector3.right, height);
            if (!harbor) ExitRoad(new Vector3(0f, 0f, 307.7f), Vector3.forward, height);
        }

        void Copse(Vector3 center, Func<Vector3, float> height, int seed)
        {
            // A fixed seed makes every copse identical on each build. It tries 4 + seed % 4 trees
            // in a 32 by 31 m area.
            var rng = new System.Random(seed);
            var sector = new Sector();
            int trees = 4 + seed % 4;
            for (int i = 0; i < trees; i++)
            {
                float x = (float)rng.NextDouble() * 32f - 16f;
                float z = (float)rng.NextDouble() * 31f - 15.5f;
                Vector3 world = center + new Vector3(x, 0f, z);
                // The height is sampled at the world point, and the tree is then raised by that
                // amount in cell-local space, so each trunk sits on the terrain.
                float ground = height(world);
                if (DistanceFromExits(world) < 10f) continue;
                // In a harbour, trees on ground below 0.02 m past z 240 are skipped, near the
                // water.
                if (site == SiteKind.Harbor && ground < .02f && world.z > 240f) continue;
                Tree(sector, x, z, 4.5f + (float)rng.NextDouble() * 5.4f, seed + i, ground);
            }
            // Only the building bucket is checked, because Tree writes its visible parts there. A
            // copse with every tree skipped creates no object.
            if (!sector.buildings.Empty) Bake(sector, center, "Outskirts trees");
        }

        static float DistanceFromExits(Vector3 p)
        {
            // Beyond the grid's south and north ends the exits run along x = 0, so distance is
            // |x|. Elsewhere it is the z distance to the straight west (z = 60) or east (z = 120)
            // departure line, chosen by the sign of x.
            if (p.z < -66f || p.z > 306f) return Mathf.Abs(p.x);
            return Mathf.Abs(p.z - (p.x < 0f ? 60f : 120f));
        }

        /// <summary>
        /// Returns 0 on an exit's path near the grid, rising to 1 away from it. The minimum over
        /// all exits wins. Each call maps (x, z) into that exit's (along, across) frame, with
        /// across following Cross(up, heading) exactly as ExitRoad does, such as across = -x for
        /// the southern exit heading back.
        /// </summary>
        internal static float ExitTerrainBlend(float x, float z, bool harbor)
        {
            float blend = Mathf.Min(ExitBlend(-67.7f - z, -x),
                ExitBlend(-187.7f - x, z - 60f));
            blend = Mathf.Min(blend, ExitBlend(x - 187.7f, 120f - z));
            if (!harbor) blend = Mathf.Min(blend, ExitBlend(z - 307.7f, x));
            return blend;
        }

        static float ExitBlend(float along, float across)
        {
            // Points more than 14 m behind a departure or more than 165 m beyond it are not
            // affected.
            if (along < -14f || along > 165f) return 1f;
            float deviation = Mathf.Abs(across - ExitCurve(Mathf.Max(0f, along)));
            // Within 16 m of the curve the track factor is 0, and it eases to 1 by 44 m. At along
            // = 100, the curve is 0.0011·10000 = 11, so across = 11 gives 0.
            float track = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(16f, 44f, deviation));
            // Past 126 m the blend eases back to full terrain, reaching 1 at 165 m, whatever the
            // lateral offset.
            float tail = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(126f, 165f, along));
            return Mathf.Max(track, tail);
        }

        /// <summary>
        /// The sideways offset grows with the square of distance: 120 m along gives 0.0011·14400 =
        /// 15.84 m.
        /// </summary>
        static float ExitCurve(float length) =>
            .0011f * length * length;

        void ExitRoad(Vector3 departure, Vector3 heading, Func<Vector3, float> height)
        {
            var data = new DistrictMesh();
            Vector3 lateral = Vector3.Cross(Vector3.up, heading);
            float halfWidth = site == SiteKind.Village ? 4.3f : 7.7f;
            DistrictTile surface = site == SiteKind.Village ? DistrictTile.Soil : DistrictTile.Asphalt;
            // Forty-eight 2.5 m segments give a 120 m road. Each is cut into four spans across its
            // width, and every vertex is draped separately, so the surface follows the terrain
            // both along and across.
            const int segments = 48;
            for (int segment = 0; segment < segments; segment++)
            {
                float a0 = segment * 2.5f, a1 = (segment + 1) * 2.5f;
                Vector3 p0 = departure + heading * a0 + lateral * ExitCurve(a0);
                Vector3 p1 = departure + heading * a1 + lateral * ExitCurve(a1);
                // Full width holds to 105 m and then narrows toward 14% at 121 m. At the last
                // vertex, 120 m, the factor is 1 - 0.86·0.9375 ≈ 0.19, so a 7.7 m half width ends
                // at about 1.5 m.
                float halfWidth0 = halfWidth * ExitRoadTaper(a0);
                float halfWidth1 = halfWidth * ExitRoadTaper(a1);
                const int spans = 4;
                for (int i = 0; i < spans; i++)
                {
                    float w0 = -1f + 2f * i / spans, w1 = -1f + 2f * (i + 1) / spans;
                    data.Quad(Drape(p0 + lateral * (w0 * halfWidth0), height),
                        Drape(p1 + lateral * (w0 * halfWidth1), height),
                        Drape(p1 + lateral * (w1 * halfWidth1), height),
                        Drape(p0 + lateral * (w1 * halfWidth0), height), surface);
                }
            }
            AddRenderer(root, data, "Outbound road", UnityEngine.Rendering.ShadowCastingMode.Off);
        }

        static float ExitRoadTaper(float distance) =>
            Mathf.Lerp(1f, .14f, Mathf.InverseLerp(105f, 121f, distance));

        Vector3 Drape(Vector3 point, Func<Vector3, float> height)
        {
            // The lift above the terrain matches the height of the grid roads, 0.035 for clay and
            // 0.027 otherwise.
            point.y = height(point) + (site == SiteKind.Village ? .035f : .027f);
            return point;
        }

        void Water()
        {
            // Twenty 150 m chunks, each 5 by 5 tiles of 30 m, are added as separate renderers with
            // no collider.
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 5; j++)
                {
                    var data = new DistrictMesh();
                    for (int x = 0; x < 5; x++)
                        for (int z = 0; z < 5; z++)
                            data.Ground((j - 2) * 150f + (x - 2) * 30f, WaterHeight,
                                261f + i * 150f + z * 30f, 30f, 30f, DistrictTile.Water);
                    AddRenderer(root, data, "Harbor water", UnityEngine.Rendering.ShadowCastingMode.Off);
                }
        }

        /// <summary>
        /// True only in a harbour, when the point lowered by clearance is at or below the water
        /// plane, the terrain there is also below it, and the point is inside the water rectangle.
        /// A bank above the plane never counts.
        /// </summary>
        public bool IsWaterContact(Vector3 position, float clearance, float terrainHeight) =>
            site == SiteKind.Harbor &&
            position.y - clearance <= WaterHeight &&
            terrainHeight < WaterHeight &&
            position.z >= WaterStart && position.z <= WaterEnd && Mathf.Abs(position.x) <= WaterHalfWidth;

        /// <summary>
        /// Picks one of three consecutive tile values by seed % 3.
        /// </summary>
        static DistrictTile Shop(int seed) => DistrictTile.Shop + seed % 3;

        static float Building(Sector s, float x, float z, float w, float d, float bottom, int floors,
                              float floorHeight, DistrictTile walls, DistrictTile roof)
        {
            // A single collision box covers the whole mass, while the visible part is a roof cap
            // plus a ring of bays on each floor. The returned top lets callers stack shop, tower
            // and upper tier.
            float h = floors * floorHeight, top = bottom + h;
            s.collision.Box(new Vector3(x, bottom + h / 2f, z), new Vector3(w, h, d), DistrictTile.Stone, roof);
            s.buildings.Ground(x, top, z, w, d, roof);
            for (int floor = 0; floor < floors; floor++)
            {
                // No footprint inset here: even a few centimetres opens a
                // vertical seam between stacked masses.
                float y0 = bottom + floor * floorHeight, y1 = y0 + floorHeight;
                // The corners run a, b, c, e counter to the axes, so the four Bays calls cover the
                // west, north, east and south faces, with lengths d, w, d, w.
                Vector3 a = new Vector3(x - w / 2f, y0, z - d / 2f);
                Vector3 b = new Vector3(x - w / 2f, y0, z + d / 2f);
                Vector3 c = new Vector3(x + w / 2f, y0, z + d / 2f);
                Vector3 e = new Vector3(x + w / 2f, y0, z - d / 2f);
                Bays(s.buildings, a, b, d, y1, walls);
                Bays(s.buildings, b, c, w, y1, walls);
                Bays(s.buildings, c, e, d, y1, walls);
                Bays(s.buildings, e, a, w, y1, walls);
            }
            return top;
        }

        // A 3.1 m modular facade grammar instead of stretching one plane.
        static void Bays(DistrictMesh mesh, Vector3 start, Vector3 end, float length, float top,
                         DistrictTile tile)
        {
            // The count is length / 3.1 rounded, and at least 1. For 13.2 m that gives 4.26 → 4
            // bays of 3.3 m; a 1 m face still gets one bay.
            int bays = Mathf.Max(1, Mathf.RoundToInt(length / 3.1f));
            for (int i = 0; i < bays; i++)
                mesh.Wall(Vector3.Lerp(start, end, i / (float)bays),
                          Vector3.Lerp(start, end, (i + 1) / (float)bays), top, tile);
        }

        static void RoofDetails(Sector s, float x, float z, float w, float d, float y, int seed)
        {
            // The cornice and vent boxes go only to detail, so they have no collision and can be
            // culled. The central box is a Solid and keeps both.
            Cornice(s, x, z, w, d, y, DistrictTile.Steel);
            s.Solid(new Vector3(x, y + .72f, z + d * .19f), new Vector3(w * .36f, 1.44f, d * .22f), DistrictTile.Concrete, DistrictTile.Slate);
            for (int i = 0; i < 3; i++)
                s.detail.Box(new Vector3(x + (i - 1) * w / 4.5f, y + .15f, z - d * .22f),
                    new Vector3(w * .18f, .26f, d * .24f), DistrictTile.Steel, seed % 2 == 0 ? DistrictTile.Shutter : DistrictTile.Ochre);
        }

        static void Cornice(Sector s, float x, float z, float w, float d, float y, DistrictTile tile)
        {
            for (int side = -1; side <= 1; side += 2)
            {
                // The z-side bands overhang by 0.22 m. The x-side bands are 0.2 m shorter than the
                // depth, so they sit between them.
                s.detail.Box(new Vector3(x, y + .12f, z + side * d / 2f), new Vector3(w + .22f, .33f, .22f), tile, tile);
                s.detail.Box(new Vector3(x + side * w / 2f, y + .12f, z), new Vector3(.22f, .33f, d - .2f), tile, tile);
            }
        }

        static void Tree(Sector s, float x, float z, float h, int seed, float ground = 0f)
        {
            Vector3 origin = new Vector3(x, ground + .02f, z);
            // The crown radius is 19% to 21.4% of the height. Every caller passes a non-negative
            // seed, so seed % 3 picks one of three foliage tiles.
            float sideBase = h * (.19f + .012f * (seed % 3));
            var foliage = DistrictTile.Leaves + seed % 3;
            // The trunk is 44% of the height. The crown starts at 32% and is built from three
            // eight-sided frustums: widening, narrowing, then closing to a point.
            s.Solid(origin + Vector3.up * h * .22f, new Vector3(h * .058f, h * .44f, h * .058f), DistrictTile.Wood, DistrictTile.Wood);
            Vector3 crown = origin + Vector3.up * h * .32f;
            const int sides = 8;
            // A yaw taken from the seed turns each crown, so neighbouring trees do not line up.
            float yaw = seed * .47f;
            s.buildings.Frustum(crown, sideBase * .38f, sideBase, h * .22f, sides, foliage, yaw);
            s.buildings.Frustum(crown + Vector3.up * h * .22f, sideBase, sideBase * .75f, h * .22f, sides, foliage, yaw);
            s.buildings.Frustum(crown + Vector3.up * h * .44f, sideBase * .75f, 0f, h * .24f, sides, foliage, yaw);
            // The same three frustums go into collision, so crowns block as well as trunks.
            s.collision.Frustum(crown, sideBase * .38f, sideBase, h * .22f, sides, foliage, yaw);
            s.collision.Frustum(crown + Vector3.up * h * .22f, sideBase, sideBase * .75f, h * .22f, sides, foliage, yaw);
            s.collision.Frustum(crown + Vector3.up * h * .44f, sideBase * .75f, 0f, h * .24f, sides, foliage, yaw);
        }

        static void Lamp(Sector s, float x, float z)
        {
            s.Solid(new Vector3(x, 2.4f, z), new Vector3(.16f, 4.8f, .16f), DistrictTile.Black, DistrictTile.Steel);
            // The arm points toward the cell's x centre. Mathf.Sign returns 1 at zero.
            float dir = Mathf.Sign(-x);
            s.Solid(new Vector3(x + dir * .42f, 4.71f, z), new Vector3(.92f, .12f, .18f), DistrictTile.Black, DistrictTile.Steel);
            // Only the lamp head is detail, so it can be culled, while the post and arm keep
            // collision.
            s.detail.Box(new Vector3(x + dir * .84f, 4.67f, z), new Vector3(.48f, .13f, .35f), DistrictTile.Lamp, DistrictTile.Lamp);
        }

        static void Bench(Sector s, float x, float z)
        {
            s.Solid(new Vector3(x, .47f, z), new Vector3(2.35f, .15f, .58f), DistrictTile.Wood, DistrictTile.Wood);
            // The backrest sits 0.24 m toward +z. The legs are detail only.
            s.Solid(new Vector3(x, .76f, z + .24f), new Vector3(2.35f, .43f, .11f), DistrictTile.Wood, DistrictTile.Wood);
            for (int i = -1; i <= 1; i += 2)
                s.detail.Box(new Vector3(x + i * .83f, .25f, z), new Vector3(.11f, .50f, .52f), DistrictTile.Steel, DistrictTile.Black);
        }

        static void Fountain(Sector s, float x, float z)
        {
            // A basin of 5.5 by 4.2 m with four rim walls and a central 1.64 m column.
            s.Solid(new Vector3(x, .28f, z), new Vector3(5.5f, .56f, 4.2f), DistrictTile.Stone, DistrictTile.Water);
            for (int i = -1; i <= 1; i += 2)
            {
                s.Solid(new Vector3(x, .39f, z + 2.09f * i), new Vector3(5.62f, .78f, .23f), DistrictTile.Stone, DistrictTile.Concrete);
                s.Solid(new Vector3(x + 2.69f * i, .39f, z), new Vector3(.22f, .78f, 4.19f), DistrictTile.Stone, DistrictTile.Concrete);
            }
            s.Solid(new Vector3(x, .82f, z), new Vector3(.52f, 1.64f, .52f), DistrictTile.Stone, DistrictTile.Concrete);
        }

        static void Plot(Sector s, float x, float z)
        {
            // A soil bed with five grass rows. A post row at 1.69 m spacing (detail) and a rail
            // (solid) run 1.95 m to the +z side.
            s.surface.Ground(x, .046f, z, 8f, 3.7f, DistrictTile.Soil);
            for (int i = -2; i <= 2; i++)
            {
                s.surface.Ground(x + i * 1.45f, .052f, z, .72f, 3.45f, DistrictTile.Grass);
                s.detail.Box(new Vector3(x + i * 1.69f, .38f, z + 1.95f), new Vector3(.11f, .76f, .15f), DistrictTile.Wood, DistrictTile.Wood);
            }
            s.Solid(new Vector3(x, .50f, z + 1.95f), new Vector3(7.4f, .29f, .09f), DistrictTile.Fence, DistrictTile.Wood);
        }

        static void Car(Sector s, float x, float z, int seed)
        {
            // Picks one of four body tiles by seed % 4. Callers pass non-negative seeds.
            var body = DistrictTile.Navy + seed % 4;
            s.Solid(new Vector3(x, .63f, z), new Vector3(3.96f, .86f, 1.62f), body, body);
            // The car is aligned with x. Its cabin sits 0.27 m toward -x, and its four wheels are
            // detail only.
            s.Solid(new Vector3(x - .27f, 1.13f, z), new Vector3(1.85f, .52f, 1.41f), DistrictTile.GlassBlue, body);
            for (int i = -1; i <= 1; i += 2)
                for (int j = -1; j <= 1; j += 2)
                    s.detail.Box(new Vector3(x + j * 1.21f, .30f, z + i * .76f),
                        new Vector3(.61f, .57f, .18f), DistrictTile.Black, DistrictTile.Black);
        }

        /// <summary>
        /// Four buckets filled for one cell or copse. Surface and detail never get a collider; only
        /// the collision bucket feeds the MeshCollider.
        /// </summary>
        sealed class Sector
        {
            public readonly DistrictMesh buildings = new DistrictMesh();
            public readonly DistrictMesh surface = new DistrictMesh();
            public readonly DistrictMesh detail = new DistrictMesh();
            public readonly DistrictMesh collision = new DistrictMesh();

            /// <summary>
            /// All four buckets turn together, so visible geometry and collision stay in step.
            /// </summary>
            public void RotateQuarterTurn()
            {
                buildings.RotateQuarterTurn();
                detail.RotateQuarterTurn();
                collision.RotateQuarterTurn();
                surface.RotateQuarterTurn();
            }

            /// <summary>
            /// Adds the same box to the visible and collision buckets, so what is seen also blocks.
            /// </summary>
            public void Solid(Vector3 center, Vector3 size, DistrictTile wall, DistrictTile top)
            {
                buildings.Box(center, size, wall, top);
                collision.Box(center, size, wall, top);
            }

            /// <summary>
            /// Adds the same gable to the visible and collision buckets, so roofs block like their
            /// walls.
            /// </summary>
            public void Roof(float x, float z, float w, float d, float y, float rise, DistrictTile wall, DistrictTile top)
            {
                buildings.Gable(x, z, w, d, y, rise, wall, top);
                collision.Gable(x, z, w, d, y, rise, wall, top);
            }
        }
    }
}
