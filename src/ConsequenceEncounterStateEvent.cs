/*
 * Serializable UnityEvent passing a ConsequenceEncounterState to Inspector-wired listeners.
 */
using System;
using UnityEngine.Events;

[Serializable]
public sealed class ConsequenceEncounterStateEvent : UnityEvent<ConsequenceEncounterState>
{
}
