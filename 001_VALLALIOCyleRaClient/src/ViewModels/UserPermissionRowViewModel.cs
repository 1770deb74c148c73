/*
 * View-model state for one user's row in a permissions editor. Banking flags are derived from a
 * permission grant's Crud and Extended bit fields. draw.io and VPN access come from separate
 * module grants, and two QWS entries come from state objects. User choices change the flags
 * directly; Capture and Restore copy the whole state in and out of a snapshot record. The file
 * also holds small observable rows for company choices and bank columns, which notify bound views
 * of changes through SetField.
 */
using System;
using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client.ViewModels;

/// <summary>
/// Carries one grant as display strings plus its archived flag; as a record it compares by value.
/// </summary>
public sealed record PermissionGrantRowViewModel(
    string PrincipalName,
    string Scope,
    string Permissions,
    string Effect,
    bool IsArchived);

public sealed class UserPermissionRowViewModel : ObservableObject
{
    /// <summary>
    /// Read is granted when bit 2 of Crud is set, whatever the other bits are.
    /// </summary>
    private const int CrudRead = 2;
    /// <summary>
    /// Write needs both bits of 5 (1 and 4): Crud 7 gives 7 &amp; 5 = 5, so write is on; Crud 4
    /// gives 4, so write is off.
    /// </summary>
    private const int CrudWrite = 5;
    /// <summary>
    /// Administrator needs all three bits of 112 (16, 32 and 64): Extended 240 passes, while
    /// Extended 48 gives 48 and fails.
    /// </summary>
    private const int AdministratorFlags = 112;
    private const int CopyFlag = 128;
    private bool _isDisabled;
    private bool _canRead;
    private bool _canWrite;
    private bool _isAdministrator;
    private bool _canCopy;
    private bool _canAccessDrawio;
    private bool _canAccessVpn;
    private bool _canAccessQwsTreasury;
    private bool _canAccessQwsLegal;
    private QwsPermissionStateDto? _qwsTreasury;
    private QwsPermissionStateDto? _qwsLegal;
    private bool _isSaving;

    /// <summary>
    /// The module flags are read from their own grants: a null, denied or archived grant, or one
    /// without the read bit, means no access. A fixed administrator starts as administrator
    /// whatever the grant says.
    /// </summary>
    public UserPermissionRowViewModel(
        PrincipalDto principal,
        PermissionGrantDto? grant,
        PermissionGrantDto? drawioGrant,
        PermissionGrantDto? vpnGrant,
        QwsPermissionStateDto? qwsTreasury,
        QwsPermissionStateDto? qwsLegal,
        bool isFixedAdministrator)
    {
        Principal = principal;
        IsFixedAdministrator = isFixedAdministrator;
        Grant = grant;
        DrawioGrant = drawioGrant;
        VpnGrant = vpnGrant;
        _canAccessDrawio = drawioGrant is not null && !drawioGrant.IsDeny && !drawioGrant.IsArchived && (drawioGrant.Crud & CrudRead) != 0;
        _canAccessVpn = vpnGrant is not null && !vpnGrant.IsDeny && !vpnGrant.IsArchived && (vpnGrant.Crud & CrudRead) != 0;
        _qwsTreasury = qwsTreasury;
        _qwsLegal = qwsLegal;
        _canAccessQwsTreasury = qwsTreasury?.Allowed == true;
        _canAccessQwsLegal = qwsLegal?.Allowed == true;
        _isAdministrator = isFixedAdministrator;

        // With no banking grant, every banking flag stays false apart from administrator. Disabled
        // then only reflects whether the principal is archived.
        if (grant is null)
        {
            _isDisabled = principal.IsArchived;
            _canRead = false;
            return;
        }

        ApplyGrantCore(grant);
    }

    public PrincipalDto Principal { get; }
    public bool IsFixedAdministrator { get; }
    public PermissionGrantDto? Grant { get; private set; }
    public PermissionGrantDto? DrawioGrant { get; private set; }
    public PermissionGrantDto? VpnGrant { get; private set; }
    public string DisplayName => Principal.DisplayName;

    public bool IsDisabled { get => _isDisabled; private set => SetField(ref _isDisabled, value); }

    public bool CanRead
    {
        get => _canRead;
        private set
        {
            // CanAccessBanking is computed from CanRead, so it is announced only when CanRead
            // actually changes.
            if (SetField(ref _canRead, value)) OnPropertyChanged(nameof(CanAccessBanking));
        }
    }

