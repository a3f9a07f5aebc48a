using UnityEngine;
using UnityEngine.UI;

namespace CWRepoMonsters
{
    /// The screen going black for a while. A full-screen black image on its own canvas
    /// that fades in and out, drawn just under the helmet UI's canvas where there is one.
    /// Monsters push CoveredUntil forward; they share the one timer, so two do not stack
    /// into twice the blackout.
    public class FleaBlind : MonoBehaviour
    {
        public static float CoveredUntil;
        private float _alpha;
        private Canvas _canvas;
        private CanvasGroup _group;
        private Canvas _helmet;

        private void Update()
        {
            bool covered = Time.time < CoveredUntil;
            // Fades in at 8 per second (an eighth of a second) and out at 4 per second (a
            // quarter). Uses unscaled time so a paused time scale does not freeze the fade.
            _alpha = Mathf.MoveTowards(_alpha, covered ? 1f : 0f, Time.unscaledDeltaTime * (covered ? 8f : 4f));
            if (_alpha <= 0.0f)
            {
                if (_canvas != null) _canvas.enabled = false;
                return;
            }

            if (_canvas == null) Build();
            // Done every visible frame, because the helmet canvas can come and go with scenes.
            Attach();
            _canvas.enabled = true;
            _group.alpha = _alpha;
        }

        private void Build()
        {
            // Kept across scene loads.
            GameObject go = new GameObject("CWRM FleaBlind");
            DontDestroyOnLoad(go);
            _canvas = go.AddComponent<Canvas>();
            _group = go.AddComponent<CanvasGroup>();
            // The overlay must not take clicks or focus from the UI beneath it.
            _group.blocksRaycasts = false;
            _group.interactable = false;

            GameObject img = new GameObject("Black");
            img.transform.SetParent(go.transform, false);
            Image image = img.AddComponent<Image>();
            image.color = Color.black;
            image.raycastTarget = false;
            RectTransform rt = image.rectTransform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }

        private void Attach()
        {
            if (_helmet == null || !_helmet.isActiveAndEnabled)
            {
                _helmet = null;
                foreach (Canvas c in FindObjectsOfType<Canvas>())
                    if (c.name == "HelmetUI" && c.isActiveAndEnabled && c.renderMode == RenderMode.ScreenSpaceCamera) { _helmet = c; break; }
            }
            // A helmet canvas with no camera cannot be followed into camera space.
            Canvas src = _helmet != null && _helmet.worldCamera != null ? _helmet : null;
            if (src != null)
            {
                _canvas.renderMode = RenderMode.ScreenSpaceCamera;
                _canvas.worldCamera = src.worldCamera;
                // A little further away than the helmet canvas, so the black draws behind the
                // visor.
                _canvas.planeDistance = src.planeDistance + 0.01f;
                _canvas.sortingLayerID = src.sortingLayerID;
                _canvas.sortingOrder = src.sortingOrder - 1;   // under the visor overlay
            }
            else
            {
                // No helmet canvas in this scene - still cover the screen as an overlay.
                _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                _canvas.sortingOrder = -100;
            }
        }
    }
}
