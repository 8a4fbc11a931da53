/*
 * Entry point that builds the main window on an STA thread, as WPF requires, and shows it modally
 * until it closes.
 */
using System;
using System.Security.Policy;
using System.Windows;

namespace Storm.RepairTool
{
    public class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            var mw = new MainWindow();

            mw.TryRepair();
        }
    }
}