    public bool CanAccessBanking => CanRead;
    public bool CanWrite { get => _canWrite; private set => SetField(ref _canWrite, value); }
    public bool IsAdministrator { get => _isAdministrator; private set => SetField(ref _isAdministrator, value); }
    public bool CanCopy { get => _canCopy; private set => SetField(ref _canCopy, value); }
    public bool CanAccessDrawio { get => _canAccessDrawio; private set => SetField(ref _canAccessDrawio, value); }
    public bool CanAccessVpn { get => _canAccessVpn; private set => SetField(ref _canAccessVpn, value); }
    public bool CanAccessQwsTreasury { get => _canAccessQwsTreasury; private set => SetField(ref _canAccessQwsTreasury, value); }
    public bool CanAccessQwsLegal { get => _canAccessQwsLegal; private set => SetField(ref _canAccessQwsLegal, value); }
    public bool IsSaving
    {
        get => _isSaving;
        set
        {
            // SetField's result stops repeat notifications. The two edit properties depend on
            // IsSaving, so they are raised with it.
            if (!SetField(ref _isSaving, value)) return;
            OnPropertyChanged(nameof(CanEdit));
            OnPropertyChanged(nameof(CanEditAdministrator));
        }
    }

    public bool CanEdit => !IsSaving && !Principal.IsArchived;
    /// <summary>
    /// A fixed administrator's administrator flag is never editable. ApplyChoice also ignores
    /// changes to it.
    /// </summary>
    public bool CanEditAdministrator => CanEdit && !IsFixedAdministrator;

    public UserPermissionSnapshot Capture()
    {
        return new UserPermissionSnapshot(
            IsDisabled,
            CanRead,
            CanWrite,
            IsAdministrator,
            CanCopy,
            CanAccessDrawio,
            CanAccessVpn,
            CanAccessQwsTreasury,
            CanAccessQwsLegal,
            Grant,
            DrawioGrant,
            VpnGrant,
            _qwsTreasury,
            _qwsLegal);
    }

    /// <summary>
    /// Values are written back through the setters, so only the properties that differ from the
    /// snapshot notify. Flags are taken as stored and are not recomputed from the restored grants.
    /// </summary>
    public void Restore(UserPermissionSnapshot snapshot)
    {
        IsDisabled = snapshot.IsDisabled;
        CanRead = snapshot.CanRead;
        CanWrite = snapshot.CanWrite;
        IsAdministrator = snapshot.IsAdministrator;
        CanCopy = snapshot.CanCopy;
        CanAccessDrawio = snapshot.CanAccessDrawio;
        CanAccessVpn = snapshot.CanAccessVpn;
        CanAccessQwsTreasury = snapshot.CanAccessQwsTreasury;
        CanAccessQwsLegal = snapshot.CanAccessQwsLegal;
        Grant = snapshot.Grant;
        DrawioGrant = snapshot.DrawioGrant;
        VpnGrant = snapshot.VpnGrant;
        _qwsTreasury = snapshot.QwsTreasury;
        _qwsLegal = snapshot.QwsLegal;
    }

    public void ApplyChoice(UserPermissionKind permission, bool value)
    {
        switch (permission)
        {
            // Banking access toggles read and write together and always clears disabled. Turning
            // it off also clears copy, which is otherwise left as it is.
            case UserPermissionKind.BankingAccess:
                IsDisabled = false;
                CanRead = value;
                CanWrite = value;
                if (!value) CanCopy = false;
                break;
            case UserPermissionKind.Drawio:
                CanAccessDrawio = value;
                break;
            case UserPermissionKind.Vpn:
                CanAccessVpn = value;
                break;
            case UserPermissionKind.Disabled:
                IsDisabled = value;
                // Re-enabling a row that has no banking permission at all turns read on, so the
                // row does not come back enabled with nothing granted.
                if (!value && !CanRead && !CanWrite && !IsAdministrator && !CanCopy) CanRead = true;
                break;
            case UserPermissionKind.Read:
                CanRead = value;
                break;
            case UserPermissionKind.Write:
                CanWrite = value;
                break;
            case UserPermissionKind.Administrator:
                if (!IsFixedAdministrator) IsAdministrator = value;
                break;
            case UserPermissionKind.Copy:
                CanCopy = value;
                break;
            case UserPermissionKind.QwsTreasury:
                CanAccessQwsTreasury = value;
                break;
            case UserPermissionKind.QwsLegal:
                CanAccessQwsLegal = value;
                break;
            default:
                // Only the kinds listed above are accepted; any other value throws before state
                // changes.
                throw new ArgumentOutOfRangeException(nameof(permission));
        }
    }

    /// <summary>
    /// The stored grant is replaced and all five banking flags are rebuilt from it. Module and QWS
    /// flags are left untouched.
    /// </summary>
    public void ApplyGrant(PermissionGrantDto grant)
    {
        Grant = grant;
        ApplyGrantCore(grant);
    }

    public void ApplyDrawioGrant(PermissionGrantDto grant)
    {
        // The grant must be the module-wide draw.io grant, with exact case-sensitive matches and
        // no ScopeId. A mismatch throws before either the grant or the flag changes.
        if (!string.Equals(grant.Module, "drawio", StringComparison.Ordinal)
            || !string.Equals(grant.ScopeType, "Module", StringComparison.Ordinal)
            || grant.ScopeId != null)
            throw new ArgumentException("The permission grant is not a draw.io module grant.", nameof(grant));
        DrawioGrant = grant;
        CanAccessDrawio = !grant.IsArchived && !grant.IsDeny && (grant.Crud & CrudRead) != 0;
    }

