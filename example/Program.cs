using System;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace WiresShakeItUp.Example
{
    /// <summary>
    /// Plays the mod loader's part and the engine's frame loop: loads the plug-in, shakes one camera
    /// for half a second, unloads the plug-in and shows one more frame.
    /// Arguments: x y z range strength of the shake's source; without them, a source to the right.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var plugin = new Plugin();
            Call(plugin, "Awake");

            var camera = new GameCamera();
            camera.Awake();

            float[] source = args.Length == 5
                ? Array.ConvertAll(args, arg => float.Parse(arg, CultureInfo.InvariantCulture))
                : new[] { 4f, 0f, 0f, 30f, 2f };
            camera.AddShake(new Vector3(source[0], source[1], source[2]), source[3], source[4]);
            for (int frame = 1; frame <= 30; frame++)
                Frame(camera, frame);

            Call(plugin, "OnDestroy");
            Console.WriteLine("Plug-in unloaded: the game's own shake alone.");
            Frame(camera, 31);
        }

        private static void Frame(GameCamera camera, int frame)
        {
            // The game places the camera each frame before its shake is added.
            Time.unscaledTime = frame / 60f;
            camera.transform.position = Vector3.zero;
            camera.transform.rotation = Quaternion.Euler(0f, 0f, 0f);
            camera.UpdateCameraShake(1f / 60f);
            Console.WriteLine($"frame {frame,2}: forward {camera.transform.rotation * new Vector3(0f, 0f, 1f)}  position {camera.transform.position}");
        }

        private static void Call(Plugin plugin, string method)
            => typeof(Plugin).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
    }
}
