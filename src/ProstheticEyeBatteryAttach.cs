/*
 * For a spawned item with a battery, sets batteryType to an empty string, maxCharge to 0 and the
 * item's condition to 0.
 */
using UnityEngine;

internal static class ProstheticEyeBatteryAttach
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
