/*
 * Boots the mod under BepInEx: it binds two client settings, builds the wire, server and client
 * objects, hooks asset registration to Jotunn's vanilla-prefab event and applies every Harmony
 * patch in the assembly. Each frame it first refreshes the client UI. It then resets both sides
 * whenever the network, scene or item database is missing; otherwise it ticks the server only on
 * the host and the client on every machine. Teardown unhooks the registration, resets both sides
 * and removes this plugin's patches.
 */
using BepInEx;
using BepInEx.Configuration;
using DreadRifts.Runtime;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Reflection;
using UnityEngine;

namespace DreadRifts
{
    [BepInPlugin(Guid, "DreadRifts", Version)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lanlavia.dreadrifts", Version = "0.1.5";
        internal static Plugin Instance;
        internal RiftServer Server; internal RiftClient Client; internal RiftWire Wire;
        internal ConfigEntry<KeyboardShortcut> MenuKey;internal ConfigEntry<float> EffectsIntensity;
        private Harmony harmony;

        void Awake()
        {
            Instance = this;
            MenuKey = Config.Bind("Controls", "Expedition menu", new KeyboardShortcut(KeyCode.F8), "Open your current expedition. The gate also opens this menu.");
            EffectsIntensity = Config.Bind("Visuals", "Effects intensity", 1f,
                new ConfigDescription("Local particle density and light intensity for DreadRifts objects. Does not change combat or other world objects.",
                    new AcceptableValueRange<float>(0f, 1.5f)));
            Wire = new RiftWire();Server = new RiftServer(this);Client = new RiftClient(this);
            PrefabManager.OnVanillaPrefabsAvailable += RiftAssets.Register;
            harmony = new Harmony(Guid);harmony.PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo("DreadRifts development build " + Version);
        }
        void Update()
        {Client.TickUI();
            // Any exception from a reset or tick is logged through Fail and ends this frame's
            // work; the next Update runs it all again. TickUI sits outside the try, so its errors
            // are not caught here.
            try { if (!ZNet.instance || !ZNetScene.instance || !ObjectDB.instance){Server.Reset();Client.Reset();return;} if (ZNet.instance.IsServer())Server.Tick();Client.Tick(); }
            catch (Exception error) { Fail(error); }
        }
        internal void Fail(Exception error) { Logger.LogError(error); }
        internal void LogInfo(string message) { Logger.LogInfo(message); }
        /// <summary>
        /// Disabling only closes the client; the full reset of both sides happens in OnDestroy.
        /// </summary>
        void OnDisable() { if (Client!=null) Client.Close(); }
        void OnDestroy()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RiftAssets.Register;
// The null checks cover a destroy that follows an Awake which threw before these objects were
// built.
if (Client!=null) Client.Reset();if(Server!=null) Server.Reset();harmony?.UnpatchAll(Guid);Instance=null;
        }
    }
}
