/*
 * Empty marker component, limited to one per GameObject, holding no data.
 */
using UnityEngine;

[DisallowMultipleComponent]
public sealed class CombatTargetIgnore : MonoBehaviour
{
}
