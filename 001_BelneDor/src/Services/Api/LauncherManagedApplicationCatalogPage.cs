/*
 * Immutable result of one catalog request: the listed applications plus paging figures.
 */
using System.Collections.Generic;

namespace BelneDor.Services.Api;

public sealed record LauncherManagedApplicationCatalogPage(
    IReadOnlyList<LauncherManagedApplication> Applications,
    int CurrentPage,
    int LastPage,
    int PerPage,
    int Total);
