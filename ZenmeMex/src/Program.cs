/*
 * Starts the WPF application on the required STA thread and runs its message loop with the main
 * window.
 */
using System;
using System.Windows;
using ZenmeMex.UI;

namespace ZenmeMex
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            var app = new Application();
            var window = new MainWindow();
            app.Run(window);
        }
    }
}
