// Stand-in for the game's camera, which is not rebuilt here: its shake in the plainest form, written
// from what the plug-in reads and patches. The engine (here the example or a test) calls Awake and the
// game's frame update calls UpdateCameraShake. The patched methods are kept from inlining.
using System.Runtime.CompilerServices;
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public float m_shakeFreq = 10f;
    public float m_shakeMovement = 1f;
    private float m_shakeIntensity;
    private bool m_cameraShakeEnabled = true;

    /// <summary>
    /// The game's own set-up is not rebuilt; a new camera starts with no shake.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { }

    /// <summary>
    /// The stronger shake wins; the distance is floored at 1.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddShake(Vector3 point, float range, float strength)
    {
        float distance = Vector3.Distance(point, transform.position);
        if (!m_cameraShakeEnabled || distance > range) return;
        float atCamera = strength * (1f - Mathf.Max(1f, distance) / range);
        m_shakeIntensity = Mathf.Max(m_shakeIntensity, atCamera);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttenuatedShakeIntensity() => m_shakeIntensity;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCameraShake(float dt)
    {
        m_shakeIntensity = Mathf.Max(0f, m_shakeIntensity - dt);
        if (m_shakeIntensity <= 0f) return;
        float amount = GetAttenuatedShakeIntensity() * m_shakeMovement;
        float phase = Time.unscaledTime * m_shakeFreq;
        transform.rotation *= Quaternion.Euler(Mathf.Sin(phase) * amount, Mathf.Cos(phase * 0.7f) * amount, 0f);
    }
}
