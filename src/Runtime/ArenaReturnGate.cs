/*
 * Places an open copy of the gate prefab near an arena site's checkpoint and asks to leave when
 * the local player walks into it. RotationFor and PositionFor derive the gate's pose from the
 * site, and Contains and BlocksStation test points in that pose's local frame. Create instantiates
 * the prefab, strips its behaviours, freezes its rigidbodies and samples the last frame of its
 * Open clip so it stands open without a running animator. Update arms once the player is seen
 * outside the entry and, while armed and inside, sends "leave_gate" at most every 3 s.
 */
using System;
using System.Linq;
using DreadRifts.Core;
using Jotunn.Managers;

namespace DreadRifts.Runtime;

internal sealed class ArenaReturnGate : UnityEngine.MonoBehaviour
{
	public string RunId;
	public string ArenaId;
	float nextAttempt;
	/// <summary>
	/// Set only after the player is seen outside the entry, so someone already standing inside does
	/// not trigger a leave until they step out and back in.
	/// </summary>
	bool armed;

	public bool OpenPose { get; private set; }

	internal static UnityEngine.Quaternion RotationFor(ArenaSite site)
	{
		// Faces horizontally from the checkpoint toward the origin; when the two are within 0.1
		// units horizontally, world forward is used instead.
		UnityEngine.Vector3 face = RiftWire.Vec(site.Origin) - RiftWire.Vec(site.Checkpoint);
		face.y = 0f;
		return UnityEngine.Quaternion.LookRotation(face.sqrMagnitude > 0.01f ? face.normalized : UnityEngine.Vector3.forward);
	}

	internal static UnityEngine.Vector3 PositionFor(ArenaSite site)
	{
		UnityEngine.Vector3 checkpoint = RiftWire.Vec(site.Checkpoint);
		// 3.25 units back from the checkpoint along the facing and 1.2 units down.
		return checkpoint - (RotationFor(site) * UnityEngine.Vector3.forward * 3.25f)
			- (UnityEngine.Vector3.up * 1.2f);
	}

	internal static bool Contains(ArenaSite site, UnityEngine.Vector3 position)
	{
		return site != null && RiftGate.ContainsEntry(
			UnityEngine.Quaternion.Inverse(RotationFor(site)) * (position - PositionFor(site)));
	}

	internal static bool BlocksStation(ArenaSite site, UnityEngine.Vector3 position)
	{
		UnityEngine.Vector3 pose = UnityEngine.Quaternion.Inverse(RotationFor(site)) * (position - PositionFor(site));
		// Local-frame box: within 6.5 units sideways and from 8.5 behind to 3.5 in front of the
		// gate.
		return UnityEngine.Mathf.Abs(pose.x) < 6.5f && pose.z > -8.5f && pose.z < 3.5f;
	}

	internal static ArenaReturnGate Create(ArenaRuntime arena, ArenaSite site)
	{
		var root = new UnityEngine.GameObject("DreadRifts Return Gate");
		root.transform.SetParent(arena.Geometry.Root.transform, false);
		root.SetActive(false);
		UnityEngine.GameObject gate = UnityEngine.Object.Instantiate(
			PrefabManager.Instance.GetPrefab(RiftAssets.Gate), PositionFor(site),
			RotationFor(site), root.transform);
		gate.name = "DreadRifts Arena Gate";

		var door = gate.GetComponent<Door>();
		// Read before the Door behaviour is destroyed below, since the reference is lost with it.
		UnityEngine.GameObject doorway = door ? door.m_openEnable : null;
		foreach (UnityEngine.MonoBehaviour behaviour in gate.GetComponentsInChildren<UnityEngine.MonoBehaviour>(true)
			.Reverse()) UnityEngine.Object.DestroyImmediate(behaviour);
		foreach (UnityEngine.Rigidbody body in gate.GetComponentsInChildren<UnityEngine.Rigidbody>(true))
		{
			body.isKinematic = true;
			body.useGravity = false;
		}

		UnityEngine.Animator animator = gate.GetComponentInChildren<UnityEngine.Animator>(true);
		if (!animator || !animator.runtimeAnimatorController)
			throw new InvalidOperationException("The return gate has no native Queen animation.");
		UnityEngine.AnimationClip open = animator.runtimeAnimatorController.animationClips
			.FirstOrDefault(x => x.name == "Open");
		if (!open) throw new InvalidOperationException("The native Queen open pose is unavailable.");

		var component = gate.AddComponent<ArenaReturnGate>();
		component.RunId = arena.RunId;
		component.ArenaId = arena.Id;
		animator.enabled = false;
		gate.SetActive(true);
		root.SetActive(true);
		// With the animator disabled, sampling the Open clip at its full length freezes the gate
		// in its final open pose.
		open.SampleAnimation(animator.gameObject, open.length);
		if (doorway) doorway.SetActive(true);
		component.OpenPose = true;
		// Pushes the new transforms to physics at once so colliders match the open pose.
		UnityEngine.Physics.SyncTransforms();
		return component;
	}

	void Update()
	{
		if (!Plugin.Instance || Jotunn.Managers.GUIManager.IsHeadless()) return;
		Player local = Player.m_localPlayer;
		RiftClient client = Plugin.Instance.Client;
		if (!local || local.IsDead() || local.IsTeleporting() || !client.InTrial || client.Own.Dead
			|| client.Run.Id != RunId || client.Run.ArenaId != ArenaId)
		{
			armed = false;
			return;
		}

		if (!RiftGate.ContainsEntry(transform.InverseTransformPoint(local.transform.position)))
		{
			armed = true;
			return;
		}
		if (!armed || UnityEngine.Time.unscaledTime < nextAttempt) return;
		// armed is not cleared after sending, so the request repeats every 3 s while the player
		// stays inside.
		nextAttempt = UnityEngine.Time.unscaledTime + 3f;
		client.Send("leave_gate", true);
	}
}
