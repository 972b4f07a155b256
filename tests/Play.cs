/*
 * Test helpers. The whole test run writes its saves and settings into a fresh temporary folder
 * (the local application data folder is pointed there before any test runs). The game is driven
 * as the program drives it: SurvivalGame.Update in 60 Hz steps, and the window through its own
 * key, mouse, tick and paint handlers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

// The window and the game share one UI thread's worth of state, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Lets the compiler run Play.Start when the test assembly loads (.NET Framework lacks it).
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute { }
}

namespace SelreVio.Standalone
{
    static class Play
    {
        /// <summary>
        /// The run's private local application data folder; the saves land in its SELREVIO folder.
        /// </summary>
        internal static readonly string Folder = Path.Combine(Path.GetTempPath(), "selrevio-tests-" + Guid.NewGuid().ToString("N"));
        internal static string SaveFolder => Path.Combine(Folder, "SELREVIO");

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Start()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
        }

        /// <summary>
        /// Advances the model as the window's timer does, in 60 Hz steps, with a held travel input.
        /// </summary>
        internal static void Run(SurvivalGame game, float seconds, PointF travel = default(PointF))
        {
            for (float t = 0; t < seconds; t += 1 / 60f) game.Update(1 / 60f, travel, p => false);
        }

        /// <summary>
        /// Puts the player at a point and loads the areas around it, as the game's own teleports do.
        /// </summary>
        internal static void Place(SurvivalGame game, PointF at)
        {
            game.Player = at;
            game.Map.Refresh(at, PointF.Empty);
            while (game.Map.LoadPending) game.Map.LoadNextArea();
        }

        internal static void Place(SurvivalGame game, Point cell) { Place(game, World.Middle(cell)); }

        /// <summary>
        /// Writes the game to a real save file, reads it back, and checks that the game read back
        /// writes the same bytes again; returns the game read back.
        /// </summary>
        internal static SurvivalGame ReadBack(SurvivalGame game)
        {
            string path = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".sav"), again = path + ".again";
            Xunit.Assert.True(SaveStore.Write(path, game));
            SurvivalGame loaded = SaveStore.Load(path, out bool unreadable);
            Xunit.Assert.False(unreadable);
            Xunit.Assert.True(SaveStore.Write(again, loaded));
            Xunit.Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(again));
            return loaded;
        }

        /// <summary>
        /// Collects every event the game emits from now on.
        /// </summary>
        internal static List<GameEvent> Events(SurvivalGame game)
        {
            var list = new List<GameEvent>();
            game.Feedback += list.Add;
            return list;
        }

        /// <summary>
        /// A window with no sound, the run's settings, a profile folder of its own (so no other
        /// test's save is continued), and a new expedition started in slot 1 through the profile
        /// screen's own button.
        /// </summary>
        internal static GameWindow Window()
        {
            string profiles = Path.Combine(Folder, "profiles-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(profiles);
            var window = new GameWindow(false, new ProfileStore(profiles), null);
            Rectangle row = Call<Rectangle>(typeof(GameWindow), "ProfileRow", Frame(window), 0);
            Click(window, Call<Rectangle>(typeof(GameWindow), "ProfileAction", row, false).Location + new Size(4, 4));
            if (Get<Overlay>(window, "overlay") == Overlay.Tutorial) Key(window, Keys.Escape);
            return window;
        }

        internal static Rectangle Frame(GameWindow window) { return Call<Rectangle>(window, "OverlayFrame"); }

        /// <summary>
        /// One press and release of a key through the form's own handlers.
        /// </summary>
        internal static void Key(GameWindow window, Keys key)
        {
            Call<object>(window, "OnKeyDown", new KeyEventArgs(key));
            Call<object>(window, "OnKeyUp", new KeyEventArgs(key));
        }

        /// <summary>
        /// Holds keys down for a number of seconds of 60 Hz ticks, then lets them go.
        /// </summary>
        internal static void Hold(GameWindow window, float seconds, params Keys[] held)
        {
            foreach (Keys key in held) Call<object>(window, "OnKeyDown", new KeyEventArgs(key));
            Tick(window, seconds);
            foreach (Keys key in held) Call<object>(window, "OnKeyUp", new KeyEventArgs(key));
        }

        /// <summary>
        /// Runs the window's timer tick for the given time, each tick seeing 1/60 s pass.
        /// </summary>
        internal static void Tick(GameWindow window, float seconds = 1 / 60f)
        {
            var watch = Get<System.Diagnostics.Stopwatch>(window, "watch");
            for (float t = 0; t < seconds; t += 1 / 60f)
            {
                Set(window, "previousTime", watch.Elapsed.TotalSeconds - 1 / 60.0);
                Call<object>(window, "UpdateGame");
            }
        }

        /// <summary>
        /// A click at a window point through the form's move, press and release handlers.
        /// </summary>
        internal static void Click(GameWindow window, Point at, MouseButtons button = MouseButtons.Left)
        {
            var args = new MouseEventArgs(button, 1, at.X, at.Y, 0);
            Call<object>(window, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, at.X, at.Y, 0));
            Call<object>(window, "OnMouseDown", args);
            Call<object>(window, "OnMouseUp", args);
        }

        /// <summary>
        /// Paints the window into a bitmap of its client size.
        /// </summary>
        internal static Bitmap Paint(GameWindow window)
        {
            var bitmap = new Bitmap(window.ClientSize.Width, window.ClientSize.Height);
            using (Graphics g = Graphics.FromImage(bitmap))
                Call<object>(window, "OnPaint", new PaintEventArgs(g, new Rectangle(Point.Empty, window.ClientSize)));
            return bitmap;
        }

        internal static T Get<T>(object target, string name)
        {
            var type = target.GetType();
            var field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (field != null) return (T)field.GetValue(target);
            return (T)type.GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);
        }

        internal static void Set(object target, string name, object value)
        {
            var type = target.GetType();
            var field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (field != null) field.SetValue(target, value);
            else type.GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);
        }

        /// <summary>
        /// Calls a method by name on an object, or a static one on a type.
        /// </summary>
        internal static T Call<T>(object target, string name, params object[] args)
        {
            var type = target as Type ?? target.GetType();
            var flags = BindingFlags.NonPublic | BindingFlags.Public | (target is Type ? BindingFlags.Static : BindingFlags.Instance);
            foreach (MethodInfo method in type.GetMethods(flags))
                if (method.Name == name && method.GetParameters().Length == args.Length)
                    try { return (T)method.Invoke(target is Type ? null : target, args); }
                    catch (TargetInvocationException e) { throw e.InnerException; }
                    catch (ArgumentException) { }
            throw new MissingMethodException(type.Name, name);
        }
    }
}
