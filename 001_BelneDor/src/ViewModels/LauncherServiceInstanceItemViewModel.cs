/*
 * Presents one managed service instance for binding. It turns the summary model into labels,
 * builds child items for its credentials and members, and runs add-member and LAN-preparation
 * actions through delegates supplied by the owner. The add, remove and import delegates do the
 * actual work. This class only tracks busy flags and messages around them, and raises change
 * notifications for computed properties whose inputs changed. Member items receive
 * RemoveMemberAsync, which binds this instance's Id, and credential items share the import
 * delegate that LAN preparation also uses. Calling RefreshLocalization after a language switch
 * re-reads every label, including those of the children.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using BelneDor.Services;
using BelneDor.Services.Api;

namespace BelneDor.ViewModels;

public sealed class LauncherServiceInstanceItemViewModel : ObservableObject
{
    private readonly LocalizationService _localizer;
    /// <summary>
    /// Shared with each credential item and with PrepareLanAsync, so LAN preparation and a direct
    /// credential import go through the same call.
    /// </summary>
    private readonly Func<LauncherServiceInstanceSummary, LauncherManagedCredentialReference, CancellationToken, Task> _import;
    private readonly Func<Guid, long, CancellationToken, Task> _addMember;
    private readonly Func<Guid, long, CancellationToken, Task> _removeMember;
    private LauncherManagedLanZoneSummary? _selectedLanZone;
    private string _newFriendId = string.Empty;
    private string _membershipMessage = string.Empty;
    private string _membershipError = string.Empty;
    private bool _isAddConfirmed;
    private bool _isMembershipBusy;
    private bool _isLanBusy;
    private string _lanMessage = string.Empty;
    private string _lanMessageKey = string.Empty;

    public LauncherServiceInstanceItemViewModel(
        LauncherServiceInstanceSummary model,
        LocalizationService localizer,
        Func<LauncherServiceInstanceSummary, LauncherManagedCredentialReference, CancellationToken, Task> import,
        Func<Guid, long, CancellationToken, Task> addMember,
        Func<Guid, long, CancellationToken, Task> removeMember)
    {
        Model = model;
        _localizer = localizer;
        _import = import;
        _addMember = addMember;
        _removeMember = removeMember;
        // Both child collections are built once from the model and are not changed anywhere in
        // this class, so HasCredentials and HasMembers reflect the model as constructed.
        Credentials = new ObservableCollection<ManagedCredentialItemViewModel>(
            model.CredentialReferences.Select(reference =>
                new ManagedCredentialItemViewModel(model, reference, localizer, import)));
        // A member is removable only when the service allows member management and the member's
        // role is not exactly "owner"; the comparison is case-sensitive.
        Members = new ObservableCollection<LauncherServiceMemberItemViewModel>(
            model.Members.Select(member => new LauncherServiceMemberItemViewModel(
                member,
                localizer,
                RemoveMemberAsync,
                model.CanManageMembers && member.Role != "owner")));
        AddMemberCommand = new AsyncRelayCommand(_ => AddMemberAsync(), _ => CanAddMember);
        PrepareLanCommand = new AsyncRelayCommand(_ => PrepareLanAsync(), _ => CanPrepareLan);
        // The initial zone is the one whose Id matches SelectedZoneId, else the first ready zone,
        // else the first zone. It stays null when there is no LAN section or no zones. The field
        // is written directly, so no notification or message clearing happens here.
        _selectedLanZone = model.Lan?.AvailableZones.FirstOrDefault(zone => zone.Id == model.Lan.SelectedZoneId)
            ?? model.Lan?.AvailableZones.FirstOrDefault(zone => zone.IsReady)
            ?? model.Lan?.AvailableZones.FirstOrDefault();
    }

    public LauncherServiceInstanceSummary Model { get; }
    public ObservableCollection<ManagedCredentialItemViewModel> Credentials { get; }
    public ObservableCollection<LauncherServiceMemberItemViewModel> Members { get; }
    public AsyncRelayCommand AddMemberCommand { get; }
    public AsyncRelayCommand PrepareLanCommand { get; }
    /// <summary>
    /// The conditional binds looser than ??, so Persian always shows the Persian name. Other
    /// languages show the English name and fall back to the Persian one when it is null.
    /// </summary>
    public string DisplayName => _localizer.IsPersian ? Model.DisplayNameFa : Model.DisplayNameEn ?? Model.DisplayNameFa;
    public string Status => AccountStateDisplay.State(_localizer, Model.Status);
    public string ServerName => Model.Server?.DisplayName ?? _localizer["ManagedServiceServerPending"];
    public string Region => Model.Server?.Region ?? "—";
    public string SeatsLabel => $"{Model.ActiveSeats:N0} / {Model.Seats:N0}";
    /// <summary>
    /// A null quota or remaining value means no limit, so the localized unlimited text is shown
    /// instead of a size.
    /// </summary>
    public string QuotaLabel => Model.Usage.QuotaBytes is { } quota
        ? FormatBytes(quota)
        : _localizer["ManagedServiceUnlimited"];
    public string UsedLabel => FormatBytes(Model.Usage.UsedBytes);
    public string RemainingLabel => Model.Usage.RemainingBytes is { } remaining
        ? FormatBytes(remaining)
        : _localizer["ManagedServiceUnlimited"];
    public string ViewerUsageLabel => FormatBytes(Model.Usage.ViewerUsageBytes);
    /// <summary>
    /// With no usable name the label is just the friend ID, e.g. "1234567890"; otherwise it is
    /// "Name · 1234567890".
    /// </summary>
    public string OwnerLabel => string.IsNullOrWhiteSpace(Model.Owner.Name)
        ? Model.Owner.FriendId.ToString(CultureInfo.InvariantCulture)
        : $"{Model.Owner.Name} · {Model.Owner.FriendId.ToString(CultureInfo.InvariantCulture)}";
    public string MembershipLabel => Model.Membership is null
        ? "—"
        : $"{AccountStateDisplay.Role(_localizer, Model.Membership.Role)} · {AccountStateDisplay.State(_localizer, Model.Membership.Status)}";
    public string ExpirationLabel => Model.ExpiresAt is { } expiresAt
        ? $"{_localizer["ManagedCredentialExpires"]} {expiresAt.ToLocalTime():yyyy/MM/dd HH:mm}"
        : _localizer["ManagedCredentialNoExpiry"];
    public bool HasCredentials => Credentials.Count > 0;
    public bool HasMembers => Members.Count > 0;
    public bool CanManageMembers => Model.CanManageMembers;
    public bool HasMembershipMessage => MembershipMessage.Length > 0;
    public bool HasMembershipError => MembershipError.Length > 0;
    public bool HasLan => Model.Lan is not null;
    /// <summary>
    /// A missing LAN section yields an empty list, so bindings and the lookup in SelectedLanZone
    /// never see null.
    /// </summary>
    public IReadOnlyList<LauncherManagedLanZoneSummary> LanZones => Model.Lan?.AvailableZones ?? [];

    public LauncherManagedLanZoneSummary? SelectedLanZone
    {
        get => _selectedLanZone;
        set
        {
            // Rejects null and any zone whose Id is not in LanZones, so the selection can never be
            // cleared or point outside the list.
            if (value is null || !LanZones.Any(zone => zone.Id == value.Id))
            {
                return;
            }

            // A new zone can change readiness and which credential matches. So the old message is
            // dropped, and every zone-dependent property and the command's executable state are
            // raised again.
            if (SetProperty(ref _selectedLanZone, value))
            {
                LanMessage = string.Empty;
                OnPropertyChanged(nameof(LanDisplayName));
                OnPropertyChanged(nameof(LanRegion));
                OnPropertyChanged(nameof(LanAvailabilityLabel));
                OnPropertyChanged(nameof(CanPrepareLan));
                PrepareLanCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string LanDisplayName => SelectedLanZone?.Label ?? Model.Lan?.DisplayName ?? string.Empty;
    public string LanRegion => SelectedLanZone?.Region ?? Model.Lan?.Region ?? Region;
    public string LanGamesLabel => Model.Lan is null ? string.Empty : string.Join("  ·  ", Model.Lan.Games);
    public string LanCapacityLabel => Model.Lan is null
        ? string.Empty
        : $"{Model.Lan.MaximumPeers:N0} {_localizer["ManagedLanPeers"]}";
    public string LanAvailabilityLabel => SelectedLanZone?.IsReady == true
        ? _localizer["ManagedLanControlPlaneReady"]
        : _localizer["ManagedLanControlPlaneUnavailable"];
    public string LanConnectorLabel => _localizer["ManagedLanConnectorUnavailable"];
    /// <summary>
    /// Needs a ready LAN section, a ready selected zone, no preparation in progress, and a
    /// credential for that zone that is usable now. The credential check reads the clock, but the
    /// UI hears of a change only when one of the setters here raises CanPrepareLan.
    /// </summary>
    public bool CanPrepareLan => Model.Lan?.IsReady == true &&
                                 SelectedLanZone?.IsReady == true &&
                                 !IsLanBusy &&
                                 CredentialForSelectedZone() is not null;
    public bool HasLanMessage => LanMessage.Length > 0;

    public bool IsLanBusy
    {
        get => _isLanBusy;
        private set
        {
            if (SetProperty(ref _isLanBusy, value))
            {
                OnPropertyChanged(nameof(CanPrepareLan));
                PrepareLanCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string LanMessage
    {
        get => _lanMessage;
        private set
        {
            if (SetProperty(ref _lanMessage, value))
            {
                OnPropertyChanged(nameof(HasLanMessage));
            }
        }
    }

    public string NewFriendId
    {
        get => _newFriendId;
        set
        {
            if (SetProperty(ref _newFriendId, value))
            {
                MembershipMessage = string.Empty;
                MembershipError = string.Empty;
                OnPropertyChanged(nameof(CanAddMember));
                AddMemberCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsAddConfirmed
    {
        get => _isAddConfirmed;
        set
        {
            if (SetProperty(ref _isAddConfirmed, value))
            {
                OnPropertyChanged(nameof(CanAddMember));
                AddMemberCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsMembershipBusy
    {
        get => _isMembershipBusy;
        private set
        {
            if (SetProperty(ref _isMembershipBusy, value))
            {
                OnPropertyChanged(nameof(CanAddMember));
                AddMemberCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Also needs the confirmation flag and a friend ID that passes TryParseFriendId.
    /// </summary>
    public bool CanAddMember => CanManageMembers && !IsMembershipBusy && IsAddConfirmed &&
                                TryParseFriendId(NewFriendId, out _);

    public string MembershipMessage
    {
        get => _membershipMessage;
        private set
        {
            if (SetProperty(ref _membershipMessage, value))
            {
                OnPropertyChanged(nameof(HasMembershipMessage));
            }
        }
    }

    public string MembershipError
    {
        get => _membershipError;
        private set
        {
            if (SetProperty(ref _membershipError, value))
            {
                OnPropertyChanged(nameof(HasMembershipError));
            }
        }
    }

    public void RefreshLocalization()
    {
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(ServerName));
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(MembershipLabel));
        OnPropertyChanged(nameof(QuotaLabel));
        OnPropertyChanged(nameof(RemainingLabel));
        OnPropertyChanged(nameof(ExpirationLabel));
        OnPropertyChanged(nameof(LanCapacityLabel));
        OnPropertyChanged(nameof(LanAvailabilityLabel));
        OnPropertyChanged(nameof(LanConnectorLabel));
        // The message is translated again from the stored key instead of being cleared, so a shown
        // LAN result survives a language change. Its non-empty text comes only from the key
        // assignments in PrepareLanAsync.
        if (HasLanMessage)
        {
            LanMessage = _localizer[_lanMessageKey];
        }
        foreach (var credential in Credentials)
        {
            credential.RefreshLocalization();
        }
        foreach (var member in Members)
        {
            member.RefreshLocalization();
        }
    }

    private async Task AddMemberAsync()
    {
        // An unparsable ID puts a raw code rather than localized text into MembershipError, and
        // the view is not marked busy.
        if (!TryParseFriendId(NewFriendId, out var friendId))
        {
            MembershipError = "INVALID_FRIEND_ID";
            return;
        }
        // Busy is raised before the call, so CanAddMember reports false while the add is running.
        IsMembershipBusy = true;
        MembershipMessage = _localizer["ManagedServiceMemberAdding"];
        MembershipError = string.Empty;
        try
        {
            await _addMember(Model.Id, friendId, CancellationToken.None);
            // Clearing NewFriendId also wipes both messages through its setter, which is why the
            // success message is assigned last.
            NewFriendId = string.Empty;
            IsAddConfirmed = false;
            MembershipMessage = _localizer["ManagedServiceMemberAdded"];
        }
        catch (LauncherApiException error)
        {
            // The server-supplied code is preferred over the client-side one. Any other exception
            // maps to a fixed code, so MembershipError is non-empty after every failure.
            MembershipError = error.ServerCode ?? error.Code;
            MembershipMessage = _localizer["ManagedServiceMemberFailed"];
        }
        catch
        {
            MembershipError = "membership_change_failed";
            MembershipMessage = _localizer["ManagedServiceMemberFailed"];
        }
        finally
        {
            IsMembershipBusy = false;
        }
    }

    /// <summary>
    /// Repeats the CanPrepareLan checks except busy, using its own credential lookup. If any check
    /// fails it shows the unavailable message instead of calling the delegate.
    /// </summary>
    private async Task PrepareLanAsync()
    {
        var credential = Model.CredentialReferences.FirstOrDefault(reference =>
            reference.ZoneId == SelectedLanZone?.Id && reference.IsAvailableAt(DateTimeOffset.UtcNow));
        if (Model.Lan?.IsReady != true || SelectedLanZone?.IsReady != true || credential is null)
        {
            // Assigning _lanMessageKey inside the indexer keeps the key in step with the shown
            // text, which RefreshLocalization relies on.
            LanMessage = _localizer[_lanMessageKey = "ManagedLanControlPlaneUnavailable"];
            return;
        }

        IsLanBusy = true;
        LanMessage = _localizer[_lanMessageKey = "ManagedLanPreparing"];
        try
        {
            // Preparation is the shared import of the zone's credential. Success and failure each
            // leave a localized message, and finally always clears busy.
            await _import(Model, credential, CancellationToken.None);
            LanMessage = _localizer[_lanMessageKey = "ManagedLanPreparedBrokerRequired"];
        }
        catch
        {
            LanMessage = _localizer[_lanMessageKey = "ManagedLanPrepareFailed"];
        }
        finally
        {
            IsLanBusy = false;
        }
    }

    /// <summary>
    /// Passed to every member item, so each removal call carries this service's Id along with the
    /// member's friend ID.
    /// </summary>
    private Task RemoveMemberAsync(long friendId, CancellationToken cancellationToken)
        => _removeMember(Model.Id, friendId, cancellationToken);

    /// <summary>
    /// Picks the first credential whose ZoneId equals the selected zone and that IsAvailableAt
    /// reports usable at the current UTC time; returns null when no zone is selected.
    /// </summary>
    private LauncherManagedCredentialReference? CredentialForSelectedZone()
        => SelectedLanZone is null
            ? null
            : Model.CredentialReferences.FirstOrDefault(reference =>
                reference.ZoneId == SelectedLanZone.Id && reference.IsAvailableAt(DateTimeOffset.UtcNow));

    private static bool TryParseFriendId(string value, out long friendId)
    {
        friendId = 0;
        // Accepts exactly ten ASCII digits with a non-zero first digit. For example, "1234567890"
        // gives 1234567890, while "0123456789", "123456789" and "12345678901" fail.
        // NumberStyles.None rejects signs and whitespace, and the range check restates the
        // ten-digit bounds.
        return value.Length == 10 && value[0] is >= '1' and <= '9' && value.All(char.IsAsciiDigit) &&
               long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out friendId) &&
               friendId is >= 1_000_000_000 and <= 9_999_999_999;
    }

    /// <summary>
    /// Converts bytes to binary gigabytes with two decimals in the current culture. For example,
    /// 1,610,612,736 bytes is exactly 1.5, shown as "1.50 GB" in an English culture.
    /// </summary>
    private static string FormatBytes(long bytes) => $"{bytes / 1024d / 1024 / 1024:N2} GB";
}
