/*
 * Start records the line widths and the light's intensity once, and each Update scales those saved
 * values by a factor that falls linearly from one to zero, so the fade always starts from the
 * values the object began with.
 */
using UnityEngine;

namespace CWRepoMonsters
{
    /// Thins a line and dims a light to nothing over Life seconds, then removes the object.
    public class FadeAndDie : MonoBehaviour
    {
        public float Life = 0.15f;
        private float _t;
        private LineRenderer _line;
        private Light _light;
        private float _startWidth;
        private float _endWidth;
        private float _startIntensity;

        private void Start()
        {
            _line = GetComponent<LineRenderer>();
            _light = GetComponentInChildren<Light>();
            if (_line != null)
            {
                _startWidth = _line.startWidth;
                _endWidth = _line.endWidth;
            }
            if (_light != null) _startIntensity = _light.intensity;
        }

        private void Update()
        {
            _t += Time.deltaTime;
            // k falls from 1 to 0. With Life 0.15 and _t at 0.075, k is 0.5, so widths and
            // intensity are halved; Clamp01 keeps k at zero once Life has passed.
            float k = 1f - Mathf.Clamp01(_t / Life);
            if (_line != null)
            {
                _line.startWidth = _startWidth * k;
                _line.endWidth = _endWidth * k;
            }
            if (_light != null) _light.intensity = _startIntensity * k;
            if (_t >= Life) Destroy(gameObject);
        }
    }
}
