/*
 * Keeps a static registry of enabled minimap markers for readers of GetActiveIcons, and exposes
 * per-marker overrides with flags saying whether to use them. Components join in OnEnable and
 * leave in OnDisable or OnDestroy.
 */
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public sealed class MinimapWorldIcon : MonoBehaviour
{
    private static readonly List<MinimapWorldIcon> ActiveIcons = new List<MinimapWorldIcon>();

    [SerializeField] private MinimapIconType type = MinimapIconType.Custom;
    [SerializeField] private Sprite overrideIcon;
    [SerializeField] private Color overrideTint = Color.white;
    [SerializeField] private bool useOverrideTint;
    [SerializeField] private Vector2 overrideSize = new Vector2(18f, 18f);
    [SerializeField] private bool useOverrideSize;
    [SerializeField] private bool clampToEdge = true;
    [SerializeField] private Vector3 worldOffset;

    public MinimapIconType Type => type;
    public Sprite OverrideIcon => overrideIcon;
    public Color OverrideTint => overrideTint;
    public bool UseOverrideTint => useOverrideTint;
    public Vector2 OverrideSize => overrideSize;
    public bool UseOverrideSize => useOverrideSize;
    public bool ClampToEdge => clampToEdge;
    /// <summary>
    /// The offset is added in world space, so it ignores the object's rotation and scale.
    /// </summary>
    public Vector3 WorldPosition => transform.position + worldOffset;

    public static IReadOnlyList<MinimapWorldIcon> GetActiveIcons()
    {
        // Walks backwards so RemoveAt never shifts unvisited items; Unity's null check also
        // catches destroyed objects. The live list itself is returned.
        for (int i = ActiveIcons.Count - 1; i >= 0; i--)
        {
            if (ActiveIcons[i] == null)
                ActiveIcons.RemoveAt(i);
        }

        return ActiveIcons;
    }

    private void OnEnable()
    {
        // The guard keeps a marker from being listed twice.
        if (!ActiveIcons.Contains(this))
            ActiveIcons.Add(this);
    }

    private void OnDisable()
    {
        ActiveIcons.Remove(this);
    }

    private void OnDestroy()
    {
        // Remove does nothing if OnDisable already removed this marker.
        ActiveIcons.Remove(this);
    }
}
