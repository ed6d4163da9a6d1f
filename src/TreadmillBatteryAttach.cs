using UnityEngine;

internal static class TreadmillBatteryAttach
{
	/// <summary>
	/// Only an item carrying a battery is changed, and it always ends at zero.
	/// </summary>
	public static void Apply(GameObject go, string arg)
	{
		if (go == null)
		{
			return;
		}
		Item component = go.GetComponent<Item>();
		if (component != null && component.battery != null)
		{
			component.battery.batteryType = "";
			component.battery.maxCharge = 0f;
			component.condition = 0f;
		}
	}
}
