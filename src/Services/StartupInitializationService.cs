/*
 * Runs start-up work for the app. When backups are enabled in the settings, it asks the scheduler
 * service to open its required backup log view, passing 7. Any exception from either call is
 * caught and only written to debug output, so start-up continues.
 */
using System;
using System.Diagnostics;
using System.Text.Json;
using System.Threading.Tasks;
using CharitySync.Services;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services
{
    public class StartupInitializationService
    {
        private readonly BackupSettingsService _backupSettings;
        private readonly BackupShedulerService _backupScheduler;

        public StartupInitializationService(BackupSettingsService backupSettings, BackupShedulerService backupScheduler)
        {
            _backupSettings = backupSettings;
            _backupScheduler = backupScheduler;
        }

        /// <summary>
        /// Führt alle nötigen Initialisierungen beim Start der App aus.
        /// </summary>
        public async Task InitializeOnStartupAsync(DatabaseConfigurationService databaseconfig)
        {
            try
            {
                // 🧠 Backuptimer starten (nur einmal pro Sitzung)
                if (_backupSettings.IsBackupEnabled())
                    _backupScheduler.OpenRequiredBackupLogView(7);
            }
            catch (Exception ex)
            {
                // Debug.WriteLine only runs in builds with DEBUG defined, so in other builds these
                // failures leave no trace.
                Debug.WriteLine($"Fehler beim Initialisieren: {ex.Message}");
            }
        }
    }
}
