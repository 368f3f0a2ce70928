using Microsoft.Data.Sqlite;

namespace CharitySync.Data;

internal static class DatabaseSecurityOptions
{
    /// <summary>
    /// Mutable static switch; when false, TryEncryptExistingDatabase returns true without touching
    /// the file.
    /// </summary>
    internal static bool EnableDatabaseEncryption = true;

    internal static string BuildConnectionString(string dbPath, string encryptionKey, bool pooling = true)
    {
        // Blank keys are refused, so this builder never yields a keyed connection string without a
        // key.
        ArgumentException.ThrowIfNullOrWhiteSpace(encryptionKey);

        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Password = encryptionKey,
            Pooling = pooling
        };

        return builder.ToString();
    }

    internal static string BuildUnencryptedConnectionString(string dbPath)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Pooling = false
        };

        return builder.ToString();
    }

    /// <summary>
    /// Pooling is off, so disposing the connection releases the file before it is moved or deleted.
    /// </summary>
    internal static SqliteConnection CreateConnection(string dbPath, string encryptionKey)
        => new(BuildConnectionString(dbPath, encryptionKey, pooling: false));

    internal static SqliteConnection CreateUnencryptedConnection(string dbPath)
        => new(BuildUnencryptedConnectionString(dbPath));

    /// <summary>
    /// Any exception, including one from a wrong key, is reported as false instead of thrown.
    /// </summary>
    internal static bool CanOpenDatabase(string dbPath, string encryptionKey)
    {
        try
        {
            using var connection = CreateConnection(dbPath, encryptionKey);
            return VerifyIntegrity(connection);
        }
        catch
        {
            return false;
        }
    }

    internal static bool CanOpenUnencryptedDatabase(string dbPath)
    {
        try
        {
            using var connection = CreateUnencryptedConnection(dbPath);
            return VerifyIntegrity(connection);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Copies a plaintext database into a new file, encrypts that copy, verifies it, then swaps it in.
    /// Returns true when there is nothing to do and false on any failure, leaving the original in
    /// place whenever its restore succeeds.
    /// </summary>
    internal static bool TryEncryptExistingDatabase(string dbPath, string encryptionKey)
    {
        if (!EnableDatabaseEncryption || !File.Exists(dbPath))
        {
            return true;
        }

        // One token names both the encrypted copy and the moved original, so the files of one run
        // pair up and do not clash with those of another run.
        var token = Guid.NewGuid().ToString("N");
        var encryptingPath = dbPath + ".encrypting-" + token;
        var backupPath = dbPath + ".plaintext-" + token;
        var originalMoved = false;

        try
        {
            using (var source = CreateUnencryptedConnection(dbPath))
            {
                source.Open();

                // A plaintext copy is written beside the original and then encrypted in place with
                // rekey; the original is not touched until the encrypted copy has been verified.
                using var export = source.CreateCommand();
                // The target path is passed as a parameter, not spliced into the SQL text.
                export.CommandText = "VACUUM INTO $path;";
                export.Parameters.AddWithValue("$path", encryptingPath);
                export.ExecuteNonQuery();
            }

            using (var encrypting = CreateUnencryptedConnection(encryptingPath))
            {
                encrypting.Open();
                // Rekey on a connection opened without a key encrypts this copy in place.
                Rekey(encrypting, encryptionKey);
            }

            if (!CanOpenDatabase(encryptingPath, encryptionKey))
            {
                return false;
            }

            SqliteConnection.ClearAllPools();
            // Set before the move, so a later failure restores the original from backupPath.
            originalMoved = true;
            MoveDatabaseAndSidecars(dbPath, backupPath);
            File.Move(encryptingPath, dbPath);

            // Second check on the file now in place; if it fails, the encrypted file is removed
            // and the original moved back.
            if (!CanOpenDatabase(dbPath, encryptionKey))
            {
                TryDeleteDatabaseAndSidecars(dbPath);
                MoveDatabaseAndSidecars(backupPath, dbPath);
                originalMoved = false;
                return false;
            }

            TryDeleteDatabaseAndSidecars(backupPath);
            originalMoved = false;
            return true;
        }
        catch
        {
            // If moving the original back fails, originalMoved stays true and the finally block
            // keeps the plaintext copy.
            if (originalMoved && File.Exists(backupPath))
            {
                if (File.Exists(dbPath))
                {
                    TryDeleteDatabaseAndSidecars(dbPath);
                }
                try
                {
                    MoveDatabaseAndSidecars(backupPath, dbPath);
                    originalMoved = false;
                }
                catch
                {
                }
            }

            return false;
        }
        finally
        {
            // The encrypted copy is always discarded here; after a successful swap it no longer
            // exists under this name.
            TryDeleteDatabaseAndSidecars(encryptingPath);
            if (!originalMoved)
            {
                TryDeleteDatabaseAndSidecars(backupPath);
            }
        }
    }

    internal static bool TryRekeyDatabase(string dbPath, string currentKey, string newKey)
    {
        if (!File.Exists(dbPath))
        {
            return true;
        }

        try
        {
            using var connection = CreateConnection(dbPath, currentKey);
            connection.Open();
            Rekey(connection, newKey);
            connection.Close();
            return CanOpenDatabase(dbPath, newKey);
        }
        catch
        {
            return false;
        }
    }

    private static bool VerifyIntegrity(SqliteConnection connection)
    {
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA integrity_check;";
        // integrity_check returns a single "ok" row when the file is sound and rows describing
        // problems otherwise, so the first value decides.
        var result = command.ExecuteScalar()?.ToString();
        return string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase);
    }

    private static void Rekey(SqliteConnection connection, string newKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(newKey);

        var escaped = newKey.Replace("'", "''", StringComparison.Ordinal);
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA rekey = '" + escaped + "';";
        command.ExecuteNonQuery();
    }

    private static void MoveDatabaseAndSidecars(string sourcePath, string destinationPath)
    {
        // The main file moves first and this throws if the destination already exists; sidecars
        // follow only when present.
        File.Move(sourcePath, destinationPath);
        MoveIfPresent(sourcePath + "-wal", destinationPath + "-wal");
        MoveIfPresent(sourcePath + "-shm", destinationPath + "-shm");
    }

    private static void MoveIfPresent(string sourcePath, string destinationPath)
    {
        if (File.Exists(sourcePath))
        {
            File.Move(sourcePath, destinationPath);
        }
    }

    private static void TryDeleteDatabaseAndSidecars(string path)
    {
        TryDelete(path);
        TryDelete(path + "-wal");
        TryDelete(path + "-shm");
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }
}
