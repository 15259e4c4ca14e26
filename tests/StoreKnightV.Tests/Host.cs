/*
 * Gives each test a temporary working folder, with a StoreKnightV.cfg under BepInEx/config when a
 * config text is passed, runs StoreKnightV.Example.dll there under dotnet with a
 * semicolon-separated command script on standard input, and returns what it printed, which Count
 * then searches.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace StoreKnightV.Tests
{
    // Runs the example host in a fresh process, as each start of the game loads the plug-in once
    internal static class Host
    {
        public static string NewFolder(string config = null)
        {
            var folder = Directory.CreateTempSubdirectory("StoreKnightV.").FullName;
            if (config != null)
            {
                Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
                File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "StoreKnightV.cfg"), config);
            }
            return folder;
        }

        public static string Run(string commands, string config = null)
        {
            return RunIn(NewFolder(config), commands);
        }

        public static string RunIn(string folder, string commands)
        {
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "StoreKnightV.Example.dll"))
            {
                WorkingDirectory = folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using var process = Process.Start(start);
            // Semicolons become line breaks, so "new;press G" reaches the host as two lines, and
            // closing the input right after tells it the script has ended.
            process.StandardInput.Write(commands.Replace(";", "\n") + "\n");
            process.StandardInput.Close();
            // Output is read to the end before waiting for exit, since waiting first could stall
            // once the host fills the redirected output pipe.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return output.Replace("\r\n", "\n");
        }

        public static int Count(string output, string text)
        {
            // Split yields one piece more than there are matches, so "x a x" split on "x" gives
            // three pieces and a count of 2; matches are counted without overlap.
            return output.Split(text).Length - 1;
        }
    }
}
