using UnityEngine;

internal static class ProstheticEyeBatteryAttach
{
	/// <summary>
	/// Empties an attached battery: no type, zero capacity and zero condition.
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
