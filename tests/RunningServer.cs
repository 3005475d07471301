/*
 * Starts the real HOHOSERVER form on its own STA thread and waits for it to be shown. Tests then
 * reach its private fields by reflection, run code on its UI thread and close it through its exit
 * button. Static helpers delete the database file, backdate a computer's last report, send UDP
 * datagrams and poll conditions. Parallel tests are turned off because all of them share one
 * database file and one port.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Mono.Data.Sqlite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RALLAZO.Tests
{
    /// <summary>
    /// Runs HOHOSERVER on a UI thread of its own, as Program does.
    /// </summary>
    public sealed class RunningServer : IDisposable
    {
        public static readonly int Port = int.Parse(ConfigurationManager.AppSettings["LocalPort"]);
        public HOHOSERVER Form;
        private readonly Thread ui;

        public RunningServer(bool clearDatabase = true)
        {
            if (clearDatabase)
            {
                ClearDatabase();
            }
            Exception error = null;
            ManualResetEvent shown = new ManualResetEvent(false);
            ui = new Thread(() =>
            {
                // An exception caught by the message loop also releases the wait, so the
                // constructor fails on the null check instead of waiting out the timeout.
                Application.ThreadException += (s, e) => { error = e.Exception; shown.Set(); };
                try
                {
                    Form = new HOHOSERVER();
                    Form.Shown += (s, e) => shown.Set();
                    Application.Run(Form);
                }
                catch (Exception ex)
                {
                    error = ex;
                    shown.Set();
                }
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // Waits at most 20 seconds for the form's Shown event or for an error from the UI
            // thread.
            Assert.True(shown.WaitOne(20000));
            Assert.Null(error);
        }

        public DataControl Dc
        {
            get { return Get<RemoteControl>("rc").Dc; }
        }

        public T Get<T>(string field)
        {
            // Reads a private instance field by name; a wrong name makes GetField return null and
            // this line throw.
            return (T)typeof(HOHOSERVER).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        public void OnUi(Action action)
        {
            Form.Invoke(action);
        }

        /// <summary>
        /// Clicks 刷新 and returns what 活动的计算机 lists.
        /// </summary>
        public string[] Refresh()
        {
            string[] items = null;
            // The click and the read both run on the UI thread, and Invoke waits for them, so
            // items is filled when it is returned.
            OnUi(() =>
            {
                Get<Button>("btnList").PerformClick();
                ListBox list = Get<ListBox>("listClients");
                items = new string[list.Items.Count];
                for (int i = 0; i < items.Length; i++)
                {
                    items[i] = list.GetItemText(list.Items[i]);
                }
            });
            return items;
        }

        /// <summary>
        /// Shows the window, clicks 退出程序 and waits for the UI thread to end.
        /// </summary>
        public void Dispose()
        {
            // BeginInvoke queues the show and the exit click without blocking; Join then waits up
            // to 20 seconds for the message loop to end.
            Form.BeginInvoke((Action)(() => { Form.Show(); Get<Button>("btnExit").PerformClick(); }));
            Assert.True(ui.Join(20000));
        }

        public static void ClearDatabase()
        {
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ArpClient.db"));
        }

        public static void SetSilentFor(string clientIP, int seconds)
        {
            using (SqliteConnection conn = DataControl.OpenConnection())
            using (SqliteCommand cmd = new SqliteCommand("UPDATE Computers SET LastReport = @time WHERE ClientIP = @ip", conn))
            {
                cmd.Parameters.AddWithValue("@time", DateTime.Now.AddSeconds(-seconds));
                cmd.Parameters.AddWithValue("@ip", clientIP);
                cmd.ExecuteNonQuery();
            }
        }

        public static void Send(string datagram, int port = 0)
        {
            using (UdpClient client = new UdpClient())
            {
                byte[] data = Encoding.ASCII.GetBytes(datagram);
                client.Send(data, data.Length, "127.0.0.1", port == 0 ? Port : port);
            }
        }

        public static void WaitFor(Func<bool> condition)
        {
            // Polls up to 100 times, 100 ms apart, for about 10 seconds. It then checks once more,
            // so a condition that never holds fails the test.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }
    }
}
