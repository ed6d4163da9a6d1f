/*
 * Holds slot, root arm limb and body references; defines no behavior.
 */
using HarmonyLib;
using UnityEngine;

public class BioAugmentSlotDropHandler : MonoBehaviour
{
	public BioAugmentSlot bio;

	public Limb rootArm;

	public Body body;
}
