using System.Configuration;

namespace RALLAZO
{
    /// <summary>
    /// Reads the config and handles what the clients send:
    /// "ONLINE|ClientIP|MAC|ComputerName" and "ALERT|ClientIP|type|text".
    /// </summary>
    public class RemoteControl
    {
        private DataControl dc = new DataControl();
        public DataControl Dc
        {
            get { return dc; }
        }

        private int localPort;
        public int LocalPort
        {
            get { return localPort; }
        }

        #region 消息
        private string msgToShow = "";
        /// <summary>
        /// The alert text to show, "" when there is nothing to show.
        /// </summary>
        public string MsgToShow
        {
            get { return msgToShow; }
            set { msgToShow = value; }
        }

        private string msgTitle = "";
        public string MsgTitle
        {
            get { return msgTitle; }
        }

        private string msgType = "";
        /// <summary>
        /// "error", "warning", anything else shows as info.
        /// </summary>
        public string MsgType
        {
            get { return msgType; }
        }
        #endregion

        public void ReadConfig()
        {
            localPort = int.Parse(ConfigurationManager.AppSettings["LocalPort"]);
        }

        /// <summary>
        /// Handles one datagram; an empty or unknown one, or one with too few fields, changes nothing.
        /// </summary>
        public void ReceiveData(string data, string protocol)
        {
            // The text of an alert may itself hold '|'.
            string[] fields = data.Split(new char[] { '|' }, 4);
            if (fields.Length < 4)
            {
                return;
            }
            if (fields[0] == "ONLINE")
            {
                dc.SetOnline(fields[1], fields[2], fields[3]);
            }
            else if (fields[0] == "ALERT")
            {
                msgTitle = "ARP警报: " + fields[1];
                msgType = fields[2];
                msgToShow = fields[3];
            }
        }
    }
}
