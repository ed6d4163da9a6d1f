// Stand-in for the game's helpers (Utils, CoUtils): only the members this plug-in uses.
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class Utils
{
    // Creates an item or entity by id at a position (items through the item factory, other prefabs from Resources).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static GameObject Create(string id, Vector2 pos, float rot)
    {
        if (string.IsNullOrEmpty(id)) return null;
        if (Item.GetItem(id) != null) return Item.Spawn(id, pos, rot);
        var prefab = Resources.Load<GameObject>(id);
        if (prefab == null) return null;
        var go = Object.Instantiate(prefab, (Vector3)pos, Quaternion.Euler(0f, 0f, rot));
        go.name = id;
        go.SetActive(true);
        return go;
    }

    // Instantiates a prefab from Resources under a parent (UI rows and the like); null if there is none.
    public static GameObject Create(string id, Transform parent)
    {
        var prefab = Resources.Load<GameObject>(id);
        if (prefab == null) return null;
        var go = Object.Instantiate(prefab, parent);
        go.SetActive(true);
        return go;
    }
}

// Runs coroutines for objects that don't host them themselves, and can cancel them all.
public class CoUtils : MonoBehaviour
{
    public static CoUtils instance;

    void Awake() { instance = this; }

    public Coroutine Run(IEnumerator routine) => StartCoroutine(routine);

    public void CancelAll() { StopAllCoroutines(); }
}
