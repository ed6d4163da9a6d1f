using UnityEngine;

internal static class PowergripBatteryAttach
{
	/// <summary>
	/// Clears battery type, max charge and item condition when a battery exists.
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
