/*
 * Collects faces in memory, each mapped onto one tile of the shared atlas, and bakes them into a
 * Unity mesh. Quad and Triangle feed Face, which keeps the vertex, normal, UV and index lists in
 * step. Ground, Box, Walls, Wall, Gable and Frustum build shapes from those faces.
 * RotateQuarterTurn changes every face added so far, and Bake copies the current lists into a mesh
 * without clearing them.
 */
using System.Collections.Generic;
using UnityEngine;
namespace CalroNia
{
    sealed class DistrictMesh
    {
        /// <summary>
        /// The vertex, normal and UV lists always have the same length. Indices come in triples
        /// that point into them.
        /// </summary>
        readonly List<Vector3> vertices = new List<Vector3>();
        readonly List<Vector3> normals = new List<Vector3>();
        readonly List<Vector2> uv = new List<Vector2>();
        readonly List<int> indices = new List<int>();
        public bool Empty { get { return indices.Count == 0; } }

        public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, DistrictTile tile)
        {
            Face(a, b, c, d, tile, false);
        }

        public void Triangle(Vector3 a, Vector3 b, Vector3 c, DistrictTile tile)
        {
            Face(a, b, c, c, tile, true);
        }

        /// <summary>
        /// Each face gets its own vertices, so no vertex is shared and shading is flat. The face
        /// normal comes from a, b and c only, so a quad is assumed to be flat. Changing the vertex
        /// order flips the normal and the triangle winding together.
        /// </summary>
        void Face(Vector3 a, Vector3 b, Vector3 c, Vector3 d, DistrictTile tile, bool triangle)
        {
            var start = vertices.Count;
            var normal = Vector3.Cross(b - a, c - a).normalized;
            vertices.Add(a); vertices.Add(b); vertices.Add(c);
            Vector2 min = DistrictAtlas.Min(tile), max = DistrictAtlas.Max(tile);
            // a maps to the card's lower-left UV, b to lower-right and c to upper-right. For a
            // triangle, d is never used.
            uv.Add(min); uv.Add(new Vector2(max.x, min.y)); uv.Add(max);
            normals.Add(normal); normals.Add(normal); normals.Add(normal);
            indices.Add(start); indices.Add(start + 1); indices.Add(start + 2);
            if (triangle)
                return;
            vertices.Add(d); normals.Add(normal); uv.Add(new Vector2(min.x, max.y));
            indices.Add(start); indices.Add(start + 2); indices.Add(start + 3);
        }

        /// <summary>
        /// A flat rectangle centred on (x, z) at height y, with its normal pointing up.
        /// </summary>
        public void Ground(float x, float y, float z, float w, float d, DistrictTile tile)
        {
            Quad(new Vector3(x - w / 2, y, z - d / 2), new Vector3(x - w / 2, y, z + d / 2),
                new Vector3(x + w / 2, y, z + d / 2), new Vector3(x + w / 2, y, z - d / 2), tile);
        }

        /// <summary>
        /// Four outward walls, a roof on top and a downward floor, all from the box's corner
        /// points.
        /// </summary>
        public void Box(Vector3 center, Vector3 size, DistrictTile wall, DistrictTile roof)
        {
            Vector3 lo = center - size / 2f, hi = center + size / 2f;
            Walls(lo, hi, wall);
            Ground(center.x, hi.y, center.z, size.x, size.z, roof);
            Quad(new Vector3(lo.x, lo.y, hi.z), new Vector3(lo.x, lo.y, lo.z),
                new Vector3(hi.x, lo.y, lo.z), new Vector3(hi.x, lo.y, hi.z), wall);
        }

