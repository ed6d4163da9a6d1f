/*
 * Spawns an object by id, sending non-empty ids that Resources cannot load to CustomInstantiate
 * and the rest to Utils.Create.
 */
using CUCoreLib.Helpers;
using UnityEngine;

internal static class ProstheticsSpawn
{
    public static GameObject Create(string id, Vector2 pos, float rot = 0f)
    {
        // Here rot becomes a rotation about the z axis. Null or empty ids skip the Resources
        // lookup and go straight to Utils.Create.
        return (!string.IsNullOrEmpty(id) && Resources.Load<GameObject>(id) == null) ? CustomInstantiate.InstantiateReturn(id, pos, Quaternion.Euler(0f, 0f, rot), null)
                                                                                    : Utils.Create(id, pos, rot);
    }
}
