/*
 * Builds twelve enemy entrance arches around an arena and lights the one whose enemy group is
 * active. Create places a dark backing surface for each arch through ArenaStartSide.Backing and,
 * on non-headless clients, a hidden warning object with a violet light and a stripped copy of the
 * vfx_prespawn particle prefab. Update, throttled to every 0.05 s of unscaled time, finds the run
 * matching RunId and ArenaId, reads or predicts its portal clock and asks PortalWaves for the
 * active group. When the active portal changes, the old arch is stopped, hidden and uncoloured,
 * and the new one is shown and played. The lit arch's light, surface colour and emission are then
 * scaled each tick by ramp, fade, pulse and the effects intensity setting.
 */
using System;
using System.Linq;
using DreadRifts.Core;
using Jotunn.Managers;
using Object = UnityEngine.Object;

namespace DreadRifts.Runtime;

internal sealed class ArenaPortals : UnityEngine.MonoBehaviour
{
	static readonly UnityEngine.Color violet = new UnityEngine.Color(0.65f, 0.2f, 1f, 1f);

	public string RunId = "";
	public string ArenaId = "";
	/// <summary>
	/// -1 means no arch is lit.
	/// </summary>
	public int ActivePortal { get; private set; } = -1;

	/// <summary>
	/// Parallel arrays indexed by portal number 0 to 11; effects, lights and particles stay null on
	/// a headless instance, where Update returns early.
	/// </summary>
	readonly UnityEngine.GameObject[] effects = new UnityEngine.GameObject[12];
	readonly UnityEngine.Light[] lights = new UnityEngine.Light[12];
	readonly UnityEngine.Renderer[] surfaces = new UnityEngine.Renderer[12];
	readonly UnityEngine.ParticleSystem[][] particles = new UnityEngine.ParticleSystem[12][];
	/// <summary>
	/// Base emission rate of each particle system, kept so each tick scales from it rather than
	/// compounding on the last value.
	/// </summary>
	float[][] emissionRates;
	UnityEngine.MaterialPropertyBlock surfaceColour;
	float nextUpdate;

	public static UnityEngine.Vector3 Direction(int portal)
	{
		if (portal < 0 || portal >= 12) throw new ArgumentOutOfRangeException("portal");
		// Arches sit 22.5° apart from 56.25° to 303.75°, leaving a 112.5° gap centred on angle 0,
		// which maps to the -z direction.
		float angle = (56.25f + portal * 22.5f) * (float)(Math.PI / 180.0);
		return new UnityEngine.Vector3((float)Math.Sin(angle), 0.0f, -(float)Math.Cos(angle));
	}

	public static ArenaPortals Create(UnityEngine.Transform parent, UnityEngine.Material black, int layer)
	{
		var root = new UnityEngine.GameObject("DreadRifts Enemy Entrances");
		root.transform.SetParent(parent, false);
		var result = root.AddComponent<ArenaPortals>();
		result.emissionRates = new float[12][];
		// A headless instance gets only the backing surfaces; lights, particles and the property
		// block are skipped.
		bool headless = Jotunn.Managers.GUIManager.IsHeadless();
		if (!headless) result.surfaceColour = new UnityEngine.MaterialPropertyBlock();
		for (int index = 0; index < 12; index += 1)
		{
			UnityEngine.Vector3 direction = Direction(index);
			result.surfaces[index] = ArenaStartSide.Backing(root.transform, direction,
				black, layer, "DreadRifts Enemy Arch " + (index + 1));
			if (!headless) result.CreateEffects(index);
		}

		return result;
	}

	void CreateEffects(int index)
	{
		UnityEngine.Vector3 direction = Direction(index);
		var warning = new UnityEngine.GameObject("DreadRifts Arch Warning " + (index + 1));
		// Created inactive so the arch stays dark until Update activates it.
		warning.SetActive(false);
		warning.transform.SetParent(transform, false);
		// Placed 29.1 units out along the arch direction and turned to face the centre.
		warning.transform.localPosition = direction * 29.1f;
		warning.transform.localRotation =
			UnityEngine.Quaternion.LookRotation(-direction, UnityEngine.Vector3.up);
		effects[index] = warning;

		var lightObject = new UnityEngine.GameObject("DreadRifts entrance light");
		lightObject.transform.SetParent(warning.transform, false);
		lightObject.transform.localPosition = new UnityEngine.Vector3(0f, 3f, 1.3f);
		UnityEngine.Light light = lightObject.AddComponent<UnityEngine.Light>();
		light.color = violet;
		light.range = 11f;
		light.intensity = 3.2f;
		light.shadows = UnityEngine.LightShadows.None;
		lights[index] = light;

		UnityEngine.GameObject prefab = PrefabManager.Instance.GetPrefab("vfx_prespawn");
		particles[index] = Array.Empty<UnityEngine.ParticleSystem>();
		// Empty arrays are set before the prefab lookup so Update's loops still work when the
		// prefab is missing.
		emissionRates[index] = Array.Empty<float>();
		if (!prefab) return;
		UnityEngine.GameObject instance = UnityEngine.Object.Instantiate(prefab, warning.transform);
		instance.name = "DreadRifts native entrance mist";
		instance.transform.localPosition = new UnityEngine.Vector3(0f, 1.8f, 0.6f);
		instance.transform.localRotation = UnityEngine.Quaternion.identity;
		instance.transform.localScale = new UnityEngine.Vector3(1.2f, 1.4f, 1.2f);

		// Behaviours, colliders, audio and nested lights are removed from the copy, leaving its
		// particle systems as the only effect.
		foreach (UnityEngine.MonoBehaviour behaviour in instance.GetComponentsInChildren<UnityEngine.MonoBehaviour>(true)
			.Reverse()) UnityEngine.Object.DestroyImmediate(behaviour);
		foreach (UnityEngine.Collider collider in instance.GetComponentsInChildren<UnityEngine.Collider>(true))
			Object.DestroyImmediate(collider);
		foreach (UnityEngine.AudioSource audio in instance.GetComponentsInChildren<UnityEngine.AudioSource>(true))
			Object.DestroyImmediate(audio);
		foreach (UnityEngine.Light nested in instance.GetComponentsInChildren<UnityEngine.Light>(true))
			Object.DestroyImmediate(nested);

		particles[index] = instance.GetComponentsInChildren<UnityEngine.ParticleSystem>(true);
		emissionRates[index] = new float[particles[index].Length];
		for (int particleIndex = 0; particleIndex < particles[index].Length; particleIndex += 1)
		{
			UnityEngine.ParticleSystem particle = particles[index][particleIndex];
			// Each system is forced active, looping, not playing on awake and capped at 100
			// particles; colour over lifetime is disabled so the violet start colour holds.
			particle.gameObject.SetActive(true);
			UnityEngine.ParticleSystem.MainModule main = particle.main;
			main.startColor = violet;
			main.loop = true;
			main.playOnAwake = false;
			main.stopAction = UnityEngine.ParticleSystemStopAction.None;
			main.maxParticles = Math.Min(main.maxParticles, 100);

			UnityEngine.ParticleSystem.ColorOverLifetimeModule colour = particle.colorOverLifetime;
			colour.enabled = false;
			UnityEngine.ParticleSystem.EmissionModule emission = particle.emission;
			emissionRates[index][particleIndex] = emission.rateOverTimeMultiplier;
		}
		instance.SetActive(true);
	}

