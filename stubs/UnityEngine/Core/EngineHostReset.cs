// Stands in for the Unity engine: forgets the static state of every engine module between test worlds.
namespace UnityEngine
{
    public static partial class EngineHost
    {
        static partial void ModulesReset()
        {
            Physics.ResetModuleState();
            AI.NavMesh.ResetModuleState();
            InputSystem.InputHost.ResetModuleState();
            PlayerPrefs.ResetModuleState();
            Resources.ResetModuleState();
            EventSystems.EventSystem.ResetModuleState();
            MediaModule.ResetModuleState();
        }
    }
}
