using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

/// <summary>Tells a local save blocked by other database work from any other failure.</summary>
internal static class FinancialProjectionRefreshGuard
{
    /// <summary>
    /// True when SQLite refused the save because the database or a table was busy or locked
    /// (SQLITE_BUSY, SQLITE_LOCKED), directly or inside an EF Core update failure.
    /// </summary>
    internal static bool IsPersistentDatabaseConflict(Exception exception) =>
        (exception is DbUpdateException { InnerException: { } inner } ? inner : exception) is SqliteException { SqliteErrorCode: 5 or 6 };
}