	void Update()
	{
		if (!Plugin.Instance || Jotunn.Managers.GUIManager.IsHeadless() ||
			UnityEngine.Time.unscaledTime < nextUpdate) return;
		nextUpdate = UnityEngine.Time.unscaledTime + 0.05f;

		// Prefers the server's record of the run; otherwise uses the client's own run when its id
		// matches.
		RunState run = Plugin.Instance.Server.FindRun(RunId)
			?? (Plugin.Instance.Client.Run?.Id == RunId ? Plugin.Instance.Client.Run : null);
		// A run that has moved to another arena is ignored, which leaves every arch dark.
		if (run != null && run.ArenaId != ArenaId) run = null;
		float intensity = Plugin.Instance.EffectsIntensity.Value;
		// The server reads the run's clock directly; clients predict it from their estimate of
		// server time. With no run the clock is 0.
		long clock = run == null ? 0
			: ZNet.instance && ZNet.instance.IsServer() ? run.PortalClockMs
			: PortalWaves.PredictClock(run, Plugin.Instance.Client.ServerNow);
		// No run or zero intensity gives no group, so the portal is -1 and any lit arch is
		// switched off.
		EnemyRecord group = run == null || intensity <= 0f ? null : PortalWaves.ActiveGroup(run, clock);
		int portal = group?.PortalIndex ?? -1;

		if (portal != ActivePortal)
		{
			if (ActivePortal >= 0)
			{
				// Clears live particles, hides the warning object and drops the property block so
				// the surface returns to its material's own colour.
				foreach (UnityEngine.ParticleSystem particle in particles[ActivePortal])
					particle.Stop(false, UnityEngine.ParticleSystemStopBehavior.StopEmittingAndClear);
				effects[ActivePortal].SetActive(false);
				surfaces[ActivePortal].SetPropertyBlock(null);
			}
			ActivePortal = portal;
			if (portal >= 0)
			{
				effects[portal].SetActive(true);
				foreach (UnityEngine.ParticleSystem particle in particles[portal]) particle.Play(false);
			}
		}
		// Past the switch, there is nothing to animate when no arch is lit.
		if (portal < 0) return;

		float elapsed = (clock - group.PortalOpensAtMs) / 1000f;
		// Ramp rises from 0.2 to 1 over the first 2 s. Fade falls to 0 over the last 0.65 s.
		// For example, at 1 s into a 5 s group, ramp is 0.6 and fade is 1. Pulse swings between
		// 0.8 and 1.
		float ramp = UnityEngine.Mathf.Lerp(.2f, 1f, UnityEngine.Mathf.Clamp01(elapsed / 2f));
		float fade = UnityEngine.Mathf.Clamp01((PortalWaves.Duration(group) / 1000f - elapsed)
			/ 0.65f);
		float pulse = .9f + .1f * UnityEngine.Mathf.Sin(elapsed * 8f);
		float current = ramp * fade * pulse * intensity;
		lights[portal].intensity = 3.2f * current;
		// Surface colour runs from black to a dark violet by the clamped strength, so at strength
		// 0.5 it is halfway between the two.
		surfaceColour.SetColor("_Color",
			UnityEngine.Color.Lerp(UnityEngine.Color.black, new UnityEngine.Color(.13f, .012f, .22f, 1f),
				UnityEngine.Mathf.Clamp01(current)));
		surfaces[portal].SetPropertyBlock(surfaceColour);
		for (int particleIndex = 0; particleIndex < particles[portal].Length; particleIndex += 1)
		{
			UnityEngine.ParticleSystem.EmissionModule emission = particles[portal][particleIndex].emission;
			// Emission follows ramp, fade and intensity but not the pulse, scaled from the stored
			// base rate.
			emission.rateOverTimeMultiplier = emissionRates[portal][particleIndex] * ramp * fade * intensity;
		}
	}
}
