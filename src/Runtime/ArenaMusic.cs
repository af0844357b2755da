/*
 * Replaces the game's music choice while the local client is in a ready trial arena. A Harmony
 * prefix on MusicMan.UpdateCurrentMusic calls Select, which picks a boss, combat or environment
 * track from the manager's music list, wraps it in a looping copy and starts it through reflected
 * private members. When Select returns true, the original method is skipped. A transpiler on
 * UpdateMusic swaps each read of Settings.ContinousMusic for Continuous, which also returns true
 * while the wrapper is current. Static fields cache the manager, source track, wrapper and a
 * selection key so the wrapper is rebuilt only when these change, and Reset clears them all.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using DreadRifts.Core;
using HarmonyLib;
using UnityEngine;

namespace DreadRifts.Runtime;

internal static class ArenaMusic
{
	static MusicMan owner;
	static MusicMan.NamedMusic source, track;
	/// <summary>
	/// Key of the form run id, stage and "boss", "wave" or "rest", joined by colons; empty means
	/// nothing is selected.
	/// </summary>
	static string selection = "";

	static readonly FieldInfo Current = AccessTools.Field(typeof(MusicMan), "m_currentMusic");
	static readonly FieldInfo Queued = AccessTools.Field(typeof(MusicMan), "m_queuedMusic");
	static readonly MethodInfo Start = AccessTools.Method(typeof(MusicMan), "StartMusic", new[] { typeof(MusicMan.NamedMusic) });
	static readonly MethodInfo Stop = AccessTools.Method(typeof(MusicMan), "StopMusic");
	static readonly MethodInfo EnvironmentMusic = AccessTools.Method(typeof(MusicMan), "GetEnvironmentMusic");

	static string Normalize(string value)
	{
		// Keeps only letters and digits, lowercased, so "The Forest is moving" becomes
		// "theforestismoving"; null gives an empty string.
		return new string((value ?? "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
	}

	/// <summary>
	/// Tries the names in order, skipping null and empty ones, and returns the first track whose
	/// normalized name matches and that has at least one live clip; returns null if none do.
	/// </summary>
	static MusicMan.NamedMusic Match(System.Collections.Generic.List<MusicMan.NamedMusic> tracks,
		params string[] names)
	{
		foreach (string name in names.Where(n => !string.IsNullOrEmpty(n)))
		{
			string key = Normalize(name);
			MusicMan.NamedMusic music = tracks.FirstOrDefault(t => Normalize(t.m_name) == key
				&& t.m_clips != null && t.m_clips.Any(c => c));
			if (music != null) return music;
		}

		return null;
	}

	/// <summary>
	/// Indexed by run.Stage when a boss track is chosen.
	/// </summary>
	static readonly string[] BossNames =
	{
		"boss_eikthyr", "boss_gdking", "boss_bonemass", "boss_moder",
		"boss_goblinking", "boss_seekerqueen", "boss_fader", "boss_frozenking"
	};

	public static void Reset()
	{
		// Stops playback only when the wrapper is current or queued, so music the game picked on
		// its own is left alone.
		if (owner && track != null && (Current.GetValue(owner) == track || Queued.GetValue(owner) == track)) Stop.Invoke(owner, null);
		owner = null;
		source = null;
		track = null;
		selection = "";
	}

	static bool Select(MusicMan manager)
	{
		RiftClient client = Plugin.Instance ? Plugin.Instance.Client : null;
		// Outside a ready trial, or while the game is missing or shutting down, state is cleared
		// and false lets the game pick its own music.
		if (client?.InTrial != true || !client.ArenaReady || !Game.instance || Game.instance.IsShuttingDown())
		{
			Reset();
			return false;
		}

		RunState run = client.Run;
		// For example, run "r1" at stage 2 in combat at level LevelsPerStage gives "r1:2:boss";
		// any non-combat phase gives "r1:2:rest".
		string nextSelection = run.Id + ":" + run.Stage + ":"
			+ (run.Phase == RunPhase.Combat ? run.Level == Expedition.LevelsPerStage ? "boss" : "wave" : "rest");
		// The track is looked up again only when the manager, the key or the wrapper has changed.
		if (owner != manager || selection != nextSelection || track == null)
		{
			var all = AccessTools.Field(typeof(MusicMan), "m_music").GetValue(manager)
				as System.Collections.Generic.List<MusicMan.NamedMusic>;
			if (all == null) return false;
			MusicMan.NamedMusic music = null;
			if (run.Phase == RunPhase.Combat)
			{
				if (run.Level == Expedition.LevelsPerStage)
				{
					GameObject prefab = ZNetScene.instance.GetPrefab(StageCatalog.Stages[run.Stage].BossPrefab);
					Character boss = prefab ? prefab.GetComponent<Character>() : null;
					string custom = boss ? AccessTools.Field(typeof(Character), "m_bossMusic")?.GetValue(boss) as string : null;
					// Preference order: the boss character's own m_bossMusic, the stage's entry in
					// BossNames, "boss_" plus the prefab name, then an extra alias for stages 3
					// and 5.
					music = Match(all, custom, BossNames[run.Stage], "boss_" + StageCatalog.Stages[run.Stage].BossPrefab,
						run.Stage == 3 ? "boss_dragon" : run.Stage == 5 ? "boss_queen" : null);
				}

				// Fallbacks for waves or a missing boss track: combat names, then any track with a
				// clip whose name contains "forestismoving", then two fixed boss tracks.
				music = music ?? Match(all, "combat", "event_forest", "The Forest is moving")
					?? all.FirstOrDefault(t => t.m_clips != null && t.m_clips.Any(c =>
						c && Normalize(c.name).Contains("forestismoving")))
					?? Match(all, "boss_gdking", "boss_eikthyr");
			}
			else
			{
				music = EnvironmentMusic.Invoke(manager, null) as MusicMan.NamedMusic;
			}

			// With no usable clip, state is reset and the game keeps control.
			if (music?.m_clips == null || !music.m_clips.Any(c => c))
			{
				Reset();
				return false;
			}

			owner = manager;
			selection = nextSelection;
			// When the source is unchanged, the same wrapper instance is kept, so a key change
			// alone does not restart playback at the check below.
			if (source != music || track == null)
			{
				source = music;
				// Copy carrying a prefixed name and only the live clips, looping with a 2 s
				// fade-in and no resume.
				track = new MusicMan.NamedMusic
				{
					m_name = "dreadrifts_" + music.m_name,
					m_clips = music.m_clips.Where(c => c).ToArray(),
					m_volume = music.m_volume,
					m_fadeInTime = 2f,
					m_alwaysFadeout = true,
					m_loop = true,
					m_resume = false,
					m_enabled = true,
					m_ambientMusic = false
				};
			}
		}

		// Starts the wrapper only when it is neither current nor queued; m_resetMusicTimer is
		// zeroed before StartMusic.
		if (Current.GetValue(manager) != track && Queued.GetValue(manager) != track)
		{
			AccessTools.Field(typeof(MusicMan), "m_resetMusicTimer").SetValue(manager, 0f);
			Start.Invoke(manager, new object[] { track });
		}

		return true;
	}

	static bool Continuous()
	{
		return Settings.ContinousMusic || (owner && track != null && Current.GetValue(owner) == track);
	}

	[HarmonyPatch(typeof(MusicMan), "UpdateCurrentMusic")]
	static class Choose
	{
		static bool Prefix(MusicMan __instance)
		{
			return !Select(__instance);
		}
	}

	[HarmonyPatch(typeof(MusicMan), "UpdateMusic")]
	static class Loop
	{
		static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
			System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
		{
			// Each ldsfld of ContinousMusic becomes a call to Continuous; both leave one bool on
			// the stack, so the surrounding IL is unchanged.
			FieldInfo field = AccessTools.Field(typeof(Settings), "ContinousMusic");
			foreach (CodeInstruction instruction in instructions)
			{
				if (instruction.opcode == OpCodes.Ldsfld && Equals(instruction.operand, field))
				{
					instruction.opcode = OpCodes.Call;
					instruction.operand = AccessTools.Method(typeof(ArenaMusic), nameof(Continuous));
				}

				yield return instruction;
			}
		}
	}
}
