/*
 * Records happiness before a food item is used by a body whose head is a copper prosthetic, then
 * halves any increase afterwards. Both the UseItem and UseItemInHand patches share it.
 */
using UnityEngine;

internal class CopperJawFoodMoodState
{
	public float before;

	public bool active;

	public static CopperJawFoodMoodState Capture(Body body, Item item)
	{
		CopperJawFoodMoodState copperJawFoodMoodState = new CopperJawFoodMoodState();
		// Each early return leaves the state inactive, so Apply later does nothing.
		if (body == null)
		{
			return copperJawFoodMoodState;
		}
		if (!CopperJawMouthSlotPatch.HasCopperJaw(body))
		{
			return copperJawFoodMoodState;
		}
		if (item == null || (object)item.Stats == null)
		{
			return copperJawFoodMoodState;
		}
		if (item.Stats.category != "food")
		{
			return copperJawFoodMoodState;
		}
		copperJawFoodMoodState.before = body.happiness;
		copperJawFoodMoodState.active = true;
		return copperJawFoodMoodState;
	}

	public void Apply(Body body)
	{
		if (active && body != null)
		{
			float gain = body.happiness - before;
			// Only gains are scaled, and a drop in happiness is left as it is. For example, 40
			// before and 60 after gives 50.
			if (gain > 0f)
			{
				body.happiness = before + gain * 0.5f;
			}
		}
	}
}
