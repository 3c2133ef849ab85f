/*
 * Contract for fetching one numbered page of the managed-application catalog, either publicly or
 * as a member with an access token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BelneDor.Services.Api;

public interface ILauncherManagedApplicationCatalogApi
{
    Task<LauncherManagedApplicationCatalogPage> GetPublicPageAsync(
        int page,
        CancellationToken cancellationToken);

    Task<LauncherManagedApplicationCatalogPage> GetMemberPageAsync(
        int page,
        string accessToken,
        CancellationToken cancellationToken);
}
