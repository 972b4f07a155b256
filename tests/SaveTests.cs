/*
 * Checks what the game writes to disk: profile slots and their damage flags, the key, tutorial and
 * audio settings files, the binary save format and its validation, a write that must not harm an
 * older save, the fallback across old slot file names, and a full world round trip. Windows are
 * built over a fresh folder through Window, so the ProfileStore under test owns that folder, while
 * the keys and audio files are read from Play.SaveFolder. Small helpers produce snapshots,
 * rejected files and patched copies for the format checks.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace SelreVio.Standalone
{
    /// <summary>
    /// These tests write the run's shared key, audio and default save files, so they run alone.
    /// </summary>
    [CollectionDefinition("SaveTests shared files", DisableParallelization = true)]
    [Collection("SaveTests shared files")]
    public class SaveTests
    {
        /// <summary>
        /// Click point at the rectangle's centre, halved with integer division.
        /// </summary>
        static Point Mid(Rectangle r) { return new Point(r.X + r.Width / 2, r.Y + r.Height / 2); }
        /// <summary>
        /// The first argument is a window or, as used throughout this class, the GameWindow type
        /// itself.
        /// </summary>
        static Rectangle Box(object window, string name, params object[] args) { return Play.Call<Rectangle>(window, name, args); }
        static Overlay Panel(GameWindow window) { return Play.Get<Overlay>(window, "overlay"); }
        /// <summary>
        /// A new, unique folder path under Play.Folder, so each test's saves start empty.
        /// </summary>
        static string Fresh() { return Path.Combine(Play.Folder, Guid.NewGuid().ToString("N")); }
        /// <summary>
        /// The window gets a profile store on that folder. Unless keys are passed, the settings
        /// start with the tutorial marked as seen, so the tutorial does not cover the first panel.
        /// </summary>
        static GameWindow Window(string folder, InputSettings keys = null)
        {
            return new GameWindow(false, new ProfileStore(folder), keys ?? new InputSettings { TutorialSeen = true });
        }
        /// <summary>
        /// Centre of the action button in profile row slot; copy picks the button that copies the
        /// current game into the slot instead of the one that plays it.
        /// </summary>
        static Point Slot(GameWindow window, int slot, bool copy)
        {
            return Mid(Box(typeof(GameWindow), "ProfileAction", Box(typeof(GameWindow), "ProfileRow", Play.Frame(window), slot), copy));
        }

        [Fact]
        public void ProfilesSaveLoadAndOverwriteADamagedSlot()
        {
            string folder = Fresh();
            var window = Window(folder);
            // A new window opens on the profiles panel, and Escape cannot close that panel before
            // a slot has been chosen.
            Assert.Equal(Overlay.Profiles, Panel(window));
            Play.Key(window, Keys.Escape);
            Assert.Equal(Overlay.Profiles, Panel(window));
            // Playing slot 1 starts the game and closes the panel.
            Play.Click(window, Slot(window, 1, false));
            Assert.Equal(Overlay.None, Panel(window));
            Play.Place(window.Game, VillageMap.EastCamp);
            Play.Key(window, Keys.F5);
            Assert.Equal("进度已存档", window.Game.Message);
            // Slot index 2 is file suffix 3, and the notice below calls it slot 3; garbage in that
            // file must show as damaged when F9 opens the panel again.
            File.WriteAllText(Path.Combine(folder, "standalone-wayfarer-3.sav"), "not a save");
            Play.Key(window, Keys.F9);
            Assert.Equal(Overlay.Profiles, Panel(window));
            Assert.Equal(new[] { false, false, true }, Play.Get<bool[]>(window, "damagedProfiles"));
            // Copying into the damaged slot overwrites it and clears its flag.
            Play.Click(window, Slot(window, 2, true));
            Assert.Equal("已把当前进度复制到存档位 3。", Play.Get<string>(window, "profileNotice"));
            Assert.Equal(new[] { false, false, false }, Play.Get<bool[]>(window, "damagedProfiles"));
            SurvivalGame before = window.Game;
            // Playing slot 1 again loads it as a new game object, at the camp where F5 saved.
            Play.Click(window, Slot(window, 1, false));
            Assert.NotSame(before, window.Game);
            Assert.Equal(World.Middle(VillageMap.EastCamp), window.Game.Player);
            Assert.Equal("已继续上次的存档", window.Game.Message);
        }

        [Fact]
        public void SettingsRebindResetVolumeTutorialAndExit()
        {
            // Fresh input settings leave the tutorial unseen, so starting slot 0 opens it; closing
            // the tutorial writes the flag to the keys file in the save folder.
            var window = Window(Fresh(), new InputSettings());
            Play.Click(window, Slot(window, 0, false));
            Assert.Equal(Overlay.Tutorial, Panel(window));
            Play.Key(window, Keys.Escape);
            Assert.Equal(Overlay.None, Panel(window));
            Assert.Contains("TutorialSeen=True", File.ReadAllLines(Path.Combine(Play.SaveFolder, "standalone-keys.txt")));
            // The window's own settings object; the assertions below read the rebinds through it.
            var controls = Play.Get<InputSettings>(window, "controls");
            // With no panel open, Escape opens the settings panel.
            Play.Key(window, Keys.Escape);
            Assert.Equal(Overlay.Settings, Panel(window));
            Rectangle frame = Play.Frame(window);
            // The control button for Interact starts key capture, and the next key pressed becomes
            // its binding.
            Play.Click(window, Mid(Box(typeof(GameWindow), "ControlButton", frame, (int)Control.Interact)));
            Assert.Equal("按下新的键，Esc 取消。", Play.Get<string>(window, "settingsNotice"));
            Play.Key(window, Keys.F);
            Assert.Equal("键位已保存。重复的键会和原动作交换。", Play.Get<string>(window, "settingsNotice"));
            Assert.Equal(Keys.F, controls[Control.Interact]);
            // F was Feed's key, so the two actions swap and Feed takes Interact's old E.
            Assert.Equal(Keys.E, controls[Control.Feed]);
            // Settings action 1 resets all keys, which brings Interact back to E.
            Play.Click(window, Mid(Box(typeof(GameWindow), "SettingAction", frame, 1)));
            Assert.Equal(Keys.E, controls[Control.Interact]);
            // Volume control 0 lowers the master volume to 0.9 and saves it.
            Play.Click(window, Mid(Box(typeof(GameWindow), "VolumeControl", frame, 0)));
            Assert.Equal("声音设置已保存。", Play.Get<string>(window, "settingsNotice"));
            Assert.Equal(0.9f, window.Audio.MasterVolume, 3);
            Play.Click(window, Mid(Box(typeof(GameWindow), "VolumeControl", frame, 2)));
            // Volume control 2 writes True as the second line of the audio file and silences the
            // output, while the stored level stays 90.
            Assert.Equal(new[] { "90", "True" }, File.ReadAllLines(Path.Combine(Play.SaveFolder, "standalone-audio.txt")));
            Assert.Equal(0f, window.Audio.MasterVolume);
            // Settings action 0 replays the tutorial, and closing it returns to settings rather
            // than to the game; action 3 then exits and disposes the window.
            Play.Click(window, Mid(Box(typeof(GameWindow), "SettingAction", frame, 0)));
            Assert.Equal(Overlay.Tutorial, Panel(window));
            Play.Key(window, Keys.Escape);
            Assert.Equal(Overlay.Settings, Panel(window));
            Play.Click(window, Mid(Box(typeof(GameWindow), "SettingAction", frame, 3)));
            Assert.True(window.IsDisposed);
        }

        /// <summary>
        /// Serialises the game with WriteSnapshot into bytes; Flush comes before ToArray so that
        /// nothing stays buffered in the writer.
        /// </summary>
        static byte[] Snapshot(SurvivalGame game)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream)) { game.WriteSnapshot(writer); writer.Flush(); return stream.ToArray(); }
        }

        /// <summary>
        /// Writes the bytes as a save, requires Load to refuse them, and returns whether Load
        /// reported the file as unreadable.
        /// </summary>
        static bool Rejected(string path, byte[] bytes)
        {
            File.WriteAllBytes(path, bytes);
            Assert.Null(SaveStore.Load(path, out bool unreadable));
            return unreadable;
        }

        /// <summary>
        /// Returns a patched copy: patch overwrites bytes from offset at, and the source stays
        /// untouched, so each case starts from the same good file.
        /// </summary>
        static byte[] With(byte[] bytes, int at, params byte[] patch)
        {
            byte[] copy = (byte[])bytes.Clone(); patch.CopyTo(copy, at); return copy;
        }

        [Fact]
        public void ReaderRejectsHeaderLayoutRangesAndLeftoverBytes()
        {
            string folder = Fresh(), path = Path.Combine(folder, "game.sav");
            // A missing file loads as null but is not reported as unreadable, which keeps absent
            // saves apart from damaged ones.
            Assert.Null(SaveStore.Load(path, out bool unreadable));
            Assert.False(unreadable);
            var game = new SurvivalGame();
            Play.Place(game, VillageMap.EastCamp);
            // A short run gives the save some played state beyond that of a new game.
            Play.Run(game, 0.1f);
            Assert.True(SaveStore.Write(path, game));
            byte[] good = File.ReadAllBytes(path), text = Encoding.UTF8.GetBytes(game.Journal[0].Text);
            // Byte offset where the first journal entry's UTF-8 text starts, found by trying every
            // offset.
            int entry = Enumerable.Range(0, good.Length).First(i => good.Skip(i).Take(text.Length).SequenceEqual(text));
            Assert.NotNull(SaveStore.Load(path, out unreadable));
            Assert.False(unreadable);
            // Each patch breaks one spot: the first byte, the four bytes from offset 4 zeroed or
            // their first set to 29, a NaN float at offset 8, four zero bytes at offset 16, and
            // five 0xFF bytes over the byte before the journal text and the start of the text.
            // Load must report every one of them as unreadable.
            Assert.True(Rejected(path, With(good, 0, 0x54)));
            Assert.True(Rejected(path, With(good, 4, 0, 0, 0, 0)));
            Assert.True(Rejected(path, With(good, 4, 29)));
            Assert.True(Rejected(path, With(good, 8, BitConverter.GetBytes(float.NaN))));
            Assert.True(Rejected(path, With(good, 16, 0, 0, 0, 0)));
            Assert.True(Rejected(path, With(good, entry - 1, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF)));
            // One extra trailing byte and one missing final byte are both refused, so the reader
            // must consume the file exactly.
            Assert.True(Rejected(path, good.Concat(new byte[1]).ToArray()));
            Assert.True(Rejected(path, good.Take(good.Length - 1).ToArray()));
        }

        [Fact]
        public void FailedWriteLeavesTheOldSave()
        {
            // A 230-character file name, under which this write fails; the old file is first
            // written under a short name and then moved there.
            string folder = Fresh(), path = Path.Combine(folder, new string('s', 230));
            var game = new SurvivalGame();
            Assert.True(SaveStore.Write(Path.Combine(folder, "old"), game));
            File.Move(Path.Combine(folder, "old"), path);
            byte[] old = File.ReadAllBytes(path);
            game.Player = World.Middle(VillageMap.EastCamp);
            // The failed write returns false, and afterwards the old bytes are intact and no other
            // file is left in the folder.
            Assert.False(SaveStore.Write(path, game));
            Assert.Equal(old, File.ReadAllBytes(path));
            Assert.Single(Directory.GetFiles(folder));
        }

        [Fact]
        public void FirstSlotReadsTheNewestSaveAndStopsAtADamagedOne()
        {
            // Slot 0 reads these file names in this order from the default save folder; their
            // current contents are kept here and restored in the finally block.
            string[] names = { "standalone-wayfarer.sav", "standalone-expedition.sav", "standalone-dawn.sav" };
            string[] paths = names.Select(name => Path.Combine(Play.SaveFolder, name)).ToArray();
            byte[][] kept = paths.Select(path => File.Exists(path) ? File.ReadAllBytes(path) : null).ToArray();
            // A store with no folder reads from Play.SaveFolder, where the paths above point.
            var store = new ProfileStore(null);
            try
            {
                foreach (string path in paths) File.Delete(path);
                var legacy = new SurvivalGame { Player = World.Middle(VillageMap.EastCamp) };
                // Only the last name exists, so slot 0 falls back to it.
                Assert.True(SaveStore.Write(paths[2], legacy));
                Assert.Equal(legacy.Player, store.Load(0, out bool damaged).Player);
                // A damaged file earlier in the order stops the search: slot 0 returns null and
                // reports damage even though the last file is still good.
                File.WriteAllText(paths[1], "damaged");
                Assert.Null(store.Load(0, out damaged));
                Assert.True(damaged);
                // Once the first name holds a save, slot 0 reads it and reports no damage.
                Assert.True(SaveStore.Write(paths[0], new SurvivalGame()));
                Assert.Equal(new SurvivalGame().Player, store.Load(0, out damaged).Player);
                Assert.False(damaged);
            }
            finally
            {
                for (int i = 0; i < paths.Length; i++)
                    if (kept[i] == null) File.Delete(paths[i]); else File.WriteAllBytes(paths[i], kept[i]);
            }
        }

        [Fact]
        public void EveryWorldChangeReadsBackEqual()
        {
            var game = new SurvivalGame();
            World map = game.Map;
            // First cell with a tree among columns 0 to 19 of rows 10 to 29, taken row by row: i =
            // 45 gives (5, 12).
            Point tree = Enumerable.Range(0, 400).Select(i => new Point(i % 20, 10 + i / 20)).First(cell => map.HasTree(cell));
            Point fire = new Point(20, 17), gate = new Point(21, 17), chest = new Point(22, 17), resource = World.ResourceSites.Keys.First();
            // Makes one change of every kind the world saves: a chopped tree, a fuelled campfire,
            // an opened gate, a chest with stones, two earth edits, a struck vein, opened
            // galleries, a collected resource, a pin and a photo.
            map.Chop(tree);
            map.Build(fire, Construction.Campfire);
            map.TryFire(fire, out Campfire burning); burning.Fuel = 40f;
            map.Build(gate, Construction.Gate); map.ToggleGate(gate);
            map.Build(chest, Construction.Storage);
            map.TryChest(chest, out Backpack box); box.TryAdd(Item.Stone, 3);
            map.EditEarth(new Point(20, 20), EarthTile.Trench); map.EditEarth(new Point(21, 20), EarthTile.Fill | EarthTile.Block);
            map.StrikeVein(1, game.Day); map.OpenGallery(2);
            map.CollectResource(resource);
            game.TogglePin(tree, PinKind.Danger); game.AddPhoto(Guid.NewGuid());
            string path = Path.Combine(Fresh(), "world.sav");
            Assert.True(SaveStore.Write(path, game));
            SurvivalGame back = SaveStore.Load(path, out bool unreadable);
            // The snapshot of the loaded game must match the original byte for byte; the checks
            // after it confirm each change through its own accessor.
            Assert.Equal(Snapshot(game), Snapshot(back));
            map = back.Map;
            Assert.False(map.SurveyTree(tree, Terrain.Grass));
            Assert.True(map.TryFire(fire, out burning));
            Assert.Equal(40f, burning.Fuel);
            Assert.True(map.GateOpen(gate));
            Assert.True(map.TryChest(chest, out box));
            Assert.Equal(3, box.Quantity(Item.Stone));
            Assert.Equal(EarthTile.Trench, map.EarthAt(new Point(20, 20)));
            Assert.Equal(EarthTile.Fill | EarthTile.Block, map.EarthAt(new Point(21, 20)));
            Assert.Equal(1, map.VeinDamage(1));
            Assert.Equal(2, map.MineGalleries);
            Assert.False(map.TryResource(resource, out _));
            Assert.Equal(PinKind.Danger, back.Pins[tree]);
            Assert.Equal(game.Photos[0].Id, back.Photos.Single().Id);
        }

        [Fact]
        public void SaveKeyIsRefusedAtNightAndReportsAFailedWrite()
        {
            string folder = Fresh(), slot = Path.Combine(folder, "standalone-wayfarer.sav");
            var window = Window(folder);
            Play.Click(window, Slot(window, 0, false));
            // Starting slot 0 writes the slot file, and its write time is the baseline.
            DateTime written = File.GetLastWriteTimeUtc(slot);
            // At hour 20, F5 is refused and the file is not touched.
            window.Game.Hour = 20f;
            Play.Key(window, Keys.F5);
            Assert.Equal("白天且结束对话后可以手动存档。", window.Game.Message);
            Assert.Equal(written, File.GetLastWriteTimeUtc(slot));
            window.Game.Hour = 10f;
            // A directory in place of the slot file makes the daytime save fail, and the failure
            // is reported as a message.
            File.Delete(slot);
            Directory.CreateDirectory(slot);
            Play.Key(window, Keys.F5);
            Assert.Equal("未能读取或写入存档", window.Game.Message);
        }

        [Fact]
        public void RebindSwapsRefusesFixedKeysAndPersistsWithTheTutorialFlag()
        {
            string path = Path.Combine(Play.SaveFolder, "standalone-keys.txt");
            var keys = new InputSettings();
            // Left Shift is stored as the general Shift key; Sprint, which held Shift, takes
            // Sneak's old Control.
            Assert.True(keys.Rebind(Control.Sneak, Keys.LShiftKey));
            Assert.Equal(Keys.ShiftKey, keys[Control.Sneak]);
            Assert.Equal(Keys.ControlKey, keys[Control.Sprint]);
            // Tab and any key with a modifier are refused, and Map keeps M.
            Assert.False(keys.Rebind(Control.Map, Keys.Tab));
            Assert.False(keys.Rebind(Control.Map, Keys.N | Keys.Alt));
            Assert.Equal(Keys.M, keys[Control.Map]);
            keys.TutorialSeen = true;
            Assert.True(keys.Save());
            // These lines are appended after the saved ones: Map=Escape is ignored, Bag=M takes M
            // and passes Bag's old B to Map, and the malformed line is skipped.
            File.AppendAllLines(path, new[] { "Map=Escape", "Bag=M", "nonsense" });
            var loaded = InputSettings.Load();
            Assert.Equal(Keys.ShiftKey, loaded[Control.Sneak]);
            Assert.Equal(Keys.M, loaded[Control.Bag]);
            Assert.Equal(Keys.B, loaded[Control.Map]);
            Assert.True(loaded.TutorialSeen);
            // ResetKeys restores the default bindings but keeps the tutorial flag; saving again
            // leaves the shared keys file at its defaults.
            loaded.ResetKeys();
            Assert.Equal(Keys.ControlKey, loaded[Control.Sneak]);
            Assert.True(loaded.TutorialSeen);
            Assert.True(loaded.Save());
        }

        [Fact]
        public void AudioFileIsClampedAndAMalformedOneIsIgnored()
        {
            string path = Path.Combine(Directory.CreateDirectory(Play.SaveFolder).FullName, "standalone-audio.txt");
            try
            {
                // A negative level is clamped to 0.
                File.WriteAllLines(path, new[] { "-30", "False" });
                Assert.Equal(0f, Window(Fresh()).Audio.MasterVolume);
                // A third line, even an empty one, makes the file malformed, so the file is
                // ignored and the volume stays at its default of 1.
                File.WriteAllLines(path, new[] { "40", "False", "" });
                Assert.Equal(1f, Window(Fresh()).Audio.MasterVolume);
            }
            finally { File.Delete(path); }
        }
    }
}
