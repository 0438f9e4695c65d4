/*
 * Paints every tile pattern into one 1024-pixel square sheet, builds a Standard material around
 * it, and gives the UV corners that mesh code uses to map a face onto one tile. Create walks every
 * cell, asks Pixel for the base pattern of each pixel and, when the night flag is set, asks
 * Emission for a matching glow pixel in a second sheet. Pixel hands shared patterns to Masonry,
 * Glass, House and Shop. Min and Max use the same cell layout as the painting loop, so UVs and
 * pixels stay aligned.
 */
using System.Collections.Generic;
using UnityEngine;
namespace CalroNia
{
    static class DistrictAtlas
    {
        /// <summary>
        /// The sheet is an 8 by 8 grid of 128-pixel cells, and a tile's integer value picks its
        /// cell. A 16-pixel gutter on each side leaves a 96-pixel card in the middle.
        /// </summary>
        const int Cells = 8;
        const int Cell = 128;
        const int Gutter = 16;
        // The internal card dimensions avoid having a neighbouring facade tower
        // bleed into the top of a shorter one.
        const int Side = Cells * Cell;
        const int Inner = Cell - Gutter * 2;
        /// <summary>
        /// One base color per tile, indexed by tile value. Only as many cells are painted as there
        /// are entries, so the remaining cells stay transparent black.
        /// </summary>
        static readonly string[] Colors =
        {
            "484f56","b3aca0","978b7f","637b45","777e7a","a6aaa5","666574","e5dfcb",
            "91795a","427683","a16045","bfaa82","e0d2b7","a64b37","515868","62918a",
            "697883","343b43","5a703a","3e6548","83954e","c08a47","345778","587e78",
            "a35144","eee0c8","e5b755","527574","2c405b","987957","6e8799","89a1ae",
            "688e91","a96349","c0ae85","e1d4b8","cbad90","a98b69","b1b8b4","ad7258",
            "b99c7e","a79986","c6af8a","858d89","778f98","a56856","a45745","6b8465",
            "527b93","c2994e","655645","917461","f7d29d"
        };

        /// <summary>
        /// Lower-left UV of the tile's card, set half a pixel inside the gutter so sampling lands
        /// on pixel centres of the card.
        /// </summary>
        public static Vector2 Min(DistrictTile tile)
        {
            return Coordinate(tile, Gutter + .5f);
        }

        public static Vector2 Max(DistrictTile tile)
        {
            return Coordinate(tile, Cell - Gutter - .5f);
        }

        /// <summary>
        /// Column is index % 8 and row is index / 8. For tile value 10 that is column 2, row 1, so
        /// Min is (272.5, 144.5) / 1024 and Max is (367.5, 239.5) / 1024.
        /// </summary>
        static Vector2 Coordinate(DistrictTile tile, float offset)
        {
            var index = (int)tile;
            return new Vector2((index % Cells * Cell + offset) / Side,
                (index / Cells * Cell + offset) / Side);
        }

