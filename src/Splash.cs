/*
 * Shows each splash PNG, in file-name order, over a black full-screen canvas the first time a
 * scene whose name contains MainMenu loads, and a static flag limits this to once across all
 * instances. Play fades each logo in, holds it and fades it out on unscaled time, then fades the
 * black away and destroys the canvas and textures. Escape ends the logos early but still runs that
 * final fade.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace CWRepoMonsters
{
    // Plays the logos (repo_cache/splash/*.png) the first time the main menu loads: fade in,
    // hold, fade out, then the menu appears. Escape skips.
    public class Splash : MonoBehaviour
    {
        private static bool _shown;
        /// <summary>
        /// Seconds per phase in unscaled time, so each logo takes about three seconds unless
        /// skipped.
        /// </summary>
        private const float FadeIn = 0.6f, Hold = 1.8f, FadeOut = 0.6f;

        private void Awake() => SceneManager.sceneLoaded += OnScene;
        private void OnDestroy() => SceneManager.sceneLoaded -= OnScene;

        private void OnScene(Scene s, LoadSceneMode m)
        {
            if (_shown || !s.name.Contains("MainMenu")) return;
            // The flag is set even when no logos load, so an empty or missing folder is never
            // checked again.
            _shown = true;
            List<Texture2D> logos = Load();
            if (logos.Count > 0) StartCoroutine(Play(logos));
        }

        private static List<Texture2D> Load()
        {
            var list = new List<Texture2D>();
            string dir = Path.Combine(Plugin.Dir, "repo_cache", "splash");
            if (!Directory.Exists(dir)) return list;
            foreach (string f in Directory.GetFiles(dir, "*.png").OrderBy(f => f))
            {
                // The 2x2 size is only a starting point, since LoadImage resizes the texture to
                // the decoded image, and files that fail to decode are skipped.
                var t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "CWRM splash " + Path.GetFileNameWithoutExtension(f) };
                if (ImageConversion.LoadImage(t, File.ReadAllBytes(f)))
                {
                    t.wrapMode = TextureWrapMode.Clamp;
                    list.Add(t);
                }
            }
            return list;
        }

        private IEnumerator Play(List<Texture2D> logos)
        {
            GameObject canvasGo = new GameObject("CWRM Splash");
            // Kept across scene loads so a scene change during playback does not cut the sequence
            // short.
            DontDestroyOnLoad(canvasGo);
            Canvas canvas = canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 32000;
            canvasGo.AddComponent<CanvasScaler>().uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;

            var bgGo = new GameObject("Black");
            bgGo.transform.SetParent(canvasGo.transform, false);
            Image black = bgGo.AddComponent<Image>();
            black.color = Color.black;
            Stretch(black.rectTransform);

            var imgGo = new GameObject("Logo");
            imgGo.transform.SetParent(canvasGo.transform, false);
            RawImage img = imgGo.AddComponent<RawImage>();
            CanvasGroup group = imgGo.AddComponent<CanvasGroup>();

            bool skipped = false;
            foreach (Texture2D tex in logos)
            {
                // Fits within 60% of screen width and 45% of its height, capped at 2.5 on a
                // 1080-pixel-tall screen: a 1000x500 logo at 1920x1080 gives min(1.152, 0.972,
                // 2.5) = 0.972.
                float fit = Mathf.Min(Screen.width * 0.6f / tex.width, Screen.height * 0.45f / tex.height, 2.5f * Screen.height / 1080f);
                img.texture = tex;
                img.rectTransform.sizeDelta = new Vector2(tex.width * fit, tex.height * fit);

                for (float t = 0; t < FadeIn; t += Time.unscaledDeltaTime)
                {
                    group.alpha = t / FadeIn;
                    if (Skip()) { skipped = true; break; }
                    yield return null;
                }
                if (skipped) break;
                // Set exactly after the loop, since the last frame's t / FadeIn stops just short
                // of 1.
                group.alpha = 1f;
                for (float t = 0; t < Hold; t += Time.unscaledDeltaTime)
                {
                    if (Skip()) { skipped = true; break; }
                    yield return null;
                }
                if (skipped) break;
                for (float t = FadeOut; t > 0; t -= Time.unscaledDeltaTime)
                {
                    group.alpha = t / FadeOut;
                    if (Skip()) { skipped = true; break; }
                    yield return null;
                }
                if (skipped) break;
                group.alpha = 0f;
            }
            // Menu fades up from black instead of popping in
            CanvasGroup bg = bgGo.AddComponent<CanvasGroup>();
            // Hides the logo at once after a skip, so only the black backing fades.
            group.alpha = 0f;
            for (float t = 0.4f; t > 0; t -= Time.unscaledDeltaTime)
            {
                bg.alpha = t / 0.4f;
                yield return null;
            }
            Destroy(canvasGo);
            // Textures are freed only after the canvas goes, since the RawImage still references
            // the last one.
            foreach (Texture2D tex in logos) Destroy(tex);
        }

        private static bool Skip() => Input.GetKeyDown(KeyCode.Escape);
        private static void Stretch(RectTransform r) { r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.offsetMin = r.offsetMax = Vector2.zero; }
    }
}
