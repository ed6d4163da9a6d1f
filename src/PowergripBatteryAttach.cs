using UnityEngine;

internal static class PowergripBatteryAttach
{
	/// <summary>
	/// Clears battery type, max charge and item condition when a battery exists.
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
