/*
 * Forwards parameterless calls to a PlayerCrossbowShooter on this object or a parent, looking it
 * up on each call until one is found; while none exists, every call does nothing.
 */
using UnityEngine;

public class CrossbowAnimationEventRelay : MonoBehaviour
{
	[SerializeField]
	private PlayerCrossbowShooter shooter;

	private void Awake()
	{
		ResolveShooter();
	}

	public void ShowHandCrossbow()
	{
		ResolveShooter();
		shooter?.ShowHandCrossbow();
	}

	public void ShowBackCrossbow()
	{
		ResolveShooter();
		shooter?.ShowBackCrossbow();
	}

	public void HideHandCrossbow()
	{
		ResolveShooter();
		shooter?.HideHandCrossbow();
	}

	public void SpawnArrow()
	{
		ResolveShooter();
		shooter?.SpawnArrow();
	}

	public void BeginShootLock()
	{
		ResolveShooter();
		shooter?.BeginShootLock();
	}

	public void EndShootLock()
	{
		ResolveShooter();
		shooter?.EndShootLock();
	}

	public void EndShootAnimation()
	{
		ResolveShooter();
		shooter?.EndShootAnimation();
	}

	/// <summary>
	/// Only searches while the field is null, so an inspector-assigned shooter is kept.
	/// </summary>
	private void ResolveShooter()
	{
		if (shooter == null)
		{
			shooter = GetComponentInParent<PlayerCrossbowShooter>();
		}
	}
}
