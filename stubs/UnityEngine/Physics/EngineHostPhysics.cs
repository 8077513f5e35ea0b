// Stands in for the Unity engine: the physics step the host's frame loop runs after each FixedUpdate pass.
namespace UnityEngine
{
    public static partial class EngineHost
    {
        static partial void PhysicsStep(float dt)
        {
            PhysicsSimulation.Step(dt);
        }
    }
}
