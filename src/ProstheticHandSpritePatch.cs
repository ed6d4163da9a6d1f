/*
 * Swaps the minigame hand sprites for ones drawn for the prosthetic on the player's active hand.
 * The prefix runs each time a minigame starts. The game's own sprites are snapshotted once and
 * restored at the start of every call, and then PNG files in the prosthetic's handsprites folder
 * overwrite matching slots. Any exception is caught and logged as a warning, so a bad file never
 * stops the minigame from starting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

[HarmonyPatch(typeof(MinigameBase), "StartMinigame")]
internal class ProstheticHandSpritePatch
{
	/// <summary>
	/// Snapshot of the first handSprites array seen, used to undo the last prosthetic's sprites.
	/// </summary>
	private static Sprite[] _defaults;

	/// <summary>
	/// Maps a file name prefix to its slot in handSprites. Slot 10 has no entry, so it keeps the
	/// default sprite.
	/// </summary>
	private static readonly Dictionary<string, int> Map = new Dictionary<string, int>
	{
		{ "handGraspIdle1", 0 },
		{ "handGraspIdle2", 1 },
		{ "handGraspClick", 2 },
		{ "handPointIdle1", 3 },
		{ "handPointIdle2", 4 },
		{ "handPointClick", 5 },
		{ "handTweezersIdle", 6 },
		{ "handTweezersClick", 7 },
		{ "handWrenchIdle", 8 },
		{ "handWrenchClick", 9 },
		{ "handSelfHarmIdle", 11 },
		{ "handSelfHarmGrab", 12 },
		{ "handSharp", 13 },
		{ "handLockpickIdle", 14 },
		{ "handLockpickUse", 15 }
	};

	private static void Prefix(MinigameBase __instance)
	{
		try
		{
			if (__instance.handSprites == null)
			{
				return;
			}
			if (_defaults == null)
			{
				_defaults = (Sprite[])__instance.handSprites.Clone();
			}
			// Restores the default sprites before any override, so sprites from an earlier
			// prosthetic do not carry over when the hand changes.
			Array.Copy(_defaults, __instance.handSprites, Math.Min(_defaults.Length, __instance.handSprites.Length));
			Body body = PlayerCamera.main?.body;
			if (body?.limbs == null)
			{
				return;
			}
			// Hand slot 0 reads limb 5 and any other slot reads limb 8.
			int limbIndex = ((body.handSlot == 0) ? 5 : 8);
			if (limbIndex >= body.limbs.Length)
			{
				return;
			}
			Limb limb = body.limbs[limbIndex];
			if (limb == null)
			{
				return;
			}
			ProstheticLimb prosthetic = limb.GetComponent<ProstheticLimb>();
			ManualLogSource log = ProstheticsPlugin.Log;
			object[] args = new object[4]
			{
				body.handSlot,
				limbIndex,
				null,
				null
			};
			string kindId = prosthetic?.kindId;
			if (kindId == null)
			{
				kindId = "none";
			}
			args[2] = kindId;
			args[3] = limb.gameObject.name;
			log.LogInfo(string.Format("[HandSprite] minigame start: handSlot={0} limbIdx={1} pl={2} limbName={3}", args));
			if (prosthetic == null)
			{
				return;
			}
			ProstheticKind kind = ProstheticKinds.Get(prosthetic.kindId);
			// Kinds without a sprite subfolder keep the default sprites.
			if (string.IsNullOrEmpty(kind.spriteSubfolder))
			{
				return;
			}
			string handDir = Path.Combine(ProstheticLimb.SpritesFolder, kind.spriteSubfolder, "handsprites");
			ProstheticsPlugin.Log.LogInfo(string.Format("[HandSprite] dir={0} exists={1}", handDir, Directory.Exists(handDir)));
			if (!Directory.Exists(handDir))
			{
				return;
			}
			string[] files = Directory.GetFiles(handDir, "*.png");
			foreach (string path in files)
			{
				// The key is the part of the file name before the first hyphen, so
				// handGraspIdle1-v2.png maps to slot 0. A name with no hyphen, such as
				// handSharp.png, gives handSharp.png, which is not a key in Map and is skipped.
				string key = Path.GetFileName(path).Split(new char[1] { '-' })[0];
				int spriteIndex;
				if (!Map.TryGetValue(key, out spriteIndex) || spriteIndex >= __instance.handSprites.Length)
				{
					continue;
				}
				Texture2D texture = new Texture2D(2, 2);
				ImageConversion.LoadImage(texture, File.ReadAllBytes(path));
				texture.filterMode = FilterMode.Point;
				// Pixels per unit equal the texture width, so each sprite is one world unit wide.
				// Point filtering keeps the pixel edges sharp.
				__instance.handSprites[spriteIndex] = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), texture.width);
			}
		}
		catch (Exception ex)
		{
			ProstheticsPlugin.Log.LogWarning("[HandSprite] " + ex.Message);
		}
	}
}
