/*
 * Builds and caches one runtime per saved arena site for a trial run, and adds the arena's
 * stations, spectator camera and start-side backings. TryEnsure waits for the site, terrain and
 * native ground. On the server, or once the stored site is marked ready, it samples floor points,
 * chooses checkpoint, altar and service spots, and writes them back to the site. It then places
 * copies of native prefabs whose own scripts are removed and replaced by RiftStation and
 * RiftAltar, which forward use and hits to the client and the wire. ArenaSpectator keeps static
 * death state that its Harmony patches read each frame to follow living teammates and to ask for a
 * respawn. ArenaStartSide builds four black collidable slabs and hands their material to
 * ArenaPortals.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using DreadRifts.Core;

namespace DreadRifts.Runtime;

internal sealed class ArenaRuntime {
	/// <summary>
	/// Static cache shared by all runs and keyed by site id; Find and At scan it in order, and only
	/// Reset clears it.
	/// </summary>
	private static readonly Dictionary<string, ArenaRuntime> arenas = [];
	/// <summary>
	/// Filled in placement order by StationPoint, so index 0 is the bank chest exposed as
	/// WarehousePoint; reading WarehousePoint before the stations exist throws.
	/// </summary>
	private readonly List<Vector3> stationPoints = [];
	private ArenaSite site;
	private GameObject altarObject;

	public string Id;
	public string RunId;
	public ArenaGeometry Geometry;
	public Vector3 Checkpoint;
	public Vector3 AltarPosition;
	public Vector3 WarehousePoint => stationPoints[0];
	public Quaternion ArrivalRotation => ArenaReturnGate.RotationFor(site);
	public List<Vector3> Floors;
	public StaticTarget AltarTarget;
	public ArenaBiomeServices BiomeServices;
	public ArenaTransition Transition;
	public ArenaReturnGate ReturnGate;

	public static ArenaRuntime Ensure(RunState run) {
		if (TryEnsure(run, out ArenaRuntime arena)) return arena;
		throw new System.InvalidOperationException("Площадка испытания ещё загружается.");
	}

	/// <summary>
	/// Returns false while the site, terrain or native ground is still loading, so callers retry
	/// later; throws when the saved site has another layout or the stage's biome differs. An arena
	/// that is already built only refreshes the altar's visibility.
	/// </summary>
	public static bool TryEnsure(RunState run, out ArenaRuntime arena) {
		arena = null;
		ArenaSite site = ArenaSites.Current(run);
		if (site == null) return false;
		if (site.LayoutVersion != 1 || site.Biome != (int)BiomeTerrain.StageBiome(run.Stage))
			throw new System.InvalidOperationException("Сохранённая арена не соответствует этапу.");
		Vector3 origin = RiftWire.Vec(site.Origin);
		BiomeArenaPlacement.Register(site);
		// Terrain within 40 units of the origin must be ready before any floor sampling.
		if (!BiomeTerrain.Prepare(origin, 40f)) return false;
		if (!NativeArenaGround.Ensure(site)) return false;
		if (arenas.TryGetValue(site.Id, out arena)) {
			arena.UpdateObjective(run);
			return true;
		}
		// Clients never compute a layout; they wait until the server has stored a ready site.
		if (!site.Ready && !ZNet.instance.IsServer()) return false;
		ArenaGeometry geometry = ArenaGeometry.CreateWalls(origin);
		// Any throw after the walls exist disposes the geometry before rethrowing, so a failed
		// build leaves neither walls nor a cache entry.
		try {
		if (!site.Ready) {
			// Samples are taken on a 4-unit grid; fewer than 100 points counts as too little
			// ground.
			List<Vector3> floors = geometry.FloorSamples(4f);
			if (floors.Count < 100) throw new System.InvalidOperationException("Недостаточно безопасной земли внутри арены.");
			// Nearest floor point to 18 units behind the origin on −z, lifted 1.2 to match the
			// offset that CheckpointSupported checks.
			Vector3 checkpoint = Nearest(floors, origin + Vector3.back * 18f) + Vector3.up * 1.2f;
			Vector3 altar = Nearest(floors, origin);
			Vector3[] targets = [
				origin + new Vector3(-12, 0, -18), origin + new Vector3(-6, 0, -23),
				origin + new Vector3(6, 0, -23), origin + new Vector3(12, 0, -18)
			];
			List<Vector3> services = [];
			foreach (Vector3 target in targets)
				services.Add(floors.Where(p => Vector3.Distance(p, checkpoint) >= 3 && services.All(q => Vector3.Distance(p, q) >= 4)).OrderBy(p => HorizontalSquared(p, target)).First());
			site.Floors = floors.Select(RiftWire.Pos).ToList();
			site.Checkpoint = RiftWire.Pos(checkpoint);
			site.Altar = RiftWire.Pos(altar);
			site.Services = services.Select(RiftWire.Pos).ToList();
			// Only this branch writes the layout; later loads and clients reuse the stored lists.
			ArenaSites.SetReady(run, site);
		}
		// Floors, checkpoint and altar are read back from the site, so every peer builds from the
		// same stored values.
		arena = new ArenaRuntime {
			Id = site.Id, RunId = run.Id, site = site, Geometry = geometry,
			Floors = site.Floors.Select(RiftWire.Vec).ToList(),
			Checkpoint = RiftWire.Vec(site.Checkpoint),
			AltarPosition = RiftWire.Vec(site.Altar)
		};
		geometry.Portals.RunId = run.Id;
		geometry.Portals.ArenaId = site.Id;
		// The altar uses its stored point and is not added to stationPoints; the three services
		// then take slots 0, 1 and 2 of site.Services in that order.
		arena.MakeStation("guard_stone", arena.AltarPosition, "altar", "Алтарь испытания");
		arena.ReturnGate = ArenaReturnGate.Create(arena, site);
		arena.MakeStation("piece_chest_wood", arena.StationPoint(0), "bank", "Склад экспедиции");
		arena.MakeStation("forge", arena.StationPoint(1), "repair", "Ремонт снаряжения");
		arena.MakeStation("piece_chest_wood", arena.StationPoint(2), "reward", "Личная награда");
		// Alias, not a copy, so the filters below see every station point added so far.
		List<Vector3> occupiedServices = arena.stationPoints;
		// Spawn for biome services: nearest free floor point to (−17, −15) from the origin, clear
		// of the gate and at least 4 from the stations and the checkpoint.
		Vector3 spawn = Nearest(arena.Floors.Where(p => !ArenaReturnGate.BlocksStation(site, p) && occupiedServices.All(s => Vector3.Distance(p, s) >= 4) && Vector3.Distance(p, RiftWire.Vec(site.Checkpoint)) >= 4), origin + new Vector3(-17f, 0f, -15f));
		arena.BiomeServices = ArenaBiomeServices.Create(geometry, run.Stage, spawn);
		// Chosen once and kept on the site; at least 5 from the altar and from every station.
		if (site.ReadyCircle == null) {
			Vector3 altarForCircle = arena.AltarPosition;
			Vector3 circle = Nearest(arena.Floors.Where(p => !ArenaReturnGate.BlocksStation(site, p) && Vector3.Distance(p, altarForCircle) >= 5 && occupiedServices.All(s => Vector3.Distance(p, s) >= 5)), origin + Vector3.back * 10f);
			site.ReadyCircle = RiftWire.Pos(circle);
		}
		arena.Transition = ArenaTransition.Create(arena);
		geometry.Root.AddComponent<RiftEffects>();
		arena.UpdateObjective(run);
		arenas.Add(site.Id, arena);
		return true;
		} catch {
			geometry.Dispose();
			throw;
		}
	}

	/// <summary>
	/// Distance ignoring height, squared to avoid a root; used by every nearest search here.
	/// </summary>
	static float HorizontalSquared(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).sqrMagnitude;
	/// <summary>
	/// OrderBy is stable, so ties keep input order; throws on an empty sequence.
	/// </summary>
	static Vector3 Nearest(IEnumerable<Vector3> floors, Vector3 target) => floors.OrderBy(p => HorizontalSquared(p, target)).First();

	/// <summary>
	/// Takes the free floor point nearest to the stored service target, clear of the gate, 3 from
	/// the checkpoint and 4 from earlier stations, and records it.
	/// </summary>
	Vector3 StationPoint(int index) {
		Vector3 target = RiftWire.Vec(site.Services[index]);
		Vector3 result = Nearest(Floors.Where(p => !ArenaReturnGate.BlocksStation(site, p) && Vector3.Distance(p, Checkpoint) >= 3 && stationPoints.All(q => Vector3.Distance(p, q) >= 4)), target);
		stationPoints.Add(result);
		return result;
	}

	/// <summary>
	/// The altar holder shows only for Defend objectives outside intermission and completion;
	/// before the altar exists this does nothing.
	/// </summary>
	internal void UpdateObjective(RunState run) {
		if (altarObject) altarObject.SetActive(Expedition.Objective(run.Level) == ObjectiveKind.Defend
			&& run.Phase != RunPhase.Intermission && run.Phase != RunPhase.Complete);
	}

	/// <summary>
	/// Floor y 10 with checkpoint y 11.2 gives a difference of 0, which passes; it fails once the
	/// ground drifts 1 unit or more.
	/// </summary>
	public bool CheckpointSupported() => BiomeTerrain.TryFloor(Checkpoint, out Vector3 floor, false) && Mathf.Abs(floor.y + 1.2f - Checkpoint.y) < 1f;

	public Vector3 SpawnPoint(int index) {
		Vector3 center = RiftWire.Vec(site.Origin);
		// Each index turns about 2.4 radians further around a 16-unit ring, so index 0 points to
		// +z and index 1 lands near (0.68, 0, −0.74)·16.
		float angle = index * 2.39996323f;
		Vector3 preferred = center + new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle)) * 16;
		// Candidates are more than 14 from the checkpoint, within 21 horizontally of the centre,
		// and more than 4 from the altar and every station.
		Vector3[] candidates=Floors.Where(x=>Vector3.Distance(x,Checkpoint)>14 && HorizontalSquared(x,center)<21*21 && Vector3.Distance(x,AltarPosition)>4 && stationPoints.All(p=>Vector3.Distance(x,p)>4)).ToArray();
		if(candidates.Length==0) throw new System.InvalidOperationException("На арене нет подходящих точек появления противников.");
		return Nearest(candidates,preferred)+Vector3.up*.6f;
	}

	/// <summary>
	/// Probes 3 depths × up to 4 lanes just inside a portal and returns the first floor spot where
	/// a capsule the size of the prefab's collider fits.
	/// </summary>
	public bool TryPortalSpawn(int portal,int slot,GameObject prefab,out Vector3 position) {
		Vector3 outward=ArenaPortals.Direction(portal);
		Vector3 lateral=Vector3.Cross(Vector3.up,outward);
		CapsuleCollider capsule=prefab.GetComponent<CapsuleCollider>();
		Vector3 scale=prefab.transform.lossyScale;
		// Without a capsule a body of radius 1 and height 2 is assumed; the radius is floored at
		// 0.4 and the height at the diameter.
		float radius=capsule ? capsule.radius*Mathf.Max(Mathf.Abs(scale.x),Mathf.Abs(scale.z)) : 1f;
		float height=capsule ? capsule.height*Mathf.Abs(scale.y) : 2f;
		radius=Mathf.Max(.4f,radius);height=Mathf.Max(radius*2,height);
		// The probe line sits one radius inside 29.4 but never nearer than 14 to the centre;
		// radius 0.5 gives 28.9.
		float bodyline=Mathf.Max(14,29.4f-radius);
		// Lane spacing shrinks for wide bodies: radius 0.5 gives 0.9, radius 2 gives 0.5, and
		// radius 2.5 or more gives 0, so all lanes share the centre line.
		float step=Mathf.Min(.9f,Mathf.Max(0,2.5f-radius));
		// Slots 0, 1 and 2 prefer lanes −1, 0 and 1; Distinct drops repeats, so slot 1 tries 0,
		// −1, 1.
		int start=slot%3-1;
		foreach(float depth in new[]{0,1.5f,3}) foreach(int lane in new[]{start,0,-1,1}.Distinct()) {
			Vector3 floor;
			if(!BiomeTerrain.TryFloor(RiftWire.Vec(site.Origin)+outward*(bodyline-depth)+lateral*(lane*step),out floor,false)) continue;
			Vector3 lower=floor+Vector3.up*(radius+.2f),upper=floor+Vector3.up*(height-radius+.2f);
			// Item drops and terrain don't block; any other non-trigger collider does.
			bool blocked=Physics.OverlapCapsule(lower,upper,radius,~0,QueryTriggerInteraction.Ignore).Any(c=>c && !c.GetComponentInParent<ItemDrop>() && LayerMask.LayerToName(c.gameObject.layer)!="terrain");
			if(!blocked){position=floor+Vector3.up*.2f;return true;}
		}
		// On failure position is zero, so callers must check the return value.
		position=Vector3.zero;return false;
	}

	/// <summary>
	/// The holder stays inactive while the copy is made, so native scripts don't wake before every
	/// MonoBehaviour is destroyed and rigidbodies are made kinematic.
	/// </summary>
	void MakeStation(string native, Vector3 point, string action, string label) {
		GameObject prefab = PrefabManager.Instance.GetPrefab(native);
		// A missing prefab throws, which TryEnsure's catch turns into a geometry dispose.
		if (!prefab) throw new System.InvalidOperationException("Required native station is missing: " + native);
		GameObject holder = new("DreadRifts " + action);
		holder.transform.SetParent(Geometry.Root.transform, false);
		holder.SetActive(false);
		GameObject o = Object.Instantiate(prefab, point, Quaternion.identity, holder.transform);
		foreach (MonoBehaviour b in o.GetComponentsInChildren<MonoBehaviour>(true).Reverse()) Object.DestroyImmediate(b);
		foreach (Rigidbody b in o.GetComponentsInChildren<Rigidbody>(true)) {
			b.isKinematic = true;
			b.useGravity = false;
		}
		Rigidbody body = o.GetComponent<Rigidbody>() ?? o.AddComponent<Rigidbody>();
		body.isKinematic = true;
		body.useGravity = false;
		RiftStation st = o.AddComponent<RiftStation>();
		st.RunId = RunId;
		st.Action = action;
		st.Label = label;
		if (action == "altar") {
			// UpdateObjective toggles this holder, not the copied object.
			altarObject = holder;
			AltarTarget = o.AddComponent<StaticTarget>();
			AltarTarget.m_primaryTarget = true;
			o.AddComponent<RiftAltar>().RunId = RunId;
		}
		if (action == "reward") {
			Light light = o.AddComponent<Light>();
			light.color = new Color(1, .68f, .22f);
			light.range = 5;
			light.intensity = 1.1f;
		}
		// Activated only after every Rift component is attached.
		holder.SetActive(true);
		o.SetActive(true);
	}

	/// <summary>
	/// Find needs a matching run and uses a 5-unit margin; At accepts any run with 10.
	/// </summary>
	public static ArenaRuntime Find(string runId, Vector3 position) => arenas.Values.FirstOrDefault(x => x.RunId == runId && x.Geometry.Contains(position, 5f));
	public static ArenaRuntime At(Vector3 position) => arenas.Values.FirstOrDefault(x => x.Geometry.Contains(position, 10f));
	/// <summary>
	/// Disposes each arena's geometry, then empties the cache.
	/// </summary>
	public static void Reset() {
		foreach (ArenaRuntime arena in arenas.Values) arena.Geometry.Dispose();
		arenas.Clear();
	}
}

/// <summary>
/// Ignores held presses, other players and stations of another run, then passes its action name to
/// the client.
/// </summary>
internal sealed class RiftStation : MonoBehaviour, Hoverable, Interactable {
	public string RunId;
	public string Action;
	public string Label;
	public string GetHoverName() => Label;
	public float GetHoverOffset() => 1;
	public string GetHoverText() => Localization.instance.Localize(Label + "\n[<color=yellow>$KEY_Use</color>] Открыть");
	public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
	public bool Interact(Humanoid user, bool hold, bool alt) {
		if (hold || user != Player.m_localPlayer || Plugin.Instance.Client.Run?.Id != RunId) return false;
		Plugin.Instance.Client.Station(Action);
		return true;
	}
}

/// <summary>
/// Only hits from a RiftActor of this run whose network view this peer owns are forwarded, scaled
/// by that actor's DamageFactor; totals of zero or less are dropped.
/// </summary>
internal sealed class RiftAltar : MonoBehaviour, IDestructible {
	public string RunId;
	public DestructibleType GetDestructibleType() => DestructibleType.Default;
	public void Damage(HitData hit) {
		Character attacker = hit.GetAttacker();
		RiftActor actor = attacker ? attacker.GetComponent<RiftActor>() : null;
		if (!actor || !actor.View || !actor.View.IsOwner() || actor.RunId != RunId) return;
		float amount = hit.m_damage.GetTotalDamage() * actor.DamageFactor;
		if (amount <= 0) return;
		Plugin.Instance.Wire.Request(new RiftRequest { Command = "altar_hit", RunId = RunId, ActorId = actor.ActorId, NetworkId = RiftWire.Identity(actor.View.GetZDO()), Amount = amount });
	}
}

internal static class ArenaSpectator {
	static bool witnessedDeath, requestedRespawn;
	static Vector3 lastFocus;
	static long targetId;
	static string runId = "";

	public static string TargetName { get; private set; } = "";

	static RiftClient Client => Plugin.Instance ? Plugin.Instance.Client : null;
	/// <summary>
	/// Needs a running trial and game, a death seen locally or reported for this player, and a
	/// local player that is missing or dead.
	/// </summary>
	public static bool Active => Client?.InTrial is true && Game.instance && !Game.instance.IsShuttingDown()
		&& (witnessedDeath || Client.Own.Dead) && (!Player.m_localPlayer || Player.m_localPlayer.IsDead());

	public static void Begin(Player player) {
		witnessedDeath = true;
		requestedRespawn = false;
		targetId = 0;
		runId = Client.Run.Id;
		lastFocus = player.transform.position;
		TargetName = "";
	}

	public static void Reset() {
		witnessedDeath = false;
		requestedRespawn = false;
		targetId = 0;
		runId = "";
		TargetName = "";
	}

	/// <summary>
	/// A run change resets state and refocuses on the checkpoint; a living local player clears the
	/// death flags. requestedRespawn limits the respawn request to once per death, after server
	/// time reaches RespawnAtMs and the run has a checkpoint.
	/// </summary>
	public static void Tick() {
		RiftClient client = Client;
		if (client?.InTrial != true) {
			Reset();
			return;
		}
		if (runId != client.Run.Id) {
			Reset();
			runId = client.Run.Id;
			if (client.Run.Checkpoint != null) lastFocus = RiftWire.Vec(client.Run.Checkpoint);
		}
		if (Player.m_localPlayer && !Player.m_localPlayer.IsDead()) {
			witnessedDeath = false;
			requestedRespawn = false;
			TargetName = "";
			return;
		}
		if (!Active) return;
		if (client.Own.Dead && client.ServerNow >= client.Own.RespawnAtMs && !requestedRespawn && client.Run.HasCheckpoint) {
			requestedRespawn = true;
			// Skips the call while the game already waits for a respawn with no pending
			// _RequestRespawn invoke.
			if (Game.instance.IsInvoking("_RequestRespawn") || !Game.instance.WaitingForRespawn())
				Game.instance.RequestRespawn(0, true);
		}
	}

	[HarmonyLib.HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
	static class Camera {
		/// <summary>
		/// Returning false replaces the game's camera update while spectating.
		/// </summary>
		static bool Prefix(GameCamera __instance) {
			if (!Active) return true;
			RiftClient client = Client;
			// Other living, non-teleporting players who are present, connected, living members of
			// this run, sorted by id so arrow-key order stays stable.
			Player[] players = Player.GetAllPlayers()
				.Where(p => p && p != Player.m_localPlayer && !p.IsDead() && !p.IsTeleporting()
					&& client.Run.Members.Any(m => m.PlayerId == p.GetPlayerID() && m.Present && m.Connected && !m.Dead))
				.OrderBy(p => p.GetPlayerID()).ToArray();
			int index = System.Array.FindIndex(players, p => p.GetPlayerID() == targetId);
			// If the previous target is gone, the first player is used.
			if (index < 0) index = 0;
			if (players.Length > 1 && !Menu.IsVisible() && !client.MenuOpen && !Console.IsVisible()
				&& (!Chat.instance || !Chat.instance.HasFocus())) {
				if (Input.GetKeyDown(KeyCode.RightArrow)) index = (index + 1) % players.Length;
				// Wraps around: with 3 players, pressing left at index 0 gives (0 + 3 − 1) % 3 =
				// 2.
				if (Input.GetKeyDown(KeyCode.LeftArrow)) index = (index + players.Length - 1) % players.Length;
			}
			Vector3 back = Vector3.back;
			if (players.Length > 0) {
				Player target = players[index];
				targetId = target.GetPlayerID();
				TargetName = client.Run.Members.First(m => m.PlayerId == targetId).Name;
				lastFocus = target.transform.position;
				back = -target.transform.forward;
			} else {
				targetId = 0;
				TargetName = "Обзор арены";
			}
			Vector3 focus = lastFocus + Vector3.up * 1.7f;
			// Aims 8 units behind the target's facing and 4 above the focus, which is 1.7 above
			// the feet.
			Vector3 cameraTarget = focus + back * 8f + Vector3.up * 4f;
			int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
			Vector3 toTarget = cameraTarget - focus;
			// The sphere cast pulls the camera in front of walls, keeping a 0.3 gap and at least
			// 0.5 from the focus.
			if (Physics.SphereCast(focus, .25f, toTarget.normalized, out RaycastHit hit, toTarget.magnitude, mask, QueryTriggerInteraction.Ignore))
				cameraTarget = focus + toTarget.normalized * Mathf.Max(.5f, hit.distance - .3f);
			// Each frame closes 1 − e^(−5·dt) of the gap, about 8% at 60 fps, whatever the frame
			// rate.
			__instance.transform.position = Vector3.Lerp(__instance.transform.position, cameraTarget, 1 - Mathf.Exp(-5f * Time.unscaledDeltaTime));
			__instance.transform.rotation = Quaternion.LookRotation(focus - __instance.transform.position, Vector3.up);
			// Moves ZNet's reference position to the watched spot rather than the dead player.
			if (ZNet.instance) ZNet.instance.SetReferencePosition(lastFocus);
			return false;
		}
	}

	[HarmonyLib.HarmonyPatch(typeof(Player), "OnDeath")]
	static class Death {
		// The local player's death inside a trial starts the spectator view and is reported to
		// the server.
		static void Prefix(Player __instance) {
			if (__instance != Player.m_localPlayer || Client?.InTrial != true) return;
			Begin(__instance);
			Client.Send("death");
		}
	}

	[HarmonyLib.HarmonyPatch(typeof(Hud), "UpdateBlackScreen")]
	static class DeathScreen {
		/// <summary>
		/// Hides the loading screen through reflection and skips the black-screen update while
		/// spectating.
		/// </summary>
		static bool Prefix(Hud __instance) {
			if (!Active) return true;
			if (HarmonyLib.AccessTools.Field(typeof(Hud), "m_loadingScreen").GetValue(__instance) is CanvasGroup screen && screen) {
				screen.alpha = 0;
				screen.gameObject.SetActive(false);
			}
			return false;
		}
	}
}

internal sealed class ArenaStartSide : MonoBehaviour {
	Material blackout;

	/// <summary>
	/// Throws if the shader or the piece layer is missing; the four backings and ArenaPortals share
	/// one material and layer.
	/// </summary>
	public static ArenaPortals Create(Transform arena, Vector3 groundOrigin) {
		Shader shader = Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default");
		if (!shader) throw new System.InvalidOperationException("The arena blackout shader is unavailable.");
		int layer = LayerMask.NameToLayer("piece");
		if (layer < 0) throw new System.InvalidOperationException("The native structure collision layer is unavailable.");
		GameObject holder = new("DreadRifts Arch Backings");
		holder.transform.SetParent(arena, false);
		holder.transform.position = groundOrigin;
		ArenaStartSide side = holder.AddComponent<ArenaStartSide>();
		// DontSave keeps this runtime material out of saved scenes; OnDestroy frees it.
		side.blackout = new Material(shader) { name = "DreadRifts opaque black arch backing", color = Color.black, hideFlags = HideFlags.DontSave };
		if (side.blackout.HasProperty("_MainTex")) side.blackout.SetTexture("_MainTex", Texture2D.whiteTexture);
		for (int c = 0; c < 4; c++) {
			// Angles of 33.75, 11.25, −11.25 and −33.75 degrees fan around −z; c = 0 gives outward
			// (0.56, 0, −0.83).
			float degrees = 33.75f - c * 22.5f;
			float angle = degrees * Mathf.Deg2Rad;
			Vector3 outward = new(Mathf.Sin(angle), 0, -Mathf.Cos(angle));
			Backing(holder.transform, outward, side.blackout, layer, "DreadRifts Start Arch " + (c + 1));
		}
		return ArenaPortals.Create(holder.transform, side.blackout, layer);
	}

	/// <summary>
	/// Builds a 7.2 by 10 by 0.8 slab set 30.4 out and 3 up, facing outward, with a solid collider
	/// and no shadows or probes.
	/// </summary>
	internal static MeshRenderer Backing(Transform parent, Vector3 outward, Material material, int layer, string name) {
		GameObject backing = GameObject.CreatePrimitive(PrimitiveType.Cube);
		backing.name = name;
		backing.transform.SetParent(parent, false);
		backing.transform.localPosition = outward * 30.4f + Vector3.up * 3f;
		backing.transform.localRotation = Quaternion.LookRotation(outward, Vector3.up);
		backing.transform.localScale = new Vector3(7.2f, 10f, .8f);
		backing.layer = layer;
		backing.GetComponent<BoxCollider>().isTrigger = false;

		MeshRenderer renderer = backing.GetComponent<MeshRenderer>();
		renderer.sharedMaterial = material;
		renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		renderer.receiveShadows = false;
		renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
		renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
		return renderer;
	}

	/// <summary>
	/// The material belongs to this component and is destroyed with it.
	/// </summary>
	void OnDestroy() { if (blackout) Destroy(blackout); }
}
