/*
 * Unity component whose Start launches DeusEstMachina's preload coroutine on itself.
 */
using UnityEngine;

internal class DeusPreloader : MonoBehaviour {
    private void Start() { StartCoroutine(DeusEstMachina.PreloadCo()); }
}
