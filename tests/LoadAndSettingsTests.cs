/*
 * Checks how the plug-in comes up and how its config file behaves. The first test captures console
 * output, and the log from a mark taken before Start, then reads the written file for its section
 * order and for one entry per creature yield. The second test edits the file, reloads with the
 * config kept, and then has Jotunn's synchronization apply a host's file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HerdBellMod;
using Jotunn.Managers;
using Xunit;

namespace HerdBellTests
{
    public class LoadAndSettingsTests
    {
        [Fact]
        public void TheLoaderLoadsThePluginWhichWritesEverySettingAndLogsItsStart()
        {
            // Console output is redirected only around Start and restored in finally, so a failed
            // start cannot leave later tests writing into the buffer.
            TextWriter console = Console.Out;
            var shown = new StringWriter();
            Console.SetOut(shown);
            long mark = Session.LogMark();
            try { Session.Start(); }
            finally { Console.SetOut(console); }

            string file = File.ReadAllText(Session.ConfigPath);
            string[] sections = Regex.Matches(file, @"^\[(.+)\]", RegexOptions.Multiline).Select(m => m.Groups[1].Value).ToArray();
            Assert.Equal(new[] { "1 - Ranch", "2 - Products", "3 - Display", "4 - Creature yields", "5 - Star drops", "6 - Collecting" }, sections);
            string creatures = file.Split("[4 - Creature yields]")[1].Split("[5 - Star drops]")[0];
            // The creature section is cut out between its header and the next one. Lines that do
            // not start with # and contain " = " are entries, and one is expected for each member
            // of CreatureYields.
            Assert.Equal(CreatureYields.Count, Regex.Matches(creatures, "^[^#].* = ", RegexOptions.Multiline).Count);
            Assert.Contains("Boar = LeatherScraps 1-2", creatures);

            string log = Session.LogSince(mark);
            Assert.Contains("HerdBell 1.0.14 loaded.", log);
            Assert.Contains("Stored yield drops on death: on", log);
            Assert.Contains("HerdBell 1.0.14 loaded.", shown.ToString());
            // The settings summary goes only to the log; the console shows just the loaded line.
            Assert.DoesNotContain("Stored yield drops on death", shown.ToString());
        }

        [Fact]
        public void TheFileIsReadAtTheNextLoadClampedAndAHostsAdminOnlyValuesWinOnSync()
        {
            Session.Start();
            string file = File.ReadAllText(Session.ConfigPath);
            // A reach of 99 is above the limit, so it must come back as 60 and be written back to
            // the file. Volume and minutes are in range and are kept as edited.
            file = file.Replace("Bell reach = 20", "Bell reach = 99").Replace("Bell volume = 0.8", "Bell volume = 0.3")
                .Replace("Minutes per yield = 15", "Minutes per yield = 30");
            File.WriteAllText(Session.ConfigPath, file);

            Session.Start(keepConfig: true);
            Assert.Equal(60f, HerdBellPlugin.BellRadius.Value);
            Assert.Equal(0.3f, HerdBellPlugin.BellVolume.Value);
            Assert.Equal(30f, HerdBellPlugin.YieldMinutes.Value);
            Assert.Contains("Bell reach = 60", File.ReadAllText(Session.ConfigPath));

            string hostPath = Path.Combine(Session.Folder, "host.cfg");
            // Deleting the file first makes the host file start fresh, naming only reach and
            // volume.
            File.Delete(hostPath);
            var host = new ConfigFile(hostPath, false);
            host.Bind("1 - Ranch", "Bell reach", 20f).Value = 35f;
            host.Bind("3 - Display", "Bell volume", 0.8f).Value = 1f;
            SynchronizationManager.Instance.SynchronizeWith(host);
            Assert.Equal(35f, HerdBellPlugin.BellRadius.Value);
            // Reach takes the host's 35, but volume keeps the local 0.3 although the host set 1.
            Assert.Equal(0.3f, HerdBellPlugin.BellVolume.Value);
            Assert.Equal(30f, HerdBellPlugin.YieldMinutes.Value); // the host's file does not name it
        }
    }
}
