/*
 * Persists a SurvivalGame as a binary snapshot in a fixed folder under local application data, and
 * reads it back with strict checks. Load checks a size cap, a leading header number and a layout
 * number in 1..Version. It then lets the game read its own snapshot and requires the stream to be
 * fully consumed; any out-of-range value found by the range readers becomes an unreadable result.
 * Write streams to a fresh temporary file and only then swaps it into place, so a failed write
 * leaves the existing save as it was.
 */
using System;
using System.IO;

namespace SelreVio.Standalone
{
    static class SaveStore
    {
        static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SELREVIO");
        internal static readonly string DefaultPath = Path.Combine(Folder, "standalone-wayfarer.sav");
        static readonly string ExpeditionPath = Path.Combine(Folder, "standalone-expedition.sav");
        static readonly string PreviousPath = Path.Combine(Folder, "standalone-backpack.sav");
        static readonly string LegacyPath = Path.Combine(Folder, "standalone-dawn.sav");
        const int Magic = 0x31575355; const int Version = 28;

        internal static SurvivalGame LoadLatest(out bool unreadable)
        {
            // Probes the four save files newest-first and stops at the first one that loads, or at
            // the first that exists but is unreadable; a missing file falls through to the next.
            // Example: if the default file is missing and the expedition file is corrupt, the
            // result is null with unreadable set, and the older two files are never opened.
            SurvivalGame game = Load(DefaultPath, out unreadable); if (game != null || unreadable) return game;
            game = Load(ExpeditionPath, out unreadable); if (game != null || unreadable) return game;
            game = Load(PreviousPath, out unreadable); if (game != null || unreadable) return game;
            return Load(LegacyPath, out unreadable);
        }
        internal static SurvivalGame Load(string path, out bool unreadable)
        {
            // unreadable stays false only when the file or its folder is absent; a truncated
            // stream throws EndOfStreamException, which is an IOException, so it is reported as
            // unreadable like other failures.
            unreadable = false;
            try
            {
                using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
                using (BinaryReader reader = new BinaryReader(file))
                {
                    // Files over 56 MiB are rejected before any parsing, and a wrong leading
                    // number is treated the same as corruption.
                    if (file.Length > 56 * 1024 * 1024 || reader.ReadInt32() != Magic) throw new InvalidDataException();
                    int layout = ReadInt(reader, 1, Version);
                    SurvivalGame game = new SurvivalGame();
                    game.ReadSnapshot(reader, layout);
                    // Leftover bytes after the snapshot mean the layout did not match, so the file
                    // counts as unreadable.
                    if (file.Position != file.Length) throw new InvalidDataException();
                    return game;
                }
            }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
            catch (InvalidDataException) { unreadable = true; return null; }
            catch (FormatException) { unreadable = true; return null; }
            catch (IOException) { unreadable = true; return null; }
            catch (UnauthorizedAccessException) { unreadable = true; return null; }
        }
        internal static bool Write(string path, SurvivalGame game, bool replace = true)
        {
            // The temporary name sits beside the target and includes a fresh GUID, so the
            // CreateNew below does not collide with an earlier temp file.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // The finally block always tries to delete the temp file; after a successful swap it
            // no longer exists, and the delete does nothing.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (FileStream file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (BinaryWriter writer = new BinaryWriter(file))
                {
                    writer.Write(Magic); writer.Write(Version); game.WriteSnapshot(writer);
                    // Flush(true) pushes the bytes to disk before the swap, so the rename
                    // publishes data that is already written.
                    writer.Flush(); file.Flush(true);
                }
                // With replace false and an existing target, File.Move throws IOException and the
                // method returns false instead of overwriting.
                if (replace && File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            finally { try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        }
        /// <summary>
        /// The range readers throw InvalidDataException for out-of-range values, and Load turns
        /// that into an unreadable result.
        /// </summary>
        internal static int ReadInt(BinaryReader reader, int min, int max)
        {
            int value = reader.ReadInt32(); if (value < min || value > max) throw new InvalidDataException(); return value;
        }
        internal static int ReadIntByte(BinaryReader r, int max)
        {
            byte value = r.ReadByte(); if (value > max) throw new InvalidDataException(); return value;
        }
        internal static float ReadReal(BinaryReader reader, float min, float max)
        {
            float v = reader.ReadSingle();
            // NaN is tested explicitly because it fails every comparison and would otherwise pass
            // the range check.
            if (float.IsNaN(v) || v < min || v > max) throw new InvalidDataException();
            return v;
        }
    }
}
