using UnityEngine;

public class S4StyleCamera : MonoBehaviour
{
    public Transform target;
    public Vector3 offset = new Vector3(0f, 1.6f, -3f);

    public float sensitivity = 6.67f;
    public float minPitch = -40f;
    public float maxPitch = 60f;

    private float yaw;
    private float pitch;

    void Start()
    {
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }

    void Update()
    {
        // Mouse axes are already this frame's movement, so sensitivity is in degrees per unit of
        // axis, whatever the frame rate.
        yaw += Input.GetAxis("Mouse X") * sensitivity;
        pitch -= Input.GetAxis("Mouse Y") * sensitivity;
        pitch = Mathf.Clamp(pitch, minPitch, maxPitch);
    }

    void LateUpdate()
    {
        if (!target) return;

        // Orbit rotation applied to the offset; pitch clamped in Update keeps it within minPitch
        // to maxPitch.
        Quaternion rot = Quaternion.Euler(pitch, yaw, 0f);
        transform.position = target.position + (rot * offset);
        transform.rotation = rot;
    }
}
