/*
 * Builds mission scenery from Unity primitives and line renderers: ground rings for targets and
 * areas, landmark towers in three styles, balloons and coloured beacons. Every builder first makes
 * an empty root through Group and then hangs child parts on it through Piece. Piece colours each
 * part from the shared palette via WorldBuilder.Material, turns off its shadows and drops its
 * collider unless the part is solid. Heights come from WorldBuilder.Current.GroundHeight, so a
 * current world must exist before Marker or Landmark runs. MarkFound recolours a beacon after it
 * has been built.
 */
using UnityEngine;
using UnityEngine.Rendering;
using System;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using UnityEngine.UI;

namespace CalroNia
{
    internal static class MissionGeometry
    {
        static readonly Color Amber = new Color(1f, .52f, .035f);
        static readonly Color Aqua = new Color(.035f, .8f, .88f);
        static readonly Color Navy = new Color(.065f, .15f, .23f);
        static readonly Color White = new Color(.95f, .95f, .9f);

        /// <summary>
        /// The parent is set without keeping world position, and then the world position is
        /// assigned, so position is always in world space whatever the parent's transform is.
        /// </summary>
        internal static GameObject Group(string name, Vector3 position, Transform parent)
        {
            var go = new GameObject(name); go.transform.SetParent(parent, false); go.transform.position = position; return go;
        }

        internal static void Marker(string name, Vector3 position, float radius, Transform parent, bool area)
        {
            var root = Group(name, position, parent);
            var line = root.AddComponent<LineRenderer>();
            line.useWorldSpace = false;
            line.loop = true;
            line.positionCount = area ? 64 : 32;
            line.startWidth = line.endWidth = area ? .22f : .07f;
            line.sharedMaterial = WorldBuilder.Material(area ? Amber : Aqua);
            line.shadowCastingMode = ShadowCastingMode.Off;
            // Walks the circle in equal steps, so 32 points give 11.25 degrees each. Each point
            // drops onto the terrain height under it, converted to local height and lifted by .09
            // so the line is not buried, and the ring follows slopes instead of staying flat.
            for (int i = 0; i < line.positionCount; i++)
            {
                float angle = i * Mathf.PI * 2f / line.positionCount;
                float x = Mathf.Cos(angle) * radius;
                float z = Mathf.Sin(angle) * radius;
                float y = WorldBuilder.Current.GroundHeight(position + new Vector3(x, 0f, z));
                line.SetPosition(i, new Vector3(x, y - position.y + .09f, z));
            }
            // Point markers also get two crossed flat bars at the centre. A unit cube scaled by
            // radius reaches radius/2 on each side.
            if (area) return;
            Piece(root.transform, PrimitiveType.Cube, new Vector3(0f, .08f, 0f), new Vector3(radius, .02f, .11f), Aqua);
            Piece(root.transform, PrimitiveType.Cube, new Vector3(0f, .08f, 0f), new Vector3(.11f, .02f, radius), Aqua);
        }

