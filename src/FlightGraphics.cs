/*
 * Stores the chosen graphics level in PlayerPrefs and applies the global quality, shadow,
 * filtering and frame-pacing settings that go with it.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace CalroNia {
internal static class FlightGraphics {
    const string Preference = "CalroNia.GraphicsPreset";
    /// <summary>
    /// An unset key loads as level 0, and stored values outside 0 to 2 are clamped to the nearest
    /// level.
    /// </summary>
    public static GraphicsPreset Load() => (GraphicsPreset)Mathf.Clamp(PlayerPrefs.GetInt(Preference, 0), 0, 2);
    public static void Save(GraphicsPreset preset) { PlayerPrefs.SetInt(Preference, (int)preset); PlayerPrefs.Save(); }
    public static void Apply(GraphicsPreset preset) {
        bool low = preset == GraphicsPreset.Low, detailed = preset == GraphicsPreset.Detailed;
        // With vsync off and a 120 fps target, non-Detailed levels render only every second frame,
        // which FlightCamera reads through willCurrentFrameRender.
        Application.targetFrameRate = 120; QualitySettings.vSyncCount = 0; OnDemandRendering.renderFrameInterval = detailed ? 1 : 2;
        QualitySettings.antiAliasing = detailed ? 2 : 0;
        QualitySettings.pixelLightCount = 1;
        QualitySettings.shadows = low ? ShadowQuality.Disable : ShadowQuality.All;
        QualitySettings.shadowCascades = detailed ? 2 : 0;
        QualitySettings.shadowDistance = low ? 0 : detailed ? 135 : 52;
        QualitySettings.shadowResolution = detailed ? ShadowResolution.High : ShadowResolution.Low;
        QualitySettings.anisotropicFiltering = low ? AnisotropicFiltering.Disable : AnisotropicFiltering.Enable;
    }
}
}
