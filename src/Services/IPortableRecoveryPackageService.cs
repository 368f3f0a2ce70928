namespace CharitySync.Services;

/// <summary>
/// Exports and imports the complete local organisation as an encrypted package.
/// The recovery password is supplied by the caller. 
/// </summary>
public interface IPortableRecoveryPackageService
{
    /// <summary>
    /// Returns a string and takes a recovery password that the caller must supply.
    /// </summary>
    Task<string> CreateAsync(string recoveryPassword, CancellationToken cancellationToken = default);

    /// <summary>
    /// Imports from a package stream, which must be unlocked with the same password.
    /// </summary>
    Task<string> ImportAsync(Stream package, string recoveryPassword, CancellationToken cancellationToken = default);
}
