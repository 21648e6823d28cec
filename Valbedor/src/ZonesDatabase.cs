/*
 * Wraps an async SQLite connection that stores ZoneItem rows. The constructor opens the database
 * file and blocks until the table exists. After that, callers can read all rows, look up one row
 * by Name, insert or update a row, or delete one.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SQLite;

namespace Valbedor
{
    public class ZonesDatabase
    {
        readonly SQLiteAsyncConnection database;

        public ZonesDatabase(string dbPath)
        {
            database = new SQLiteAsyncConnection(dbPath, true);
            // Blocking here means the table is ready before any other method runs its query.
            database.CreateTableAsync<ZoneItem>().Wait();
        }
        public Task<List<ZoneItem>> GetItemsAsync()
        {
            return database.Table<ZoneItem>().ToListAsync();
        }
        public Task<ZoneItem> GetItemAsync(string name)
        {
            // Returns the first row whose Name matches, or null when none does.
            return database.Table<ZoneItem>()
                .Where(i => i.Name == name)
                .FirstOrDefaultAsync();
        }
        public Task<int> SaveItemAsync(ZoneItem item)
        {
            // An ID of 0 marks an item that has not been stored yet, so it is inserted. Any other
            // ID is updated in place, and the returned count is 0 if no row has that ID.
            if (item.ID != 0)
            {
                return database.UpdateAsync(item);
            }
            return database.InsertAsync(item);
        }

        public Task<int> DeleteItemAsync(ZoneItem item)
        {
            return database.DeleteAsync(item);
        }
    }
}
