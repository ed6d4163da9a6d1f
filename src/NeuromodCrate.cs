/*
 * Defines a placeable crate and hooks it into the game. Initialize loads a PNG from the plugin
 * folder into CrateSprite. RegisterBuilding must run after it, because it skips registration while
 * the sprite is null. The registered definition hands ConfigureCrateInstance to the registry,
 * which builds each instance from parts of the medcrate and drop capsule prefabs plus a keypad
 * openable and a point light. Harmony patches on the console add the crate ID to the spawn
 * command's autofill. Another patch stops clients from spawning the crate's drops, and a third
 * tries to place one crate after world generation distributes mini barrels.
 */
using BepInEx;
using BepInEx.Logging;
using CUCoreLib.Data;
using CUCoreLib.Registries;
using HarmonyLib;
using Newtonsoft.Json;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering.Universal;


/// <summary>
/// Neural modules crate registered via CUCoreLib's BuildingEntityRegistry.
/// Copies the medcrate prefab's rigidbody settings, collider material and
/// DamagingCrate onto the instance, then adds a keypad-locked openable,
/// the drop capsule's sound and a warm point light.
/// </summary>
internal static class NeuromodCrate {
	/// <summary>
	/// Registry key for the crate. The same string is matched in the drop suppression patch and
	/// appended to the console spawn autofill, so changing it affects all three.
	/// </summary>
	public const string Id = "neuromod_box";
	/// <summary>
	/// Used for both X and Y of the definition's scale, and also added to the light radius in
	/// ConfigureCrateInstance.
	/// </summary>
	public const float Scale = 1.5f;
	/// <summary>
	/// Multiplies the copied capsule pitch; a source pitch of 1 plays at 2.
	/// </summary>
	public const float SoundPitch = 2.0f;
	public const float LightIntensityMultiplier = 0.5f;
	/// <summary>
	/// Stays null when the PNG is missing, which makes RegisterBuilding skip registration.
	/// </summary>
	public static Sprite CrateSprite;

	/// <summary>
	/// Cached on first load; a null result is not cached, so the load is retried on the next call.
	/// </summary>
	static GameObject _medcratePrefab;
	static GameObject _dropcapsulePrefab;

	static GameObject GetMedcratePrefab() {
		if (_medcratePrefab == null) _medcratePrefab = Resources.Load<GameObject>("medcrate");
		return _medcratePrefab;
	}

	static AudioClip _hitSound;
	/// <summary>
	/// Loads the game's generic steel hit clip once and reuses it.
	/// </summary>
	static AudioClip HitSound() {
		if (_hitSound == null) _hitSound = Resources.Load<AudioClip>("Sounds/steel");
		return _hitSound;
	}

	/// <summary>
	/// Returns null when the drop capsule prefab or its AudioSource is missing, which makes
	/// ConfigureCrateInstance skip adding a sound.
	/// </summary>
	static AudioSource GetCapsuleAudioSource() {
		if (_dropcapsulePrefab == null) _dropcapsulePrefab = Resources.Load<GameObject>("dropcapsule");
		return _dropcapsulePrefab != null ? _dropcapsulePrefab.GetComponent<AudioSource>() : null;
	}

	public static void Initialize(string dllDir) {
		var crateDir = Path.Combine(dllDir, "prosthetics", "crates", "neuromod_crate");
		var spritePath = Path.Combine(crateDir, "crate.png");
		if (!File.Exists(spritePath)) {
			ProstheticsPlugin.Log?.LogWarning($"NeuromodCrate: sprite missing at {spritePath}");
			return;
		}
		// The 2x2 size is only a placeholder; LoadImage replaces it with the PNG's own dimensions.
		var tex = new Texture2D(2, 2);
		tex.LoadImage(File.ReadAllBytes(spritePath));
		tex.filterMode = FilterMode.Point;
		// Pixels per unit equals the texture width, so the sprite is one world unit wide before
		// scaling; a 64x96 PNG becomes 1x1.5 units, then 1.5x2.25 after Scale.
		CrateSprite = Sprite.Create(tex,
			new Rect(0, 0, tex.width, tex.height),
			new Vector2(0.5f, 0.5f), tex.width);
	}

