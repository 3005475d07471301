/*
 * Checks that ArpEvent writes the right source, message, entry type and id for each kind of type
 * string. MONO_EVENTLOG_TYPE points the Mono event log at a fresh temporary folder, so the entries
 * read back are exactly the three written here, in order. The finally block clears the setting and
 * removes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace RALLAZO.Tests
{
    public class ArpEventTests
    {
        [Fact]
        public void AddEventLog_WritesEachTypeToTheArpEventLog()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + folder);
            try
            {
                ArpEvent eventArp = new ArpEvent();
                // "info" is neither "error" nor "warning", so it is written as Information.
                eventArp.AddEventLog("信息", "info", 100);
                eventArp.AddEventLog("警告", "warning", 101);
                eventArp.AddEventLog("错误", "error", 102);
                string written = "";
                foreach (EventLogEntry entry in new EventLog("ArpEvent").Entries)
                {
                    written += entry.Source + " " + entry.Message + " " + entry.EntryType + " " + entry.InstanceId + "|";
                }
                Assert.Equal("HOHO ARP TOOL 信息 Information 100|HOHO ARP TOOL 警告 Warning 101|HOHO ARP TOOL 错误 Error 102|", written);
            }
            finally
            {
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
                Directory.Delete(folder, true);
            }
        }
    }
}