        /// <summary>
        /// Every texture and the material created here are appended to owned, emission sheet first,
        /// then the main sheet, then the material. With nightHarbor false, no emission sheet or
        /// glow array is made.
        /// </summary>
        public static Material Create(List<Object> owned, bool nightHarbor)
        {
            var texture = new Texture2D(Side, Side, TextureFormat.RGBA32, true);
            texture.name = "Civil districts • surface and facade atlas";
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Trilinear;
            texture.anisoLevel = 4;
            var parsed = new Color[Colors.Length];
            for (var i = 0; i < Colors.Length; i++)
                ColorUtility.TryParseHtmlString("#" + Colors[i], out parsed[i]);
            var pixels = new Color32[Side * Side];
            var illumination = nightHarbor ? new Color32[pixels.Length] : null;
            for (var tile = 0; tile < parsed.Length; tile++)
            {
                var x0 = tile % Cells * Cell;
                var y0 = tile / Cells * Cell;
                for (var y = 0; y < Cell; y++)
                {
                    for (var x = 0; x < Cell; x++)
                    {
                        // Card pixels 16 to 111 map to u from 0 to 1. Gutter pixels clamp to 0 or
                        // 1, so each gutter repeats the card's edge pattern rather than showing a
                        // seam colour.
                        var u = Mathf.Clamp01((x - Gutter) / (float)(Inner - 1));
                        var v = Mathf.Clamp01((y - Gutter) / (float)(Inner - 1));
                        var color = Pixel((DistrictTile)tile, parsed[tile], u, v);
                        // Integer hash of pixel and tile, wrapped by unchecked. After the
                        // xor-shift, the mask keeps 0 to 127, which maps to a brightness change of
                        // at most ±5.25%: 0 gives −0.0525 and 127 gives +0.0525.
                        var seed = unchecked((x - 43) * 5847759 ^
                            (y + 27) * 16777619 ^ (tile + 1) * 9271183);
                        seed = (seed ^ (seed >> 11)) & 127;
                        var micro = (seed / 127f - .5f) * .105f;
                        var finalColor = color * (1f + micro);
                        // Multiplying the colour also scaled alpha, so alpha is reset to fully
                        // opaque. Channels above 1, such as the solar frame's ×1.65, are clamped
                        // to 255 when stored as Color32.
                        finalColor.a = 1f;
                        var index = (y0 + y) * Side + x0 + x;
                        pixels[index] = finalColor;
                        if (nightHarbor)
                            illumination[index] = Emission((DistrictTile)tile, u, v);
                    }
                }
            }
            texture.SetPixels32(pixels);
            // Builds mipmaps, then drops the CPU-side pixel copy, so the texture can't be read or
            // repainted afterward.
            texture.Apply(true, true);
            var material = new Material(Shader.Find("Standard"));
            material.name = "Civil districts • opaque atlas";
            material.mainTexture = texture;
            material.color = Color.white;
            material.SetFloat("_Glossiness", .13f);
            if (nightHarbor)
            {
                // Same size and layout as the main sheet, so the emission map lines up with the
                // main UVs.
                var lights = new Texture2D(Side, Side, TextureFormat.RGBA32, true);
                lights.name = "Harbor • lit windows and lamps";
                lights.wrapMode = TextureWrapMode.Repeat;
                lights.filterMode = FilterMode.Trilinear;
                lights.SetPixels32(illumination);
                lights.Apply(true, true);
                material.SetTexture("_EmissionMap", lights);
                material.SetColor("_EmissionColor", Color.white);
                material.EnableKeyword("_EMISSION");
                owned.Add(lights);
            }
            owned.Add(texture);
            owned.Add(material);
            return material;
        }

        /// <summary>
        /// Black unless matched: the lamp tile glows fully, shed tiles light a strip above the
        /// roll-up door split by a dark centre line, and GlassBlue lights its pane area. All other
        /// tiles stay dark at night.
        /// </summary>
        static Color32 Emission(DistrictTile tile, float u, float v)
        {
            Color32 light = new Color32(0, 0, 0, 255);
            switch (tile)
            {
                case DistrictTile.Lamp:
                    light = new Color32(255, 207, 142, 255); break;
                case DistrictTile.ShedBay:
                case DistrictTile.ShedRed:
                    if (u > .26f && u < .74f && v > .79f && v < .89f &&
                        Mathf.Abs(u - .5f) > .016f)
                        light = new Color32(166, 135, 87, 255); break;
                case DistrictTile.GlassBlue:
                    if (v > .31f && v < .84f && u > .08f && u < .92f)
                        light = new Color32(138, 155, 143, 255); break;
            }
            return light;
        }

