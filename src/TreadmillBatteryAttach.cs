/*
 * For a spawned item with a battery, sets batteryType to an empty string and zeroes maxCharge and
 * the item's condition.
 */
using UnityEngine;

internal static class TreadmillBatteryAttach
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
