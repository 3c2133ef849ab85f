/*
 * Chooses a managed route id, or null. Nothing is chosen unless the destination is authorized and
 * recommendations are "ready". Only routes that are ready and carry metrics count. Automatic mode
 * takes the single recommended route, and manual mode accepts the requested id only if it is among
 * those routes.
 */
using BelneDor.Services.Api;

namespace BelneDor.ViewModels;

internal static class ManagedRouteSelectionPolicy
{
    internal static Guid? Select(
        IReadOnlyList<LauncherManagedRouteOption> routes,
        bool authorizedDestination,
        string recommendationState,
        string mode,
        Guid? manualId)
    {
        if (!authorizedDestination || recommendationState != "ready")
        {
            return null;
        }
        LauncherManagedRouteOption[] measured = routes
            .Where(route => route.State == "ready" && route.Metrics is not null)
            .ToArray();
        // Take(2) is enough to tell one recommendation from several; two or more makes automatic
        // mode return null rather than guess.
        LauncherManagedRouteOption[] recommended = measured
            .Where(static route => route.Recommended)
            .Take(2)
            .ToArray();
        return mode switch
        {
            "automatic" => recommended.Length == 1 ? recommended[0].Id : null,
            "manual" => measured.FirstOrDefault(route => route.Id == manualId)?.Id,
            _ => null
        };
    }
}
