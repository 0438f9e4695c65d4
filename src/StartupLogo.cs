/*
 * Shows a logo over everything, fading in and out, once the engine's own splash screen has
 * finished; Show is a coroutine that the caller must start. It loads a PNG from streaming assets
 * through LoadLogo, then builds an overlay canvas whose pieces are anchored by Child. It animates
 * the image alpha, and its finally block destroys the canvas and the texture. If the file can't be
 * read or decoded, nothing is shown.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace CalroNia
{
    internal static class StartupLogo
    {
        /// <summary>
        /// Values are seconds. The fades overlap the total time, so the logo is fully opaque from
        /// 0.18 s to 1.43 s.
        /// </summary>
        const float Duration = 1.65f, FadeIn = .18f, FadeOut = .22f;

        internal static IEnumerator Show(Transform parent)
        {
            // Unity waits for its native splash to yield the display.
            while (!SplashScreen.isFinished) yield return null;
            Texture2D logo = LoadLogo();
            // A null logo ends the coroutine before any object is created.
            if (!logo) yield break;
            var screen = new GameObject("Quanonex Tech splash",
                typeof(RectTransform), typeof(Canvas));
            screen.transform.SetParent(parent, false);
            Canvas canvas = screen.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Order 100 draws above overlay canvases with a lower sorting order.
            canvas.sortingOrder = 100;

            Graphic backdrop = Child(screen.transform, "Backdrop", Vector2.zero, Vector2.one)
                .gameObject.AddComponent<Image>();
            // The opaque backdrop hides the scene behind the logo and takes no pointer hits.
            backdrop.color = new Color32(31, 31, 32, 255);
            backdrop.raycastTarget = false;
            // The logo area is the central 46% by 26% of the screen.
            RectTransform area = Child(screen.transform, "Logo area",
                new Vector2(.27f, .37f), new Vector2(.73f, .63f));
            RectTransform rect = Child(area, "Quanonex Tech logo", Vector2.zero, Vector2.one);
            RawImage image = rect.gameObject.AddComponent<RawImage>();
            image.texture = logo;
            // The logo starts transparent, so it isn't visible before the first fade step.
            image.color = Color.clear;
            image.raycastTarget = false;
            AspectRatioFitter fitter = rect.gameObject.AddComponent<AspectRatioFitter>();
            fitter.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
            // FitInParent keeps the logo's proportions inside the area; an 800×200 image gives a
            // ratio of 4.
            fitter.aspectRatio = (float)logo.width / logo.height;
            try
            {
                yield return new WaitForEndOfFrame();
                for (float elapsed = 0; elapsed < Duration;
                    elapsed += Mathf.Min(Time.unscaledDeltaTime, .1f))
                {
                    // At 0.09 s this gives min(0.5, 7.1) = 0.5; at 1.54 s it gives min(8.6, 0.5) =
                    // 0.5.
                    float alpha = Mathf.Clamp01(Mathf.Min(
                        elapsed / FadeIn, (Duration - elapsed) / FadeOut));
                    image.color = new Color(1, 1, 1, alpha);
                    yield return null;
                }
            }
            finally
            {
                if (screen) UnityEngine.Object.Destroy(screen);
                if (logo) UnityEngine.Object.Destroy(logo);
            }
        }

        /// <summary>
        /// Stretches a new RectTransform between anchor fractions of its parent, with zero offsets,
        /// so its size follows the parent.
        /// </summary>
        static RectTransform Child(Transform parent, string name, Vector2 min, Vector2 max)
        {
            RectTransform rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = min;
            rect.anchorMax = max;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            return rect;
        }

        static Texture2D LoadLogo()
        {
            string path = Path.Combine(Application.streamingAssetsPath, "Startup", "quanonex-tech.png");
            Texture2D texture = null;
            try
            {
                byte[] data = File.ReadAllBytes(path);
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                { name = "Quanonex Tech website logo", wrapMode = TextureWrapMode.Clamp,
                  filterMode = FilterMode.Bilinear };
                // LoadImage replaces the 2×2 placeholder with the decoded size and format; passing
                // true drops the CPU-side copy.
                if (texture.LoadImage(data, true)) return texture;
                Debug.LogWarning("CalroNia: could not decode the Quanonex Tech startup logo.");
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            {
                Debug.LogWarning($"CalroNia: could not read the Quanonex Tech startup logo. {error.Message}");
            }
            // A texture exists here only after a decode failure; a read failure leaves it null.
            if (texture) UnityEngine.Object.Destroy(texture);
            return null;
        }
    }
}
