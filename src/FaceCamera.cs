/*
 * Each late frame, turns this object so its forward axis points directly away from the main
 * camera.
 */
using UnityEngine;

namespace CWRepoMonsters
{
    // Faces the local camera every frame.
    public class FaceCamera : MonoBehaviour
    {
        private void LateUpdate()
        {
            Camera cam = Camera.main;
            if (cam != null) transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position);
        }
    }
}