        /// <summary>
        /// Tiles without a case return their flat base colour. u and v run from 0 to 1 across the
        /// card, with v = 0 at the bottom row of the cell.
        /// </summary>
        static Color Pixel(DistrictTile tile, Color color, float u, float v)
        {
            switch (tile)
            {
                case DistrictTile.Water:
                    // Gentle moonlight: two wide currents plus low-contrast
                    // crossing swells.
                    var tau = Mathf.PI * 2f;
                    // Each sine term lies in [-1, 1], so noise spans [-2, 2]. The factor therefore
                    // stays between about 0.82 and 1.18.
                    var noise = Mathf.Sin(tau * (u * 9f + v * 3f) + 1.8f * Mathf.Sin(tau * v * 2f)) +
                        Mathf.Sin(tau * (v * 11f - u * 3f));
                    return color * (1f + .053f * noise +
                        .07f * Mathf.Sin(v * tau * 2f));
                case DistrictTile.Pavers:
                    return Masonry(color, u, v, 6);
                case DistrictTile.Brick:
                    return Masonry(color, u, v, 9);
                case DistrictTile.Walk:
                {
                    // A grid 3 pavers wide and 4 tall. A pixel within 2.3% of either grid line is
                    // darkened as a joint.
                    var paver = Mathf.Min(Mathf.Repeat(u * 3f, 1f), Mathf.Repeat(v * 4f, 1f));
                    return paver < .023f ? color * .76f : color;
                }
                case DistrictTile.Grass:
                case DistrictTile.Leaves:
                case DistrictTile.DarkLeaves:
                case DistrictTile.LightLeaves:
                case DistrictTile.Soil:
                    // Noise of roughly 0 to 1 gives shades from 0.84 to 1.14 of the base colour.
                    return color * (.84f +
                        .30f * Mathf.PerlinNoise(u * 12f + 19f, v * 13f + 8f));
                case DistrictTile.Asphalt:
                {
                    var pebbles = Mathf.PerlinNoise(u * 7f + 4f, v * 7f + 2f);
                    return color * (.92f + .16f * pebbles);
                }
                case DistrictTile.RedRoof:
                case DistrictTile.Slate:
                    // Overlapping shingle courses with only gentle edge shadows.
                    return Masonry(color, u, v, 14);
                case DistrictTile.Roof:
                case DistrictTile.Wood:
                case DistrictTile.Copper:
                case DistrictTile.Fence:
                {
                    // Eleven vertical boards across the card, each with its first 9% darkened as a
                    // gap.
                    var plank = Mathf.Repeat(u * 11f, 1f);
                    return color * (plank < .09f ? .71f : 1f);
                }
                case DistrictTile.Solar:
                {
                    // An 8 by 7 cell grid whose frame lines are brightened rather than darkened.
                    var frame = Mathf.Min(Mathf.Repeat(u * 8f, 1f), Mathf.Repeat(v * 7f, 1f));
                    return color * (frame < .09f ? 1.65f : 1f);
                }
                case DistrictTile.Glass:
                case DistrictTile.GlassBlue:
                case DistrictTile.GlassTeal:
                    return Glass(color, u, v);
                case DistrictTile.BrickBay:
                case DistrictTile.SandBay:
                case DistrictTile.CreamBay:
                case DistrictTile.PlasterBay:
                case DistrictTile.TimberBay:
                case DistrictTile.ConcreteBay:
                case DistrictTile.TerracottaBay:
                    return House(tile, color, u, v);
                case DistrictTile.Shop:
                case DistrictTile.ShopGreen:
                case DistrictTile.ShopRed:
                    return Shop(tile, color, u, v);
                case DistrictTile.Garage:
                case DistrictTile.ShedBay:
                case DistrictTile.ShedRed:
                {
                    // A large roll-up door rendered as a recessed slatted shutter.
                    var door = u > .24f && u < .76f && v < .76f;
                    // The shutter has 16 slats, each with a darker bottom 15%. Around the door,
                    // the wall has 22 vertical ribs.
                    if (door)
                        return color * (Mathf.Repeat(v * 16f, 1f) < .15f ? .45f : .63f);
                    return color * (Mathf.Repeat(u * 22f, 1f) < .11f ? .76f : 1f);
                }
                case DistrictTile.ContainersRed:
                case DistrictTile.ContainersGreen:
                case DistrictTile.ContainersBlue:
                case DistrictTile.ContainersYellow:
                {
                    // A darkened outer frame, then a small light plate near the top left, then 20
                    // corrugation ribs.
                    if (u < .055f || u > .945f || v < .065f || v > .935f)
                        return color * .73f;
                    if (u > .16f && u < .32f && v > .69f && v < .74f)
                        return new Color(.83f, .80f, .68f);
                    return color * (Mathf.Repeat(u * 20f, 1f) < .23f ? .65f : 1f);
                }
            }
            return color;
        }

