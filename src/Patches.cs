/*
 * Harmony patches that join the phone to the game: the round object starting and going away
 * creates and shuts the session, and the game's own moments hand on to the phone's entry points.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace CompanyPhone
{
    [HarmonyPatch]
    internal static class Patches
    {
        /// <summary>
        /// Each postfix runs after the named game method and only hands on to the phone. The
        /// round's Start creates the phone session and its OnDestroy shuts it, so a session lasts
        /// as long as one StartOfRound object.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(StartOfRound), "Start")]
        private static void RoundStart() => PhoneSession.Create();

        [HarmonyPostfix, HarmonyPatch(typeof(StartOfRound), "OnDestroy")]
        private static void RoundGone() => PhoneSession.Shutdown();

        [HarmonyPostfix, HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.UpdatePlayerVoiceEffects))]
        private static void VoiceEffects() => CallAudio.ApplyVoice();

        /// <summary>
        /// Runs after each player's own Update and is given that player, so the phone's avatar
        /// follows where the game has just put them.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(PlayerControllerB), "Update")]
        private static void PlayerUpdate(PlayerControllerB __instance) => PhoneAvatar.AfterPlayerUpdate(__instance);

        [HarmonyPostfix, HarmonyPatch(typeof(Terminal), "Start")]
        private static void TerminalStart(Terminal __instance) => PhoneUpgrade.AddTerminalWords(__instance);

        /// <summary>
        /// Only the PlayOneShot overload taking a clip and a volume scale is patched.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(AudioSource), nameof(AudioSource.PlayOneShot), typeof(AudioClip), typeof(float))]
        private static void OneShot(AudioSource __instance, AudioClip clip, float volumeScale) => CallAudio.OnOneShot(__instance, clip, volumeScale);

        /// <summary>
        /// A prefix returning false skips the game's method: the quick menu opens only when there
        /// is no phone UI or the phone does not take Escape.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(QuickMenuManager), nameof(QuickMenuManager.OpenQuickMenu))]
        private static bool QuickMenu() => PhoneUI.Instance == null || !PhoneUI.Instance.HandleEscape();

        /// <summary>
        /// Likewise, the game's scroll handler runs only when the phone does not use the scroll.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.ScrollMouse_performed))]
        private static bool Scroll(float value) => PhoneUI.Instance == null || !PhoneUI.Instance.HandleScroll(value);
    }
}
