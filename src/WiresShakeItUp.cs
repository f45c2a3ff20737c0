/*
 * Registers the mod with BepInEx, binds its settings and patches the game camera with Harmony.
 * Each setting is range-checked, and changing any of them clears ShakeEngine's transient state.
 * The patches route camera events into ShakeEngine: the amplitude is replaced, AddShake is
 * bracketed so the intensity from before the call reaches ObserveShake, and the shake update
 * temporarily scales the frequency before restoring it. Plugin.Awake binds config before PatchAll
 * because the patches read these entries.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace WiresShakeItUp
{
    /// <summary>
    /// Entries are null until Bind runs, and ShakeEngine.Enabled checks Enabled for null before
    /// reading it.
    /// </summary>
    internal static class ModConfig
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> OverallStrength;
        internal static ConfigEntry<float> RumbleStrength;
        internal static ConfigEntry<float> ImpactStrength;
        internal static ConfigEntry<float> ImpactDuration;
        internal static ConfigEntry<float> LongShakeSoftening;
        internal static ConfigEntry<float> MaxRumbleDegrees;
        internal static ConfigEntry<float> FrequencyMultiplier;
        internal static ConfigEntry<float> SecondaryMotion;
        internal static ConfigEntry<float> PositionShake;
        internal static ConfigEntry<float> RollStrength;
        internal static ConfigEntry<bool> DirectionalImpact;
        internal static ConfigEntry<float> ImpactThreshold;

        /// <summary>
        /// Section and key strings identify each saved value in the config file.
        /// </summary>
        internal static void Bind(ConfigFile file)
        {
            Enabled = file.Bind("General", "Enabled", true, "Enable Wire's Shake It Up.");
            OverallStrength = Float(file, "General", "Overall Strength", 0.5f, 0f, 2f, "Master multiplier for all Shake It Up camera motion.");
            RumbleStrength = Float(file, "Rumble", "Rumble Strength", 0.85f, 0f, 2f, "Strength of the sustained shake after the initial impact.");
            LongShakeSoftening = Float(file, "Rumble", "Long Shake Softening", 0.8f, 0f, 1f, "How strongly long vanilla shakes are prevented from also becoming absurdly strong. 1 keeps extra duration without adding much extra amplitude.");
            MaxRumbleDegrees = Float(file, "Rumble", "Max Rumble Degrees", 1.25f, 0.1f, 4f, "Approximate cap for the sustained rotational shake before Valheim's own camera movement multiplier.");
            FrequencyMultiplier = Float(file, "Rumble", "Frequency Multiplier", 0.9f, 0.25f, 2f, "Speed of the sustained shake.");
            SecondaryMotion = Float(file, "Rumble", "Secondary Motion", 0.18f, 0f, 1f, "Adds a subtle second motion layer so sustained shake feels less mechanically sinusoidal.");
            PositionShake = Float(file, "Rumble", "Position Shake", 0.018f, 0f, 0.08f, "Small positional camera movement in metres. Set to 0 for rotation-only shake.");
            ImpactStrength = Float(file, "Impact", "Impact Strength", 1f, 0f, 2f, "Strength of the short punch at the start of a new shake.");
            ImpactDuration = Float(file, "Impact", "Impact Duration", 0.18f, 0.05f, 0.5f, "Length in seconds of the initial impact kick.");
            ImpactThreshold = Float(file, "Impact", "Impact Threshold", 0.12f, 0f, 1f, "Very tiny shakes below this effective strength do not get an extra impact kick.");
            DirectionalImpact = file.Bind("Impact", "Directional Impact", true, "Bias the initial kick away from the shake source.");
            RollStrength = Float(file, "Impact", "Roll Strength", 0f, 0f, 1f, "Camera roll added to impacts. Default is 0 to avoid nausea.");

            // Every entry is hooked, so any setting change cancels a running kick and resets the
            // phase and gap timers.
            Hook(Enabled);
            Hook(OverallStrength);
            Hook(RumbleStrength);
            Hook(ImpactStrength);
            Hook(ImpactDuration);
            Hook(LongShakeSoftening);
            Hook(MaxRumbleDegrees);
            Hook(FrequencyMultiplier);
            Hook(SecondaryMotion);
            Hook(PositionShake);
            Hook(RollStrength);
            Hook(DirectionalImpact);
            Hook(ImpactThreshold);
        }

        /// <summary>
        /// The AcceptableValueRange lets BepInEx keep each value within min..max.
        /// </summary>
        private static ConfigEntry<float> Float(ConfigFile file, string section, string key, float value, float min, float max, string description)
            => file.Bind(section, key, value, new ConfigDescription(description, new AcceptableValueRange<float>(min, max)));

        /// <summary>
        /// Sender and arguments are ignored, because only the fact of a change matters.
        /// </summary>
        private static void Hook<T>(ConfigEntry<T> entry)
            => entry.SettingChanged += (_, __) => ShakeEngine.ResetTransient();
    }

    /// <summary>
    /// ShakeEngine's fields are static, so a newly created camera clears whatever a previous camera
    /// left behind.
    /// </summary>
    [HarmonyPatch(typeof(GameCamera), "Awake")]
    internal static class GameCameraAwakePatch
    {
        [HarmonyPostfix]
        private static void Postfix() => ShakeEngine.ResetTransient();
    }

    /// <summary>
    /// Controls the long-running sinusoidal shake.
    /// Replaces the amplitude curve so huge vanilla intensities do not produce a nauseating camera result.
    /// </summary>
    [HarmonyPatch(typeof(GameCamera), "GetAttenuatedShakeIntensity")]
    internal static class ShakeAmplitudePatch
    {
        /// <summary>
        /// The postfix overwrites the game's attenuated value, so while enabled, ShapeRumble's
        /// curve replaces the game's.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(GameCamera __instance, ref float __result)
            => __result = ShakeEngine.ShapeRumble(__instance, __result);
    }
    [HarmonyPatch(typeof(GameCamera), "AddShake")]
    internal static class AddShakePatch
    {
        /// <summary>
        /// __state carries the intensity from before AddShake to the postfix, which lets
        /// ObserveShake tell whether the new shake raised it.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(GameCamera __instance, out float __state)
            => __state = ShakeEngine.CurrentIntensity(__instance);

        [HarmonyPostfix]
        private static void Postfix(GameCamera __instance, Vector3 point, float range, float strength, float __state)
            => ShakeEngine.ObserveShake(__instance, point, range, strength, __state);
    }

    [HarmonyPatch(typeof(GameCamera), "UpdateCameraShake")]
    internal static class UpdateCameraShakePatch
    {
        /// <summary>
        /// The original frequency is saved in __state and scaled only for the duration of the
        /// game's update.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(GameCamera __instance, out float __state)
        {
            __state = __instance.m_shakeFreq;
            if (ShakeEngine.Enabled(__instance))
                __instance.m_shakeFreq = __state * ModConfig.FrequencyMultiplier.Value;
        }

        [HarmonyPostfix]
        private static void Postfix(GameCamera __instance, float dt, float __state)
        {
            // finally restores the saved frequency even if the added motion throws, so the
            // multiplier never compounds from frame to frame.
            try { ShakeEngine.AfterCameraShake(__instance, dt); }
            finally { __instance.m_shakeFreq = __state; }
        }
    }

    [BepInPlugin(Guid, Name, Version)]
    [BepInProcess("valheim.exe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Guid is also used as the Harmony id, and UnpatchSelf removes the patches registered
        /// under that id.
        /// </summary>
        public const string Guid = "wire.valheim.shakeitup";
        public const string Name = "Wire's Shake It Up";
        public const string Version = "0.1.0";

        internal static Plugin Instance;
        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            ModConfig.Bind(Config);
            _harmony = new Harmony(Guid);
            _harmony.PatchAll();
            Logger.LogInfo($"{Name} {Version} loaded.");
        }

        /// <summary>
        /// Clears shared state and removes the patches. The null check covers a destroy that
        /// happens before Awake created the Harmony instance.
        /// </summary>
        private void OnDestroy()
        {
            ShakeEngine.Reset();
            _harmony?.UnpatchSelf();
            Instance = null;
        }
    }
}
