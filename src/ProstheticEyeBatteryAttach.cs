using UnityEngine;

internal static class ProstheticEyeBatteryAttach
{
	/// <summary>
	/// Empties an attached battery: no type, zero capacity and zero condition.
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
