using UnityEngine;

internal static class SteadyHandBatteryAttach
{
	/// <summary>
	/// Items without a battery are left untouched. Otherwise the battery is emptied completely.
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
