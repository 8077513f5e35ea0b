/*
 * Maps minimap icon types to a sprite, tint and size from an asset-edited list, with shared
 * fallback values for types that have no entry. Each getter does its own linear search through
 * FindEntry, so the first matching entry wins and null slots are skipped.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "MinimapIconDatabase", menuName = "Delivery Potion/Navigation/Minimap Icon Database")]
public sealed class MinimapIconDatabase : ScriptableObject
{
    [Serializable]
    public sealed class Entry
    {
        public MinimapIconType Type;
        public Sprite Icon;
        public Color Tint = Color.white;
        public Vector2 Size = new Vector2(18f, 18f);
    }

    [SerializeField] private List<Entry> entries = new List<Entry>();
    [SerializeField] private Sprite fallbackIcon;
    [SerializeField] private Color fallbackTint = Color.white;
    [SerializeField] private Vector2 fallbackSize = new Vector2(18f, 18f);

    public Sprite GetIcon(MinimapIconType type)
    {
        Entry entry = FindEntry(type);
        // An entry with no sprite still uses fallbackIcon, while tint and size come from any
        // matching entry even if its sprite is empty.
        return entry != null && entry.Icon != null ? entry.Icon : fallbackIcon;
    }

    public Color GetTint(MinimapIconType type)
    {
        Entry entry = FindEntry(type);
        return entry != null ? entry.Tint : fallbackTint;
    }

    public Vector2 GetSize(MinimapIconType type)
    {
        Entry entry = FindEntry(type);
        return entry != null ? entry.Size : fallbackSize;
    }

    private Entry FindEntry(MinimapIconType type)
    {
        for (int i = 0; i < entries.Count; i++)
        {
            Entry entry = entries[i];

            if (entry != null && entry.Type == type)
                return entry;
        }

        return null;
    }
}