        /// <summary>
        /// Each course advances the brick column by half a brick, since 0.125 × 4 = 0.5, which
        /// gives a running bond. Mortar is the bottom 8.5% of each course and the first 3.7% of
        /// each brick. For 6 courses at v = 0.5, row is exactly 3, so the pixel is mortar. Each
        /// brick's shade samples the noise half a cell off the whole numbers, where it is constant.
        /// </summary>
        static Color Masonry(Color color, float u, float v, int courses)
        {
            var row = v * courses;
            var brick = (u + Mathf.Floor(row) * .125f) * 4f;
            var mortar = Mathf.Repeat(row, 1f) < .085f ||
                Mathf.Repeat(brick, 1f) < .037f;
            return mortar
                ? color * .79f
                : color * (.91f + .15f *
                    Mathf.PerlinNoise(Mathf.Floor(brick) + .5f, Mathf.Floor(row) + 2.5f));
        }

        static Color Glass(Color color, float u, float v)
        {
            var frame = u < .055f || u > .945f || v > .94f;
            if (frame)
                return color * .63f;
            if (v < .24f)
                return color * .72f;   // dark solid spandrel below every window row
            var seam = u > .48f && u < .51f;
            if (seam)
                return color * .61f;   // a restrained vertical mullion
            // Brightness rises with v from 0.60 toward 1.13, plus a slow sine shimmer across u.
            return color * (.60f + .53f * v + .17f * Mathf.Sin(u * 2.7f + v));
        }

        static Color House(DistrictTile tile, Color color, float u, float v)
        {
            // Only brick and terracotta bays get 13-course masonry; other bays use a plain wall
            // colour.
            var stone = tile == DistrictTile.BrickBay ||
                tile == DistrictTile.TerracottaBay ? Masonry(color, u, v, 13) : color;
            var plinth = v < .065f || v > .96f;
            if (plinth)
                return stone * .82f;
            var window = u > .16f && u < .84f && v > .21f && v < .81f;
            if (window)
            {
                if (v < .26f)
                    return color * .67f;    // solid spandrel below the recessed opening
                // A frame band sits at the left, right and top of the opening. TimberBay paints it
                // a fixed colour instead of a lighter base colour.
                var frame = u < .2f || u > .8f || v > .77f;
                if (frame)
                    return tile == DistrictTile.TimberBay
                        ? new Color(.35f, .48f, .42f)
                        : color * 1.12f;
                // Cross bars near u = 0.5 and v = 0.49 split the pane into four lights.
                if (Mathf.Abs(u - .5f) < .018f || Mathf.Abs(v - .49f) < .019f)
                    return color * .79f;
                var interior = new Color(.28f, .42f, .48f);
                // Outer panes are dimmed to 78%, and every pane brightens toward the top.
                if (u < .29f || u > .7f)
                    interior *= .78f;
                return interior * (.73f + .43f * v);
            }
            return stone;
        }

        static Color Shop(DistrictTile tile, Color color, float u, float v)
        {
            // Side pilasters keep the wall colour and frame the awning and window.
            var side = u < .09f || u > .91f;
            if (side)
                return color;
            var awning = tile == DistrictTile.ShopRed
                ? new Color(.69f, .31f, .26f)
                : tile == DistrictTile.ShopGreen
                    ? new Color(.34f, .52f, .40f)
                    : new Color(.29f, .42f, .53f);
            // Eight stripes per awning, with the first 31% of each blended toward white. Below the
            // awning, a darker valance band follows.
            if (v > .65f && v < .89f)
                return Mathf.Repeat(u * 8f, 1f) < .31f
                    ? Color.Lerp(awning, Color.white, .34f) : awning;
            if (v > .56f && v <= .65f)
                return awning * .61f;
            var glass = new Color(.32f, .45f, .48f) * (.78f + .41f * v);
            // Only v below 0.14 takes effect here, because v above 0.65 has already returned. It
            // paints a solid base under the glass.
            var plinth = v < .14f || v > .89f;
            if (plinth)
                return color;
            if (Mathf.Abs(u - .5f) < .025f || Mathf.Abs(v - .33f) < .018f)
                return color * .68f;
            return glass;
        }
    }
}