	public static void RegisterBuilding() {
		if (CrateSprite == null) {
			ProstheticsPlugin.Log?.LogWarning("NeuromodCrate: CrateSprite null, skipping CUCoreLib registration");
			return;
		}

		// AddRigidbody2D is off here; ConfigureCrateInstance adds the rigidbody instead, copying
		// its settings from the medcrate prefab when that prefab has one.
		var def = new CustomBuildingEntityDefinition {
			Name = ModLocale.Get("buildings", Id),
			Description = ModLocale.Get("buildings", "neuromod_boxdsc"),
			Sprite = CrateSprite,
			SortingOrder = 1,
			Scale = new Vector3(Scale, Scale, 1f),
			Layer = LayerMask.NameToLayer("Ground"),
			Health = 500f,
			Metallic = true,
			RequireGround = false,
			ItemCategoriesToAdd = new string[] { "neuromod" },
			GuaranteedDropAmount = 1,
			DropChanceMultiplier = 1.0f,
			HitSound = HitSound(),
			AddRigidbody2D = false,
			ConfigureInstance = ConfigureCrateInstance
		};

		BuildingEntityRegistry.Register(Id, def);
	}

	/// <summary>
	/// The registry calls this once per instance. Most steps check for an existing component or
	/// child first, so a second pass on the same object doesn't stack duplicates.
	/// </summary>
	static void ConfigureCrateInstance(GameObject go) {
		var prefab = GetMedcratePrefab();
		// Without the medcrate prefab, none of the rigidbody, collider material or DamagingCrate
		// copying happens.
		if (prefab != null) {
			var srcRb = prefab.GetComponent<Rigidbody2D>();
			if (srcRb != null) {
				var rb = go.GetComponent<Rigidbody2D>() ?? go.AddComponent<Rigidbody2D>();
				rb.bodyType = srcRb.bodyType;
				rb.mass = srcRb.mass;
				rb.drag = srcRb.drag;
				rb.angularDrag = srcRb.angularDrag;
				rb.gravityScale = srcRb.gravityScale;
				rb.constraints = srcRb.constraints;
				rb.interpolation = srcRb.interpolation;
				rb.collisionDetectionMode = srcRb.collisionDetectionMode;
			}
			var prefabBox = prefab.GetComponent<BoxCollider2D>();
			var instBox = go.GetComponent<BoxCollider2D>();
			// The material is copied only when both the prefab and the instance already have a
			// BoxCollider2D.
			if (prefabBox != null && instBox != null)
				instBox.sharedMaterial = prefabBox.sharedMaterial;
			var srcDmg = prefab.GetComponent<DamagingCrate>();
			// A DamagingCrate is added only once, and only its type and hit sound are carried
			// over.
			if (srcDmg != null && go.GetComponent<DamagingCrate>() == null) {
				var dmg = go.AddComponent<DamagingCrate>();
				dmg.type = srcDmg.type;
				dmg.stalactiteHitSound = srcDmg.stalactiteHitSound;
			}
		}

		if (go.GetComponent<UsableObject>() == null) {
			var usable = go.AddComponent<UsableObject>();
			usable.didLangString = true;
			// The prompt is a fixed string rather than a ModLocale lookup.
			usable.toggleString = "Unlock";
		}
		if (go.GetComponent<Openable>() == null) {
			var openable = go.AddComponent<Openable>();
			openable.isKeypad = true;
		}

		// Copies the listed AudioSource properties and scales the pitch. Play is then called
		// directly, whatever playOnAwake holds. Any existing AudioSource on the instance blocks
		// this whole step.
		var capsuleSrc = GetCapsuleAudioSource();
		if (capsuleSrc != null && go.GetComponent<AudioSource>() == null) {
			var lp = go.AddComponent<AudioSource>();
			lp.clip = capsuleSrc.clip;
			lp.outputAudioMixerGroup = capsuleSrc.outputAudioMixerGroup;
			lp.loop = capsuleSrc.loop;
			lp.volume = capsuleSrc.volume;
			lp.spatialBlend = capsuleSrc.spatialBlend;
			lp.rolloffMode = capsuleSrc.rolloffMode;
			lp.minDistance = capsuleSrc.minDistance;
			lp.maxDistance = capsuleSrc.maxDistance;
			lp.dopplerLevel = capsuleSrc.dopplerLevel;
			lp.spread = capsuleSrc.spread;
			lp.reverbZoneMix = capsuleSrc.reverbZoneMix;
			lp.bypassEffects = capsuleSrc.bypassEffects;
			lp.bypassListenerEffects = capsuleSrc.bypassListenerEffects;
			lp.bypassReverbZones = capsuleSrc.bypassReverbZones;
			lp.priority = capsuleSrc.priority;
			lp.playOnAwake = capsuleSrc.playOnAwake;
			lp.pitch = capsuleSrc.pitch * SoundPitch;
			lp.Play();
		}

		// The child's name acts as the marker that prevents a second light on a repeated configure
		// pass.
		if (go.transform.Find("NeuromodCrateLight") == null) {
			var srSrc = go.GetComponent<SpriteRenderer>();
			var lightGo = new GameObject("NeuromodCrateLight");
			lightGo.transform.SetParent(go.transform, false);
			// The radius is the larger half-extent of the sprite bounds plus Scale. Extents of
			// (0.75, 1.1) give 1.1 + 1.5 = 2.6; without a renderer the radius is 2.
			float lightRadius = srSrc != null ? Mathf.Max(srSrc.bounds.extents.x, srSrc.bounds.extents.y) + Scale : 2f;
			// The bounds centre is in world space, so it is converted to local space to place the
			// light at the sprite's visual centre even when the pivot is offset.
			if (srSrc != null) lightGo.transform.localPosition = go.transform.InverseTransformPoint(srSrc.bounds.center);
			var light = lightGo.AddComponent<Light2D>();
			light.lightType = Light2D.LightType.Point;
			light.color = new Color(1f, 0.85f, 0.5f, 1f);            
			light.pointLightInnerRadius = 0.2f;
			light.pointLightOuterRadius = lightRadius;
			light.intensity = 0.75f;
		}

		// blockPlacedOn is taken from the block half a unit below the crate's position. It is left
		// unset while no world exists.
		if (WorldGeneration.world != null) {
			var crateEntity = go.GetComponent<BuildingEntity>();
			if (crateEntity != null)
				crateEntity.blockPlacedOn = WorldGeneration.world.WorldToBlockPos((Vector2)go.transform.position + Vector2.down * 0.5f);
		}

		if (go.GetComponent<AugmentBoxSettle>() == null)
			go.AddComponent<AugmentBoxSettle>();

		// Only the host registers the box with the multiplayer bridge.
		if (ProstheticsPlugin.GallanixEnabled && GallanixMPBridge.IsServer()) GallanixMPBridge.RegisterBox(go);
	}
}

