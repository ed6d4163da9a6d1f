using UnityEngine;

internal static class TreadmillBatteryAttach
{
	/// <summary>
	/// Only an item carrying a battery is changed, and it always ends at zero.
	/// </summary>
	public static void Apply(GameObject go, string arg)
	{
		if ((Object)(object)go == (Object)null)
		{
			return;
		}
		Item component = go.GetComponent<Item>();
		if (!((Object)(object)component == (Object)null) && !((Object)(object)component.battery == (Object)null))
		{
			component.battery.batteryType = "";
			component.battery.maxCharge = 0f;
			component.condition = 0f;
		}
	}
}
