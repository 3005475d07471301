/*
 * Drives a running HOHOSERVER through RunningServer. Datagrams go to its UDP port, list and detail
 * checks read its controls on the UI thread, and database checks use its DataControl. A datagram
 * is handled after Send returns, so the tests poll with WaitFor. They cover start-up, ONLINE
 * reports, the details of a selected computer, the expiry sweep, alert balloons, and hiding to the
 * tray and exiting.
 */
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace RALLAZO.Tests
{
    /// <summary>
    /// What a user does, through the running form and datagrams sent to its port.
    /// </summary>
    public class ServerTests
    {
        [Fact]
        public void Start_OpensWindowShowsBalloonAndListensOnLocalPort()
        {
            using (RunningServer server = new RunningServer())
            {
                NotifyIcon notify = server.Get<NotifyIcon>("notifyMessage");
                Assert.Equal("Sting ARP 服务端 V1.00", server.Form.Text);
                Assert.Equal("启动消息|ARP管理中心启动完毕...", notify.BalloonTipTitle + "|" + notify.BalloonTipText);
                RunningServer.Send("ONLINE|10.0.0.1|00-11-22-33-44-01|PC-01");
                RunningServer.WaitFor(() => server.Dc.GetComputerInfo("10.0.0.1") != "");
            }
        }

        [Fact]
        public void OnlineReports_FromTwoComputers_AreStoredRefreshedAndListed()
        {
            using (RunningServer server = new RunningServer())
            {
                Assert.Empty(server.Refresh());
                RunningServer.Send("ONLINE|10.0.0.2|00-11-22-33-44-02|PC-02");
                RunningServer.Send("ONLINE|10.0.0.1|00-11-22-33-44-01|PC-01");
                RunningServer.WaitFor(() => server.Refresh().Length == 2);
                Assert.Equal(new[] { "10.0.0.1", "10.0.0.2" }, server.Refresh());

                RunningServer.Send("ONLINE|10.0.0.1|00-11-22-33-44-09|PC-09");
                // A second report from the same IP replaces that computer's MAC and name instead
                // of adding a row.
                RunningServer.WaitFor(() => server.Dc.GetComputerInfo("10.0.0.1").Contains("00-11-22-33-44-09\r\n计算机名: PC-09"));
            }
        }

        [Fact]
        public void Start_WithComputersFromEarlierRun_ListensAndShowsDetailsOfTheSelectedIpOnly()
        {
            RunningServer.ClearDatabase();
            new DataControl().SetOnline("10.0.0.1", "00-11-22-33-44-01", "PC-01");
            new DataControl().SetOnline("10.0.0.2", "00-11-22-33-44-02", "PC-02");
            using (RunningServer server = new RunningServer(false))
            {
                ListBox list = server.Get<ListBox>("listClients");
                TextBox info = server.Get<TextBox>("txtInfo");
                string shown = null;
                server.OnUi(() => shown = list.SelectedIndex + info.Text);
                // At start no item is selected, so the index is -1 and the details box is empty.
                Assert.Equal("-1", shown);
                server.OnUi(() => { list.SelectedIndex = 1; shown = info.Text; });
                // Only the leading "20" of the date is checked, because the last report time is
                // whenever SetOnline ran.
                Assert.StartsWith("IP地址: 10.0.0.2\r\nMAC地址: 00-11-22-33-44-02\r\n计算机名: PC-02\r\n最后报告: 20", shown);

                RunningServer.Send("ONLINE|10.0.0.3|00-11-22-33-44-03|PC-03");
                RunningServer.WaitFor(() => server.Dc.GetComputerInfo("10.0.0.3") != "");
            }
        }

        [Fact]
        public void SilentComputer_LeavesTheListAfterTheSweep_AndComesBackWhenItReports()
        {
            using (RunningServer server = new RunningServer())
            {
                server.Dc.SetOnline("10.0.0.1", "00-11-22-33-44-01", "PC-01");
                server.Dc.SetOnline("10.0.0.2", "00-11-22-33-44-02", "PC-02");
                // The report is backdated by 31 seconds so that a sweep of the running form marks
                // it old; WaitFor's 10 seconds span more than one 5 second sweep.
                RunningServer.SetSilentFor("10.0.0.1", 31);
                RunningServer.WaitFor(() => server.Refresh().Length == 1);
                Assert.Equal(new[] { "10.0.0.2" }, server.Refresh());

                // A new report sets IsOld back to 0, so the computer returns to the list.
                RunningServer.Send("ONLINE|10.0.0.1|00-11-22-33-44-01|PC-01");
                RunningServer.WaitFor(() => server.Refresh().Length == 2);
            }
        }

        [Fact]
        public void Alert_PopsOneBalloonWithItsTitleTextAndIcon()
        {
            using (RunningServer server = new RunningServer())
            {
                NotifyIcon notify = server.Get<NotifyIcon>("notifyMessage");
                int shown = 0;
                notify.BalloonTipShown += (s, e) => shown++;
                string[] types = { "error", "warning", "other" };
                ToolTipIcon[] icons = { ToolTipIcon.Error, ToolTipIcon.Warning, ToolTipIcon.Info };
                for (int i = 0; i < types.Length; i++)
                {
                    string text = "ARP attack " + i;
                    RunningServer.Send("ALERT|10.0.0.7|" + types[i] + "|" + text);
                    RunningServer.WaitFor(() => notify.BalloonTipText == text);
                    Assert.Contains("10.0.0.7", notify.BalloonTipTitle);
                    Assert.Equal(icons[i], notify.BalloonTipIcon);
                    // Only a balloon window of the UI thread is drawn.
                    int balloons = 0;
                    // Counts open forms titled with the alert text that belong to the UI thread;
                    // exactly one means each alert made a single balloon window there.
                    server.OnUi(() => { foreach (Form f in Application.OpenForms) balloons += f.Text == text && !f.InvokeRequired ? 1 : 0; });
                    Assert.Equal(1, balloons);
                }
                // Waiting for this later report gives any extra balloon time to appear before the
                // shown count is checked.
                RunningServer.Send("ONLINE|10.0.0.7|00-11-22-33-44-07|PC-07");
                RunningServer.WaitFor(() => server.Dc.GetComputerInfo("10.0.0.7") != "");
                Assert.Equal(3, shown);
            }
        }

        [Fact]
        public void CloseBox_HidesToTray_DoubleClickShows_ExitFreesThePort()
        {
            // Created without using, because the test disposes it itself to check that the tray
            // icon is released.
            RunningServer server = new RunningServer();
            bool visible = true;
            // Closing from the box hides the form instead of ending it, and the hidden form keeps
            // storing datagrams.
            server.OnUi(() => { server.Form.Close(); visible = server.Form.Visible; });
            Assert.False(visible);
            RunningServer.Send("ONLINE|10.0.0.1|00-11-22-33-44-01|PC-01");
            RunningServer.WaitFor(() => server.Dc.GetComputerInfo("10.0.0.1") != "");

            server.OnUi(() =>
            {
                // Raises the tray icon's double-click through its protected handler by reflection,
                // since no public method simulates it.
                typeof(NotifyIcon).GetMethod("OnMouseDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(server.Get<NotifyIcon>("notifyMessage"), new object[] { new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0) });
                visible = server.Form.Visible;
            });
            Assert.True(visible);

            // A tray icon left to its finalizer can hang the process's exit.
            bool released = false;
            server.Get<NotifyIcon>("notifyMessage").Disposed += (s, e) => released = true;
            server.Dispose();
            Assert.True(released);
            // Binding a new UdpClient to the port throws if the exited form still holds it.
            new UdpClient(RunningServer.Port).Close();
        }
    }
}
