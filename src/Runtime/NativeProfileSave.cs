/*
 * Saves the local player's profile through the game's own save call and checks that the save
 * reached disk. TrySave stores the expected profile in a thread-static field, and the Save postfix
 * records whether that exact profile's Save ran and what it returned. The profile is then loaded
 * again from its file, and its raw player data bytes are compared with the in-memory ones.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace DreadRifts.Runtime
{
    internal static class NativeProfileSave
    {
        [ThreadStatic] private static PlayerProfile expected;
        [ThreadStatic] private static bool observed;
        [ThreadStatic] private static bool returnedSuccess;
        private static readonly FieldInfo playerData = AccessTools.Field(typeof(PlayerProfile), "m_playerData");

        public static bool TrySave(Player player, out string error)
        {
            error = "";
            // Rejects non-local players, a missing game instance and re-entrant calls, since
            // expected is set only during a save.
            if (!player || player != Player.m_localPlayer || !Game.instance || expected != null)
            {
                error = "Character save is unavailable.";
                return false;
            }
            try
            {
                expected = Game.instance.GetPlayerProfile();
                // Both flags are reset so a result from an earlier save cannot count as
                // confirmation.
                observed = returnedSuccess = false;
                // This is Game's public local-player save path. A nested save can return a
                // silent false, so accept only the expected native profile confirming success.
                Game.instance.SavePlayerProfile(false, false);
                if (!observed || !returnedSuccess) { error = "The game did not confirm the character save."; return false; }
                var expectedBytes = (byte[])playerData.GetValue(expected);
                // A new profile built from the same filename and source reads what is actually
                // stored, not the in-memory copy.
                var actual = new PlayerProfile(expected.GetFilename(), expected.m_fileSource);
                if (!actual.Load()) { error = "The saved character could not be read back."; return false; }
                var actualBytes = (byte[])playerData.GetValue(actual);
                // The save is accepted only when both byte arrays exist and match byte for byte.
                if (expectedBytes == null || actualBytes == null || !expectedBytes.SequenceEqual(actualBytes))
                { error = "The active save does not contain the inventory operation yet."; return false; }
                return true;
            }
            catch (Exception exception) { error = exception.Message; return false; }
            finally { expected = null; }
        }

        [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.Save))]
        internal static class SaveResult
        {
            private static void Postfix(PlayerProfile __instance, bool __result)
            {
                // Saves of any other profile instance are ignored, so only the save that TrySave
                // started is recorded.
                if (ReferenceEquals(__instance, expected)) { observed = true; returnedSuccess = __result; }
            }
        }
    }
}
