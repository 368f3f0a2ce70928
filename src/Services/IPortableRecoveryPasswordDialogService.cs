/*
 * Asks for either a new or an existing recovery password. Either request may return null.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CharitySync.Services;

public interface IPortableRecoveryPasswordDialogService
{
    Task<string?> RequestNewPasswordAsync(CancellationToken cancellationToken = default);

    Task<string?> RequestExistingPasswordAsync(CancellationToken cancellationToken = default);
}