        /// <summary>
        /// Each call runs its base edge in the order that makes that wall's normal point out of the
        /// box.
        /// </summary>
        public void Walls(Vector3 lo, Vector3 hi, DistrictTile tile)
        {
            Wall(new Vector3(lo.x, lo.y, lo.z), new Vector3(lo.x, lo.y, hi.z), hi.y, tile);
            Wall(new Vector3(hi.x, lo.y, hi.z), new Vector3(hi.x, lo.y, lo.z), hi.y, tile);
            Wall(new Vector3(hi.x, lo.y, lo.z), new Vector3(lo.x, lo.y, lo.z), hi.y, tile);
            Wall(new Vector3(lo.x, lo.y, hi.z), new Vector3(hi.x, lo.y, hi.z), hi.y, tile);
        }

        public void Wall(Vector3 a, Vector3 b, float top, DistrictTile tile)
        {
            Quad(a, b, new Vector3(b.x, top, b.z), new Vector3(a.x, top, a.z), tile);
        }

        /// <summary>
        /// Two roof slopes meet at a ridge along z at eaves + rise, and the two triangular ends
        /// take the wall tile. w is the full width across the ridge.
        /// </summary>
        public void Gable(float x, float z, float w, float d, float eaves, float rise,
            DistrictTile wall, DistrictTile roof)
        {
            var a = new Vector3(x - w / 2, eaves, z - d / 2);
            var b = new Vector3(x - w / 2, eaves, z + d / 2);
            var c = new Vector3(x + w / 2, eaves, z + d / 2);
            var e = new Vector3(x + w / 2, eaves, z - d / 2);
            var f = new Vector3(x, eaves + rise, z - d / 2);
            var g = new Vector3(x, eaves + rise, z + d / 2);
            Quad(a, b, g, f, roof); Quad(f, g, c, e, roof);
            Triangle(e, a, f, wall); Triangle(b, c, g, wall);
        }

        /// <summary>
        /// A ring of sides faces about a vertical axis, from radius bottom at at.y up to radius top
        /// at height. A sides value of 0 adds nothing.
        /// </summary>
        public void Frustum(Vector3 at, float bottom, float top, float height, int sides,
            DistrictTile tile, float rotation = 0)
        {
            for (var i = 0; i < sides; i++)
            {
                var angle = rotation + Mathf.PI * 2 * i / sides;
                var next = rotation + Mathf.PI * 2 * (i + 1) / sides;
                var ring = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
                var nextRing = new Vector3(Mathf.Cos(next), 0, Mathf.Sin(next));
                Vector3 bottomA = at + ring * bottom, bottomB = at + nextRing * bottom;
                var topA = at + ring * top + Vector3.up * height;
                // A zero top radius makes each side a triangle meeting at the apex, which gives a
                // cone or pyramid.
                if (top == 0)
                    Triangle(bottomA, topA, bottomB, tile);
                else
                    Quad(bottomA, topA, at + nextRing * top + Vector3.up * height,
                        bottomB, tile);
            }
        }

        /// <summary>
        /// (x, y, z) becomes (z, y, −x) about the origin, so (1, 0, 0) goes to (0, 0, −1). Normals
        /// turn the same way, and a rotation keeps the winding, so faces stay outward. Only faces
        /// already added are turned.
        /// </summary>
        public void RotateQuarterTurn()
        {
            for (var i = 0; i < vertices.Count; i++)
            {
                var v = vertices[i];
                var n = normals[i];
                vertices[i] = new Vector3(v.z, v.y, -v.x);
                normals[i] = new Vector3(n.z, n.y, -n.x);
            }
        }

        /// <summary>
        /// The mesh is appended to owned. The lists are kept, so later calls can add to what a
        /// second Bake would include.
        /// </summary>
        public Mesh Bake(string name, List<Object> owned)
        {
            var m = new Mesh { name = name };
            // Above 65535 vertices, the default 16-bit indices can't address every vertex, so
            // 32-bit indices are used.
            if (vertices.Count > 65535) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.SetVertices(vertices); m.SetNormals(normals);
            m.SetUVs(0, uv); m.SetTriangles(indices, 0); m.RecalculateBounds();
            owned.Add(m);
            return m;
        }
    }
}
