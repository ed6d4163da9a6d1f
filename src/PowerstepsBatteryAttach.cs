using UnityEngine;

internal static class PowerstepsBatteryAttach
{
	/// <summary>
	/// Leaves the attached battery with no type, no capacity and no charge.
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
