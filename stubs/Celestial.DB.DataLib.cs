// Stand-in replacement for the maker's Celestial.DB.DataLib library, which no registry serves:
// CAdapter holds one open SQLite connection and fills DataTables from commands.
using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;

namespace Celestial.DB.DataLib
{
    public class CAdapter : IDisposable
    {
        public DbConnection DbConn { get; private set; }

        public CAdapter(string connection_string)
        {
            DbConn = new SQLiteConnection(connection_string);
            DbConn.Open();
        }

        public DataTable GetTable(DbCommand cmd)
        {
            DataTable t = new DataTable();
            using (DbDataReader r = cmd.ExecuteReader())
            {
                t.Load(r);
            }
            return t;
        }

        public void Dispose()
        {
            DbConn.Dispose();
        }
    }
}
