using System;
using System.Diagnostics;
using System.IO;

namespace UniversalCartHitch.Tests
{
    /// <summary>Starts the example (the plug-in loaded as BepInEx does) in its own process, so each
    /// test gets fresh static state, and returns what it printed.</summary>
    internal static class ExampleRun
    {
        /// <summary>A fresh config folder; settings, if given, are the start of the plug-in's .cfg
        /// file (e.g. "[Debug]\nVerboseLogging = true").</summary>
        internal static string NewConfigDir(string settings = null)
        {
            // BepInEx/config in a fresh folder, so the game's data folder beside it is this run's own.
            string dir = Directory.CreateDirectory(Path.Combine(Directory.CreateTempSubdirectory("uch-").FullName, "config")).FullName;
            if (settings != null)
            {
                File.WriteAllText(Path.Combine(dir, "Torvono.UniversalCartHitch.cfg"), settings + "\n");
            }
            return dir;
        }

        /// <summary>Runs the commands with info lines shown (VerboseLogging) and the dev keys on.</summary>
        internal static string RunVerbose(string commands) =>
            Run(commands, NewConfigDir("[Debug]\nVerboseLogging = true\nDeveloperMode = true"));

        internal static string Run(string commands, string configDir = null)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = AppContext.BaseDirectory,
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
            start.ArgumentList.Add("--config");
            start.ArgumentList.Add(configDir ?? NewConfigDir());
            using Process process = Process.Start(start);
            process.StandardInput.Write(commands);
            process.StandardInput.Close();
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output + error.Result;
        }
    }
}
