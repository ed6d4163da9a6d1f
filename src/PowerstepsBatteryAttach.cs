using UnityEngine;

internal static class PowerstepsBatteryAttach
{
	/// <summary>
	/// Leaves the attached battery with no type, no capacity and no charge.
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
