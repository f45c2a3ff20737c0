/*
 * Reshapes the game camera's shake and adds a short impact kick and a secondary wobble on top of
 * it. ShapeRumble maps the camera's raw shake intensity through a capped curve. ObserveShake runs
 * after each new shake request and calls StartImpact when the shake is strong enough, close enough
 * and distinct from the previous one. AfterCameraShake runs each frame after the game's own shake
 * and applies the kick and wobble to the camera transform. All state is static and shared, and
 * ResetTransient returns it to its starting values.
 */
using HarmonyLib;
using UnityEngine;

namespace WiresShakeItUp
{
    internal static class ShakeEngine
    {
        /// <summary>
        /// Field refs read the camera's non-public shake intensity and enabled flag by field name.
        /// </summary>
        private static readonly AccessTools.FieldRef<GameCamera, float> ShakeIntensity =
            AccessTools.FieldRefAccess<GameCamera, float>("m_shakeIntensity");

        private static readonly AccessTools.FieldRef<GameCamera, bool> CameraShakeEnabled =
            AccessTools.FieldRefAccess<GameCamera, bool>("m_cameraShakeEnabled");

        /// <summary>
        /// _phase is the running angle for the wobble and the position sway, and the _kick fields
        /// hold the current impact's angles in degrees and its countdown in seconds.
        /// </summary>
        private static float _phase;
        private static float _kickRemaining;
        private static float _kickDuration;
        private static float _kickPitch;
        private static float _kickYaw;
        private static float _kickRoll;
        /// <summary>
        /// The value -999 means nothing has been seen yet, so the first shake always passes the
        /// 0.16 s and 0.075 s gap checks.
        /// </summary>
        private static float _lastAcceptedCall = -999f;
        private static float _lastImpactTime = -999f;
        private static Vector3 _lastSource;
        private static bool _hasLastSource;

        internal static float CurrentIntensity(GameCamera camera)
            => camera == null ? 0f : ShakeIntensity(camera);

        internal static bool IsCameraShakeEnabled(GameCamera camera)
            => camera != null && CameraShakeEnabled(camera);

        /// <summary>
        /// When disabled, vanillaAmplitude passes through unchanged; otherwise it is ignored and
        /// the amplitude is rebuilt from the raw intensity.
        /// </summary>
        internal static float ShapeRumble(GameCamera camera, float vanillaAmplitude)
        {
            if (!Enabled(camera)) return vanillaAmplitude;

            float current = Mathf.Max(0f, CurrentIntensity(camera));
            if (current <= 0f) return 0f;

            // Cubic curve for mild shakes; above 1 the growth is softened. Both are capped.
            float shaped;
            if (current <= 1f)
            {
                shaped = current * current * current;
            }
            else
            {
                float soft = ModConfig.LongShakeSoftening.Value;
                // With the default softening of 0.8 and an intensity of 3, shaped is 1 + 2 × 0.2 =
                // 1.4, which the default 1.25 cap cuts to 1.25. An intensity of 0.5 gives 0.125,
                // and both branches meet at 1.
                shaped = 1f + (current - 1f) * (1f - soft);
            }
            shaped = Mathf.Min(shaped, ModConfig.MaxRumbleDegrees.Value);

            // With the defaults, a capped 1.25 becomes 1.25 × 0.85 × 0.5 ≈ 0.53.
            return shaped * ModConfig.RumbleStrength.Value * ModConfig.OverallStrength.Value;
        }