/// <summary>
/// Skips a repeated ConsoleScript.RegisterSpawnEntities call once the
/// "spawn" command already has its argAutofill[0] list, marking the
/// registration as done instead so the existing autofill entries are kept.
/// </summary>
[HarmonyPatch(typeof(ConsoleScript), nameof(ConsoleScript.RegisterSpawnEntities))]
[HarmonyPriority(Priority.First)]
class ConsoleSpawnAutofillReentryGuard {
	/// <summary>
	/// Priority.First makes this prefix run before other prefixes. Returning false skips the
	/// original method, but Harmony still runs postfixes, so NeuromodCrateSpawnAutofillPatch adds
	/// the ID even on a skipped call.
	/// </summary>
	static bool Prefix(ConsoleScript __instance) {
		var spawnCommand = ConsoleScript.SearchExact("spawn");
		if (spawnCommand?.argAutofill != null && spawnCommand.argAutofill.ContainsKey(0)) {
			var registeredField = AccessTools.Field(typeof(ConsoleScript), "registeredSpawnEntities");
			// If the private field can't be found, the flag is not set, but the original call is
			// still skipped.
			registeredField?.SetValue(__instance, true);
			return false;
		}
		return true;
	}
}

/// <summary>
/// Runs after RegisterSpawnEntities and appends our registry entry to
/// the "spawn" command's argAutofill[0] list if it isn't already there.
/// </summary>
[HarmonyPatch(typeof(ConsoleScript), nameof(ConsoleScript.RegisterSpawnEntities))]
class NeuromodCrateSpawnAutofillPatch {
	static void Postfix(ConsoleScript __instance) {
		var spawnCommand = ConsoleScript.Commands.Find(c => c.name == "spawn");
		// The Contains check keeps repeated RegisterSpawnEntities calls from adding the ID twice.
		if (spawnCommand != null && spawnCommand.argAutofill.TryGetValue(0, out var autofillList) && !autofillList.Contains(NeuromodCrate.Id)) {
			autofillList.Add(NeuromodCrate.Id);
		}
	}
}

