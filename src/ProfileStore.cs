/*
 * Three save slots on top of SaveStore's file format, one file per slot in one folder. Without a
 * folder the slots live beside the old single save: slot 0 is SaveStore's default file and reads
 * through LoadLatest, so a save from before the slots appears there; slots 1 and 2 add "-2" and
 * "-3" to its name.
 */
using System.IO;

namespace SelreVio.Standalone
{
    internal sealed class ProfileStore
    {
        readonly string[] paths = new string[3];
        readonly bool defaultFolder;

        /// <summary>
        /// A null folder means the saves folder under local application data.
        /// </summary>
        internal ProfileStore(string folder)
        {
            defaultFolder = folder == null;
            string name = Path.GetFileNameWithoutExtension(SaveStore.DefaultPath);
            folder = folder ?? Path.GetDirectoryName(SaveStore.DefaultPath);
            for (int slot = 0; slot < paths.Length; slot++)
                paths[slot] = Path.Combine(folder, name + (slot == 0 ? "" : "-" + (slot + 1)) + ".sav");
        }

        /// <summary>
        /// Returns the slot's game, or null for an empty slot; damaged is set when the slot's file
        /// exists but cannot be read.
        /// </summary>
        internal SurvivalGame Load(int slot, out bool damaged)
        {
            return slot == 0 && defaultFolder ? SaveStore.LoadLatest(out damaged) : SaveStore.Load(paths[slot], out damaged);
        }

        /// <summary>
        /// Replaces the slot's file with the game; false when the write failed, which leaves the
        /// old file as it was.
        /// </summary>
        internal bool Write(int slot, SurvivalGame game)
        {
            return SaveStore.Write(paths[slot], game);
        }
    }
}