    public void ApplyVpnGrant(PermissionGrantDto grant)
    {
        // Same check as the draw.io grant, applied to the corporate-vpn module.
        if (!string.Equals(grant.Module, "corporate-vpn", StringComparison.Ordinal)
            || !string.Equals(grant.ScopeType, "Module", StringComparison.Ordinal)
            || grant.ScopeId != null)
            throw new ArgumentException("The permission grant is not a VPN module grant.", nameof(grant));
        VpnGrant = grant;
        CanAccessVpn = !grant.IsArchived && !grant.IsDeny && (grant.Crud & CrudRead) != 0;
    }

    /// <summary>
    /// Any entry other than the two known ids gives null rather than throwing.
    /// </summary>
    public QwsPermissionStateDto? GetQwsState(string entry) => entry switch
    {
        "treasury" => _qwsTreasury,
        "legal" => _qwsLegal,
        _ => null
    };

    /// <summary>
    /// The state object is routed by its case-sensitive Id. An unknown Id throws and leaves both
    /// stored states unchanged.
    /// </summary>
    public void ApplyQwsState(QwsPermissionStateDto state)
    {
        if (state.Id == "treasury")
        {
            _qwsTreasury = state;
            CanAccessQwsTreasury = state.Allowed;
            return;
        }
        if (state.Id == "legal")
        {
            _qwsLegal = state;
            CanAccessQwsLegal = state.Allowed;
            return;
        }
        throw new ArgumentOutOfRangeException(nameof(state));
    }

    private void ApplyGrantCore(PermissionGrantDto grant)
    {
        // IsDisabled must be set first because the lines below read it. A deny grant or an
        // archived principal turns off read, write, copy and granted administrator.
        IsDisabled = Principal.IsArchived || grant.IsDeny;
        CanRead = !IsDisabled && (grant.Crud & CrudRead) != 0;
        CanWrite = !IsDisabled && (grant.Crud & CrudWrite) == CrudWrite;
        // A fixed administrator stays administrator even when the row is disabled.
        IsAdministrator = IsFixedAdministrator || (!IsDisabled
                                                   && (grant.Extended & AdministratorFlags) == AdministratorFlags);
        CanCopy = !IsDisabled && (grant.Extended & CopyFlag) != 0;
    }
}

/// <summary>
/// Holds every flag, grant and QWS state of a row, so Restore can put back exactly what Capture
/// read.
/// </summary>
public sealed record UserPermissionSnapshot(
    bool IsDisabled,
    bool CanRead,
    bool CanWrite,
    bool IsAdministrator,
    bool CanCopy,
    bool CanAccessDrawio,
    bool CanAccessVpn,
    bool CanAccessQwsTreasury,
    bool CanAccessQwsLegal,
    PermissionGrantDto? Grant,
    PermissionGrantDto? DrawioGrant,
    PermissionGrantDto? VpnGrant,
    QwsPermissionStateDto? QwsTreasury,
    QwsPermissionStateDto? QwsLegal);

public sealed class SchemaCompanyChoiceViewModel : ObservableObject
{
    private bool _isSelected;

    public SchemaCompanyChoiceViewModel(Guid id, string name, bool isSelected)
    {
        // The field is set directly, so construction raises no change notification.
        _isSelected = isSelected;
        Id = id;
        Name = name;
    }

    public Guid Id { get; }
    public string Name { get; }
    public bool IsSelected { get => _isSelected; set => SetField(ref _isSelected, value); }
}

public sealed class BankColumnViewModel : ObservableObject
{
    private bool _isVisible;
    private bool _isExportSelected;
    private double _width;

    /// <summary>
    /// Columns start visible and not selected for export.
    /// </summary>
    public BankColumnViewModel(Guid id, string name, double width)
    {
        _isVisible = true;
        _width = VALLALIO.CyleRa.Client.Sync.ClientLayoutSettings.NormalizeWidth(width);
        Id = id;
        Name = name;
    }

    public Guid Id { get; }
    public string Name { get; }
    public bool IsVisible { get => _isVisible; set => SetField(ref _isVisible, value); }
    public bool IsExportSelected { get => _isExportSelected; set => SetField(ref _isExportSelected, value); }
    /// <summary>
    /// Width is normalized in both the constructor and the setter. SetField therefore compares and
    /// stores only the normalized value, so a value that normalizes to the current width raises no
    /// notification.
    /// </summary>
    public double Width { get => _width; set => SetField(ref _width, VALLALIO.CyleRa.Client.Sync.ClientLayoutSettings.NormalizeWidth(value)); }
}
