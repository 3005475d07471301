/*
 * Checks the expiry boundary. Of two computers silent for 31 and 28 seconds, only the first is
 * older than a 30 second expiry. The fill of active computers therefore returns the second alone.
 */
using Xunit;

namespace RALLAZO.Tests
{
    public class DataTests
    {
        [Fact]
        public void SetOldComputers_MarksOnlyComputersSilentForLongerThanTheExpiry()
        {
            RunningServer.ClearDatabase();
            DataControl dc = new RemoteControl().Dc;
            dc.SetOnline("10.0.0.1", "00-11-22-33-44-01", "PC-01");
            dc.SetOnline("10.0.0.2", "00-11-22-33-44-02", "PC-02");
            RunningServer.SetSilentFor("10.0.0.1", 31);
            RunningServer.SetSilentFor("10.0.0.2", 28);

            dc.SetOldComputers(30);

            ArpClientDataSet dataSet = new ArpClientDataSet();
            new ArpClientDataSetTableAdapters.AvaliableClientsTableAdapter().Fill(dataSet.AvaliableClients);
            Assert.Single(dataSet.AvaliableClients.Rows);
            Assert.Equal("10.0.0.2", dataSet.AvaliableClients.Rows[0]["ClientIP"]);
        }
    }
}
