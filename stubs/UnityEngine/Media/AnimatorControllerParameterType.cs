// Stands in for the Unity engine: AnimatorControllerParameterType, the kinds of animator parameters.
namespace UnityEngine
{
    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9
    }
}
