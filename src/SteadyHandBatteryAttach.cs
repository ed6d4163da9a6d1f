/*
 * For a spawned item with a battery, blanks batteryType and sets both maxCharge and condition to
 * 0.
 */
using UnityEngine;

internal static class SteadyHandBatteryAttach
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