/// <summary>
/// In multiplayer, only the host spawns the drops of a neuromod_box;
/// clients skip BuildingEntityRegistry.SpawnDrops for this ID.
/// </summary>
[HarmonyPatch]
class NeuromodBoxClientDropSuppression {
	/// <summary>
	/// Resolved by name; when the type or method is missing, Prepare returns false and Harmony does
	/// not apply the patch.
	/// </summary>
	static MethodBase TargetMethod() {
		var registryType = AccessTools.TypeByName("CUCoreLib.Registries.BuildingEntityRegistry");
		return registryType != null? AccessTools.Method(registryType, "SpawnDrops") : null;
	}
	static bool Prepare() => TargetMethod() != null;
	/// <summary>
	/// Harmony binds id by the parameter name of SpawnDrops. Returning true runs the original; it
	/// returns false only for this crate on a multiplayer client.
	/// </summary>
	static bool Prefix(string id) {
		if (id != NeuromodCrate.Id) return true;
		if (!ProstheticsPlugin.GallanixEnabled) return true;
		return GallanixMPBridge.IsServer();
	}
}

/// <summary>
/// After mini barrels are distributed, places a crate with a 50% chance
/// (15% of those an augment box) on ground near an existing building, or at
/// a random point in the world if there is none, trying up to 30 times.
/// </summary>
[HarmonyPatch(typeof(WorldGeneration), "DistributeMiniBarrels")]
class NeuromodCrateLayerSpawnPatch {
	const int CHUNKSIZE = 16;

	static void Postfix(WorldGeneration __instance) {
		// The disable flag is synced before the early return, so clients receive it even when
		// brain mods are off.
		if (ProstheticsPlugin.GallanixEnabled && GallanixMPBridge.IsServer()) GallanixMPBridge.SyncDisableBrainMods(ProstheticsPlugin.DisableBrainMods);
		if (ProstheticsPlugin.DisableBrainMods) return;
		if (ProstheticsPlugin.GallanixEnabled && GallanixMPBridge.IsClient()) return;
		var layer = WorldGeneration.world != null ? WorldGeneration.world.biomeDepth : 0;
		// Placement is attempted about half the time, and 15% of those attempts use augment_box.
		// That gives roughly 7.5% augment box and 42.5% neuromod crate overall.
		if (UnityEngine.Random.value > 0.5f) return;
		var boxId = UnityEngine.Random.value < 0.15f ? "augment_box" : NeuromodCrate.Id;
		int halfWidth = (int)__instance.halfWidth;
		int halfHeight = (int)__instance.halfHeight;
		// A snapshot of all building entities, taken once before the loop; the crate spawned here
		// is not added to it.
		var existingBoxes = UnityEngine.Object.FindObjectsOfType<BuildingEntity>();
		Vector2 anchor = Vector2.zero;
		for (int i = 0; i < 30; i++) {
			Vector2 lowX;
			if (existingBoxes.Length > 0) {
				var target = existingBoxes[UnityEngine.Random.Range(0, existingBoxes.Length)];
				anchor = (Vector2)target.transform.position;
				// The start point is 0.5 to 1.5 units left or right of the anchor and 2 units
				// above it, so the downward ray finds ground beside that building.
				float offset = UnityEngine.Random.Range(0.5f, 1.5f) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
				lowX = anchor + new Vector2(offset, 2f);
			} else {
				// The integer Range for X excludes its upper bound, so X falls from 5 inside the
				// left edge to 6 inside the right. Y runs from 5 above the bottom up to the top
				// edge.
				lowX = new Vector2(UnityEngine.Random.Range(-halfWidth + 5, halfWidth - 5), UnityEngine.Random.Range(-halfHeight + 5f, halfHeight));
			}
			// The ray reaches 128 units and hits only the Ground layer; a miss moves on to the
			// next try.
			var ray = Physics2D.Raycast(lowX, Vector2.down, 128f,
				LayerMask.GetMask("Ground"));
			if (!ray) continue;
			// Hits within 1 unit of the world's horizontal or vertical edge are rejected.
			if (Mathf.Abs(ray.point.x) > halfWidth - 1) continue;
			if (Mathf.Abs(ray.point.y) > halfHeight - 1) continue;
			var spawnPos = ray.point + Vector2.up * 1f;
			// TooClose rejects points near earlier spawns. Record is called only after Create
			// succeeds, so failed attempts leave no trace.
			if (CrateSpawnTracker.TooClose(spawnPos)) continue;
			var spawned = ProstheticsSpawn.Create(boxId, spawnPos);
			if (spawned != null) {
				CrateSpawnTracker.Record(spawnPos);
				// The layer is logged one-based.
				ProstheticsPlugin.Log?.LogInfo($"{boxId}: spawned at {ray.point} (layer {layer + 1})");
				return;
			}
		}
		ProstheticsPlugin.Log?.LogWarning("NeuromodCrate: no valid spawn found after 30 tries");
	}
}
