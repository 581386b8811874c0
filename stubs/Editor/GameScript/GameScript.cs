// The sample game's script: it films with the camera and vibrates on a multi-touch.
using UnityEngine;

public class CameraGame : MonoBehaviour
{
    WebCamTexture m_Camera;

    void Start()
    {
        m_Camera = new WebCamTexture();
        m_Camera.Play();
    }

    void Update()
    {
        if (Input.touchCount > 1)
            Handheld.Vibrate();
    }
}
