using UnityEngine;

// Clears an item's battery data: no battery type, no capacity, no charge.
internal static class HackingBatteryAttach {
    public static void Apply(GameObject go, string arg) {
        if (go == null) return;
        var item = go.GetComponent<Item>();
        // Items without an Item component or battery are left unchanged.
        if (item == null || item.battery == null) return;

        item.battery.batteryType = "";
        item.battery.maxCharge = 0f;
        item.condition = 0f;
    }
}
