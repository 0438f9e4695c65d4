/*
 * Builds a scaled 3D model of a drone from a DroneConfig and then animates it every frame. The
 * constructor creates shared materials, procedural textures and meshes, and the body parts; they
 * are sized from half the frame diameter and from the propeller size. Each rotor gets a rotating
 * blade node stored in spinners and a non-rotating blur disc stored in blur, at the same index.
 * When the config is a VTOL, BuildWing also records hinge nodes and a pusher propeller. Update
 * then spins the blades, swaps blades for discs at high RPM and deflects the hinges. Dispose
 * destroys the hierarchy and every asset kept in owned.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CalroNia
{
    /// <summary>
    /// Mesh-based aircraft model whose propellers actually rotate according to motor RPM.
    /// </summary>
    internal sealed class AirframeArt
    {
        /// <summary>
        /// Every GameObject built here is placed on this layer, including the root, the nodes and
        /// the primitives.
        /// </summary>
        public const int VisualLayer = 29;
        /// <summary>
        /// Parent of the whole model, so destroying it removes every part at once.
        /// </summary>
        readonly Transform root;
        /// <summary>
        /// Set only by BuildWing, so Update treats a non-null value as proof that the four
        /// control-surface hinges below also exist.
        /// </summary>
        Transform pusher;
        GameObject pusherBlur;
        Transform leftAileron, rightAileron, elevator, rudder;
        /// <summary>
        /// Last control input applied to the hinges, so their rotations are rewritten only when the
        /// input changes.
        /// </summary>
        Vector3 lastVtolControls;
        /// <summary>
        /// Indexed by rotor; each entry is a node holding the blades, and rotating it turns all of
        /// them together.
        /// </summary>
        readonly Transform[] spinners;
        /// <summary>
        /// Blur disc for the rotor at the same index; it sits beside the spinner rather than under
        /// it, so it never rotates.
        /// </summary>
        readonly GameObject[] blur;
        /// <summary>
        /// Unit box mesh shared by every Plate call; each part's size comes from its localScale.
        /// </summary>
        readonly Mesh plateMesh;
        readonly Material carbon, anodized, aluminum, copper, shell, rubber, glass, white, amber, cyan, diskMaterial;
        /// <summary>
        /// Materials, meshes and textures created here; they are not destroyed along with the
        /// GameObjects, so Dispose destroys them from this list.
        /// </summary>
        readonly List<Object> owned = new List<Object>();

        public AirframeArt(Transform parent, DroneConfig config, float clearance)
        {
            root = new GameObject("Airframe render model") { layer = VisualLayer }.transform;
            root.SetParent(parent, false);
            // Both arrays are sized from rotorCount, and Update reads telemetry at the same
            // indices, so telemetry must hold at least this many entries.
            spinners = new Transform[config.rotorCount];
            blur = new GameObject[config.rotorCount];
            // Must be built before any Plate call below, because every plate shares this mesh.
            plateMesh = Own(BeveledPlate());
            // Frames under 0.65 m get an orange shell, a "LiPo pack" label and slimmer arms in
            // BuildRotor.
            bool micro = config.frameDiameterM < .65f;
            // Half the frame diameter; nearly every part offset and size below is a fraction of
            // it, so the model scales with the frame.
            float frame = config.frameDiameterM * .5f;
            // Holds the full propeller diameter in metres, at 0.0254 m per inch: a 5-inch prop
            // gives 0.127. The blade and disc builders take it as a diameter.
            float propDiameter = (float)config.prop.diameterInch * .0254f;
            carbon = Surface("Carbon laminate", new Color(.29f, .33f, .34f), .22f, .42f);
            carbon.mainTexture = MakeCarbon(); carbon.mainTextureScale = new Vector2(4, 4);
            anodized = Surface("Anodized aluminium", new Color(.19f, .23f, .25f), .64f, .37f);
            aluminum = Surface("Machined aluminium", new Color(.65f, .7f, .72f), .60f, .34f);
            copper = Surface("Copper windings", new Color(.78f, .43f, .22f), .52f, .33f);
            shell = Surface("Aircraft shell", micro ? new Color(.87f, .48f, .18f) : new Color(.80f, .82f, .76f), .08f, .42f);
            rubber = Surface("Soft mounts and straps", new Color(.12f, .15f, .16f), 0, .10f);
            glass = Surface("Camera optics", new Color(.13f, .34f, .37f), .55f, .73f);
            white = Surface("Propeller laminate", new Color(.64f, .7f, .67f), .13f, .37f);
            amber = Surface("Forward marker", new Color(.96f, .56f, .22f), .05f, .26f, .52f);
            cyan = Surface("Rear marker", new Color(.20f, .77f, .77f), .05f, .26f, .48f);
            // Its color multiplies the radial alpha texture, so the 0.57 alpha scales the disc's
            // transparency everywhere.
            Material exposure = new Material(Shader.Find("UI/Default")) { name = "Propeller exposure blur" };
            exposure.mainTexture = MakeBladeExposure();
            exposure.color = new Color(.82f, .88f, .87f, .57f);
            diskMaterial = Own(exposure);
            Plate(root, "Bottom carbon plate", new Vector3(0, -frame * .115f, 0), new Vector3(frame * .58f, frame * .043f, frame * .85f), carbon);
            Plate(root, "Upper carbon plate", new Vector3(0, frame * .113f, 0), new Vector3(frame * .57f, frame * .052f, frame * .82f), carbon);
            Plate(root, micro ? "LiPo pack" : "Avionics cover", new Vector3(0, frame * .245f, -frame * .025f), new Vector3(frame * .49f, frame * .21f, frame * .57f), shell);
            // Runs for side -1 and +1, mirroring each strap and standoff pair across the
            // centreline.
            for (int side = -1; side <= 1; side += 2)
            {
                Plate(root, "Battery strap", new Vector3(0, frame * .255f, frame * .16f * side), new Vector3(frame * .53f, frame * .235f, frame * .066f), rubber);
                for (int fb = -1; fb <= 1; fb += 2)
                {
                    Part(root, "Chassis standoff", PrimitiveType.Cylinder, new Vector3(side * frame * .235f, 0, fb * frame * .32f), new Vector3(frame * .062f, frame * .125f, frame * .062f), anodized);
                    Part(root, "Fastener", PrimitiveType.Cylinder, new Vector3(side * frame * .235f, frame * .147f, fb * frame * .32f), new Vector3(frame * .067f, frame * .01f, frame * .067f), aluminum);
                }
            }
            // Housing and lens are tilted by 15° and the barrel by 75°; together these give one
            // shared upward camera tilt.
            Transform housing = Plate(root, "Camera housing", new Vector3(0, frame * .037f, frame * .423f), new Vector3(frame * .25f, frame * .21f, frame * .22f), anodized);
            housing.localRotation = Quaternion.Euler(-15, 0, 0);
            Transform lensBarrel = Part(root, "Lens barrel", PrimitiveType.Cylinder, new Vector3(0, frame * .050f, frame * .552f), new Vector3(frame * .169f, frame * .05f, frame * .169f), rubber);
            lensBarrel.localRotation = Quaternion.Euler(75, 0, 0);
            Transform lens = Part(root, "Lens glass", PrimitiveType.Sphere, new Vector3(0, frame * .064f, frame * .598f), new Vector3(frame * .123f, frame * .123f, frame * .034f), glass);
            lens.localRotation = Quaternion.Euler(-15, 0, 0);
            // The equipment case appears only when the payload mass is positive and sits at the
            // configured payload offset.
            if (config.payloadKg > 0)
            {
                Plate(root, "Equipment case", config.payloadOffsetM, Vector3.one * frame * .4f, anodized);
                Plate(root, "Equipment case strap", config.payloadOffsetM + Vector3.up * frame * .19f, new Vector3(frame * .4f, frame * .042f, frame * .23f), shell);
            }
            // Pitch-to-diameter ratio, e.g. 4.5/5 = 0.9; BladeMesh turns it into blade angle. One
            // blade mesh and one disc mesh are shared by all rotors.
            Mesh blade = Own(BladeMesh(propDiameter, (float)(config.prop.pitchInch / config.prop.diameterInch)));
            Mesh disk = Own(DiskMesh(propDiameter));
            for (int i = 0; i < config.rotorCount; i++)
            {
                Vector3 hub = config.RotorPosition(i);
                // When IsCoaxial is true, only even-indexed rotors build landing gear; otherwise
                // every rotor does.
                BuildRotor(i, hub, frame, propDiameter, clearance, config.prop.blades, blade, disk, micro,
                    !config.IsCoaxial || i % 2 == 0);
                // The offset of frame*0.192 matches the shaft height in BuildRotor (scale equals
                // frame there), so the ring surrounds the blades.
                if (config.airframe == AirframeKind.Ducted)
                    BuildDuct(hub + Vector3.up * frame * .192f, propDiameter);
            }
            if (config.IsVtol) BuildWing(config.vtol, frame);
            Plate(root, "Gimbal body", new Vector3(0, -frame * .14f, frame * .39f), new Vector3(frame * .17f, frame * .16f, frame * .19f), anodized);
        }

        /// <summary>
        /// Registers an asset for destruction in Dispose and returns it, so it can wrap a creation
        /// call inline.
        /// </summary>
        T Own<T>(T value) where T : Object { owned.Add(value); return value; }

        Material Surface(string name, Color color, float metallic, float smoothness, float glow = 0)
        {
            Material material = Own(new Material(Shader.Find("Standard")) { color = color, name = name });
            material.SetFloat("_Metallic", metallic); material.SetFloat("_Glossiness", smoothness);
            // The marker materials pass a glow value and become emissive at color times glow; the
            // other surfaces pass none and have no emission.
            if (glow > 0) { material.EnableKeyword("_EMISSION"); material.SetColor("_EmissionColor", color * glow); }
            return material;
        }

        /// <summary>
        /// Builds one rotor: arm, ESC, leads, motor stack, spinner and blur disc, plus landing gear
        /// when landingLeg is set. Arm positions are fractions of hub, so every part lies along the
        /// line from the centre out to the motor.
        /// </summary>
        void BuildRotor(int i, Vector3 hub, float scale, float diameter, float clearance, int blades,
            Mesh blade, Mesh disk, bool micro, bool landingLeg)
        {
            Transform arm = Plate(root, "Carbon arm", hub * .57f,
                new Vector3(scale * (micro ? .11f : .125f), scale * .086f, scale * .94f), carbon);
            // Points the arm's long local z axis (scale*0.94) from the centre toward the hub; the
            // ESC and the leads copy this rotation.
            arm.localRotation = Quaternion.LookRotation(hub, Vector3.up);
            Plate(root, "ESC casing", hub * .64f + Vector3.up * scale * .063f,
                new Vector3(scale * .112f, scale * .068f, scale * .24f), anodized).localRotation = arm.localRotation;
            for (int wire = -1; wire <= 1; wire++)
            {
                // wire runs -1, 0, +1, spacing three leads sideways along the arm's right axis;
                // the middle one uses rubber and the outer two copper.
                Vector3 offset = arm.localRotation * Vector3.right * wire * scale * .028f;
                Part(root, "ESC lead", PrimitiveType.Cube, hub * .8f + Vector3.up * scale * .048f + offset,
                    new Vector3(scale * .018f, scale * .016f, scale * .2f), wire == 0 ? rubber : copper).localRotation = arm.localRotation;
            }
            Part(root, "Motor base", PrimitiveType.Cylinder, hub + Vector3.up * scale * .051f, new Vector3(diameter * .265f, scale * .038f, diameter * .265f), aluminum);
            Part(root, "Winding ring", PrimitiveType.Cylinder, hub + Vector3.up * scale * .098f, new Vector3(diameter * .218f, scale * .024f, diameter * .218f), copper);
            Part(root, "Motor bell", PrimitiveType.Cylinder, hub + Vector3.up * scale * .137f, new Vector3(diameter * .244f, scale * .046f, diameter * .244f), anodized);
            // Height of the propeller plane; the hub, the spinner and the blur disc all sit here.
            Vector3 shaft = hub + Vector3.up * scale * .192f;
            Part(root, "Propeller hub", PrimitiveType.Cylinder, shaft, new Vector3(diameter * .15f, scale * .025f, diameter * .15f), aluminum);
            // Starting yaw is i*37 mod 90, so the rotors begin at different angles: i=1 gives 37°,
            // i=2 gives 74°, i=3 gives 21°.
            Transform prop = Node(root, "Propeller"); prop.localPosition = shaft; prop.localRotation = Quaternion.Euler(0, i * 37 % 90, 0);
            spinners[i] = prop;
            // Blades are spaced evenly, 360/blades degrees apart, e.g. 120° for three. Even rotors
            // use white and odd ones anodized, the same parity that sets spin direction in Update.
            for (int b = 0; b < blades; b++)
                Shape(prop, "Twisted blade", blade, i % 2 == 0 ? white : anodized).localRotation =
                    Quaternion.Euler(0, b * 360f / blades, 0);
            // Parented to root and not to prop, so the disc stays still while the blades turn;
            // shadows are off for the transparent disc.
            Transform blurDisc = Shape(root, "Spinning prop disc", disk, diskMaterial);
            blurDisc.localPosition = shaft; var blurRenderer = blurDisc.GetComponent<MeshRenderer>();
            blurRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            blurRenderer.receiveShadows = false;
            blur[i] = blurDisc.gameObject; blur[i].SetActive(false);
            if (!landingLeg) return;
            // hub is a copy, so zeroing y only moves the gear onto the horizontal plane below the
            // arm.
            hub.y = 0;
            // The plate mesh spans ±0.5, so a strut centred at -clearance/2 with height clearance
            // runs from y=0 down to -clearance.
            Vector3 inner = hub * .7f - Vector3.up * clearance * .5f;
            Plate(root, "Landing strut", inner, new Vector3(scale * .047f, clearance, scale * .066f), anodized);
            // The foot is centred at -(clearance - scale*0.025) with height scale*0.05, so its
            // bottom also reaches -clearance.
            Plate(root, "Rubber foot", hub * .7f - Vector3.up * (clearance - scale * .025f), new Vector3(scale * .105f, scale * .05f, scale * .1f), rubber);
            // Rotors with positive z (forward) get the amber marker and the rest cyan.
            Plate(root, hub.z > 0 ? "Forward marker" : "Rear marker", hub * .86f - Vector3.up * scale * .049f,
                new Vector3(scale * .1f, scale * .033f, scale * .065f), hub.z > 0 ? amber : cyan);
        }

        void BuildDuct(Vector3 position, float diameter)
        {
            Transform g = Node(root, "Propeller duct"); g.localPosition = position;
            var line = g.gameObject.AddComponent<LineRenderer>();
            // Local-space, looped, 24-point ring, so the duct moves with the model and closes on
            // itself.
            line.useWorldSpace = false; line.loop = true; line.positionCount = 24;
            line.startWidth = line.endWidth = diameter * .09f; line.sharedMaterial = rubber;
            for (int i = 0; i < line.positionCount; i++)
            {
                float angle = i * Mathf.PI * 2 / line.positionCount;
                // Ring radius is 0.55 of the diameter, just outside the blade tips at 0.5.
                line.SetPosition(i, new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * (diameter * .55f));
            }
        }

        /// <summary>
        /// radius receives frame, half the frame diameter, and sizes the fuselage and tail; the
        /// wing itself is sized from the VtolSpec span and area.
        /// </summary>
        void BuildWing(VtolSpec wing, float radius)
        {
            // Mean chord is area over span, e.g. 0.6 m² / 2 m = 0.3 m.
            float chord = wing.wingAreaM2 / wing.spanM;
            Plate(root, "Wing center", new Vector3(0, .06f, .04f), new Vector3(wing.spanM * .56f, .063f, chord), shell);
            for (int side = -1; side <= 1; side += 2)
            {
                float tipChord = chord * .82f, span = wing.spanM * .26f;
                // Panels are centred at ±0.374 span and are 0.26 span wide, so they reach about
                // 0.504 span from the centre before rotation.
                Transform outer = Node(root, "Outer wing panel"); outer.localPosition = new Vector3(side * wing.spanM * .374f, .088f, .012f);
                // Adds 7° of sweep and 6° of roll per side, mirrored by side.
                outer.localRotation = Quaternion.Euler(0, side * 7, side * 6);
                Plate(outer, "Outer wing", Vector3.forward * tipChord * .105f, new Vector3(span, .052f, tipChord * .79f), shell);
                // The hinge node sits at the panel's trailing edge and the aileron plate is offset
                // behind it, so rotating the hinge pivots the surface about its leading edge.
                Transform hinge = Node(outer, "Aileron hinge"); hinge.localPosition = Vector3.back * tipChord * .29f;
                Plate(hinge, "Aileron", Vector3.back * tipChord * .109f, new Vector3(span * .96f, .028f, tipChord * .206f), side < 0 ? amber : cyan);
                if (side < 0) leftAileron = hinge; else rightAileron = hinge;
            }
            Material fuselage = Surface("VTOL fuselage", new Color(.33f, .43f, .47f), .04f, .24f);
            // Material created here is registered through Surface, so Dispose frees it like the
            // others.
            Plate(root, "Fuselage", new Vector3(0, 0, .03f), new Vector3(radius * .32f, radius * .35f, radius * 1.95f), fuselage);
            Plate(root, "Tailplane", new Vector3(0, .10f, -radius * .85f), new Vector3(radius * .92f, .048f, radius * .20f), shell);
            elevator = Node(root, "Elevator hinge"); elevator.localPosition = new Vector3(0, .10f, -radius * .95f);
            Plate(elevator, "Elevator", Vector3.back * radius * .052f, new Vector3(radius * .89f, .028f, radius * .096f), anodized);
            Plate(root, "Vertical tail", new Vector3(0, .2f, -radius * .86f), new Vector3(.04f, radius * .37f, radius * .20f), cyan);
            rudder = Node(root, "Rudder hinge"); rudder.localPosition = new Vector3(0, .2f, -radius * .96f);
            Plate(rudder, "Rudder", Vector3.back * radius * .052f, new Vector3(.024f, radius * .36f, radius * .096f), anodized);
            Transform pusherMotor = Node(root, "Pusher motor");
            float pusherDiameter = (float)wing.pusherProp.diameterInch * .0254f;
            pusherMotor.localPosition = new Vector3(0, .095f, -radius * 1.11f - pusherDiameter * .1f);
            // Tips the motor node so the local y axis, which the blades spin about, lies along the
            // fore-aft axis.
            pusherMotor.localRotation = Quaternion.Euler(90, 0, 0);
            // Support length grows with frame and pusher size; its centre is moved forward by half
            // that length, so it runs from the motor toward the fuselage.
            float support = radius * .28f + pusherDiameter * .1f;
            Plate(root, "Aft motor support", pusherMotor.localPosition + Vector3.forward * support * .5f,
                new Vector3(radius * .15f, radius * .14f, support), fuselage);
            Part(pusherMotor, "Pusher motor bell", PrimitiveType.Cylinder, Vector3.up * pusherDiameter * .07f,
                new Vector3(pusherDiameter * .27f, pusherDiameter * .08f, pusherDiameter * .27f), anodized);
            Part(pusherMotor, "Pusher propeller hub", PrimitiveType.Cylinder, Vector3.zero,
                new Vector3(pusherDiameter * .17f, pusherDiameter * .03f, pusherDiameter * .17f), aluminum);
            // Assigning pusher here is what turns on the VTOL branch in Update.
            pusher = Node(pusherMotor, "Pusher propeller");
            Mesh pusherBlade = Own(BladeMesh(pusherDiameter, (float)(wing.pusherProp.pitchInch / wing.pusherProp.diameterInch)));
            for (int b = 0; b < wing.pusherProp.blades; b++)
                Shape(pusher, "Pusher blade", pusherBlade, white).localRotation = Quaternion.Euler(0, 360f * b / wing.pusherProp.blades, 0);
            // Placed under pusherMotor, so the disc shares the motor's tilt but not the blade
            // rotation.
            Transform pusherBlurObject = Shape(pusherMotor, "Pusher exposure blur",
                Own(DiskMesh(pusherDiameter)), diskMaterial);
            var pusherBlurRenderer = pusherBlurObject.GetComponent<MeshRenderer>();
            pusherBlurRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pusherBlurRenderer.receiveShadows = false;
            pusherBlur = pusherBlurObject.gameObject;
            pusherBlur.SetActive(false);
        }

        /// <summary>
        /// vtolControls is read as x for elevator, y for rudder and z for ailerons, each mapped to
        /// ±22° at ±1.
        /// </summary>
        public void Update(RotorTelemetry[] telemetry, float pusherRpm, float dt, bool paused,
            Vector3 vtolControls = default)
        {
            // While paused nothing changes: blades stop, blur state stays and the surfaces hold.
            if (paused) return;
            if (pusher != null)
            {
                UpdatePropeller(pusher, pusherBlur, pusherRpm, dt, 1);
                // Only runs when the input changes. Example: z=0.5 turns the left aileron by -11°
                // and the right by +11°, giving opposite deflection.
                if (vtolControls != lastVtolControls)
                {
                    leftAileron.localRotation = Quaternion.Euler(-vtolControls.z * 22, 0, 0);
                    rightAileron.localRotation = Quaternion.Euler(vtolControls.z * 22, 0, 0);
                    elevator.localRotation = Quaternion.Euler(-vtolControls.x * 22, 0, 0);
                    rudder.localRotation = Quaternion.Euler(0, -vtolControls.y * 22, 0);
                    lastVtolControls = vtolControls;
                }
            }
            // Even-indexed rotors spin with direction +1 and odd ones with -1.
            for (int i = 0; i < spinners.Length; i++)
                UpdatePropeller(spinners[i], blur[i], telemetry[i].rpm, dt, i % 2 == 0 ? 1 : -1);
        }

        /// <summary>
        /// Switches between visible blades and the blur disc, then turns the blades by RPM.
        /// </summary>
        static void UpdatePropeller(Transform spinner, GameObject disk, float rpm, float dt, int direction)
        {
            // Hysteresis: a hidden disc turns on only above 1650 RPM, and a shown disc turns off
            // only at 1450 or below. At 1500 RPM each state stays as it is, so there is no flicker
            // near one threshold.
            bool exposureBlur = rpm > (disk.activeSelf ? 1450f : 1650f);
            // SetActive is called only when the state actually changes.
            if (spinner.gameObject.activeSelf == exposureBlur) spinner.gameObject.SetActive(!exposureBlur);
            if (disk.activeSelf != exposureBlur) disk.SetActive(exposureBlur);
            // RPM times 6 gives degrees per second (360/60); 1000 RPM over dt=0.02 turns 120°.
            // Hidden blades are not rotated.
            if (!exposureBlur && rpm > 0) spinner.Rotate(0, rpm * 6f * dt * direction, 0, Space.Self);
        }

        public void Dispose()
        {
            // Destroying root removes every part; the shared assets in owned are destroyed
            // separately.
            if (root != null) Object.Destroy(root.gameObject);
            foreach (Object value in owned) if (value != null) Object.Destroy(value);
            owned.Clear();
        }

        Transform Node(Transform parent, string name)
        {
            GameObject go = new GameObject(name) { layer = VisualLayer };
            go.transform.SetParent(parent, false); return go.transform;
        }

        /// <summary>
        /// Builds a built-in primitive at a local position and scale and assigns the shared
        /// material.
        /// </summary>
        Transform Part(Transform parent, string name, PrimitiveType type, Vector3 position, Vector3 size, Material material)
        {
            GameObject go = GameObject.CreatePrimitive(type); go.name = name; go.layer = VisualLayer;
            go.transform.SetParent(parent, false); go.transform.localPosition = position; go.transform.localScale = size;
            // Disabling first takes the collider out of physics right away, because Destroy only
            // takes effect at the end of the frame.
            Collider collider = go.GetComponent<Collider>(); collider.enabled = false; Object.Destroy(collider);
            // sharedMaterial assigns the common material without creating a per-renderer copy.
            go.GetComponent<MeshRenderer>().sharedMaterial = material;
            return go.transform;
        }

        /// <summary>
        /// Empty node with a MeshFilter and MeshRenderer; the mesh and material are shared, not
        /// copied.
        /// </summary>
        Transform Shape(Transform parent, string name, Mesh mesh, Material material)
        {
            Transform t = Node(parent, name);
            t.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            t.gameObject.AddComponent<MeshRenderer>().sharedMaterial = material;
            return t;
        }

        /// <summary>
        /// Plate sizes come only from scale, since plateMesh spans -0.5 to 0.5 on each axis.
        /// </summary>
        Transform Plate(Transform parent, string name, Vector3 pos, Vector3 size, Material material)
        {
            Transform plate = Shape(parent, name, plateMesh, material);
            plate.localPosition = pos; plate.localScale = size;
            return plate;
        }

        Texture2D MakeCarbon()
        {
            var texture = Own(new Texture2D(32, 32, TextureFormat.RGB24, true) { name = "Woven carbon albedo", anisoLevel = 4 });
            Color32[] pixels = new Color32[1024];
            for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++)
            {
                // ((x/8)+(y/8)) & 1 makes a checkerboard of 8-pixel squares that alternates the
                // weave direction.
                bool weft = ((x / 8) + (y / 8) & 1) == 0;
                // The sine has an 8-pixel period along x in weft squares and along y in the
                // others; twill ranges from 0.10 to 0.40.
                float twill = .25f + .15f * Mathf.Sin((weft ? x : y) * Mathf.PI * .25f);
                // This gives grey levels from 123 to 162.
                byte value = (byte)(110 + 130 * twill);
                pixels[y * 32 + x] = new Color32(value, value, value, 255);
            }
            // Apply(true, true) builds the mipmaps and drops the CPU-side pixel copy, so the
            // texture can't be edited afterwards.
            texture.SetPixels32(pixels); texture.Apply(true, true); return texture;
        }

        Texture2D MakeBladeExposure()
        {
            var texture = Own(new Texture2D(64, 64, TextureFormat.RGBA32, true) { name = "Propeller radial alpha", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear });
            Color32[] pixels = new Color32[4096];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Maps pixel centres to [-1, 1], so r is the distance from the texture centre
                    // and equals 1 at the edge midpoints.
                    Vector2 p = new Vector2(x + .5f, y + .5f) / 32f - Vector2.one;
                    float r = p.magnitude;
                    // Alpha rises from 0 at r=0.17 to full at 0.36, leaving a hole at the hub. It
                    // falls back to 0 between 0.87 and 1, and it also fades from 0.27 to 0.10
                    // outward. At r=0.5 it is about 0.185, and corners beyond 1 are 0.
                    float a = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.17f, .36f, r)) *
                              (1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.87f, 1, r))) *
                              Mathf.Lerp(.27f, .10f, r);
                    pixels[y * 64 + x] = new Color(1, 1, 1, a);
                }
            }
            texture.SetPixels32(pixels); texture.Apply(true, true); return texture;
        }

        /// <summary>
        /// Builds a unit box with chamfered corners and bevelled top and bottom edges from four
        /// stacked octagonal rings of 8 vertices, 32 in all.
        /// </summary>
        static Mesh BeveledPlate()
        {
            // Octagon with corners cut at 0.36, so the box has chamfered vertical edges.
            var ring = new[] {
                new Vector2(-.5f,-.36f), new Vector2(-.36f,-.5f), new Vector2(.36f,-.5f), new Vector2(.5f,-.36f),
                new Vector2(.5f,.36f), new Vector2(.36f,.5f), new Vector2(-.36f,.5f), new Vector2(-.5f,.36f) };
            // The outer rings at ±0.5 are shrunk to 0.89, so the rings at ±0.3 form the full-width
            // sides and the bevels slope inward toward the faces.
            var heights = new[] { -.5f, -.3f, .3f, .5f };
            var vertices = new List<Vector3>(); var uv = new List<Vector2>(); var triangles = new List<int>();
            for (int h = 0; h < heights.Length; h++)
            {
                for (int i = 0; i < 8; i++)
                {
                    Vector2 point = ring[i] * (h == 0 || h == 3 ? .89f : 1f);
                    vertices.Add(new Vector3(point.x, heights[h], point.y));
                    uv.Add(point + Vector2.one * .5f);
                    if (h == 3) continue;
                    int a = h * 8 + i, b = h * 8 + (i + 1) % 8;
                    // Joins ring h to ring h+1 with two triangles per edge; the modulo closes the
                    // ring from vertex 7 back to 0.
                    triangles.AddRange(new[] { a, a + 8, b, b, a + 8, b + 8 });
                }
            }
            // Fans the bottom ring around vertex 0 and the top ring around vertex 24; the winding
            // is reversed on top so both caps face outward.
            for (int i = 1; i < 7; i++)
                triangles.AddRange(new[] { 0, i, i + 1, 24, 24 + i + 1, 24 + i });
            return Mesh("Beveled carbon plate", vertices.ToArray(), uv.ToArray(), triangles.ToArray());
        }

        /// <summary>
        /// Builds one double-sided blade along +x from 0.09 to 0.5 of the diameter, as a strip of
        /// five stations with two edge vertices each.
        /// </summary>
        static Mesh BladeMesh(float diameter, float pitchRatio)
        {
            float[] radii = { .09f, .18f, .30f, .43f, .50f };
            float[] chords = { .056f, .105f, .099f, .071f, .021f };
            var vertices = new List<Vector3>(); var uv = new List<Vector2>(); var triangles = new List<int>();
            for (int i = 0; i < radii.Length; i++)
            {
                // The twist offset grows with r², so the outer sections slide forward along z.
                float r = radii[i], twist = .19f * r * r;
                // Vertical spread between the edges sets the blade angle, and it falls with
                // radius. For pitchRatio 0.9 it is clamped to 0.48 at r=0.09 and is 0.257 at
                // r=0.5, always times the chord.
                float pitch = chords[i] * Mathf.Clamp(pitchRatio / (7f * r), .035f, .48f);
                vertices.Add(new Vector3(r, -pitch * .5f, twist - chords[i] * .5f) * diameter);
                vertices.Add(new Vector3(r, pitch * .5f, twist + chords[i] * .5f) * diameter);
                uv.Add(new Vector2(r * 2, 0)); uv.Add(new Vector2(r * 2, 1));
                if (i == 0) continue;
                int a = (i - 1) * 2; triangles.AddRange(new[] { a, a + 1, a + 2, a + 1, a + 3, a + 2 });
            }
            // Duplicates the vertices so the back face gets its own normals.
            vertices.AddRange(new List<Vector3>(vertices)); uv.AddRange(new List<Vector2>(uv));
            int frontCount = triangles.Count, offset = radii.Length * 2;
            // Adds each front triangle again with swapped winding, shifted by 10 to the duplicate
            // vertices, so the blade shows from both sides.
            for (int i = 0; i < frontCount; i += 3) triangles.AddRange(new[] { offset + triangles[i], offset + triangles[i + 2], offset + triangles[i + 1] });
            return Mesh("Swept propeller blade", vertices.ToArray(), uv.ToArray(), triangles.ToArray());
        }

        /// <summary>
        /// Flat square of side diameter in the XZ plane with 0–1 UVs; the radial alpha texture is
        /// what makes it look round.
        /// </summary>
        static Mesh DiskMesh(float diameter)
        {
            float r = diameter * .5f;
            return Mesh("Propeller exposure plane", new[] { new Vector3(-r, 0, -r), new Vector3(-r, 0, r), new Vector3(r, 0, r), new Vector3(r, 0, -r) },
                new[] { Vector2.zero, Vector2.up, Vector2.one, Vector2.right }, new[] { 0, 1, 2, 0, 2, 3 });
        }

        /// <summary>
        /// Normals and bounds are recalculated after setting the data, so the mesh lights and culls
        /// correctly.
        /// </summary>
        static Mesh Mesh(string name, Vector3[] vertices, Vector2[] uv, int[] indices)
        {
            Mesh mesh = new Mesh { name = name, vertices = vertices, uv = uv, triangles = indices };
            mesh.RecalculateNormals(); mesh.RecalculateBounds(); return mesh;
        }
    }
}
