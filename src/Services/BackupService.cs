/*
 * Copies the current database file into the configured backup folder, naming the copy by today's
 * date. Both methods read and check the folder setting and the database path, create the folder,
 * and copy with overwrite. They differ only in whether success is announced. Every exception is
 * caught and shown as a toast, so failures never reach the caller.
 */
using System;
using System.IO;

namespace CharitySync.Services
{
    public class BackupService
    {
        private readonly BackupSettingsService _backupSettings;
        private readonly DatabaseConfigurationService _configService;

        public BackupService(BackupSettingsService backupSettings, DatabaseConfigurationService configService)
        {
            _backupSettings = backupSettings;
            _configService = configService;
        }

        /// <summary>
        /// Einmalige Sicherung
        /// </summary>
        public void PerformBackup()
        {
            try
            {
                string backupFolder = _backupSettings.GetBackupFolder();
                // A null, empty or whitespace folder setting stops the backup before any file
                // work, and the catch block below shows this message.
                if (string.IsNullOrWhiteSpace(backupFolder))
                    throw new InvalidOperationException("Kein Backup-Verzeichnis gesetzt.");

                string dbPath = _configService.GetCurrentDatabasePath();
                if (!File.Exists(dbPath))
                    throw new FileNotFoundException("Datenbank nicht gefunden.");

                // If the folder already exists, this call does nothing, so repeated backups need
                // no separate existence check.
                Directory.CreateDirectory(backupFolder);

                // 👉 Standard-Dateinamen mit Datum
                string fileName = $"Backup_{DateTime.Now:yyyyMMdd}.db";
                string backupPath = Path.Combine(backupFolder, fileName);

                // The name holds only the day, so a second backup on the same day gets the same
                // path, and overwrite replaces the earlier copy.
                File.Copy(dbPath, backupPath, overwrite: true);

                ToastHelper.Show($"Backup erstellt: {backupPath}");
            }
            catch (Exception ex)
            {
                ToastHelper.Show($"Fehler beim Erstellen des Backups: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Runs the same steps as PerformBackup but shows no success toast; errors are still
        /// reported to the user.
        /// </summary>
        public void PerformBackupWithoutMessage()
        {
            try
            {
                string backupFolder = _backupSettings.GetBackupFolder();
                if (string.IsNullOrWhiteSpace(backupFolder))
                    throw new InvalidOperationException("Kein Backup-Verzeichnis gesetzt.");

                string dbPath = _configService.GetCurrentDatabasePath();
                if (!File.Exists(dbPath))
                    throw new FileNotFoundException("Datenbank nicht gefunden.");

                Directory.CreateDirectory(backupFolder);

                // 👉 Standard-Dateinamen mit Datum
                string fileName = $"Backup_{DateTime.Now:yyyyMMdd}.db";
                string backupPath = Path.Combine(backupFolder, fileName);

                File.Copy(dbPath, backupPath, overwrite: true);
            }
            catch (Exception ex)
            {
                ToastHelper.Show($"Fehler beim Erstellen des Backups: {ex.Message}");
            }
        }
    }
}
