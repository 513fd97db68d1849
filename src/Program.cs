/*
 * Creates the application and bootstrapper window, runs silently when any argument is /quiet or /Q
 * in any case, forwards all arguments, and returns the window's exit code.
 */
using System;
using System.Linq;
using System.Windows;

namespace EldaRix
{
    public class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            var app = new Application();
            var window = new BootstrapperWindow
            {
                ForwardedArgs = args,
                IsSilent = args.Any(a =>
                    a.Equals("/quiet", StringComparison.OrdinalIgnoreCase) ||
                    a.Equals("/Q", StringComparison.OrdinalIgnoreCase))
            };

            app.Run(window);
            return window.ExitCode;
        }
    }
}
