namespace Eldelin
{
    public static class EventPoster
    {
        /// <summary>
        /// Reports the event through the log as a critical message, naming its attachments.
        /// </summary>
        public static void Post(LogEvent e)
        {
            var s = e.ToString();
            foreach (var a in e.Attachments)
                s += "Attachment: " + a + "\n";
            Debug.WriteCritical(s);
        }
    }
}
