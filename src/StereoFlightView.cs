/*
 * Renders the flight twice from two horizontally offset perspective cameras, each into its own
 * render texture, and shows the pair side by side on a canvas drawn by a composite camera. Camera
 * depths set the order. The eye cameras (-4 and -3) fill their textures first, and the composite
 * (-1) draws both images over black. The orthographic interface cameras (0 and 1) then draw the
 * interface layer into the same halves, clearing only depth. Resize fits textures and viewports to
 * the output, SetPose follows a source camera, and Dispose removes everything.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace CalroNia
{
    /// <summary>
    /// Owns the independent left and right photographic-flight cameras and the
    /// SBS composition target.
    /// </summary>
    internal sealed class StereoFlightView : IDisposable
    {
        public const int InterfaceLayer = 27;
        const int CompositeLayer = 28;
        // Layers reserved for the stereo interface and the composite.
        public const int ReservedLayers = (1 << InterfaceLayer) | (1 << CompositeLayer);
        public const float UiSize = 900f;

        readonly GameObject root;
        /// <summary>
        /// Index 0 is the left eye and index 1 the right in every array here.
        /// </summary>
        readonly Camera[] eyes = new Camera[2], overlays = new Camera[2];
        readonly RawImage[] images = new RawImage[2];
        readonly RenderTexture[] textures = new RenderTexture[2];
        readonly Camera composite;
        /// <summary>
        /// Current eye texture size; Resize compares against it to skip reallocation.
        /// </summary>
        Vector2Int eyeSize;

        public float Aspect { get; private set; } = 16f / 9f;

        // The viewport half a touch belongs to determines which eye handles it.
        public Camera InputCamera(float pointerX) =>
            overlays[pointerX < Screen.width * 0.5f ? 0 : 1];

        public StereoFlightView()
        {
            root = new GameObject("PGlass SBS output");
            // The composite sees only the composite layer, so neither the flight scene nor the
            // interface reaches it directly.
            composite = CreateCamera("Stereo composite", -1f, 1 << CompositeLayer, CameraClearFlags.SolidColor);
            composite.backgroundColor = Color.black;
            var canvasObject = new GameObject("Stereo video", typeof(RectTransform), typeof(Canvas))
                { layer = CompositeLayer };
            canvasObject.transform.SetParent(root.transform, false);
            var canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvas.worldCamera = composite;
            canvas.planeDistance = 1f;

            for (int eye = 0; eye < 2; eye++)
            {
                string prefix = eye == 0 ? "Left" : "Right";
                // Eye cameras start with an empty culling mask; SetPose copies the real mask from
                // the source camera.
                eyes[eye] = CreateCamera(prefix + " flight eye", eye - 4f, 0, CameraClearFlags.Skybox);
                overlays[eye] = CreateCamera(prefix + " interface eye", eye, 1 << InterfaceLayer,
                    CameraClearFlags.Depth);
                overlays[eye].orthographic = true;
                // An orthographic size of 4.5 gives each interface view a height of 9 world units.
                overlays[eye].orthographicSize = 4.5f;
                overlays[eye].nearClipPlane = 0.1f;
                overlays[eye].farClipPlane = 25f;
                // Place the interface cameras far outside the flight scene.
                overlays[eye].transform.position = new Vector3(0f, -18000f, 40f);

                var imageObject = new GameObject(prefix + " view", typeof(RectTransform), typeof(RawImage))
                    { layer = CompositeLayer };
                imageObject.transform.SetParent(canvas.transform, false);
                images[eye] = imageObject.GetComponent<RawImage>();
                // The video images take no part in UI raycasts.
                images[eye].raycastTarget = false;
            }
        }

        Camera CreateCamera(string name, float depth, int layerMask, CameraClearFlags clear)
        {
            var cameraObject = new GameObject(name);
            cameraObject.transform.SetParent(root.transform, false);
            var camera = cameraObject.AddComponent<Camera>();
            camera.depth = depth;
            camera.cullingMask = layerMask;
            camera.clearFlags = clear;
            camera.allowHDR = false;
            camera.allowMSAA = false;
            camera.useOcclusionCulling = false;
            return camera;
        }

        public bool OutputReady => textures[0] != null && textures[1] != null &&
                                   textures[0].IsCreated() && textures[1].IsCreated();

        public Vector2Int Resize(int width, int height, GraphicsPreset preset, StereoFormat format)
        {
            // A square layout gets a 1:1 image per eye, classic SBS a 16:9 one.
            bool square = format == StereoFormat.SquareTdo;
            float eyeAspect = square ? 1f : 16f / 9f;
            // Wide 2560x1440: width*9/32 is 720 with integer division, so fittedOutput is 720,
            // fittedEyeWidth is 1280, and each eye fills half the width and half the height.
            // Square 3840x1920: fittedOutput is min(1920, 1920), and each eye is 1920x1920.
            int fittedOutput = Mathf.Max(1, Mathf.Min(height, square ? width / 2 : width * 9 / 32));
            int fittedEyeWidth = Mathf.Max(1, Mathf.RoundToInt(fittedOutput * eyeAspect));
            int quality = preset switch
            {
                GraphicsPreset.Low => square ? 640 : 480,
                GraphicsPreset.Balanced => square ? 800 : 640,
                _ => square ? 2560 : 1080
            };
            // Capping the height by maxTextureSize divided by the aspect keeps the texture width
            // within the GPU limit.
            quality = Mathf.Min(quality, Mathf.FloorToInt(SystemInfo.maxTextureSize / eyeAspect));
            // Rendering never exceeds the fitted output; a lower preset renders smaller and the
            // RawImage stretches it to the viewport.
            int renderHeight = Mathf.Max(1, Mathf.Min(fittedOutput, quality));
            var size = new Vector2Int(Mathf.Max(1, Mathf.RoundToInt(renderHeight * eyeAspect)),
                renderHeight);

            // Textures are rebuilt only on a size change or when one is missing or not created; if
            // that fails the exception leaves Resize with the old textures still attached.
            if (eyeSize != size || !OutputReady) ResizeImages(size);

            Aspect = eyeAspect;
            float viewportWidth = (float)fittedEyeWidth / width;
            float viewportHeight = (float)fittedOutput / height;
            for (int eye = 0; eye < 2; eye++)
            {
                // The left eye starts at x = 0.5 - viewportWidth and the right at 0.5, so the pair
                // meets at the centre; with viewportWidth 0.5 that is x 0 and 0.5, and the y
                // offset centres shorter viewports vertically.
                var viewport = new Rect(0.5f + (eye - 1) * viewportWidth,
                    (1f - viewportHeight) * 0.5f, viewportWidth, viewportHeight);
                overlays[eye].rect = viewport;
                // Use the eye's aspect rather than the whole screen's.
                overlays[eye].aspect = Aspect;
                var transform = images[eye].rectTransform;
                transform.anchorMin = viewport.min;
                transform.anchorMax = viewport.max;
                // Zero offsets make each RawImage fill exactly its anchored viewport.
                transform.offsetMin = transform.offsetMax = Vector2.zero;
            }
            // Returns the texture size in use, which is smaller than the viewport when a preset or
            // the texture limit caps it.
            return eyeSize;
        }

        void ResizeImages(Vector2Int size)
        {
            var replacement = new RenderTexture[2];
            try
            {
                for (int i = 0; i < replacement.Length; i++)
                {
                    // Each eye gets a 24-bit depth buffer for the 3D scene.
                    replacement[i] = new RenderTexture(size.x, size.y, 24, RenderTextureFormat.ARGB32)
                    {
                        name = i == 0 ? "SBS left eye" : "SBS right eye",
                        filterMode = FilterMode.Bilinear,
                        wrapMode = TextureWrapMode.Clamp
                    };
                    if (!replacement[i].Create())
                        throw new InvalidOperationException(Loc.T("Не удалось выделить буферы стереоизображения."));
                }
            }
            catch
            {
                // Do not detach the previous working composition until every new
                // eye has been created; otherwise a failed preset change can
                // leave glasses mode without its left/right outputs.
                foreach (var texture in replacement)
                {
                    if (texture == null) continue;
                    texture.Release();
                    UnityEngine.Object.Destroy(texture);
                }
                throw;
            }

            // Old textures are freed only after both new ones exist.
            ReleaseImages();
            for (int i = 0; i < replacement.Length; i++)
            {
                textures[i] = replacement[i];
                eyes[i].targetTexture = replacement[i];
                images[i].texture = replacement[i];
            }
            eyeSize = size;
        }

        public void SetPose(Camera source, float eyeDistance, float convergence, bool swap)
        {
            for (int eye = 0; eye < 2; eye++)
            {
                // With eyeDistance 0.064 the left eye sits at -0.032 and the right at +0.032 along
                // the source's right vector; swap exchanges them.
                float side = (eye == 0 ? -0.5f : 0.5f) * eyeDistance * (swap ? -1 : 1);
                Camera camera = eyes[eye];
                camera.transform.SetPositionAndRotation(
                    source.transform.position + source.transform.right * side, source.transform.rotation);
                // The eye images must not contain the interface or the composite video, which
                // other cameras draw.
                camera.cullingMask = source.cullingMask & ~(1 << InterfaceLayer | 1 << CompositeLayer);
                camera.nearClipPlane = source.nearClipPlane;
                camera.farClipPlane = source.farClipPlane;
                camera.fieldOfView = source.fieldOfView;
                camera.aspect = Aspect;

                Matrix4x4 projection = Matrix4x4.Perspective(camera.fieldOfView, Aspect,
                    camera.nearClipPlane, camera.farClipPlane);
                // With m02 = -side*m00/c, a point straight ahead of the source at distance c
                // projects to the centre of both eyes, so objects at the convergence distance show
                // no disparity; the near plane sets the lower bound for c.
                projection.m02 = -side * projection.m00 / Mathf.Max(camera.nearClipPlane, convergence);
                camera.projectionMatrix = projection;
            }
        }

        void ReleaseImages()
        {
            for (int eye = 0; eye < 2; eye++)
            {
                // Each reference is checked before use, so this also runs when an eye has no
                // texture yet.
                if (eyes[eye] != null) eyes[eye].targetTexture = null;
                if (images[eye] != null) images[eye].texture = null;
                if (textures[eye] == null) continue;
                textures[eye].Release();
                UnityEngine.Object.Destroy(textures[eye]);
                textures[eye] = null;
            }
        }

        public void Dispose()
        {
            // Deactivating the root stops its cameras at once, since Destroy only takes effect
            // later in the frame.
            if (root != null) root.SetActive(false);
            ReleaseImages();
            if (root != null) UnityEngine.Object.Destroy(root);
        }
    }
}
