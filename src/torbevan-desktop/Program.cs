/*
 * Starts the app, running Form1's message loop on an STA thread until that form closes.
 */
using System;
using System.Windows.Forms;

namespace prilenor
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new Form1());
        }
    }
}
