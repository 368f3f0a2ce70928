/*
 * Creates the app's encrypted SQLite database the way the app initialises it, then checks its
 * schema, its encryption, the conversion of a plaintext file, and a simple save and read.
 * CreateDatabaseAsync is shared with the other test classes, which take its context factory and,
 * when needed, the key.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace CharitySync.Tests;

public class DatabaseTests
{
    /// <summary>
    /// Creates a new data folder before the database path is resolved and registers the native
    /// SQLite provider. AppInitializationService then prepares the database, and the key is read
    /// back for the resolved database path.
    /// </summary>
    internal static async Task<(IDbContextFactory<CharitySyncDbContext> Factory, string Key)> CreateDatabaseAsync()
    {
        TestPlatform.NewDataFolder();
        // Batteries_V2.Init registers SQLitePCL's native SQLite provider, which must happen before
        // any connection opens.
        SQLitePCL.Batteries_V2.Init();
        var keyProvider = new SecureStorageDatabaseEncryptionKeyProvider(new MauiSecureValueStore());
        var factory = new SecureCharitySyncDbContextFactory(keyProvider);
        // An empty container supplies the scope factory that the initialization service requires.
        var services = new ServiceCollection().BuildServiceProvider();
        var initialization = new AppInitializationService(factory, keyProvider, services.GetRequiredService<IServiceScopeFactory>(), NullLogger<AppInitializationService>.Instance);
        await initialization.EnsureDatabaseReadyAsync();
        return (factory, await keyProvider.GetKeyAsync(DatabasePathResolver.Resolve()));
    }

    [Fact]
    public async Task FreshDatabaseIsEncryptedAndMatchesTheModel()
    {
        var (factory, key) = await CreateDatabaseAsync();
        await using var db = await factory.CreateDbContextAsync();

        // SqlQueryRaw<string> maps a scalar result from a column named Value, hence the alias.
        var tables = db.Database.SqlQueryRaw<string>("SELECT name AS Value FROM sqlite_master WHERE type = 'table'").ToList();
        // Entity types mapped to views have no table, and several types can map to one table. The
        // names are therefore filtered and deduplicated before each one is looked up.
        var expected = db.Model.GetEntityTypes().Where(type => type.GetViewName() is null).Select(type => type.GetTableName()).Distinct();
        Assert.All(expected, table => Assert.Contains(table, tables));
        Assert.False(db.Database.HasPendingModelChanges());
        Assert.Empty(await db.Database.GetPendingMigrationsAsync());
        Assert.False(DatabaseSecurityOptions.CanOpenUnencryptedDatabase(DatabasePathResolver.Resolve()));
        // Appending one character to the real key gives a wrong key, which must not open the file.
        Assert.False(DatabaseSecurityOptions.CanOpenDatabase(DatabasePathResolver.Resolve(), key + "x"));
    }

    [Fact]
    public void PlaintextDatabaseIsConvertedToEncrypted()
    {
        var path = Path.Combine(TestPlatform.NewDataFolder(), "plain.db3");
        SQLitePCL.Batteries_V2.Init();
        // The plaintext connection is disposed before conversion, so no handle stays open on the
        // file while it is encrypted.
        using (var connection = DatabaseSecurityOptions.CreateUnencryptedConnection(path))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "CREATE TABLE Notes (Text TEXT); INSERT INTO Notes VALUES ('kept');";
            command.ExecuteNonQuery();
        }

        Assert.True(DatabaseSecurityOptions.TryEncryptExistingDatabase(path, "new-key"));

        Assert.False(DatabaseSecurityOptions.CanOpenUnencryptedDatabase(path));
        using var encrypted = DatabaseSecurityOptions.CreateConnection(path, "new-key");
        encrypted.Open();
        using var read = encrypted.CreateCommand();
        read.CommandText = "SELECT Text FROM Notes";
        // The row written in plaintext survives the conversion.
        Assert.Equal("kept", read.ExecuteScalar());
    }

    [Fact]
    public async Task MemberAndIncomeAreSavedAndReadBack()
    {
        var (factory, _) = await CreateDatabaseAsync();
        // The ids are read before saving to set the foreign keys, so these entities carry them
        // from construction.
        var organization = new OrganizationEntity { Name = "Test charity" };
        var member = new MemberEntity { FirstName = "Ada", LastName = "Lovelace" };
        var donorType = new DonorTypeEntity { Name = "Individual", OrganizationId = organization.OrganizationId };
        var paymentMethod = new PaymentMethodEntity { Name = "Cash", OrganizationId = organization.OrganizationId };
        var account = new BankAccountEntity { AccountName = "Operating", AccountType = "Checking", BankName = "First Bank", OrganizationId = organization.OrganizationId };
        await using (var db = await factory.CreateDbContextAsync())
        {
            db.AddRange(organization, member, donorType, paymentMethod, account);
            db.Incomes.Add(new IncomeEntity
            {
                OrganizationId = organization.OrganizationId, DonorId = member.MemberId, DonorTypeId = donorType.DonorTypeId,
                PaymentMethodId = paymentMethod.PaymentMethodId, BankAccountId = account.BankAccountId, Amount = 25.50m, DonationDate = new DateTime(2026, 3, 1)
            });
            await db.SaveChangesAsync();
        }

        // A second context makes the reads come from the database rather than from the first
        // context's tracked objects.
        await using var read = await factory.CreateDbContextAsync();
        Assert.Equal("Lovelace", (await read.Members.SingleAsync(m => m.MemberId == member.MemberId)).LastName);
        var income = await read.Incomes.SingleAsync();
        Assert.Equal(25.50m, income.Amount);
        Assert.Equal(member.MemberId, income.DonorId);
    }
}