        /// <summary>
        /// The root sits at target, so target.y is the top of the tower, and the body is centred
        /// halfway down so it fills the space from ground to top. A cylinder primitive is two units
        /// tall, hence the .5 factor for the harbor body: with height 10, both shapes end up 10
        /// tall. harbor picks a lantern top, second alone picks a platform with posts and mast, and
        /// neither picks a clock tower.
        /// </summary>
        internal static Transform Landmark(string name, Vector3 target, Transform parent, bool harbor, bool second)
        {
            var root = Group(name, target, parent).transform;
            float ground = WorldBuilder.Current.GroundHeight(target);
            float height = target.y - ground;
            var body = harbor ? PrimitiveType.Cylinder : PrimitiveType.Cube;
            Piece(root, body, new Vector3(0f, -height * .5f, 0f), new Vector3(2f, height * (harbor ? .5f : 1f), 2f), second ? Navy : Amber, true);
            // Adds three white bands at a quarter, a half and three quarters of the way down.
            for (int i = 1; i <= 3; i++)
                Piece(root, body, new Vector3(0f, -height * i / 4f, 0f), new Vector3(2.07f, .45f, 2.07f), White);
            Piece(root, PrimitiveType.Cylinder, Vector3.zero, new Vector3(2.85f, .22f, 2.85f), Navy);
            if (harbor)
            {
                var color = second ? new Color(.15f, .95f, .63f) : new Color(1f, .61f, .19f);
                Piece(root, PrimitiveType.Cylinder, new Vector3(0f, .6f, 0f), new Vector3(1.7f, .6f, 1.7f), White);
                var lens = Piece(root, PrimitiveType.Cylinder, new Vector3(0f, 1.28f, 0f), new Vector3(1.76f, .34f, 1.76f), color);
                // Turns on emission in the lens material so it glows in its own colour, and the
                // 1.9 factor makes it brighter than the base. The point light near it casts the
                // same colour on the surroundings.
                var material = lens.GetComponent<Renderer>().sharedMaterial;
                material.EnableKeyword("_EMISSION");
                material.SetColor("_EmissionColor", color * 1.9f);
                Piece(root, PrimitiveType.Sphere, new Vector3(0f, 1.81f, 0f), new Vector3(2.05f, .76f, 2.05f), Navy);
                var light = Group("Навигационный огонь", target + Vector3.up * 1.5f, root).AddComponent<Light>();
                light.type = LightType.Point; light.range = 17f; light.intensity = 4f; light.color = color;
            }
            else if (second)
            {
                Piece(root, PrimitiveType.Cube, new Vector3(0f, .3f, 0f), new Vector3(3.35f, .24f, 3.35f), Aqua);
                // Places four corner posts, with x and z each taking -1 and +1.
                for (int x = -1; x <= 1; x += 2)
                    for (int z = -1; z <= 1; z += 2)
                        Piece(root, PrimitiveType.Cube, new Vector3(x * 1.25f, 1.1f, z * 1.25f), new Vector3(.21f, 1.6f, .21f), White);
                Piece(root, PrimitiveType.Cube, new Vector3(0f, 1.99f, 0f), new Vector3(3.75f, .24f, 3.75f), Navy);
                Piece(root, PrimitiveType.Cube, new Vector3(0f, 2.62f, 0f), new Vector3(.09f, 1.26f, .09f), White);
            }
            else
            {
                Piece(root, PrimitiveType.Cube, new Vector3(0f, 1.02f, 0f), new Vector3(2.27f, 2.04f, 2.27f), Amber, true);
                // Each face gets its own pivot turned in 90 degree steps about the vertical. The
                // pivot is created at target, which is the root's own position, so its parts are
                // built once facing -z and the rotation carries them to all four sides.
                for (int face = 0; face < 4; face++)
                {
                    var pivot = Group("Часы", target, root).transform; pivot.localRotation = Quaternion.Euler(0f, face * 90f, 0f);
                    var dial = Piece(pivot, PrimitiveType.Cylinder, new Vector3(0, 1.04f, -1.15f), new Vector3(1.9f, .07f, 1.9f), Navy);
                    // The cylinder's axis is vertical, so tipping it 90 degrees about x stands it
                    // up as an outward-facing dial, and the white face reuses that rotation.
                    dial.localRotation = Quaternion.Euler(90f, 0f, 0f);
                    Piece(pivot, PrimitiveType.Cylinder, new Vector3(0, 1.04f, -1.22f), new Vector3(1.69f, .03f, 1.69f), White).localRotation = dial.localRotation;
                    // Tick marks sit every 90 degrees, each pushed .65 from the dial centre by the
                    // same rotation that turns it.
                    for (int mark = 0; mark < 4; mark++)
                    {
                        var rot = Quaternion.Euler(0f, 0f, mark * 90f);
                        Piece(pivot, PrimitiveType.Cube, new Vector3(0f, 1.04f, -1.265f) + rot * new Vector3(0f, .65f, 0f), new Vector3(.08f, .17f, .04f), Navy).localRotation = rot;
                    }
                    // The two hands are set at fixed angles, so every face shows the same constant
                    // time.
                    Piece(pivot, PrimitiveType.Cube, new Vector3(.16f, 1f, -1.29f), new Vector3(.13f, .51f, .036f), Navy).localRotation = Quaternion.Euler(0f, 0f, -104f);
                    Piece(pivot, PrimitiveType.Cube, new Vector3(-.14f, 1.25f, -1.3f), new Vector3(.09f, .72f, .036f), Navy).localRotation = Quaternion.Euler(0f, 0f, 33f);
                }
                Piece(root, PrimitiveType.Cylinder, new Vector3(0f, 2.13f, 0f), new Vector3(2.84f, .16f, 2.84f), Navy);
                Piece(root, PrimitiveType.Sphere, new Vector3(0f, 2.61f, 0f), new Vector3(2.1f, .98f, 2.1f), Navy);
            }
            return root;
        }

