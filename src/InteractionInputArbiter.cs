/*
 * Picks one winner per frame among objects wanting the interact press: the highest priority wins,
 * and the shorter distance breaks ties. Only the previous frame's winner may consume the input.
 * The frame rollover is lazy: the first call in a new frame moves the current winner to previous
 * and clears the current one. Because of this one-frame lag, a candidate must register every frame
 * to stay chosen.
 */
using UnityEngine;

/// <summary>
/// Арбитр одного нажатия E между всеми world-interact компонентами.
///
/// Схема кадра:
/// 1. RegisterCandidate вызывается кандидатами на взаимодействие каждый кадр;
/// 2. используется previousBestOwner, чтобы нажатие этого кадра сработало строго один раз;
/// 3. после обработки ввода следующий кадр начинается от чистого currentBestOwner.
/// </summary>
public static class InteractionInputArbiter
{
    /// <summary>
    /// Sentinels that any real candidate beats.
    /// </summary>
    private static int currentBestPriority = int.MinValue;
    private static float currentBestDistance = float.PositiveInfinity;
    private static Object previousBestOwner;
    private static Object currentBestOwner;
    /// <summary>
    /// frameCount of the last rollover; -1 forces a rollover on the very first call.
    /// </summary>
    private static int currentFrame = -1;

    public static void RegisterCandidate(Object owner, int priority, float distance)
    {
        BeginFrameIfNeeded();

        if (owner == null)
        {
            return;
        }

        // Negative distances are clamped to 0.
        distance = Mathf.Max(0f, distance);
        // An exact tie keeps the earlier caller; e.g. A(1, 3) then B(1, 2) makes B the winner, and
        // a later C(2, 10) beats both on priority.
        if (currentBestOwner == null ||
            priority > currentBestPriority ||
            priority == currentBestPriority && distance < currentBestDistance)
        {
            currentBestOwner = owner;
            currentBestPriority = priority;
            currentBestDistance = distance;
        }
    }

    public static bool IsCurrentOrPreviousBest(Object owner)
    {
        BeginFrameIfNeeded();
        // Accepting the previous winner lets an owner that registers later in the frame still
        // count as chosen.
        return owner != null && (owner == currentBestOwner || owner == previousBestOwner);
    }

    public static bool TryConsumeInteract(Object owner, int priority, float distance, PlayerInputReader inputReader)
    {
        RegisterCandidate(owner, priority, distance);

        // Registration comes first, so a caller that cannot consume this frame still competes for
        // the next one.
        if (owner == null || inputReader == null || previousBestOwner != owner)
        {
            return false;
        }

        return inputReader.TryConsumeInteract();
    }

    public static void ClearOwner(Object owner)
    {
        if (owner == null)
        {
            return;
        }

        // Keeps a disabled or destroyed owner from consuming the press next frame.
        if (previousBestOwner == owner)
        {
            previousBestOwner = null;
        }

        if (currentBestOwner == owner)
        {
            currentBestOwner = null;
            currentBestPriority = int.MinValue;
            currentBestDistance = float.PositiveInfinity;
        }
    }

    public static void ForceClear()
    {
        previousBestOwner = null;
        currentBestOwner = null;
        currentBestPriority = int.MinValue;
        currentBestDistance = float.PositiveInfinity;
        // Marking this frame as started prevents a rollover from restoring anything until the next
        // frame.
        currentFrame = Time.frameCount;
    }

    private static void BeginFrameIfNeeded()
    {
        int frame = Time.frameCount;
        if (currentFrame == frame)
        {
            return;
        }

        // The previous winner may be null, in which case nobody can consume next frame.
        previousBestOwner = currentBestOwner;
        currentBestOwner = null;
        currentBestPriority = int.MinValue;
        currentBestDistance = float.PositiveInfinity;
        currentFrame = frame;
    }
}
