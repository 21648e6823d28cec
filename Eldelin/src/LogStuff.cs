/*
 * Defines a log event record and its XML form. The full LogEvent constructor stamps the reporter's
 * serial, address and time. Serialize writes only child elements, so the caller writes the
 * enclosing element, and Deserialize1 expects the reader on that element's start tag. Children are
 * matched by name, in any order. MyLogEvent adds an id and a receipt time, handles its own element
 * names and passes the rest to LogEvent.
 */
using System;
using System.Xml;
using System.Text;
using System.Net.Sockets;
using System.Collections.Generic;

namespace Eldelin
{
    public class LogEvent
    {
        public enum EventType
        {
            UnhandledException,
            CriticalMessage,
            ErrorMessage,
            EventFlood,
            SmartAlert,
            SystemWatcher
        }

        /// <summary>
        /// Used before deserializing. ReporterTime stays at its default and the reporter fields
        /// stay null until read.
        /// </summary>
        public LogEvent() {}

        public LogEvent(string serial, string source,
                        string assembly, string version, string sysversion, 
                        EventType type, string title, string description)
        {
            Serial = serial;
            Source = source;
            Assembly = assembly;
            Version = version;
            SystemVersion = sysversion;

            Type = type;
            Title = title;
            Description = description;

            ReporterTime = DateTime.Now;

            ReporterSerial = Eldelin.Debug.Serial.ToString();
            // If no address is returned, the index throws and ReporterIP becomes "unknown".
            try { ReporterIP = IPAddresses.GetAll()[0]; }
            catch { ReporterIP = "unknown"; }
        }

        public EventType Type;
        public string Serial;
        public string Source = "";
        public string Assembly = "";
        public string Version = "";
        public string SystemVersion = "";

        public string Title;
        public string Description;

        public DateTime ReporterTime;
        public string ReporterSerial;
        public string ReporterIP;

        /// <summary>
        /// Written as file elements inside attachments and read back in the same order.
        /// </summary>
        public List<string> Attachments = new List<string>();

        /// <summary>
        /// Description goes into a CDATA section so markup inside it is kept as text. ReporterTime
        /// is written as a CTime integer through TimeUtils.
        /// </summary>
        public virtual void Serialize(XmlWriter w)
        {
            w.WriteElementString("type", Type.ToString());
            w.WriteElementString("serial", Serial);
            w.WriteElementString("source", Source);
            w.WriteElementString("assembly", Assembly);
            w.WriteElementString("version", Version);
            w.WriteElementString("sysversion", SystemVersion);
            w.WriteElementString("title", Title);
            w.WriteStartElement("description");
            w.WriteCData(Description);
            w.WriteEndElement();
            w.WriteElementString("reporterserial", ReporterSerial);
            w.WriteElementString("reportertime", TimeUtils.GetCTime(ReporterTime).ToString());
            w.WriteElementString("reporterip", ReporterIP);

            w.WriteStartElement("attachments");
            foreach (string a in Attachments)
                w.WriteElementString("file", a);
            w.WriteEndElement();
        }

        /// <summary>
        /// The first Read steps inside the wrapper. Each loop pass handles one child, then Skip
        /// moves to the next sibling, and the final Read consumes the wrapper's end tag. Children
        /// that DeserializeElement does not know are discarded whole by the Skip.
        /// </summary>
        public virtual void Deserialize1(XmlReader r)
        {
            r.Read();
            while (r.IsStartElement())
            {
                DeserializeElement(r);

                r.Skip();
            }
            r.Read();
        }

