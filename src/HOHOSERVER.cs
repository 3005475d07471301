/*
 * Receives ASCII text datagrams on a UDP port read from the configuration and hands each one to
 * RemoteControl; any alert it leaves in MsgToShow is shown as a tray balloon. A second thread
 * calls SetOldComputers on rc.Dc with EXPIRETIME every five seconds. The form lists client IPs
 * from the AvaliableClients table and shows details for the selected one. HOHOSERVER_Load must run
 * first, because it creates rc, the socket and both threads, and Dispose aborts those threads.
 * Closing the window by the user only hides it, unless the exit button was used.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using System.Net.Sockets;
using System.Net;

namespace RALLAZO
{
    /// <summary>
    /// Wraps a UdpClient bound to the given local port; the constructor throws a SocketException if
    /// that port cannot be bound.
    /// </summary>
    class UdpSocket
    {
        private UdpClient server;
        public UdpClient Server
        {
            get { return server; }
            set { server = value; }
        }

        public UdpSocket(int port)
        {
            server = new UdpClient(port);
        }
        /// <summary>
        /// Closes the client when the wrapper is finalized; Dispose on the form also closes it
        /// explicitly.
        /// </summary>
        ~UdpSocket()
        {
            server.Close();
        }
    }

    public class HOHOSERVER : Form
    {
        private RemoteControl rc;

        #region 死亡时间
        /// <summary>
        /// Passed unchanged to SetOldComputers on every pass; its unit is whatever that method
        /// uses.
        /// </summary>
        const int EXPIRETIME = 30;
        #endregion

        #region 网络
        private UdpSocket server;
        #endregion

        private ArpEvent eventArp;

        #region 线程队列
        Thread startServer;
        Thread autoOldDisable;
        #endregion

        /// <summary>
        /// Starts as null; each Receive call overwrites it with the sender of the datagram just
        /// read.
        /// </summary>
        IPEndPoint receivePoint;
        protected override void Dispose(bool disposing)
        {
            try
            {
                // The worker threads loop forever and are not background threads, so they must be
                // aborted here or the process stays alive after the form is gone; a failure before
                // HOHOSERVER_Load ran is swallowed.
                startServer.Abort();
                autoOldDisable.Abort();
                server.Server.Close();
            }
            catch
            {
                //donothing
            }
            if (disposing && (components != null))
            {
                // Mono's NotifyIcon is not added to components; left to its finalizer, it can hang the exit.
                notifyMessage.Dispose();
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #region 自定义函数

        public void Start_Server()
        {
            while (true)
            {
                try
                {
                    // Blocks until a datagram arrives. Any exception from receiving or handling it
                    // is swallowed by the catch below, so one bad datagram does not end the loop.
                    byte[] receiveData = server.Server.Receive(ref receivePoint);
                    ASCIIEncoding asciiEncoding = new ASCIIEncoding();
                    // ASCIIEncoding turns every byte above 127 into '?', so non-ASCII payloads
                    // reach ReceiveData altered.
                    string receiveString = asciiEncoding.GetString(receiveData);

                    rc.ReceiveData(receiveString, "UDP");

                    if (rc.MsgToShow != "")
                    {
                        // Runs on the receive thread, so the balloon is shown through the UI thread;
                        // the message is cleared afterwards so the same alert is not shown again for
                        // the next datagram.
                        this.Invoke(new MethodInvoker(delegate { SetStatusBarText(rc.MsgTitle, rc.MsgToShow, rc.MsgType, 100000); }));
                        rc.MsgToShow = "";
                    }
                }
                catch
                {
                    //nothing
                }
            }
        }

        public void DisableOldComputers()
        {
            while (true)
            {
                // The sleep comes before the call, so the first expiry pass runs about five
                // seconds after start-up.
                System.Threading.Thread.Sleep(5000);
                rc.Dc.SetOldComputers(EXPIRETIME);
            }

        }
        private void listClients_SelectedIndexChanged(object sender, EventArgs e)
        {
            txtInfo.Clear();
            // The index is -1 when the list is empty or nothing is selected, so the box is left
            // cleared.
            if (listClients.SelectedIndex < 0)
            {
                return;
            }// get computer info
            // GetItemText returns the ClientIP column, because that is the list's DisplayMember.
            txtInfo.Text = rc.Dc.GetComputerInfo(listClients.GetItemText(listClients.SelectedItem));
        }

        /// <summary>
        /// 设置状态栏信息.
        /// </summary>
        /// <param name="tempString">状态栏字符串</param>
        /// <param name="ttime">状态栏动画停留时间</param>
        public void SetStatusBarText(string title, string tempString, string iconType, int ttime)
        {
            try
            {
                notifyMessage.BalloonTipTitle = title;
                notifyMessage.BalloonTipText = tempString;
                // Only the exact strings "error" and "warning" pick those icons. Anything else,
                // including the empty string passed by HOHOSERVER_Load, gives Info.
                if (iconType == "error")
                {
                    notifyMessage.BalloonTipIcon = ToolTipIcon.Error;
                }
                else if (iconType == "warning")
                {
                    notifyMessage.BalloonTipIcon = ToolTipIcon.Warning;
                }
                else
                {
                    notifyMessage.BalloonTipIcon = ToolTipIcon.Info;
                }
                // ttime is the display time in milliseconds: 2000 at start-up and 100000 for
                // received alerts.
                notifyMessage.ShowBalloonTip(ttime);
            }
            catch
            {
                //donothing
            }
        }
        #endregion

        #region 自动生成

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.ListBox listClients;
        private ArpClientDataSet arpClientDataSet;
        private System.Windows.Forms.BindingSource avaliableClientsBindingSource;
        private RALLAZO.ArpClientDataSetTableAdapters.AvaliableClientsTableAdapter avaliableClientsTableAdapter;
        private System.Windows.Forms.TextBox txtInfo;
        private System.Windows.Forms.NotifyIcon notifyMessage;
        private System.Diagnostics.EventLog eventLog;
        private System.Windows.Forms.Button btnList;
        private System.Windows.Forms.Button btnExit;
        private System.Windows.Forms.Button btnDetail;
        private System.Windows.Forms.Button btnConfig;
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.GroupBox groupBox1;

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(HOHOSERVER));
            this.listClients = new System.Windows.Forms.ListBox();
            this.avaliableClientsBindingSource = new System.Windows.Forms.BindingSource(this.components);
            this.arpClientDataSet = new ArpClientDataSet();
            this.avaliableClientsTableAdapter = new RALLAZO.ArpClientDataSetTableAdapters.AvaliableClientsTableAdapter();
            this.txtInfo = new System.Windows.Forms.TextBox();
            this.notifyMessage = new System.Windows.Forms.NotifyIcon(this.components);
            this.eventLog = new System.Diagnostics.EventLog();
            this.btnList = new System.Windows.Forms.Button();
            this.btnExit = new System.Windows.Forms.Button();
            this.btnConfig = new System.Windows.Forms.Button();
            this.btnDetail = new System.Windows.Forms.Button();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            ((System.ComponentModel.ISupportInitialize)(this.avaliableClientsBindingSource)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.arpClientDataSet)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.eventLog)).BeginInit();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.SuspendLayout();
            // 
            // listClients
            // 
            this.listClients.DataSource = this.avaliableClientsBindingSource;
            this.listClients.DisplayMember = "ClientIP";
            this.listClients.FormattingEnabled = true;
            this.listClients.ItemHeight = 12;
            this.listClients.Location = new System.Drawing.Point(6, 20);
            this.listClients.Name = "listClients";
            this.listClients.Size = new System.Drawing.Size(118, 256);
            this.listClients.TabIndex = 0;
            this.listClients.SelectedIndexChanged += new System.EventHandler(this.listClients_SelectedIndexChanged);
            // 
            // avaliableClientsBindingSource
            // 
            this.avaliableClientsBindingSource.DataMember = "AvaliableClients";
            this.avaliableClientsBindingSource.DataSource = this.arpClientDataSet;
            // 
            // arpClientDataSet
            // 
            this.arpClientDataSet.DataSetName = "ArpClientDataSet";
            this.arpClientDataSet.SchemaSerializationMode = System.Data.SchemaSerializationMode.IncludeSchema;
            // 
            // avaliableClientsTableAdapter
            // 
            this.avaliableClientsTableAdapter.ClearBeforeFill = true;
            // 
            // txtInfo
            // 
            this.txtInfo.Location = new System.Drawing.Point(6, 20);
            this.txtInfo.Multiline = true;
            this.txtInfo.Name = "txtInfo";
            this.txtInfo.Size = new System.Drawing.Size(151, 255);
            this.txtInfo.TabIndex = 1;
            // 
            // notifyMessage
            // 
            this.notifyMessage.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            this.notifyMessage.BalloonTipText = "详细信息";
            this.notifyMessage.BalloonTipTitle = "HOHO ARP SERVER";
            this.notifyMessage.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyMessage.Icon")));
            this.notifyMessage.Text = "HOHO ARP 管理中心";
            this.notifyMessage.Visible = true;
            this.notifyMessage.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.notifyMessage_MouseDoubleClick);
            // 
            // eventLog
            // 
            this.eventLog.Log = "ArpEvent";
            this.eventLog.Source = "HOHO ARP TOOL";
            this.eventLog.SynchronizingObject = this;
            // 
            // btnList
            // 
            this.btnList.Location = new System.Drawing.Point(6, 20);
            this.btnList.Name = "btnList";
            this.btnList.Size = new System.Drawing.Size(99, 23);
            this.btnList.TabIndex = 2;
            this.btnList.Text = "刷新";
            this.btnList.UseVisualStyleBackColor = true;
            this.btnList.Click += new System.EventHandler(this.btnList_Click);
            // 
            // btnExit
            // 
            this.btnExit.Location = new System.Drawing.Point(6, 49);
            this.btnExit.Name = "btnExit";
            this.btnExit.Size = new System.Drawing.Size(99, 23);
            this.btnExit.TabIndex = 3;
            this.btnExit.Text = "退出程序";
            this.btnExit.UseVisualStyleBackColor = true;
            this.btnExit.Click += new System.EventHandler(this.btnExit_Click);
            // 
            // btnConfig
            // 
            this.btnConfig.Location = new System.Drawing.Point(6, 78);
            this.btnConfig.Name = "btnConfig";
            this.btnConfig.Size = new System.Drawing.Size(99, 23);
            this.btnConfig.TabIndex = 4;
            this.btnConfig.Text = "配置";
            this.btnConfig.UseVisualStyleBackColor = true;
            this.btnConfig.Visible = false;
            // 
            // btnDetail
            // 
            this.btnDetail.Location = new System.Drawing.Point(6, 107);
            this.btnDetail.Name = "btnDetail";
            this.btnDetail.Size = new System.Drawing.Size(99, 23);
            this.btnDetail.TabIndex = 5;
            this.btnDetail.Text = "详细信息";
            this.btnDetail.UseVisualStyleBackColor = true;
            this.btnDetail.Visible = false;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.listClients);
            this.groupBox1.Location = new System.Drawing.Point(7, 8);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(130, 281);
            this.groupBox1.TabIndex = 6;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "活动的计算机";
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.txtInfo);
            this.groupBox2.Location = new System.Drawing.Point(143, 8);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(163, 281);
            this.groupBox2.TabIndex = 7;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "详细信息";
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.btnList);
            this.groupBox3.Controls.Add(this.btnExit);
            this.groupBox3.Controls.Add(this.btnConfig);
            this.groupBox3.Controls.Add(this.btnDetail);
            this.groupBox3.Location = new System.Drawing.Point(312, 8);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(113, 79);
            this.groupBox3.TabIndex = 8;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "控制面板";
            // 
            // HOHOSERVER
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(433, 297);
            this.Controls.Add(this.groupBox3);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "HOHOSERVER";
            this.Text = "Sting ARP 服务端 V1.00";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.HOHOSERVER_FormClosing);
            this.Load += new System.EventHandler(this.HOHOSERVER_Load);
            ((System.ComponentModel.ISupportInitialize)(this.avaliableClientsBindingSource)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.arpClientDataSet)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.eventLog)).EndInit();
            this.groupBox1.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion

        public HOHOSERVER()
        {
            InitializeComponent();
        }

        private void HOHOSERVER_Load(object sender, EventArgs e)
        {
            // rc is created before either thread starts, because both threads use it straight
            // away.
            rc = new RemoteControl();
            this.avaliableClientsTableAdapter.Fill(this.arpClientDataSet.AvaliableClients);
            listClients.SelectedIndex = -1;
            // Mono raises no SelectedIndexChanged for this -1, so the details Fill showed stay.
            txtInfo.Clear();
            eventArp = new ArpEvent();
            // ReadConfig must come before the socket is opened, since LocalPort is taken from the
            // configuration.
            rc.ReadConfig();//load config include snp and port
            //open udp
            server = new UdpSocket(rc.LocalPort);
            startServer = new Thread(new ThreadStart(Start_Server));
            startServer.Start();

            autoOldDisable = new Thread(new ThreadStart(DisableOldComputers));
            autoOldDisable.Start();

            SetStatusBarText("启动消息", "ARP管理中心启动完毕...", "", 2000);
            eventArp.AddEventLog("程序成功启动...", "info", 100);
            // The form starts hidden; double-clicking the tray icon shows it.
            this.Hide();
        }

        public void ReLoadClients()
        {
            // ClearBeforeFill is true, so the table is replaced rather than appended to.
            avaliableClientsTableAdapter.Fill(arpClientDataSet.AvaliableClients);
            if (listClients.SelectedIndex < 0)
            {
                return;
            }// get computer info
            txtInfo.Text = rc.Dc.GetComputerInfo(listClients.GetItemText(listClients.SelectedItem));
        }

        private void btnList_Click(object sender, EventArgs e)
        {
            ReLoadClients();
        }

        private void btnExit_Click(object sender, EventArgs e)
        {
            // The flag is set before Close so HOHOSERVER_FormClosing lets this close go through
            // instead of hiding the form.
            closeProgram = true;
            this.Close();
        }

        private void notifyMessage_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            this.Show();
            this.Focus();
        }

        bool closeProgram = false;
        private void HOHOSERVER_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Only a user close without the flag is cancelled and turned into a hide. Other
            // reasons, such as a system shutdown, close the form normally.
            if (e.CloseReason == CloseReason.UserClosing&&!closeProgram)
            {
                e.Cancel = true;
                this.Hide();
            }
        }
    }
}
