using UnityEngine;

/// <summary>
/// Shakes the camera for a short preset time on top of whatever placed it this frame.
/// TopDownCameraFollow sets the position in LateUpdate, so this runs after it and adds its offset
/// there, then takes the offset back off in the next Update, before the follow reads the position
/// again; the follow never sees the shake and the camera settles where it was.
/// </summary>
[DefaultExecutionOrder(1000)]
[DisallowMultipleComponent]
public class CameraShakeController : MonoBehaviour
{
    [SerializeField, Min(0f)] private float duration = 0.35f;
    [SerializeField, Min(0f)] private float magnitude = 0.25f;

    private float remaining;
    private bool offsetApplied;
    private Vector3 basePosition;
    private Vector3 shakenPosition;

    /// <summary>Starts (or restarts) one shake of the preset duration.</summary>
    public void Shake()
    {
        remaining = duration;
    }

    private void Update()
    {
        RemoveOffset();
    }

    private void LateUpdate()
    {
        RemoveOffset();

        if (remaining <= 0f)
        {
            return;
        }

        remaining -= Time.unscaledDeltaTime;
        // The shake fades out over its time so it ends without a jump.
        float strength = magnitude * Mathf.Clamp01(remaining / Mathf.Max(0.0001f, duration));
        // The offset lies in the camera's own view plane, so the view jitters without zooming.
        Vector2 jitter = Random.insideUnitCircle * strength;
        Vector3 offset = new Vector3(jitter.x, jitter.y, 0f);

        basePosition = transform.position;
        shakenPosition = basePosition + transform.rotation * offset;
        transform.position = shakenPosition;
        offsetApplied = true;
    }

    private void OnDisable()
    {
        RemoveOffset();
        remaining = 0f;
    }

    /// <summary>
    /// Puts back the position the shake started from, unless something else moved the camera
    /// since (then that new position is kept).
    /// </summary>
    private void RemoveOffset()
    {
        if (!offsetApplied)
        {
            return;
        }

        offsetApplied = false;
        if (transform.position == shakenPosition)
        {
            transform.position = basePosition;
        }
    }
}
