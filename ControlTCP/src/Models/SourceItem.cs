/*
 * Plain holder pairing a legend with its command string; it raises no change notices.
 */
namespace ControlTCP.Models
{
    public class SourceItem
    {
        public string Legend;
        public string Command;
    }
}
