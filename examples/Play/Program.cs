/*
 * Does the engine's part for the game, and no more: loads the built assemblies into the Unity
 * stand-in, runs their [RuntimeInitializeOnLoadMethod] methods, then the frame loop at 60 frames a
 * second, passing typed keys and characters to the stand-in keyboard (a capital letter or a shifted
 * digit holds shift). Ends after --frames N or --seconds N, or on Ctrl+C, and quits as the engine
 * does; --dev runs as a development build, so the kit's server setting may point at this machine.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;

namespace HoldTheGate.Play
{
    public static class Program
    {
        const float FrameSeconds = 1f / 60f;
        const string ShiftedDigits = "!@#$%^&*()";

        public static int Main(string[] args)
        {
            long frames = long.MaxValue;
            double seconds = double.MaxValue;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--frames" && i + 1 < args.Length) frames = long.Parse(args[++i]);
                else if (args[i] == "--seconds" && i + 1 < args.Length) seconds = double.Parse(args[++i], System.Globalization.CultureInfo.InvariantCulture);
                else if (args[i] == "--dev") UnityEngine.Debug.isDebugBuild = true;
                else { Console.Error.WriteLine("usage: [--seconds N] [--frames N] [--dev]"); return 2; }
            }
            var game = Directory.GetFiles(AppContext.BaseDirectory, "*.dll")
                .Select(f => Assembly.LoadFrom(f))
                .Where(a => a.GetReferencedAssemblies().Any(r => r.Name == typeof(GameObject).Assembly.GetName().Name))
                .ToArray();
            PlayerLoop.Initialize(game);
            bool stop = false;
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop = true; };
            var clock = Stopwatch.StartNew();
            for (long n = 0; !stop && n < frames && clock.Elapsed.TotalSeconds < seconds; n++)
            {
                while (!Console.IsInputRedirected && Console.KeyAvailable) Type(Console.ReadKey(true));
                PlayerLoop.Frame(FrameSeconds);
                var wait = TimeSpan.FromSeconds((n + 1) * FrameSeconds) - clock.Elapsed;
                if (wait > TimeSpan.Zero) Thread.Sleep(wait);
            }
            Application.Quit();
            return 0;
        }

        static void Type(ConsoleKeyInfo k)
        {
            var kb = Keyboard.current;
            if (!char.IsControl(k.KeyChar) && k.KeyChar != '\0') kb.Type(k.KeyChar);
            Key key = Key.None;
            int digit = ShiftedDigits.IndexOf(k.KeyChar);
            bool shift = (k.Modifiers & ConsoleModifiers.Shift) != 0 || char.IsUpper(k.KeyChar) || digit >= 0;
            if (digit >= 0) key = digit == 9 ? Key.Digit0 : Key.Digit1 + digit;
            else if (k.Key >= ConsoleKey.D0 && k.Key <= ConsoleKey.D9) key = k.Key == ConsoleKey.D0 ? Key.Digit0 : Key.Digit1 + (k.Key - ConsoleKey.D1);
            else if (k.Key >= ConsoleKey.A && k.Key <= ConsoleKey.Z) key = Key.A + (k.Key - ConsoleKey.A);
            else if (k.Key >= ConsoleKey.F1 && k.Key <= ConsoleKey.F12) key = Key.F1 + (k.Key - ConsoleKey.F1);
            else if (k.Key == ConsoleKey.Escape) key = Key.Escape;
            else if (k.Key == ConsoleKey.Spacebar) key = Key.Space;
            else if (k.Key == ConsoleKey.Enter) key = Key.Enter;
            else if (k.Key == ConsoleKey.Tab) key = Key.Tab;
            else if (k.Key == ConsoleKey.Backspace) key = Key.Backspace;
            else if (k.Key == ConsoleKey.LeftArrow) key = Key.LeftArrow;
            else if (k.Key == ConsoleKey.RightArrow) key = Key.RightArrow;
            if (key == Key.None) return;
            if (shift) kb.Press(Key.LeftShift);
            kb.Tap(key);
            if (shift) kb.Release(Key.LeftShift);
        }
    }
}
