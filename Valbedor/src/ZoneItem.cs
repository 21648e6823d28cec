/*
 * SQLite table row holding a device, name and IP string.
 */
namespace Valbedor
{
    public class ZoneItem
    {
        /// <summary>
        /// SQLite sets this on insert.
        /// </summary>
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int ID { get; set; }

        public string Device { get; set; }
        public string Name { get; set; }
        public string IP { get; set; }
    }
}
