using HarmonyLib;
using UnityEngine;

// Urban Renewal blocks spam Debug.Log("Wrong block position!"); swallow it.
[HarmonyPatch(typeof(Debug), nameof(Debug.Log), new System.Type[] { typeof(object) })]
internal class SuppressWrongBlockPosLog {
    // Returning false skips Debug.Log. Only string messages with this prefix are dropped.
    private static bool Prefix(object message) {
        if (message is string s && s.StartsWith("Wrong block position!")) return false;
        return true;
    }
}
