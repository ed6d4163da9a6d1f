/*
 * Strips the battery from a spawned item that has one. It blanks the battery type, sets maximum
 * charge to zero and sets the item's condition to zero.
 */
using UnityEngine;

internal static class PowergripBatteryAttach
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
