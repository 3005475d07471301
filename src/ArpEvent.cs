using System.Diagnostics;

namespace RALLAZO
{
    /// <summary>
    /// Writes the program's entries to the event log "ArpEvent" under the source "HOHO ARP TOOL".
    /// </summary>
    public class ArpEvent
    {
        const string LOGNAME = "ArpEvent";
        const string SOURCE = "HOHO ARP TOOL";

        /// <param name="type">"error", "warning", anything else is information</param>
        public void AddEventLog(string message, string type, int id)
        {
            if (!EventLog.SourceExists(SOURCE))
            {
                EventLog.CreateEventSource(SOURCE, LOGNAME);
            }
            EventLogEntryType entryType = EventLogEntryType.Information;
            if (type == "error")
            {
                entryType = EventLogEntryType.Error;
            }
            else if (type == "warning")
            {
                entryType = EventLogEntryType.Warning;
            }
            EventLog.WriteEntry(SOURCE, message, entryType, id);
        }
    }
}
