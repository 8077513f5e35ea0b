/*
 * Builds a fixed set of input actions in code, polls them once per frame and exposes the results
 * as read-only properties for other scripts. The execution order of -200 runs this Update ahead of
 * default-order scripts, so they read values from the current frame. Actions are created and
 * enabled in OnEnable, then disabled, disposed and nulled in OnDisable. While
 * PauseMenuController.IsPaused is set, the gameplay values are zeroed instead of read. Interact
 * can be claimed by only one caller per frame through TryConsumeInteract.
 */
using UnityEngine;
using UnityEngine.InputSystem;

[DefaultExecutionOrder(-200)]
public class PlayerInputReader : MonoBehaviour
{
    /// <summary>
    /// This is compared against the stick's squared magnitude. A stick at (0.1, 0.15) has a squared
    /// magnitude of 0.0325, which is below 0.04, so it does not count as gamepad look.
    /// </summary>
    [SerializeField] private float lookDeadZone = 0.2f;
    [SerializeField] private Camera inputCamera;

    private InputAction moveAction;
    private InputAction pointerPositionAction;
    private InputAction lookAction;
    private InputAction shootAction;
    private InputAction interactAction;
    private InputAction invisibilityAction;
    private InputAction useHealingPotionAction;
    /// <summary>
    /// Holds the frame in which interact was claimed. Frame counts are never negative, so -1
    /// matches no frame until the first claim.
    /// </summary>
    private int interactConsumedFrame = -1;

    public Vector2 MoveInput { get; private set; }
    public Vector2 LookInput { get; private set; }
    public Vector3 MouseWorldPosition { get; private set; }
    public Vector3 LookDirectionWorld { get; private set; }
    public bool ShootPressed { get; private set; }
    public bool InteractPressed { get; private set; }

    /// <summary>
    /// The first caller in a frame where interact was pressed gets true. Later callers in the same
    /// frame get false. InteractPressed is read again on the next Update.
    /// </summary>
    public bool TryConsumeInteract()
    {
        if (!InteractPressed || interactConsumedFrame == Time.frameCount)
        {
            return false;
        }

        interactConsumedFrame = Time.frameCount;
        return true;
    }

    public bool InteractConsumedThisFrame => interactConsumedFrame == Time.frameCount;
    public bool InvisibilityPressed { get; private set; }
    public bool UseHealingPotionPressed { get; private set; }
    public bool IsUsingGamepadLook { get; private set; }

    private void OnEnable()
    {
        CreateActions();
        EnableActions();
    }

    private void OnDisable()
    {
        DisableAndDisposeActions();
    }

    private void Update()
    {
        if (PauseMenuController.IsPaused)
        {
            // MouseWorldPosition and LookDirectionWorld are not reset here, so they keep their
            // last values while paused.
            ClearGameplayInput();
            return;
        }

        MoveInput = moveAction.ReadValue<Vector2>();
        LookInput = lookAction.ReadValue<Vector2>();
        // Shown as the next line: a right-stick deflection past the dead zone switches aiming to
        // the stick.
        IsUsingGamepadLook = LookInput.sqrMagnitude >= lookDeadZone * lookDeadZone;
        ShootPressed = shootAction.WasPressedThisFrame();
        InteractPressed = interactAction.WasPressedThisFrame();
        InvisibilityPressed = invisibilityAction.WasPressedThisFrame();
        UseHealingPotionPressed = useHealingPotionAction.WasPressedThisFrame();

        UpdateMouseWorldPosition();
        UpdateLookDirection();
    }

    private void ClearGameplayInput()
    {
        MoveInput = Vector2.zero;
        LookInput = Vector2.zero;
        ShootPressed = false;
        InteractPressed = false;
        InvisibilityPressed = false;
        UseHealingPotionPressed = false;
        IsUsingGamepadLook = false;
    }

