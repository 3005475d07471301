/*
 * Tests RemoteControl's config reading and its datagram parsing. The first test runs a copy of the
 * built program in a temporary folder, with LocalPort changed to 7799 and no database file, and
 * waits until a datagram sent to 7799 is stored. The second checks that an empty, unknown or short
 * datagram neither sets alert text nor stores a computer.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace RALLAZO.Tests
{
    public class RemoteControlTests
    {
        [Fact]
        public void LocalPort_InTheConfigFile_MovesThePortTheProgramListensOn()
        {
            string here = AppDomain.CurrentDomain.BaseDirectory;
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(here))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            string config = Path.Combine(folder, "HOHOSERVER.exe.config");
            // Replaces every value attribute equal to the current port with 7799 in the copy's
            // config, which the started program reads.
            File.WriteAllText(config, File.ReadAllText(config).Replace("value=\"" + RunningServer.Port + "\"", "value=\"7799\""));
            File.Delete(Path.Combine(folder, "ArpClient.db"));

            ProcessStartInfo start = new ProcessStartInfo("mono", "HOHOSERVER.exe");
            start.WorkingDirectory = folder;
            start.UseShellExecute = false;
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + folder;
            Process program = Process.Start(start);
            // Sets this process's DataDirectory to the copy's folder before the DataControl below
            // is created; finally resets it.
            AppDomain.CurrentDomain.SetData("DataDirectory", folder + "/");
            try
            {
                DataControl dc = new DataControl();
                // The datagram is resent on every poll, because the started program may not be
                // listening yet when the first one goes out.
                RunningServer.WaitFor(() =>
                {
                    RunningServer.Send("ONLINE|10.0.0.1|00-11-22-33-44-01|PC-01", 7799);
                    return dc.GetComputerInfo("10.0.0.1") != "";
                });
            }
            finally
            {
                AppDomain.CurrentDomain.SetData("DataDirectory", null);
                program.Kill();
                Directory.Delete(folder, true);
            }
        }

        [Theory]
        [InlineData("")]
        [InlineData("HELLO|10.0.0.1|error|text")]
        [InlineData("ALERT|10.0.0.1|error")]
        [InlineData("ONLINE|10.0.0.1|00-11-22-33-44-01")]
        public void ReceiveData_OfAnEmptyUnknownOrShortDatagram_ChangesNothing(string datagram)
        {
            RunningServer.ClearDatabase();
            RemoteControl rc = new RemoteControl();
            rc.ReceiveData(datagram, "UDP");
            Assert.Equal("", rc.MsgToShow + rc.Dc.GetComputerInfo("10.0.0.1"));
        }
    }
}