        /// <summary>
        /// previousIntensity is the camera intensity from before the shake was added. This
        /// recomputes the shake's strength at the camera with linear falloff and decides whether it
        /// earns a kick.
        /// </summary>
        internal static void ObserveShake(GameCamera camera, Vector3 point, float range, float strength, float previousIntensity)
        {
            if (!Enabled(camera) || range <= 0f) return;

            float distance = Vector3.Distance(point, camera.transform.position);
            if (distance > range) return;

            // The distance is floored at 1, so a source at the camera gives the same falloff as
            // one a metre away. If range is 1 or less, atDistance is zero or negative
            // and the threshold usually rejects it.
            distance = Mathf.Max(1f, distance);
            // For example, strength 2 with range 20 at distance 5 gives 2 × (1 − 0.25) = 1.5.
            float atDistance = strength * (1f - distance / range);
            if (atDistance < ModConfig.ImpactThreshold.Value) return;
            if (atDistance + 0.0001f < previousIntensity) return; // an older/weaker shake did not win max()

            float now = Time.unscaledTime;
            // A call counts as separate when more than 0.16 s has passed since the last accepted
            // call or when its point is more than 2 m from the last source (squared distance 4).
            bool separateCallOrSource = now - _lastAcceptedCall > 0.16f
                || !_hasLastSource
                || (point - _lastSource).sqrMagnitude > 4f;

            // A repeated source still counts as fresh if it raises intensity by more than the
            // larger of 0.08 and 12%. From 1.0, the new value must exceed 1.12.
            bool freshEvent = atDistance > previousIntensity + Mathf.Max(0.08f, previousIntensity * 0.12f);
            // Regardless of source, kicks start at least 0.075 s apart.
            if ((separateCallOrSource || freshEvent) && now - _lastImpactTime > 0.075f)
                StartImpact(camera, point, atDistance, now);

            // This bookkeeping runs on every accepted call, even one without a kick. A steady
            // stream from one spot within 0.16 s therefore keeps counting as the same event.
            _lastAcceptedCall = now;
            _lastSource = point;
            _hasLastSource = true;
        }

        private static void StartImpact(GameCamera camera, Vector3 point, float effective, float now)
        {
            // Punch grows with the square root of strength: an effective strength of 1 gives 0.15
            // + 0.55 = 0.7 degrees before the multipliers, with a ceiling of 1.2.
            float punch = Mathf.Clamp(0.15f + 0.55f * Mathf.Sqrt(Mathf.Max(0f, effective)), 0f, 1.2f);
            punch *= ModConfig.ImpactStrength.Value * ModConfig.OverallStrength.Value;

            _kickDuration = ModConfig.ImpactDuration.Value;
            _kickRemaining = _kickDuration;

            Vector3 toSource = point - camera.transform.position;
            Vector3 localSource = Vector3.zero;
            // A source exactly at the camera leaves localSource at zero, so the kick gets no
            // directional bias.
            if (toSource.sqrMagnitude > 0.0001f)
                localSource = camera.transform.InverseTransformDirection(toSource.normalized);

            // Deterministic per-source variation without per-frame RNG.
            float seedSide = Mathf.Sin(point.x * 12.9898f + point.z * 78.233f + now * 3.173f) >= 0f ? 1f : -1f;
            if (ModConfig.DirectionalImpact.Value)
            {
                // A source to the camera's right (positive local x) gives negative yaw, turning
                // away from it, and seedSide adds a small sideways jitter.
                _kickYaw = punch * (-localSource.x * 0.55f + seedSide * 0.12f);
                // For a positive punch, pitch is negative with a factor between 0.52 and 0.84. The
                // factor is smaller when the source is above the camera.
                _kickPitch = -punch * (0.68f - localSource.y * 0.16f);
            }
            else
            {
                _kickYaw = seedSide * punch * 0.32f;
                _kickPitch = -punch * 0.68f;
            }
            _kickRoll = seedSide * punch * 0.18f * ModConfig.RollStrength.Value;

            _lastImpactTime = now;
        }

