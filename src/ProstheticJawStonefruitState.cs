/*
 * Snapshots stamina, energy and head pain before a closed stonefruit is used by a body whose limb
 * 0 carries a ProstheticLimb, and puts all three back afterwards. Both the UseItem and
 * UseItemInHand patches share this state.
 */
using UnityEngine;

internal class ProstheticJawStonefruitState
{
	public bool active;

	public float stamina;

	public float energy;

	public float headPain;

	public static ProstheticJawStonefruitState Capture(Body body, Item item)
	{
		ProstheticJawStonefruitState prostheticJawStonefruitState = new ProstheticJawStonefruitState();
		if (body == null || item == null)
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
		if (head == null || head.GetComponent<ProstheticLimb>() == null)
		{
			return prostheticJawStonefruitState;
		}
		prostheticJawStonefruitState.stamina = body.stamina;
		prostheticJawStonefruitState.energy = body.energy;
		prostheticJawStonefruitState.headPain = head.pain;
		prostheticJawStonefruitState.active = true;
		// Raises stamina above 30 only for the duration of the call, for example from 12 to 31.
		// Apply later writes back the recorded 12.
		if (body.stamina <= 30f)
		{
			body.stamina = 31f;
		}
		return prostheticJawStonefruitState;
	}

	public void Apply(Body body)
	{
		if (active && body != null)
		{
			// Restores the snapshot exactly, so any stamina, energy or head pain change made by
			// the use is undone, whether it went up or down.
			body.stamina = stamina;
			body.energy = energy;
			if (body.limbs != null && body.limbs.Length != 0 && body.limbs[0] != null)
			{
				body.limbs[0].pain = headPain;
			}
		}
	}
}
