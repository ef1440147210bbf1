using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace UniversalCartHitch.Tests
{
    /// <summary>Starts the example (the plug-in loaded as BepInEx does) in its own process, so each
    /// test gets fresh static state, and returns what it printed.</summary>
    internal static class ExampleRun
    {
        /// <summary>The settings header that shows the plug-in's info lines.</summary>
        internal const string VerboseLogging = "[Debug]\nVerboseLogging = true\n";

        private const string Verbose = VerboseLogging + "DeveloperMode = true";

        /// <summary>A fresh config folder; settings, if given, are the start of the plug-in's .cfg
        /// file (e.g. VerboseLogging).</summary>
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
            Run(commands, NewConfigDir(Verbose));

        internal static string Run(string commands, string configDir = null)
        {
            var output = new StringBuilder();
            using Process process = Start(commands, configDir ?? NewConfigDir(), output);
            process.WaitForExit();
            return output.ToString();
        }

        /// <summary>
        /// Two or more players on one free port, verbose: the first commands host (with hostSettings added
        /// to its config), the others join once the host has printed joinAfter, each after the one before it has
        /// entered (so the commands' order is the actors' order). Returns each one's output, in the same order.
        /// </summary>
        internal static string[] RunTogether(string[] commands, string joinAfter = "> ", string hostSettings = null)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string port = ((IPEndPoint)probe.LocalEndpoint).Port.ToString();
            probe.Stop();
            var outputs = commands.Select(_ => new StringBuilder()).ToArray();
            var processes = commands.Select((c, i) =>
            {
                while (i > 0 && !Printed(outputs[0], joinAfter) || i > 1 && !Printed(outputs[i - 1], "\n> "))
                {
                    Thread.Sleep(10);
                }
                return Start(c, NewConfigDir(i == 0 && hostSettings != null ? Verbose + "\n" + hostSettings : Verbose), outputs[i], i == 0 ? "--host" : "--join", port);
            }).ToArray();
            foreach (Process process in processes)
            {
                if (!process.WaitForExit(120_000))
                {
                    process.Kill();
                }
                process.WaitForExit();
                process.Dispose();
            }
            return outputs.Select(o => o.ToString()).ToArray();

            static bool Printed(StringBuilder output, string text)
            {
                lock (output)
                {
                    return output.ToString().Contains(text);
                }
            }
        }

        private static Process Start(string commands, string configDir, StringBuilder output, params string[] args)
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
            start.ArgumentList.Add(configDir);
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            var process = new Process { StartInfo = start };
            DataReceivedEventHandler collect = (_, e) =>
            {
                if (e.Data != null)
                {
                    lock (output)
                    {
                        output.Append(e.Data).Append('\n');
                    }
                }
            };
            process.OutputDataReceived += collect;
            process.ErrorDataReceived += collect;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            process.StandardInput.Write(commands);
            process.StandardInput.Close();
            return process;
        }
    }
}