        /// <summary>
        /// dt advances both the wobble phase and the kick countdown.
        /// </summary>
        internal static void AfterCameraShake(GameCamera camera, float dt)
        {
            if (!Enabled(camera)) return;

            // Do not animate a camera Valheim considers already shake-disabled.
            if (!IsCameraShakeEnabled(camera))
            {
                // A pending kick is dropped here rather than played once shake is re-enabled.
                _kickRemaining = 0f;
                return;
            }

            float amplitude = Mathf.Max(0f, CurrentIntensity(camera));
            // Passing 0 has no effect, because Enabled already passed and ShapeRumble ignores that
            // argument in that case.
            float shapedAmplitude = ShapeRumble(camera, 0f) * camera.m_shakeMovement;

            // For intensity above 1, stretch the frequency gradually so long shakes do not become too frantic.
            float longShakeEase = Mathf.InverseLerp(1f, 3f, amplitude);
            // An intensity of 1 or less keeps a 1.08 scale, 3 or more gives 0.72, and 2 gives 0.9.
            float frequencyScale = Mathf.Lerp(1.08f, 0.72f, longShakeEase);
            // By this point m_shakeFreq already includes FrequencyMultiplier, applied by the
            // prefix around the game's update.
            _phase += dt * camera.m_shakeFreq * frequencyScale;

            float secondary = shapedAmplitude * ModConfig.SecondaryMotion.Value;
            // Different rates and offsets on each axis keep the three motions out of step, so no
            // simple repeat is visible.
            float pitch = Mathf.Sin(_phase * 1.73f + 0.4f) * secondary * 0.42f;
            float yaw = Mathf.Cos(_phase * 1.37f + 1.1f) * secondary * 0.35f;
            float roll = Mathf.Sin(_phase * 0.91f + 2.2f) * secondary * 0.08f * ModConfig.RollStrength.Value;

            // Smoothstep impact envelope.
            if (_kickRemaining > 0f && _kickDuration > 0f)
            {
                float normalized = Mathf.Clamp01(_kickRemaining / _kickDuration);
                // At the start the envelope is 1 and at the end it is 0, with zero slope at both
                // ends. A normalized value of 0.5 gives 0.5.
                float envelope = normalized * normalized * (3f - 2f * normalized);
                pitch += _kickPitch * envelope;
                yaw += _kickYaw * envelope;
                roll += _kickRoll * envelope;
                _kickRemaining = Mathf.Max(0f, _kickRemaining - dt);
            }

            // The rotation is left untouched when every angle is negligible.
            if (Mathf.Abs(pitch) > 0.0001f || Mathf.Abs(yaw) > 0.0001f || Mathf.Abs(roll) > 0.0001f)
                camera.transform.rotation *= Quaternion.Euler(pitch, yaw, roll);

            // Clamping the amplitude to 1 bounds the sway. With the defaults, 0.018 × 0.5 allows
            // at most 9 mm sideways and about 5 mm vertically.
            float offsetStrength = ModConfig.PositionShake.Value * ModConfig.OverallStrength.Value * Mathf.Clamp01(shapedAmplitude);
            if (offsetStrength > 0.00001f)
            {
                Vector3 offset = camera.transform.right * (Mathf.Sin(_phase * 0.83f + 0.2f) * offsetStrength)
                               + camera.transform.up * (Mathf.Cos(_phase * 1.11f + 1.7f) * offsetStrength * 0.55f);
                camera.transform.position += offset;
            }
        }

        internal static bool Enabled(GameCamera camera)
            => camera != null && ModConfig.Enabled != null && ModConfig.Enabled.Value;

        /// <summary>
        /// Cancels any running kick, zeroes the phase and clears the source memory, so the next
        /// shake is treated as brand new.
        /// </summary>
        internal static void ResetTransient()
        {
            _phase = 0f;
            _kickRemaining = 0f;
            _kickDuration = 0f;
            _kickPitch = 0f;
            _kickYaw = 0f;
            _kickRoll = 0f;
            _lastAcceptedCall = -999f;
            _lastImpactTime = -999f;
            _lastSource = Vector3.zero;
            _hasLastSource = false;
        }

        internal static void Reset() => ResetTransient();
    }
}
