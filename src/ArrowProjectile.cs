// Declared for the build; its issue gives it its behaviour.
using UnityEngine;

public class ArrowProjectile : MonoBehaviour
{
    public void Launch(
        Transform owner,
        Vector3 direction,
        int damage,
        float speed,
        float lifetime,
        float maxRange,
        int pierceCount,
        float knockbackForce,
        bool stickToEnemies)
    {
    }
}