    private void CreateActions()
    {
        // Keyboard WASD and the left stick both feed the same Vector2 value.
        moveAction = new InputAction("Move", InputActionType.Value, expectedControlType: "Vector2");
        moveAction.AddCompositeBinding("2DVector")
            .With("Up", "<Keyboard>/w")
            .With("Down", "<Keyboard>/s")
            .With("Left", "<Keyboard>/a")
            .With("Right", "<Keyboard>/d");
        moveAction.AddBinding("<Gamepad>/leftStick");

        pointerPositionAction = new InputAction(
            "PointerPosition",
            binding: "<Pointer>/position",
            expectedControlType: "Vector2");

        // Only the right stick drives look. Mouse aiming goes through the pointer position and the
        // plane raycast instead.
        lookAction = new InputAction("Look", binding: "<Gamepad>/rightStick", expectedControlType: "Vector2");

        shootAction = new InputAction("Shoot", InputActionType.Button);
        shootAction.AddBinding("<Mouse>/leftButton");
        shootAction.AddBinding("<Gamepad>/buttonSouth");
        shootAction.AddBinding("<Gamepad>/rightTrigger");
        shootAction.AddBinding("<Gamepad>/rightShoulder");

        interactAction = new InputAction("Interact", InputActionType.Button);
        interactAction.AddBinding("<Keyboard>/e");
        interactAction.AddBinding("<Gamepad>/buttonNorth");

        invisibilityAction = new InputAction("Invisibility", InputActionType.Button);
        invisibilityAction.AddBinding("<Keyboard>/leftShift");
        invisibilityAction.AddBinding("<Keyboard>/space");
        invisibilityAction.AddBinding("<Gamepad>/leftShoulder");
        invisibilityAction.AddBinding("<Gamepad>/buttonEast");

        useHealingPotionAction = new InputAction("UseHealingPotion", InputActionType.Button);
        useHealingPotionAction.AddBinding("<Keyboard>/q");
        useHealingPotionAction.AddBinding("<Gamepad>/buttonWest");
    }

    private void EnableActions()
    {
        moveAction.Enable();
        pointerPositionAction.Enable();
        lookAction.Enable();
        shootAction.Enable();
        interactAction.Enable();
        invisibilityAction.Enable();
        useHealingPotionAction.Enable();
    }

    private void DisableAndDisposeActions()
    {
        // The null-conditional calls allow this to run when the actions were never created.
        // Nulling the fields lets the next OnEnable build fresh actions.
        moveAction?.Disable();
        pointerPositionAction?.Disable();
        lookAction?.Disable();
        shootAction?.Disable();
        interactAction?.Disable();
        invisibilityAction?.Disable();
        useHealingPotionAction?.Disable();

        moveAction?.Dispose();
        pointerPositionAction?.Dispose();
        lookAction?.Dispose();
        shootAction?.Dispose();
        interactAction?.Dispose();
        invisibilityAction?.Dispose();
        useHealingPotionAction?.Dispose();

        moveAction = null;
        pointerPositionAction = null;
        lookAction = null;
        shootAction = null;
        interactAction = null;
        invisibilityAction = null;
        useHealingPotionAction = null;
    }

    private void UpdateMouseWorldPosition()
    {
        // An assigned camera takes priority. Otherwise Camera.main is used, and without any camera
        // the last position is kept.
        Camera currentCamera = inputCamera != null ? inputCamera : Camera.main;

        if (currentCamera == null)
        {
            return;
        }

        Vector2 screenPosition = pointerPositionAction.ReadValue<Vector2>();
        Ray mouseRay = currentCamera.ScreenPointToRay(screenPosition);
        // The horizontal plane passes through this object's own position. If the ray is parallel
        // to it or points away from it, Raycast fails and MouseWorldPosition keeps its previous
        // value.
        Plane gameplayPlane = new Plane(Vector3.up, transform.position);

        if (gameplayPlane.Raycast(mouseRay, out float enterDistance))
        {
            MouseWorldPosition = mouseRay.GetPoint(enterDistance);
        }
    }

    private void UpdateLookDirection()
    {
        if (!IsUsingGamepadLook)
        {
            LookDirectionWorld = Vector3.zero;
            return;
        }

        Camera currentCamera = inputCamera != null ? inputCamera : Camera.main;

        Vector3 forward = currentCamera != null ? currentCamera.transform.forward : Vector3.forward;
        Vector3 right = currentCamera != null ? currentCamera.transform.right : Vector3.right;

        // Flattening onto the XZ plane stops camera pitch from tilting the direction. A camera
        // looking straight down flattens forward to zero, which Normalize leaves at zero, so only
        // the stick's x axis then has an effect.
        forward.y = 0f;
        right.y = 0f;

        forward.Normalize();
        right.Normalize();

        // With an unrotated camera, a stick input of (1, 0) gives the world direction (1, 0, 0).
        Vector3 direction = right * LookInput.x + forward * LookInput.y;

        // Near-zero results, which occur when the flattened axes cancel, become zero rather than a
        // normalized value.
        LookDirectionWorld = direction.sqrMagnitude > 0.001f
            ? direction.normalized
            : Vector3.zero;
    }
}
