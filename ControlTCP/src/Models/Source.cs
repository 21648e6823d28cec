/*
 * Holds two settable strings, Legend and Command, with no validation.
 */
namespace ControlTCP.Models
{
    public class Source
    {
        public string Legend { get; set; }
        public string Command { get; set; }
        
    }
}
