// Declared for the build; its issue gives it its behaviour.
using UnityEngine;

public class PlayerMovement : MonoBehaviour
{
    public bool IsMoving { get; private set; }

    public float CurrentSpeed { get; private set; }

    public Vector3 LastAimDirection { get; private set; }

    public void SetMovementLocked(bool locked, bool lockRotation)
    {
    }

    public void SetExternalMovementSpeed(float speed)
    {
    }

    public void FaceDirection(Vector3 direction)
    {
    }
}
