/*
 * Places the camera each frame in one of five views around the drone and drives where that view is
 * rendered: straight to the screen, into a reduced-resolution texture shown through a RawImage, or
 * through a separate stereo renderer. LateUpdate first checks for a screen resize or a lost render
 * target and rebuilds output through UpdateOutput. It then places the camera for the current view,
 * clamps it above the ground, and hands the final pose to the stereo renderer on frames that
 * actually render. SetGraphics, SetStereo and SetStereoLayout change the output state and rebuild
 * it at once, rolling back if the stereo rebuild throws.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace CalroNia {
[RequireComponent(typeof(Camera))]
public sealed class FlightCamera : MonoBehaviour {
    /// <summary>
    /// Layers 27 and 28 are removed from the culling mask once in Awake, so no view ever draws
    /// them.
    /// </summary>
    const int StereoLayers = StereoFlightView.ReservedLayers;
    /// <summary>
    /// Layer 29 is hidden only while the FPV or Gimbal view is active.
    /// </summary>
    const int FpvSelfMask = 1 << AirframeArt.VisualLayer;
    /// <summary>
    /// Layer 26 is the only layer that KeepOutsideBuildings casts against.
    /// </summary>
    const int ObstacleMask = 1 << CivilDistrict.ObstacleLayer;

    public Multirotor Drone;
    internal RadioInput Radio;
    public FlightView View;
    public float FpvTilt = 20f, FpvFov = 86f;
    public float GimbalTilt { get; private set; } = 8f;
    public float GimbalFov { get; private set; } = 64f;
    public float GimbalPan { get; private set; }
    /// <summary>
    /// Out-of-range values are clamped rather than rejected, so SetGimbal(120, -200, 10) stores
    /// tilt 90, pan -135 and FOV 24.
    /// </summary>
    public void SetGimbal(float tilt, float pan, float fov) { GimbalTilt = Mathf.Clamp(tilt, -25f, 90f); GimbalPan = Mathf.Clamp(pan, -135f, 135f); GimbalFov = Mathf.Clamp(fov, 24f, 78f); }
    /// <summary>
    /// Toggling off returns to the view saved when Gimbal was entered; if Gimbal was reached by
    /// Cycle instead, it returns to whatever previousView last held.
    /// </summary>
    public void ToggleGimbal() { if (View == FlightView.Gimbal) View = previousView; else { previousView = View; View = FlightView.Gimbal; } }
    void ReadGimbalControls() {
        var kb = Keyboard.current;
        // H returns the gimbal to its default mount.
        if (kb?.hKey.wasPressedThisFrame == true) { SetGimbal(8f, 0f, 64f); return; }
        // Radio and keyboard input are summed per axis and clamped to ±1 below, so holding both
        // never doubles the speed.
        Vector3 move = Radio?.GimbalInput ?? Vector3.zero;
        if (kb != null) {
            move.x += (kb.oKey.isPressed ? 1 : 0) - (kb.uKey.isPressed ? 1 : 0);
            move.y += (kb.lKey.isPressed ? 1 : 0) - (kb.jKey.isPressed ? 1 : 0);
            move.z += (kb.leftBracketKey.isPressed ? 1 : 0) - (kb.rightBracketKey.isPressed ? 1 : 0);
        }
        if (move == Vector3.zero) return;
        // Capping the step at 0.06 s stops a long frame stall from jerking the gimbal; at 60 fps,
        // full tilt input adds 38 × 0.0167 ≈ 0.63° per frame.
        float dt = Mathf.Min(0.06f, Time.unscaledDeltaTime);
        var tilt = GimbalTilt + 38f * Mathf.Clamp(move.x, -1f, 1f) * dt;
        var pan = GimbalPan + 55f * Mathf.Clamp(move.y, -1f, 1f) * dt;
        var fov = GimbalFov + 45f * Mathf.Clamp(move.z, -1f, 1f) * dt;
        SetGimbal(tilt, pan, fov);
    }
    public bool PosePaused { get; set; }
    public bool StereoEnabled => stereo != null;
    public StereoFormat StereoLayout { get; private set; }
    public float EyeAspect => StereoLayout == StereoFormat.SquareTdo ? 1f : 16f / 9f;
    public bool SwapEyes { get; set; }
    internal Camera StereoInterfaceCamera(float pointerX) => stereo?.InputCamera(pointerX);
    public float EyeDistance { get; set; } = 0.063f;
    public float Convergence { get; set; } = 12f;
    public Vector2Int RenderSize { get; private set; }
    public float RenderFps { get; private set; }
    public void SetDisplay(RawImage image) { display = image; UpdateOutput(); }
    /// <summary>
    /// If the first UpdateOutput fails, the stereo view is disposed and the mono output rebuilt
    /// before the exception is rethrown, so the component never stays half in stereo.
    /// </summary>
    public void SetStereo(bool enabled) {
        if (StereoEnabled == enabled) return;
        if (enabled) {
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
                throw new System.InvalidOperationException(Loc.T("Для SBS требуется активный видеовыход."));
            stereo = new StereoFlightView();
            try { UpdateOutput(); }
            catch { stereo.Dispose(); stereo = null; UpdateOutput(); throw; }
        } else { stereo.Dispose(); stereo = null; UpdateOutput(); }
    }
    public void SetStereoLayout(StereoFormat layout) {
        if (StereoLayout == layout) return;
        var previous = StereoLayout;
        StereoLayout = layout;
        if (!StereoEnabled) return;
        // On failure the previous layout is restored and output rebuilt with it before rethrowing.
        try { UpdateOutput(); }
        catch { StereoLayout = previous; UpdateOutput(); throw; }
    }
    /// <summary>
    /// MSAA is allowed only for Detailed; TryRefreshOutput is used so a stereo failure here is
    /// logged and retried instead of thrown.
    /// </summary>
    public void SetGraphics(GraphicsPreset preset) { graphics = preset; cameraComponent.allowMSAA = preset == GraphicsPreset.Detailed; TryRefreshOutput(); }
    void UpdateOutput() {
        // The screen size is cached before the early return so LateUpdate sees later size changes;
        // a zero-sized screen leaves the output untouched until the size changes.
        screenWidth = Screen.width; screenHeight = Screen.height;
        if (screenWidth <= 0 || screenHeight <= 0) return;
        if (stereo != null) {
            // The stereo view renders its own eyes; the main camera and display are switched off.
            RenderSize = stereo.Resize(screenWidth, screenHeight, graphics, StereoLayout);
            ReleaseOutput();
            cameraComponent.enabled = false;
            if (display != null) display.enabled = false;
            return;
        }
        cameraComponent.enabled = true;
        int width = screenWidth;
        int height = screenHeight;
        cameraComponent.aspect = (float)width / height;
        float scale = 1f;
        // Downscaling happens only below Detailed, only when a RawImage exists to show the
        // texture, and only with a real graphics device.
        bool performanceOutput = graphics != GraphicsPreset.Detailed && display != null && SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;
        if (performanceOutput) {
            // Lower iGPU fill rate while retaining a wide display-space image.
            // Low rarely needs a high-DPI buffer; Standard remains the compatibility middle ground.
            bool low = graphics == GraphicsPreset.Low;
            // The buffer is fitted inside 1280×720 for Low or 1600×900 for Standard and never
            // enlarged: 2560×1440 on Low gives scale 0.5 and a 1280×720 buffer, while 1280×720 on
            // Standard keeps scale 1.
            scale = Mathf.Min(1f, (low ? 1280f : 1600f) / width, (low ? 720f : 900f) / height);
        }
        var size = new Vector2Int(Mathf.Max(1, Mathf.RoundToInt(width * scale)), Mathf.Max(1, Mathf.RoundToInt(height * scale)));
        // The texture is rebuilt only when the size changes or the GPU copy was lost, so steady
        // frames reuse it.
        if (scale < 1f && (targetTexture == null || size.x != targetTexture.width || size.y != targetTexture.height || !targetTexture.IsCreated())) {
            ReleaseOutput();
            var texture = new RenderTexture(size.x, size.y, 24, RenderTextureFormat.ARGB32) {
                name = "CalroNia flight view",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            // If Create fails the old texture is already released, so targetTexture stays null and
            // the camera falls back to rendering straight to the screen.
            if (texture.Create()) targetTexture = texture;
            else Destroy(texture);
        }
        // Native resolution is rendered directly without an intermediate texture.
        if (scale >= 1f) ReleaseOutput();
        cameraComponent.targetTexture = targetTexture;
        cameraComponent.rect = new Rect(0f, 0f, 1f, 1f);
        // RenderSize reports the true buffer size, so it matches the screen whenever no
        // intermediate texture exists.
        RenderSize = targetTexture != null ? size : new Vector2Int(width, height);
        if (display != null) {
            display.rectTransform.anchorMin = Vector2.zero;
            display.texture = targetTexture;
            display.enabled = targetTexture != null;
        }
    }
    /// <summary>
    /// Only InvalidOperationException is caught, and only while stereo is active; the next
    /// automatic retry from LateUpdate is then held off for one second, and any other failure still
    /// propagates.
    /// </summary>
    void TryRefreshOutput() {
        try { UpdateOutput(); }
        catch (System.InvalidOperationException exception) when (stereo != null) {
            Debug.LogWarning(exception.Message);
            nextOutputRecovery = Time.realtimeSinceStartupAsDouble + 1.0;
        }
    }
    /// <summary>
    /// The texture is detached from camera and display before it is destroyed, so neither keeps a
    /// destroyed reference.
    /// </summary>
    void ReleaseOutput() {
        if (targetTexture == null) return;
        cameraComponent.targetTexture = null;
        if (display != null) display.texture = null;
        targetTexture.Release();
        Destroy(targetTexture);
        targetTexture = null;
    }
    void OnDestroy() { ReleaseOutput(); stereo?.Dispose(); }
    /// <summary>
    /// Frames are counted over windows of at least 0.75 s: 48 rendered frames in 0.8 s gives 60
    /// fps, then the window restarts.
    /// </summary>
    void SampleRenderFps() {
        double t = Time.realtimeSinceStartupAsDouble;
        if (sampleStart == 0d) sampleStart = t;
        renderedFrames++;
        double elapsed = t - sampleStart;
        if (elapsed < 0.75) return;
        RenderFps = (float)(renderedFrames / elapsed);
        sampleStart = t; renderedFrames = 0;
    }

    Camera cameraComponent;
    int sceneMask;
    float orbitAngle;
    FlightView? lastView;
    DroneConfig previousConfig;
    RawImage display;
    RenderTexture targetTexture;
    StereoFlightView stereo;
    GraphicsPreset graphics;
    int screenWidth, screenHeight;
    int renderedFrames;
    double sampleStart;
    double nextOutputRecovery;

    /// <summary>
    /// sceneMask is the base mask from then on; view changes only remove further layers from it.
    /// </summary>
    void Awake() {
        cameraComponent = GetComponent<Camera>();
        sceneMask = cameraComponent.cullingMask & ~StereoLayers;
        cameraComponent.cullingMask = sceneMask;
        cameraComponent.nearClipPlane = 0.012f;
        cameraComponent.farClipPlane = 4300f;
        // The simulated video path is 8-bit SDR; HDR output only adds GPU load.
        cameraComponent.allowHDR = false;
    }

    /// <summary>
    /// Steps through the five view values and wraps from the last back to 0.
    /// </summary>
    public void Cycle() => View = (FlightView)(((int)View + 1) % 5);

    FlightView previousView;
    void LateUpdate() {
        bool renderingFrame = UnityEngine.Rendering.OnDemandRendering.willCurrentFrameRender;
        // Output counts as lost when the stereo renderer reports it is not ready or the render
        // texture's GPU copy has gone.
        bool outputLost = (stereo != null && !stereo.OutputReady) || (targetTexture != null && !targetTexture.IsCreated());
        int w = Screen.width;
        int h = Screen.height;
        // A resize triggers a rebuild at once, but lost output is retried only after
        // nextOutputRecovery.
        if (w != screenWidth || h != screenHeight || (outputLost && Time.realtimeSinceStartupAsDouble >= nextOutputRecovery)) TryRefreshOutput();
        if (renderingFrame) SampleRenderFps();
        if (Drone == null || Drone.Config == null) return;
        var body = Drone.transform;
        float d = Drone.Config.frameDiameterM;
        // A config change is treated like a view change, so the culling mask is reapplied and the
        // chase camera snaps to the new frame size.
        bool viewChanged = lastView != View || previousConfig != Drone.Config;
        previousConfig = Drone.Config;
        if (viewChanged) { cameraComponent.cullingMask = View == FlightView.FPV || View == FlightView.Gimbal ? sceneMask & ~FpvSelfMask : sceneMask; lastView = View; }
        // While paused the camera holds its pose but stereo eyes still follow EyeDistance,
        // Convergence and SwapEyes; a view change overrides the pause once so the new view is
        // placed.
        if (PosePaused && !viewChanged) {
            if (renderingFrame) stereo?.SetPose(cameraComponent, EyeDistance, Convergence, SwapEyes);
            return;
        }
        var world = WorldBuilder.Current;
        bool city = world != null && world.HasCivilDistrict;
        switch (View) {
            case FlightView.Gimbal: {
                if (!PosePaused) ReadGimbalControls();
                // Offsets scale with frame diameter; for d = 0.25 the mount sits 0.0425 below and
                // 0.08 ahead of the body centre. Only the body's yaw is used, so the gimbal image
                // stays level while the drone rolls and pitches.
                var origin = body.TransformPoint(new Vector3(0f, -d * 0.17f, d * 0.32f));
                transform.SetPositionAndRotation(origin, Quaternion.Euler(GimbalTilt, body.eulerAngles.y + GimbalPan, 0f));
                cameraComponent.fieldOfView = GimbalFov;
                break;
            }
            case FlightView.FPV: {
                var origin = body.TransformPoint(new Vector3(0f, 0.035f + d * 0.06f, d * 0.31f));
                // FPV takes the full body rotation, tilted up by FpvTilt, so the horizon rolls
                // with the drone.
                transform.SetPositionAndRotation(origin, body.rotation * Quaternion.Euler(-FpvTilt, 0f, 0f));
                cameraComponent.fieldOfView = FpvFov;
                break;
            }
            case FlightView.Tower: {
                transform.position = city ? new Vector3(0f, 14.8f, -11.5f) : new Vector3(-19.8f, 14.8f, -12.1f);
                transform.LookAt(body.position + Vector3.up * 0.15f);
                cameraComponent.fieldOfView = 55f; break;
            }
            case FlightView.Orbit: {
                // Unscaled time keeps the orbit moving at 0.13 rad/s regardless of time scale; for
                // d = 0.25 the radius is 1.66 m and the height 0.71 m.
                if (!PosePaused) orbitAngle += Time.unscaledDeltaTime * 0.13f;
                float radius = d * 2.05f + 1.15f;
                transform.position = body.position + new Vector3(Mathf.Sin(orbitAngle) * radius, radius * 0.43f, Mathf.Cos(orbitAngle) * radius);
                if (city) KeepOutsideBuildings(body.position, world);
                transform.LookAt(body.position);
                cameraComponent.fieldOfView = 57f; break;
            }
            default: {
                // Third-person chase camera following a predicted position behind the drone.
                float distance = 1.18f + d * 1.83f;
                var rig = Quaternion.Euler(0f, body.eulerAngles.y, 0f);
                var predicted = body.position + rig * new Vector3(0.13f, distance * 0.37f, -distance);
                // The camera jumps instead of gliding when the view just changed or it is more
                // than 4 × distance from its target point.
                bool snap = viewChanged || (transform.position - predicted).sqrMagnitude > distance * distance * 16f;
                // The blend 1 − e^(−7·dt) is frame-rate independent: about 0.11 per frame at 60
                // fps and 0.21 at 30 fps.
                transform.position = snap ? predicted : Vector3.Lerp(transform.position, predicted, 1f - Mathf.Exp(-Time.unscaledDeltaTime * 7f));
                if (city) KeepOutsideBuildings(body.position, world);
                transform.LookAt(body.position + Vector3.up * distance * 0.12f + body.forward * distance * 0.17f);
                cameraComponent.fieldOfView = 64f; break;
            }
        }
        // Keep every view above the ground after view-specific placement.
        if (world != null) {
            // The 0.07 m ground clamp runs after building avoidance, so ground wins if the two
            // disagree.
            var safe = transform.position; safe.y = Mathf.Max(safe.y, world.GroundHeight(safe) + 0.07f);
            transform.position = safe;
        }
        if (renderingFrame) stereo?.SetPose(cameraComponent, EyeDistance, Convergence, SwapEyes);
    }

    /// <summary>
    /// Lifts the camera above ground, then sphere-casts from the drone toward it; on a hit the
    /// camera is pulled in to 0.08 m short of the hit, never closer than 0.025 m: a camera 3 m out
    /// with a hit at 2 m ends 1.92 m from the drone.
    /// </summary>
    void KeepOutsideBuildings(Vector3 target, WorldBuilder world) {
        var desired = transform.position;
        desired.y = Mathf.Max(desired.y, world.GroundHeight(desired) + 0.07f);
        var delta = desired - target;
        float length = delta.magnitude;
        // The length check also avoids dividing by zero when the camera sits on the drone.
        if (length > 0.08f && Physics.SphereCast(target, 0.08f, delta / length, out var hit, length, ObstacleMask, QueryTriggerInteraction.Ignore))
            desired = target + delta / length * Mathf.Max(0.025f, hit.distance - 0.08f);
        transform.position = desired;
    }
}
}
