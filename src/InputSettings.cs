/*
 * Key bindings, one key per Control, with the tutorial-seen flag. They are kept as "Name=Key"
 * lines plus a "TutorialSeen=" line in standalone-keys.txt, in the folder that holds the saves.
 * Each key is bound to at most one control: rebinding to a key already in use swaps the two
 * controls' keys. Keys the window handles itself (Esc, Tab, F2-F4, F6-F8, Home, PageUp,
 * PageDown) and modifier-only keys other than Shift and Ctrl cannot be bound.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace SelreVio.Standalone
{
    internal sealed class InputSettings
    {
        internal static readonly int Count = Enum.GetValues(typeof(Control)).Length;
        static readonly string FilePath = Path.Combine(Path.GetDirectoryName(SaveStore.DefaultPath), "standalone-keys.txt");
        /// <summary>
        /// In Control order: W/S/A/D move and E interacts, as the ferry prompt says; Ctrl sneaks
        /// and Shift sprints.
        /// </summary>
        static readonly Keys[] Defaults =
        {
            Keys.W, Keys.S, Keys.A, Keys.D, Keys.E, Keys.F, Keys.ControlKey, Keys.M, Keys.B, Keys.J,
            Keys.F5, Keys.F9, Keys.H, Keys.T, Keys.C, Keys.R, Keys.G, Keys.ShiftKey
        };
        static readonly string[] Names =
        {
            "向上移动", "向下移动", "向左移动", "向右移动", "交互", "添柴", "潜行", "地图", "背包", "任务",
            "存档", "存档菜单", "教程", "交易", "烹饪", "追踪", "钓鱼", "奔跑"
        };
        static readonly Keys[] Reserved =
        {
            Keys.None, Keys.Escape, Keys.Tab, Keys.F2, Keys.F3, Keys.F4, Keys.F6, Keys.F7, Keys.F8, Keys.Home,
            Keys.PageUp, Keys.PageDown, Keys.Menu, Keys.LMenu, Keys.RMenu, Keys.LWin, Keys.RWin, Keys.Apps,
            Keys.CapsLock, Keys.NumLock, Keys.Scroll
        };
        readonly Keys[] keys = (Keys[])Defaults.Clone();

        /// <summary>
        /// Set once the tutorial has been closed for the first time; kept by ResetKeys.
        /// </summary>
        internal bool TutorialSeen { get; set; }

        internal Keys this[Control control] => keys[(int)control];

        /// <summary>
        /// The action's name for the settings list.
        /// </summary>
        internal static string Name(Control control) => Names[(int)control];

        internal bool Matches(Control control, Keys key) => keys[(int)control] == key;

        internal bool IsBound(Keys key) => Array.IndexOf(keys, key) >= 0;

        /// <summary>
        /// Binds key to control; left and right Shift or Ctrl count as the one Shift or Ctrl key.
        /// A key another control holds is swapped with control's old key. Returns false, and
        /// changes nothing, for a reserved key or a key with modifier bits.
        /// </summary>
        internal bool Rebind(Control control, Keys key)
        {
            if (key == Keys.LShiftKey || key == Keys.RShiftKey) key = Keys.ShiftKey;
            if (key == Keys.LControlKey || key == Keys.RControlKey) key = Keys.ControlKey;
            if ((key & Keys.Modifiers) != 0 || Array.IndexOf(Reserved, key) >= 0) return false;
            int holder = Array.IndexOf(keys, key);
            if (holder >= 0) keys[holder] = keys[(int)control];
            keys[(int)control] = key;
            return true;
        }

        internal void ResetKeys() => Array.Copy(Defaults, keys, keys.Length);

        /// <summary>
        /// Short key text for prompts and the settings list, for example "W", "Shift", "空格", "F5".
        /// </summary>
        internal string Label(Control control)
        {
            Keys key = keys[(int)control];
            switch (key)
            {
                case Keys.ShiftKey: return "Shift";
                case Keys.ControlKey: return "Ctrl";
                case Keys.Space: return "空格";
                case Keys.Return: return "回车";
                case Keys.Back: return "退格";
                case Keys.Up: return "↑";
                case Keys.Down: return "↓";
                case Keys.Left: return "←";
                case Keys.Right: return "→";
                case Keys.Oemcomma: return ",";
                case Keys.OemPeriod: return ".";
                case Keys.OemMinus: return "-";
                case Keys.Oemplus: return "=";
                case Keys.OemQuestion: return "/";
                case Keys.OemSemicolon: return ";";
                case Keys.OemQuotes: return "'";
                case Keys.OemOpenBrackets: return "[";
                case Keys.OemCloseBrackets: return "]";
                case Keys.Oemtilde: return "`";
            }
            if (key >= Keys.D0 && key <= Keys.D9) return (key - Keys.D0).ToString();
            if (key >= Keys.NumPad0 && key <= Keys.NumPad9) return "小键盘 " + (key - Keys.NumPad0);
            return key.ToString();
        }

        /// <summary>
        /// Starts from the defaults and applies each readable line through Rebind, so bad or
        /// reserved keys are skipped and bindings stay unique. A missing or unreadable file
        /// leaves the defaults.
        /// </summary>
        internal static InputSettings Load()
        {
            InputSettings settings = new InputSettings();
            try
            {
                if (!File.Exists(FilePath)) return settings;
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    int split = line.IndexOf('=');
                    if (split < 0) continue;
                    string name = line.Substring(0, split), value = line.Substring(split + 1);
                    if (name == "TutorialSeen") { if (bool.TryParse(value, out bool seen)) settings.TutorialSeen = seen; continue; }
                    int index = Array.FindIndex(Enum.GetNames(typeof(Control)), control => control == name);
                    if (index >= 0 && Enum.TryParse(value, out Keys key)) settings.Rebind((Control)index, key);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return settings;
        }

        /// <summary>
        /// Writes every binding and the tutorial flag; false when the folder or file cannot be
        /// written, in which case the bindings still hold for this session.
        /// </summary>
        internal bool Save()
        {
            string[] lines = new string[Count + 1];
            for (int index = 0; index < Count; index++) lines[index] = (Control)index + "=" + keys[index];
            lines[Count] = "TutorialSeen=" + TutorialSeen;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllLines(FilePath, lines);
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
    }
}
