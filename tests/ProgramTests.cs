/*
 * These tests run the built executable under mono as a child process, with HOME pointed at a fresh
 * temp root, and then check the Settings.ini files it leaves for the alice and Default users. Each
 * test can seed alice's file in Sidebar's quoted layout and then runs add, del or an unknown
 * command. It then compares the output or the exact file lines. Run asserts exit code 0, so every
 * command must succeed, an unknown one included.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace SideBarIniProcessor.Tests
{
    // Runs the built exe under mono, as a user does, on profiles in a fresh temp folder.
    // One class, so that no two runs restart the Sidebar stand-in at once.
    public class ProgramTests
    {
        const string Gadget = "PrivateSetting_GadgetName=%5CWindows%20Sidebar%5CGadgets%5CmyBitCast.Gadget";
        const string Hash = @"\Windows Sidebar\Gadgets\myBitCast.Gadget=%7B82A69BC3-5BF1-3C10-86B1-29DCE59D112A%7D";
        const string Clock = "PrivateSetting_GadgetName=clock.Gadget", Weather = "PrivateSetting_GadgetName=weather.Gadget";
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own empty folder.
        /// </summary>
        readonly string root = Directory.CreateTempSubdirectory().FullName;

        string Ini(string user) => Path.Combine(root, "Users", user, "AppData/Local/Microsoft/Windows Sidebar/Settings.ini");

        string Run(string command)
        {
            var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48/SideBarIniProcessor.exe"));
            start.ArgumentList.Add(command);
            // HOME is given with backslashes like a Windows profile path, and MONO_IOMAP=all lets
            // mono resolve such paths to the files that Ini builds with forward slashes.
            start.Environment["HOME"] = root + @"\Users\alice";
            start.Environment["MONO_IOMAP"] = "all";
            using var process = Process.Start(start)!;
            // Reading all output before WaitForExit keeps a full redirected pipe from blocking the
            // child.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return output;
        }

        string[] Lines(string user) => File.ReadAllLines(Ini(user));

        // As Sidebar writes it: quoted values, this gadget in section 21 between two others.
        void WriteSidebarSettings()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Ini("alice"))!);
            // Root lists Section1 with the value 21, so the gadget's entry points at section 21,
            // which lies between sections 1 and 3.
            File.WriteAllLines(Ini("alice"), new[] { "[Root]", "Section0=\"1\"", "Section1=\"21\"", "Section2=\"3\"",
                "[Section 1]", Clock, "[Section 21]", Gadget, "[Section 3]", Weather, "[Hashes]", Hash });
        }

        [Fact]
        public void AddOnFreshProfilesWritesTheGadgetIntoBothFiles()
        {
            string output = Run("add");
            foreach (string user in new[] { "alice", "Default" })
            {
                Assert.Contains(root + @"\Users\" + user + @"\AppData\Local\Microsoft\Windows Sidebar\Settings.ini", output);
                Assert.Equal(new[] { "[Root]", "Section0=1", "[Section 1]", Gadget, "[Hashes]", Hash }, Lines(user));
            }
        }

        [Fact]
        public void AddOverSidebarsSettingsMovesTheGadgetToTheNextSection()
        {
            WriteSidebarSettings();
            Run("add");
            // Expected: the Section1 entry moves to the end with the value 4, one past the highest
            // section 3, and section 21 becomes a new Section 4 after Hashes.
            Assert.Equal(new[] { "[Root]", "Section0=\"1\"", "Section2=\"3\"", "Section1=4", "[Section 1]", Clock,
                "[Section 3]", Weather, "[Hashes]", Hash, "[Section 4]", Gadget }, Lines("alice"));
        }

        [Fact]
        public void DelAfterAddRemovesOnlyTheGadget()
        {
            WriteSidebarSettings();
            Run("add");
            Run("del");
            // Default had no seeded file, so add followed by del leaves only the two headers.
            Assert.Equal(new[] { "[Root]", "[Hashes]" }, Lines("Default"));
            Assert.Equal(new[] { "[Root]", "Section0=\"1\"", "Section2=\"3\"", "[Section 1]", Clock, "[Section 3]", Weather, "[Hashes]" },
                Lines("alice"));
        }

        [Fact]
        public void UnknownCommandPrintsThePathsAndWritesNoSettings()
        {
            // "ad" matches no command, yet the run still exits with 0 and prints the paths.
            Assert.Contains(@"\Users\Default\AppData\Local\Microsoft\Windows Sidebar\Settings.ini", Run("ad"));
            Assert.True(Directory.Exists(Path.GetDirectoryName(Ini("alice"))) && Directory.Exists(Path.GetDirectoryName(Ini("Default"))));
            Assert.False(File.Exists(Ini("alice")) || File.Exists(Ini("Default")));
        }
    }
}
