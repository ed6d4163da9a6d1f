using HarmonyLib;

// Surgery Servitor: offered as an autofill candidate of the console's
// "spawn" command.
[HarmonyPatch(typeof(ConsoleScript), "RegisterSpawnEntities")]
internal class SurgeryMachineSpawnAutofillPatch
{
    static void Postfix()
    {
        var spawn = ConsoleScript.Commands.Find(c => c.name == "spawn");
        // The Contains check keeps the id from being added twice if registration runs again;
        // nothing is added when argument 0 has no autofill list.
        if (spawn != null && spawn.argAutofill.TryGetValue(0, out var ids) && !ids.Contains("surgery_machine"))
            ids.Add("surgery_machine");
    }
}
