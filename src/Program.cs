/*
 * Starts the game: one window on the Windows Forms message loop.
 */
using System;
using System.Windows.Forms;

namespace SelreVio.Standalone
{
    static class Program
    {
        /// <summary>
        /// Opens the game window and runs until it closes.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.Run(new GameWindow());
        }
    }
}