        /// <summary>
        /// An unknown name does nothing here. A type value that is not an EventType name makes
        /// Enum.Parse throw, and a non-numeric reportertime makes Convert.ToInt32 throw.
        /// </summary>
        public virtual void DeserializeElement(XmlReader r)
        {
            switch (r.Name)
            {
                case "type":
                    Type = (EventType)Enum.Parse(typeof(EventType), r.ReadString()); break; 
                case "serial":
                    Serial = r.ReadString(); break;
                case "source":
                    Source = r.ReadString(); break;
                case "assembly":
                    Assembly = r.ReadString(); break;
                case "version":
                    Version = r.ReadString(); break;
                case "sysversion":
                    SystemVersion = r.ReadString(); break;
                case "title":
                    Title = r.ReadString(); break;
                case "description":
                    Description = r.ReadString(); break;
                case "reporterserial":
                    ReporterSerial = r.ReadString(); break;
                case "reportertime":
                    ReporterTime = TimeUtils.GetDateTimeFromCTime(Convert.ToInt32(r.ReadString())); break;
                case "reporterip":
                    ReporterIP = r.ReadString(); break;
                case "attachments":
                    // Reads file entries until a non-file element appears. The Skip in the caller
                    // then moves past the attachments end tag, or past an empty <attachments />.
                    if (!r.IsEmptyElement) r.Read();
                    while (r.IsStartElement() && r.Name == "file")
                    {
                        Attachments.Add(r.ReadString());
                        r.Skip();
                    }
                    break;
            }
        }

        /// <summary>
        /// Gives a multi-line summary with aligned labels and the description after a blank line.
        /// The reporter serial, reporter IP and attachments are left out.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("Event:          {0}\n", Title);
            sb.AppendFormat("Local Time:     {0}\n", ReporterTime.ToString());
            sb.AppendFormat("Serial:         {0}\n", Serial);
            sb.AppendFormat("Event Type:     {0}\n", Type.ToString());
            sb.AppendFormat("Assembly:       {0}\n", Assembly);
            sb.AppendFormat("Source:         {0}\n", Source);
            sb.AppendFormat("Version:        {0}\n", Version);
            sb.AppendFormat("System Version: {0}\n", SystemVersion);
            sb.Append("\n");
            sb.Append(Description);
            sb.Append("\n");
            return sb.ToString();
        }
    }

    public class MyLogEvent : LogEvent
    {
        /// <summary>
        /// Static and shared by every caller; nothing in this class adds to it.
        /// </summary>
        public static List<MyLogEvent> AllLogEvents = new List<MyLogEvent>();

        /// <summary>
        /// Every instance, including one about to be deserialized, gets a new Id and the current
        /// time. Deserializing replaces them when the XML has id and receipttime.
        /// </summary>
        public MyLogEvent()
        {
            Id = Guid.NewGuid().ToString();
            ReceiptTime = DateTime.Now;
            IsFixed = false;
        }

        public string Id;
        public DateTime ReceiptTime;
        public bool IsFixed;

        /// <summary>
        /// Appends id and receipttime after the base elements; readers match elements by name, so
        /// their position does not matter.
        /// </summary>
        public override void Serialize(XmlWriter w)
        {
            base.Serialize(w);
            w.WriteElementString("id", Id);
            w.WriteElementString("receipttime", TimeUtils.GetCTime(ReceiptTime).ToString());
        }

        /// <summary>
        /// Same loop as the base. Each child still goes through the overridden DeserializeElement,
        /// so id and receipttime are recognised.
        /// </summary>
        public override void Deserialize1(XmlReader r)
        {
            r.Read();
            while (r.IsStartElement())
            {
                DeserializeElement(r);

                r.Skip();
            }
            r.Read();
        }

        /// <summary>
        /// Handles the two own fields and passes every other name to the base, so unknown names are
        /// still ignored.
        /// </summary>
        public override void DeserializeElement(XmlReader r)
        {
            switch (r.Name)
            {
                case "id":
                    Id = r.ReadString(); break;
                case "receipttime":
                    ReceiptTime = TimeUtils.GetDateTimeFromCTime(Convert.ToInt32(r.ReadString())); break;
                default:
                    base.DeserializeElement(r);
                    break;
            }
        }
    }
}
