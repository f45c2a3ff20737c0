using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WiresShakeItUp.Tests
{
    /// <summary>
    /// Each test loads the plug-in from a new settings file as the loader does, and unloads it after.
    /// With Rumble Strength 0 the camera turns by the impact kick alone.
    /// </summary>
    public sealed class JobTests : IDisposable
    {
        private static readonly string SettingsPath = Path.Combine("BepInEx", "config", Plugin.Guid + ".cfg");
        private static readonly Vector3 Forward = new Vector3(0f, 0f, 1f);
        /// <summary>
        /// These read and write the camera's private shake intensity and shake switch by reference.
        /// Tests can then set a running shake, or turn the camera's shake off, without going
        /// through AddShake.
        /// </summary>
        private static readonly AccessTools.FieldRef<GameCamera, float> Intensity =
            AccessTools.FieldRefAccess<GameCamera, float>("m_shakeIntensity");
        private static readonly AccessTools.FieldRef<GameCamera, bool> CameraShakeOn =
            AccessTools.FieldRefAccess<GameCamera, bool>("m_cameraShakeEnabled");

        private readonly GameCamera _camera = new GameCamera();
        private readonly string _loadLog;
        private Plugin _plugin;

        public JobTests()
        {
            // With the file gone, Bind finds no user values and writes the defaults; the camera's
            // Awake runs only after the plug-in has patched it.
            if (File.Exists(SettingsPath)) File.Delete(SettingsPath);
            _loadLog = Load();
            _camera.Awake();
        }

        /// <summary>
        /// Runs after every test, so the next test's load starts without this plug-in's patches.
        /// </summary>
        public void Dispose() => Call("OnDestroy");

        private string Load()
        {
            // Console output during construction and Awake is captured so the load message can be
            // checked; the finally restores the real console even if Awake throws.
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                _plugin = new Plugin();
                Call("Awake");
            }
            finally { Console.SetOut(console); }
            return log.ToString();
        }

        private void Call(string method)
            => typeof(Plugin).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(_plugin, null);

        /// <summary>
        /// One frame as the game runs it: the camera placed at the origin facing forward, then its shake.
        /// </summary>
        private Vector3 Frame(GameCamera camera = null)
        {
            camera = camera ?? _camera;
            // Each call moves time one 60 Hz frame, which the rumble's phase and the 75 ms kick
            // window both read.
            Time.unscaledTime += 1f / 60f;
            camera.transform.position = Vector3.zero;
            camera.transform.rotation = Quaternion.Euler(0f, 0f, 0f);
            camera.UpdateCameraShake(1f / 60f);
            return camera.transform.rotation * Forward;
        }

        private void AssertStill(Vector3 forward)
        {
            // Looking straight ahead leaves forward.x and forward.y at zero within 1e-6; any kick
            // or rumble turn shows there, and the distance check catches any position shake.
            Assert.True(Mathf.Abs(forward.x) < 1e-6f && Mathf.Abs(forward.y) < 1e-6f, forward.ToString());
            Assert.Equal(0f, Vector3.Distance(_camera.transform.position, Vector3.zero));
        }

        [Fact]
        public void Load_BindsTheSettingsAppliesFourPatchesAndLogs()
        {
            string[] lines = File.ReadAllLines(SettingsPath);
            Assert.Equal(new[] { "[General]", "[Rumble]", "[Impact]" }, lines.Where(line => line.StartsWith("[")));
            Assert.Equal(13, lines.Count(line => line.StartsWith("## ")));
            Assert.Equal(11, lines.Count(line => line.StartsWith("# Acceptable value range")));
            Assert.Contains("Overall Strength = 0.5", lines);
            // Counts only methods whose patch owners include this plug-in's id, so patches by
            // other owners don't change the four.
            Assert.Equal(4, Harmony.GetAllPatchedMethods().Count(method => Harmony.GetPatchInfo(method).Owners.Contains(Plugin.Guid)));
            Assert.Contains("Wire's Shake It Up 0.1.0 loaded.", _loadLog);

            // At the origin the distance 0 is floored to 1, so the game stores 1 × (1 − 1/2) =
            // 0.5; cubed that is 0.125, then scaled by the default Rumble Strength 0.85 and
            // Overall Strength 0.5.
            _camera.AddShake(Vector3.zero, 2f, 1f);
            Assert.Equal(0.125f * 0.85f * 0.5f, _camera.GetAttenuatedShakeIntensity(), 5);
        }

        [Fact]
        public void Settings_FileEditsLoadHeldToRange_AndAChangeClearsTheKick()
        {
            // Unloading before the edit leaves the reload below as the only patched instance; its
            // new ConfigFile then reads the edited values.
            Call("OnDestroy");
            File.WriteAllText(SettingsPath, File.ReadAllText(SettingsPath)
                .Replace("Rumble Strength = 0.85", "Rumble Strength = 0")
                .Replace("Overall Strength = 0.5", "Overall Strength = 9"));
            Load();
            Assert.Equal(0f, ModConfig.RumbleStrength.Value);
            // 9 lies outside the entry's range and is held to its top, 2, by Clamp when Bind loads
            // it.
            Assert.Equal(2f, ModConfig.OverallStrength.Value);

            _camera.AddShake(new Vector3(3f, 0f, 0f), 30f, 2f);
            // A change to Impact Strength is expected to cancel the pending kick, so the frame
            // shows no turn although the game's shake of 1.8 still runs; Rumble Strength 0 keeps
            // the rumble from turning the camera.
            ModConfig.ImpactStrength.Value = 0.5f;
            AssertStill(Frame());
        }

        [Theory]
        [InlineData(0f, 0f)]
        [InlineData(0.5f, 0.125f)]
        [InlineData(2f, 1.2f)] // 1 + 1 × (1 − Long Shake Softening 0.8)
        [InlineData(3.5f, 1.25f)] // 1.5, held to Max Rumble Degrees
        public void Rumble_IsCubicUpToOneThenSoftenedAndCapped(float intensity, float shaped)
        {
            // Sets the running shake directly; the expected value is the shaped intensity times
            // Rumble Strength 0.85 and Overall Strength 0.5, e.g. 0.5 gives 0.125 × 0.425.
            Intensity(_camera) = intensity;
            Assert.Equal(shaped * 0.85f * 0.5f, _camera.GetAttenuatedShakeIntensity(), 5);
        }

        [Fact]
        public void Impact_KicksUpAndAwayFromTheSource_RollingOnlyWithRollStrength()
        {
            ModConfig.RumbleStrength.Value = 0f;
            _camera.AddShake(new Vector3(3f, 0f, 0f), 30f, 2f);
            Vector3 forward = Frame();
            // The game stores 2 × (1 − 3/30) = 1.8 at the camera, so the expected kick is (0.15 +
            // 0.55 × √1.8) × 0.5 ≈ 0.444 degrees, of which 0.68 shows as upward pitch.
            float punch = (0.15f + 0.55f * Mathf.Sqrt(2f * 0.9f)) * 0.5f;
            Assert.Equal(Math.Sin(punch * 0.68f * Math.PI / 180.0), forward.y, 5);
            // The source lies on +x, so turning away leaves forward.x negative; right.y near zero
            // means no roll while Roll Strength is at its default.
            Assert.True(forward.x < 0f);
            Assert.True(Mathf.Abs(_camera.transform.right.y) < 1e-6f);

            ModConfig.RollStrength.Value = 1f;
            // One second later, well past the 75 ms window, so this second kick is not refused.
            Time.unscaledTime += 1f;
            _camera.AddShake(new Vector3(3f, 0f, 0f), 30f, 2f);
            Frame();
            Assert.True(Mathf.Abs(_camera.transform.right.y) > 1e-4f);
        }

        // A negative strength passes Impact Threshold, so only the range checks refuse the first two.
        [Theory]
        [InlineData(40f, 30f, -2f, 0f)] // out of range
        [InlineData(0f, 0f, -2f, 0f)] // range 0
        [InlineData(3f, 30f, 0.1f, 0f)] // below Impact Threshold
        [InlineData(3f, 30f, 1f, 2f)] // weaker than the running shake
        public void Impact_NoKick(float x, float range, float strength, float running)
        {
            ModConfig.RumbleStrength.Value = 0f;
            // Rumble 0 plus a preset running shake isolate the kick: a frame with no turn means
            // the impact was refused.
            Intensity(_camera) = running;
            _camera.AddShake(new Vector3(x, 0f, 0f), range, strength);
            AssertStill(Frame());
        }

        [Fact]
        public void Impact_ASecondKickWithin75msIsRefused()
        {
            ModConfig.RumbleStrength.Value = 0f;
            _camera.AddShake(new Vector3(3f, 0f, 0f), 30f, 2f);
            // Stronger than the first (3.6 against 1.8 at the camera) and from the other side, yet
            // refused because it comes in the same frame, so the view stays turned toward −x.
            _camera.AddShake(new Vector3(-3f, 0f, 0f), 30f, 4f);
            Assert.True(Frame().x < 0f);

            // With the frame's 1/60 s this is over 0.1 s, past 75 ms, so the kick from −x now
            // turns the view toward +x.
            Time.unscaledTime += 0.1f;
            _camera.AddShake(new Vector3(-3f, 0f, 0f), 30f, 8f);
            Assert.True(Frame().x > 0f);
        }

        [Fact]
        public void Frame_MovesWithinPositionShake_AndMultipliesTheFrequencyForTheCallOnly()
        {
            ModConfig.OverallStrength.Value = 2f;
            ModConfig.RumbleStrength.Value = 2f;
            ModConfig.PositionShake.Value = 0.08f;
            _camera.AddShake(new Vector3(3f, 0f, 0f), 30f, 2f);
            float largest = 0f;
            for (int frame = 0; frame < 30; frame++)
            {
                Frame();
                largest = Mathf.Max(largest, Vector3.Distance(_camera.transform.position, Vector3.zero));
            }
            Assert.InRange(largest, 0.08f, 0.16f * 1.1414f); // √(1 + 0.55²) of Position Shake × Overall Strength

            Vector3 Run(float multiplier, float frequency)
            {
                ModConfig.FrequencyMultiplier.Value = multiplier;
                var camera = new GameCamera { m_shakeFreq = frequency };
                camera.Awake();
                Intensity(camera) = 1.5f;
                // A new camera, a preset intensity and the same time in every run leave only
                // frequency and multiplier to differ.
                Time.unscaledTime = 20f;
                Vector3 forward = Frame(camera);
                Assert.Equal(frequency, camera.m_shakeFreq);
                return forward;
            }
            // Multiplier 2 on frequency 10 must turn the camera exactly as frequency 20 with
            // multiplier 1, while a changed product must not.
            Assert.Equal(Run(1f, 20f), Run(2f, 10f));
            Assert.NotEqual(Run(1f, 10f), Run(2f, 10f));
        }

        [Fact]
        public void Frame_CameraWithItsShakeOffGetsNoMotionAndDropsTheKick()
        {
            ModConfig.RumbleStrength.Value = 0f;
            _camera.AddShake(new Vector3(3f, 0f, 0f), 30f, 2f);
            CameraShakeOn(_camera) = false;
            AssertStill(Frame());
            // Turning the camera's shake off for one frame drops the pending kick, so it does not
            // return once the shake is back on.
            CameraShakeOn(_camera) = true;
            AssertStill(Frame());
        }

        [Fact]
        public void CameraWake_ClearsTheKick()
        {
            ModConfig.RumbleStrength.Value = 0f;
            _camera.AddShake(new Vector3(3f, 0f, 0f), 30f, 2f);
            // A second Awake after the kick is expected to clear it before the frame runs.
            _camera.Awake();
            AssertStill(Frame());
        }

        [Fact]
        public void OffSwitch_LeavesTheGamesOwnShake()
        {
            (Vector3, Vector3, float) Run()
            {
                var camera = new GameCamera();
                camera.Awake();
                // A fixed time and a new camera make both runs start from the same state, so with
                // Enabled off the turn, position and intensity must match the game alone after
                // unloading.
                Time.unscaledTime = 30f;
                camera.AddShake(new Vector3(3f, 0f, 0f), 30f, 2f);
                return (Frame(camera), camera.transform.position, camera.GetAttenuatedShakeIntensity());
            }
            ModConfig.Enabled.Value = false;
            var off = Run();
            Call("OnDestroy");
            Assert.Equal(Run(), off);
        }

        [Fact]
        public void Unload_ClearsTheKickAndRemovesOnlyThisPluginsPatches()
        {
            MethodInfo awake = AccessTools.Method(typeof(GameCamera), "Awake");
            var other = new Harmony("other.owner");
            // A patch on Awake under another Harmony id shows that unloading removes only this
            // plug-in's patches; the finally removes it so later tests don't see it.
            other.Patch(awake, postfix: new HarmonyMethod(typeof(JobTests), nameof(OtherPostfix)));
            try
            {
                ModConfig.RumbleStrength.Value = 0f;
                _camera.AddShake(new Vector3(3f, 0f, 0f), 30f, 2f);
                Call("OnDestroy");
                Assert.Equal(new[] { "other.owner" }, Harmony.GetAllPatchedMethods().SelectMany(method => Harmony.GetPatchInfo(method).Owners));
                // Reloading and then running a frame shows that the kick given before the unload
                // is gone.
                Load();
                AssertStill(Frame());
            }
            finally { other.UnpatchAll(other.Id); }
        }

        /// <summary>
        /// Empty postfix that gives the other owner something to patch with.
        /// </summary>
        private static void OtherPostfix() { }
    }
}
