/*
 * Same as the other battery attach helpers: for an item with a battery, it blanks the battery type
 * and zeroes both maximum charge and condition.
 */
using UnityEngine;

internal static class PowerstepsBatteryAttach
{
	public static void Apply(GameObject go, string arg)
	{
		if (go == null)
		{
			return;
		}
		Item item = go.GetComponent<Item>();
		if (item != null && item.battery != null)
		{
			item.battery.batteryType = "";
			item.battery.maxCharge = 0f;
			item.condition = 0f;
		}
	}
}
