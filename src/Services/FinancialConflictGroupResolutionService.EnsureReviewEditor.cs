using CharitySync;
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using System.Text.Json;

#if WINDOWS
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
#endif

namespace CharitySync.Services;

public sealed partial class FinancialConflictGroupResolutionService : IFinancialConflictGroupResolutionService
{
    private async Task EnsureReviewEditorAsync(
        CharitySyncDbContext db,
        string member,
        string org,
        CancellationToken ct = default)
    {
        EnsureSameMember(member);

        var isApplicationAdmin = await (
                from link in db.RoleToMemberXrefs.AsNoTracking()
                join role in db.Roles.AsNoTracking() on link.RoleId equals role.RoleId
                where link.MemberId == member && role.RoleName == "Application Admin"
                select link.RoleToMemberXrefId)
            .AnyAsync(ct)
            .ConfigureAwait(false);

        var denied = !isApplicationAdmin
            || !await db.Members.AsNoTracking().AnyAsync(row => row.MemberId == member, ct).ConfigureAwait(false)
            || (evidenceAuthService != null
                && (evidenceAuthService.GetCurrentMemberId() != member
                    || !await evidenceAuthService.CanEditViewAsync(member, "AdminDataExplorerView", org).ConfigureAwait(false)));

        if (denied)
        {
            throw new InvalidOperationException(
                "Current application-administrator and Data Administration edit access are required to record financial evidence reviews.");
        }

        EnsureSameMember(member);
    }
}