        internal static Transform Balloon(string name, Vector3 position, Transform parent)
        {
            var root = Group(name, position, parent).transform;
            Piece(root, PrimitiveType.Sphere, Vector3.zero, new Vector3(7f,8f,7f), Amber);
            Piece(root, PrimitiveType.Sphere, new Vector3(0,.12f,0), new Vector3(7.06f,3.6f,7.06f), White);
            Piece(root, PrimitiveType.Cylinder, new Vector3(0,-4.1f,0), new Vector3(1.6f,.58f,1.6f), Amber);
            for(int x=-1;x<=1;x+=2)
                for(int z=-1;z<=1;z+=2)
                    Piece(root, PrimitiveType.Cube, new Vector3(x*.6f,-5,z*.6f), new Vector3(.07f,1.7f,.07f), Navy);
            Piece(root, PrimitiveType.Cube, new Vector3(0,-5.7f,0), new Vector3(1.7f,.8f,1.7f), Navy);
            return root;
        }

        internal static Transform Beacon(string name, Vector3 position, Transform parent, int index)
        {
            var root = Group(name, position, parent).transform;
            // index 0 gives amber, 1 gives green, and any other value gives aqua.
            Color color = index == 0 ? Amber : index == 1 ? new Color(.3f,.85f,.13f) : Aqua;
            Piece(root, PrimitiveType.Cube, new Vector3(0f,-.16f,0), new Vector3(.58f,.43f,.46f), color);
            Piece(root, PrimitiveType.Cylinder, new Vector3(0f,.2f,0), new Vector3(.1f,.24f,.1f), Navy);
            Piece(root, PrimitiveType.Sphere, new Vector3(0f,.45f,0), new Vector3(.27f,.27f,.27f), color);
            return root;
        }

        /// <summary>
        /// Turns every renderer under the beacon grey. This reaches all of its parts because Piece
        /// parents them under the beacon's root.
        /// </summary>
        internal static void MarkFound(Transform beacon)
        {
            foreach (var renderer in beacon.GetComponentsInChildren<Renderer>())
                renderer.sharedMaterial = WorldBuilder.Material(new Color(.25f,.32f,.32f));
        }

        static Transform Piece(Transform parent, PrimitiveType type, Vector3 position, Vector3 scale, Color color, bool solid = false)
        {
            var go = GameObject.CreatePrimitive(type); go.transform.SetParent(parent, false);
            go.transform.localPosition = position; go.transform.localScale = scale;
            var collider = go.GetComponent<Collider>();
            // Disabling the collider first keeps it out of physics for the rest of the frame,
            // because Destroy only takes effect after the current update.
            if (!solid) { collider.enabled = false; UnityEngine.Object.Destroy(collider); }
            var renderer = go.GetComponent<Renderer>(); renderer.sharedMaterial = WorldBuilder.Material(color); renderer.shadowCastingMode = ShadowCastingMode.Off;
            return go.transform;
        }
    }
}
