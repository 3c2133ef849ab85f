/*
 * Holds one fetched picture of launcher data: identity, entitlements, services, DNS catalog,
 * games, servers, downloads, news, notifications, community, feature flags and capabilities.
 */
using System;
using System.Collections.Generic;

namespace BelneDor.Services.Api;

/// <summary>
/// Only NetworkAccess is optional, defaulting to null; UnreadNotifications is supplied by the
/// caller rather than counted from Notifications.
/// </summary>
public sealed record LauncherCompositionSnapshot(
    DateTimeOffset FetchedAt,
    DateTimeOffset ServerTime,
    bool Authenticated,
    LauncherIdentity User,
    IReadOnlyList<LauncherEntitlementSummary> Entitlements,
    IReadOnlyList<LauncherServiceInstanceSummary> ServiceInstances,
    DnsProviderCatalogSnapshot DnsCatalog,
    IReadOnlyList<LauncherGameSummary> Games,
    IReadOnlyList<LauncherGameServerSummary> GameServers,
    IReadOnlyList<LauncherDownloadSummary> Downloads,
    IReadOnlyList<LauncherNewsSummary> News,
    IReadOnlyList<LauncherNotificationSummary> Notifications,
    int UnreadNotifications,
    IReadOnlyList<LauncherCommunitySummary> Community,
    IReadOnlyDictionary<string, bool> FeatureFlags,
    LauncherCapabilitySummary Capabilities,
    LauncherNetworkAccessSummary? NetworkAccess = null);
