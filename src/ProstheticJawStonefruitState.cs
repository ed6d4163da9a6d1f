using UnityEngine;

/// <summary>
/// Lets any prosthetic head open a closed stonefruit without losing stamina or energy or gaining
/// head pain.
/// </summary>
internal class ProstheticJawStonefruitState
{
	public bool active;

	public float stamina;

	public float energy;

	public float headPain;

	public static ProstheticJawStonefruitState Capture(Body body, Item item)
	{
		ProstheticJawStonefruitState prostheticJawStonefruitState = new ProstheticJawStonefruitState();
		if ((Object)(object)body == (Object)null || (Object)(object)item == (Object)null)
		{
			return prostheticJawStonefruitState;
		}
		if (item.id != "stonefruitclosed")
		{
			return prostheticJawStonefruitState;
		}
		if (body.limbs == null || body.limbs.Length == 0)
		{
			return prostheticJawStonefruitState;
		}
		Limb head = body.limbs[0];
		// Any ProstheticLimb kind on limb 0 qualifies, not only copper.
		if ((Object)(object)head == (Object)null || (Object)(object)((Component)head).GetComponent<ProstheticLimb>() == (Object)null)
		{
			return prostheticJawStonefruitState;
		}
		prostheticJawStonefruitState.stamina = body.stamina;
		prostheticJawStonefruitState.energy = body.energy;
		prostheticJawStonefruitState.headPain = head.pain;
		prostheticJawStonefruitState.active = true;
		// Stamina is raised to 31 only for the call. Apply writes back the saved value, so the
		// raise never lasts.
		if (body.stamina <= 30f)
		{
			body.stamina = 31f;
		}
		return prostheticJawStonefruitState;
	}

	public void Apply(Body body)
	{
		if (active && !((Object)(object)body == (Object)null))
		{
			// All three saved values are written back, undoing both the raise and whatever the
			// stonefruit cost.
			body.stamina = stamina;
			body.energy = energy;
			if (body.limbs != null && body.limbs.Length != 0 && (Object)(object)body.limbs[0] != (Object)null)
			{
				body.limbs[0].pain = headPain;
			}
		}
	}
}
