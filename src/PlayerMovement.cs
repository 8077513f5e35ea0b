using UnityEngine;

/// <summary>
/// Moves the hero on the ground plane from PlayerInputReader.MoveInput along the camera's flattened
/// axes and turns it toward the aim: the pointer's world point, or the right stick while it is used.
/// Other scripts recognise the player by this component.
/// </summary>
[DisallowMultipleComponent]
public class PlayerMovement : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private PlayerInputReader inputReader;
    [SerializeField] private Rigidbody playerRigidbody;
    [SerializeField] private PlayerHealth playerHealth;
    [Tooltip("Camera whose axes the move input follows; empty means Camera.main.")]
    [SerializeField] private Camera movementCamera;

    [Header("Movement")]
    [SerializeField, Min(0f)] private float moveSpeed = 5f;
    [SerializeField, Min(0f)] private float movingSpeedThreshold = 0.05f;

    [Header("Aim")]
    [Tooltip("A pointer closer to the hero than this does not turn it.")]
    [SerializeField, Min(0f)] private float minAimDistance = 0.1f;

    private bool movementLocked;
    private bool rotationLocked;
    private float externalMovementSpeed;
    private Vector3 moveDirection;

    public bool IsMoving { get; private set; }

    /// <summary>
    /// Horizontal speed in units per second; while a script moves the locked hero it is the speed
    /// that script reported through SetExternalMovementSpeed.
    /// </summary>
    public float CurrentSpeed { get; private set; }

    /// <summary>The last flattened, normalized aim; it stays when the aim is lost.</summary>
    public Vector3 LastAimDirection { get; private set; }

    private void Awake()
    {
        ResolveReferences();

        Vector3 forward = transform.forward;
        forward.y = 0f;
        LastAimDirection = forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;
    }

    private void Update()
    {
        bool dead = playerHealth != null && playerHealth.IsDead;
        moveDirection = movementLocked || dead || inputReader == null
            ? Vector3.zero
            : GetCameraRelativeDirection(inputReader.MoveInput);

        if (!rotationLocked && !dead)
        {
            UpdateAim();
        }

        // Without a body the hero is moved here; a body is driven in FixedUpdate.
        if (playerRigidbody == null)
        {
            transform.position += moveDirection * (moveSpeed * Time.deltaTime);
        }

        UpdateMotionState();
    }

    private void FixedUpdate()
    {
        if (playerRigidbody == null)
        {
            return;
        }

        Vector3 planarVelocity = moveDirection * moveSpeed;

        if (playerRigidbody.isKinematic)
        {
            if (planarVelocity.sqrMagnitude > 0f)
            {
                playerRigidbody.MovePosition(playerRigidbody.position + planarVelocity * Time.fixedDeltaTime);
            }

            return;
        }

        // Only the horizontal velocity is driven, so gravity keeps working on the vertical one.
        playerRigidbody.linearVelocity = new Vector3(planarVelocity.x, playerRigidbody.linearVelocity.y, planarVelocity.z);
    }

    /// <summary>
    /// Stops the hero's own movement (input is ignored and the body's horizontal velocity is zeroed
    /// each physics step); with lockRotation the aim no longer turns it either. Unlocking frees both.
    /// </summary>
    public void SetMovementLocked(bool locked, bool lockRotation)
    {
        movementLocked = locked;
        rotationLocked = locked && lockRotation;

        if (locked)
        {
            moveDirection = Vector3.zero;
        }
    }

    /// <summary>The speed reported while a script moves the locked hero; 0 ends it.</summary>
    public void SetExternalMovementSpeed(float speed)
    {
        externalMovementSpeed = Mathf.Max(0f, speed);
        UpdateMotionState();
    }

    /// <summary>Turns the hero at once toward the flattened direction and keeps it as the aim.</summary>
    public void FaceDirection(Vector3 direction)
    {
        direction.y = 0f;
        if (direction.sqrMagnitude < 0.0001f)
        {
            return;
        }

        ApplyFacing(direction.normalized);
    }

    private void UpdateAim()
    {
        if (inputReader == null)
        {
            return;
        }

        Vector3 aim;
        if (inputReader.IsUsingGamepadLook)
        {
            aim = inputReader.LookDirectionWorld;
        }
        else
        {
            aim = inputReader.MouseWorldPosition - transform.position;
            aim.y = 0f;
            // A pointer on the hero itself gives no usable direction.
            if (aim.sqrMagnitude < minAimDistance * minAimDistance)
            {
                return;
            }
        }

        aim.y = 0f;
        if (aim.sqrMagnitude > 0.0001f)
        {
            ApplyFacing(aim.normalized);
        }
    }

    private void ApplyFacing(Vector3 direction)
    {
        LastAimDirection = direction;
        Quaternion rotation = Quaternion.LookRotation(direction, Vector3.up);
        transform.rotation = rotation;

        if (playerRigidbody != null)
        {
            playerRigidbody.rotation = rotation;
        }
    }

    /// <summary>
    /// Same flattening as PlayerInputReader.UpdateLookDirection: a camera looking straight down
    /// falls back to the world axes.
    /// </summary>
    private Vector3 GetCameraRelativeDirection(Vector2 input)
    {
        if (input.sqrMagnitude < 0.0001f)
        {
            return Vector3.zero;
        }

        Camera currentCamera = movementCamera != null ? movementCamera : Camera.main;
        Vector3 forward = currentCamera != null ? currentCamera.transform.forward : Vector3.forward;
        Vector3 right = currentCamera != null ? currentCamera.transform.right : Vector3.right;
        forward.y = 0f;
        right.y = 0f;

        if (forward.sqrMagnitude < 0.0001f || right.sqrMagnitude < 0.0001f)
        {
            forward = Vector3.forward;
            right = Vector3.right;
        }

        Vector3 direction = right.normalized * input.x + forward.normalized * input.y;
        // Diagonals are no faster than straight lines; a half-pushed stick still walks slower.
        return Vector3.ClampMagnitude(direction, 1f);
    }

    private void UpdateMotionState()
    {
        if (externalMovementSpeed > 0f)
        {
            CurrentSpeed = externalMovementSpeed;
        }
        else if (playerRigidbody != null && !playerRigidbody.isKinematic)
        {
            Vector3 velocity = playerRigidbody.linearVelocity;
            velocity.y = 0f;
            CurrentSpeed = velocity.magnitude;
        }
        else
        {
            CurrentSpeed = moveDirection.magnitude * moveSpeed;
        }

        IsMoving = CurrentSpeed > movingSpeedThreshold;
    }

    private void ResolveReferences()
    {
        if (inputReader == null)
        {
            inputReader = GetComponent<PlayerInputReader>();
        }

        if (playerRigidbody == null)
        {
            playerRigidbody = GetComponent<Rigidbody>();
        }

        if (playerHealth == null)
        {
            playerHealth = GetComponent<PlayerHealth>();
        }
    }
}
