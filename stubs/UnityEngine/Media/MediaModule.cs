// Stands in for the Unity engine: the per-frame media work (animators, audio, particles) and the module's static state.
namespace UnityEngine
{
    public static partial class EngineHost
    {
        // After Update: animator state time and triggers, audio play time, particle system time.
        static partial void MediaUpdate(float dt, float unscaledDt)
        {
            Animator.UpdateAll(dt);
            AudioSource.UpdateAll(unscaledDt);
            ParticleSystem.UpdateAll(dt);
        }
    }

    internal static class MediaModule
    {
        // Forgets the camera registry and static settings (AudioListener, Screen, Cursor, Gizmos, RenderTexture.active, shaders).
        internal static void ResetModuleState()
        {
            Camera.ResetRegistry();
            AudioListener.ResetStatics();
            Screen.ResetStatics();
            Cursor.ResetStatics();
            Gizmos.ResetStatics();
            RenderTexture.ResetStatics();
            Shader.ResetStatics();
        }
    }
}
