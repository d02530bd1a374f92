using Microsoft.EntityFrameworkCore.Diagnostics;
using System.Data.Common;

namespace VideoOS.Installation.Manager.LocalServiceData.DataAccess
{

    /// <summary>
    /// Switches every connection this context opens to SQLite write-ahead logging, so readers are
    /// not blocked while a write is in progress.
    /// </summary>
    public class WalModeInterceptor : DbConnectionInterceptor
    {
        public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "PRAGMA journal_mode=WAL;";
            cmd.ExecuteNonQuery();
        }
    }
}
