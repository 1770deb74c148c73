/*
 * Holds the main window's state for a banking access matrix and keeps a second, presented copy of
 * its blocks in step with the real one. Changes to Blocks are mirrored into PresentedBlocks one by
 * one or by a full resync. During a banking transition, PresentBankingBlocksAsync fills
 * PresentedBlocks itself, and a revision counter shared with the change handler restarts it when
 * Blocks changes mid-run. The constructor wires two HttpClients to the configured API root. The
 * authenticated client sends requests through an activity-reporting handler and then a
 * bearer-token handler. Permission flags raise notifications for the properties that depend on
 * them only when their own value changes.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using VALLALIO.CyleRa.Client.Api;
using VALLALIO.CyleRa.Client.Authentication;
using VALLALIO.CyleRa.Client.Configuration;
using VALLALIO.CyleRa.Client.Hubs;
using VALLALIO.CyleRa.Client.Security;
using VALLALIO.CyleRa.Client.Sync;
using VALLALIO.CyleRa.Client.Update;
using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Set by PresentBankingBlocksAsync; it selects which localized key
    /// BankingTransitionDescription returns.
    /// </summary>
    private bool _isPresentingBanking;
    /// <summary>
    /// Progress of the banking presentation. It starts at 75 and grows toward 99 as blocks are
    /// appended, then is set to 100 when done; Math.Max keeps it from moving backward.
    /// </summary>
    private int _bankingPresentationPercentage;
    /// <summary>
    /// Bumped on every Blocks change, even during a transition, so the presentation loop can tell
    /// that its snapshot is stale.
    /// </summary>
    private int _blocksRevision;
    /// <summary>
    /// 524288 bytes is 512 KiB.
    /// </summary>
    private const int MaximumMetadataImportBytes = 524288;
    private const int NeverClipboardClearSliderValue = 121;
    /// <summary>
    /// Single-bit CRUD flags combined into _drawioCrud and tested with bitwise AND. For example, a
    /// mask of 5 grants create and edit but not read.
    /// </summary>
    private const int CrudCreate = 1;
    private const int CrudRead = 2;
    private const int CrudEdit = 4;
    /// <summary>
    /// Distinct bit values for extended rights, meant to be OR-ed into one mask and tested with AND
    /// like the CRUD flags.
    /// </summary>
    private const int ExtendedViewHistory = 1;
    private const int ExtendedRestoreVersion = 2;
    private const int ExtendedExport = 4;
    private const int ExtendedManageSchema = 16;
    private const int ExtendedManagePermissions = 32;
    private const int ExtendedViewAudit = 64;
    private const int ExtendedCopy = 128;
    public string BankingTransitionDescription =>
        L(_isPresentingBanking ? "BankingTransitionRendering" : "BankingTransitionDescription");

    /// <summary>
    /// What the view shows of Blocks; it matches Blocks except while a banking transition is
    /// revealing blocks step by step.
    /// </summary>
    public ObservableCollection<AccessBlockViewModel> PresentedBlocks { get; } = [];

    /// <summary>
    /// Mirrors each Blocks change into PresentedBlocks: adds and moves are applied in place, and
    /// any other action triggers a full resync.
    /// </summary>
    private void OnPresentationBlocksChanged(
        object? sender,
        NotifyCollectionChangedEventArgs e)
    {
        // Incremented before the transition check, so changes made while the presentation loop
        // owns PresentedBlocks still force that loop to restart.
        _blocksRevision++;
        if (IsBankingTransitioning)
        {
            // While banking is transitioning, the presentation loop owns the
            // order in which blocks are revealed.
            return;
        }

        // Inserts at the same starting index as in Blocks, which relies on both lists already
        // being in step. For example, two blocks added at index 3 land at 3 and 4.
        if (e.Action == NotifyCollectionChangedAction.Add && e.NewItems is not null)
        {
            var index = e.NewStartingIndex;
            foreach (AccessBlockViewModel block in e.NewItems)
            {
                PresentedBlocks.Insert(index++, block);
            }

            return;
        }

        if (e.Action == NotifyCollectionChangedAction.Move)
        {
            // Mirrors a single-item move by the same old and new indexes.
            PresentedBlocks.Move(e.OldStartingIndex, e.NewStartingIndex);
            return;
        }

        // Remove, Replace and Reset have no incremental path here, so the whole list is rebuilt.
        SynchronizePresentedBlocks();
    }

    /// <summary>
    /// Rebuilds PresentedBlocks from Blocks in order. It returns early when both sequences are
    /// already equal under default equality, so an unneeded Clear does not reset the bound view.
    /// </summary>
    private void SynchronizePresentedBlocks()
    {
        if (PresentedBlocks.SequenceEqual(Blocks))
        {
            return;
        }

        PresentedBlocks.Clear();
        foreach (AccessBlockViewModel block in Blocks)
        {
            PresentedBlocks.Add(block);
        }
    }

    /// <summary>
    /// Re-raises the transition text and percentage properties after each step so bindings read the
    /// new values.
    /// </summary>
    private void NotifyBankingTransitionProgress()
    {
        OnPropertyChanged(nameof(BankingTransitionDescription));
        OnPropertyChanged(nameof(BankingTransitionPercentage));
        OnPropertyChanged(nameof(BankingTransitionPercentageText));
        OnPropertyChanged(nameof(IsBankingTransitionIndeterminate));
    }

    /// <summary>
    /// Reveals Blocks into PresentedBlocks one at a time, yielding to the dispatcher between steps
    /// so the UI can render each block and the progress. It does nothing unless the matrix is ready
    /// for interaction. With 4 blocks, progress goes 81, 87, 93, 99 and then 100. With no blocks,
    /// the loop body is skipped and progress jumps to 100.
    /// </summary>
    public async Task PresentBankingBlocksAsync()
    {
        if (!IsMatrixInteractionReady)
        {
            return;
        }

        _isPresentingBanking = true;
        _bankingPresentationPercentage = 75;
        NotifyBankingTransitionProgress();
        // A Background-priority yield lets the 75% state render before any block is added.
        await Dispatcher.Yield(DispatcherPriority.Background);

        // Append blocks one at a time from a snapshot; when the blocks change
        // meanwhile, the presentation restarts from a fresh snapshot.
        int revision;
        // Repeats until a whole pass completes with the revision unchanged, i.e. no Blocks change
        // happened during it.
        do
        {
            revision = _blocksRevision;
            var snapshot = Blocks.ToArray();
            // Each pass starts from empty so the new snapshot is shown in its own order.
            PresentedBlocks.Clear();
            for (var index = 0; index < snapshot.Length; index++)
            {
                // Disposal or shutdown cancels _shutdown, which throws OperationCanceledException
                // here and ends the presentation.
                _shutdown.Token.ThrowIfCancellationRequested();
                PresentedBlocks.Add(snapshot[index]);
                await Dispatcher.Yield(DispatcherPriority.Background);
                // Checked after the yield because Blocks handlers can run during it; breaking
                // leaves the outer loop to start again from a fresh snapshot.
                if (revision != _blocksRevision)
                {
                    break;
                }

                // Math.Max keeps the bar from dropping on restart. After reaching 99 on an old
                // snapshot, the first block of a 10-block snapshot gives 77, so 99 stays.
                _bankingPresentationPercentage = Math.Max(
                    _bankingPresentationPercentage,
                    75 + (int)(24d * (index + 1) / snapshot.Length));
                NotifyBankingTransitionProgress();
                await Dispatcher.Yield(DispatcherPriority.Background);
            }
        } while (revision != _blocksRevision);

        _bankingPresentationPercentage = 100;
        NotifyBankingTransitionProgress();
        await Dispatcher.Yield(DispatcherPriority.Background);
    }

    private readonly ClientConfiguration _configuration;
    private readonly EntraAuthenticationService _authenticationService;
    private readonly ClientLocalization _localization;
    private readonly ClientSecurityPreferenceService _securityPreferences;
    private readonly ClientLayoutPreferenceService _layoutPreferences;
    /// <summary>
    /// Unauthenticated client with a short 5-second timeout.
    /// </summary>
    private readonly HttpClient _healthClient;
    /// <summary>
    /// Authenticated client; it is also the transport passed to the API client.
    /// </summary>
    private readonly HttpClient _authenticatedApiClient;
    private readonly CyleRaApiClient _apiClient;
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Each gate is a 1-permit semaphore, allowing one delta, inline edit or matrix load at a time.
    /// </summary>
    private readonly SemaphoreSlim _deltaGate = new(1, 1);
    private readonly SemaphoreSlim _inlineEditGate = new(1, 1);
    private readonly SemaphoreSlim _matrixLoadGate = new(1, 1);
    private readonly ClipboardAutoClearService _clipboard;
    private readonly ManualUpdateService _manualUpdate;
    /// <summary>
    /// The sync cursor starts at 0.
    /// </summary>
    private readonly SyncCursorState _syncCursor = new(0);
    /// <summary>
    /// Keeps at most 100 notifications.
    /// </summary>
    private readonly NotificationCenterState _notificationCenter = new(retainedNotificationCount: 100);
    private readonly List<SchemaCompanyDto> _allSchemaCompanies = new();
    private readonly List<SchemaBankDto> _allSchemaBanks = new();
    private readonly List<SchemaFieldDefinitionDto> _allSchemaFields = new();
    private BankingMatrixMetadataResponse? _matrixMetadata;
    private MatrixViewResult? _matrixViewResult;
    private ChangeSyncClient? _changeSyncClient;
    private ChangeSyncState _changeSyncState = ChangeSyncState.Disconnected;
    private EntryEditSession? _editSession;
    private bool _suppressEditorTracking;
    private ConnectionState _connectionState = ConnectionState.Connecting;
    private static readonly System.Windows.Media.Brush ConnectedBrush = Freeze(new(System.Windows.Media.Colors.ForestGreen));
    private static readonly System.Windows.Media.Brush DisconnectedBrush = Freeze(new(System.Windows.Media.Colors.Firebrick));
    private static readonly System.Windows.Media.Brush ConnectingBrush = Freeze(new(System.Windows.Media.Colors.Goldenrod));
    private AccessBlockViewModel? _selectedBlock;
    private AccessTargetViewModel? _selectedTarget;
    private bool _isEditorOpen;
    private bool _monitorStarted;
    private bool _isProtectedStorageVerified;
    private bool _isAuthenticationRequired = true;
    private bool _isSigningIn;
    private bool _isEditorSaving;
    private bool _isMatrixLoading;
    private int _matrixLoadingPercentage;
    private bool _isMatrixInteractionReady;
    private bool _editInCellEnabled;
    private AccessCellViewModel? _inlineEditingCell;
    private bool _isInlineEditSaving;
    private MatrixFilterOption? _selectedCompanyFilter;
    private MatrixFilterOption? _selectedBankFilter;
    private MatrixSortOption? _selectedMatrixSort;
    private string? _pendingMetadataImportPath;
    private MetadataImportPreviewResponse? _pendingMetadataImportPreview;
    private Guid? _pendingMetadataImportOperationId;
    private MetadataImportPreviewResponse? _lastMetadataImportIssuePreview;
    private Guid? _pendingOperationId;
    private string _matrixSearchText = string.Empty;
    private string _matrixStatus = string.Empty;
    private string _editorStatus = string.Empty;
    private string _authenticationStatus = string.Empty;
    private string _currentUserName = string.Empty;
    private string _currentUserRole = "Microsoft Entra ID";
    private string _currentUserInitials = "?";
    private string _currentObjectId = string.Empty;
    private readonly HashSet<Guid> _qwsNativeSessions = [];
    private string _newUserEmail = string.Empty;
    private string _notificationsStatus = string.Empty;
    private string _settingsStatus = string.Empty;
    private string _updateStatus = string.Empty;
    private string _updateReleaseNotes = string.Empty;
    private string _historyStatus = string.Empty;
    private string _permissionsStatus = string.Empty;
    private string _schemaStatus = string.Empty;
    private string _auditStatus = string.Empty;
    private string _schemaEditName = string.Empty;
    private string _schemaCompanyNameRu = string.Empty;
    private string _schemaCompanyNameEn = string.Empty;
    private string _schemaBankNameRu = string.Empty;
    private string _schemaBankNameEn = string.Empty;
    private string _schemaFieldNameRu = string.Empty;
    private string _schemaFieldNameEn = string.Empty;
    private string _schemaFieldDataType = Sync.SchemaFieldDataType.Text;
    private string _schemaNamePromptEntityType = string.Empty;
    private string _schemaNamePromptValue = string.Empty;
    private long _permissionRevision;
    private PagedQwsUserPermissionsResponse? _qwsUserPermissions;
    private bool _canAccessBanking;
    private bool _canAccessDrawio;
    private bool _canAccessVpn;
    private bool _canManageDrawioPermissions;
    private int _drawioCrud;
    private bool _canAccessQwsTreasury;
    private bool _canAccessQwsLegal;
    private bool _canManagePermissions;
    private bool _isPermissionsRefreshing;
    private EntraDirectoryUserDto? _foundEntraUser;
    private bool _isEntraUserSearching;
    private bool _isEntraUserAdding;
    private bool _canManageSchema;
    private bool _canViewAudit;
    private bool _canExportAudit;
    private bool _canExportMatrix;
    private bool _canWriteMatrix;
    private bool _canCopyMatrix;
    private bool _isHistoryOpen;
    private bool _isHistoryLoading;
    private bool _isHistorySelectionMode;
    private bool _isExportSelectionMode;
    private bool _expandAllNext;
    private bool _isPermissionsOpen;
    private bool _isSchemaOpen;
    private bool _isSchemaLoading;
    private bool _showArchivedSchema;
    private bool _isAuditOpen;
    private bool _isAuditLoading;
    private bool _isAuditDetailOpen;
    private bool _isSettingsOpen;
    private bool _isModuleSettingsOpen;
    private ClientModuleSettingsSection _activeModuleSettings;
    private bool _isBankingTransitioning;
    private bool _isNotificationsOpen;
    private bool _isNotificationsLoading;
    private int _clipboardClearSeconds;
    private bool _isUpdateChecking;
    private int _activeServerRequests;
    private HistoryVersionDto? _selectedHistoryVersion;
    private HistoryRecordOption? _selectedHistoryRecordOption;
    private AuditEventViewModel? _selectedAuditEvent;
    private SchemaNamedRowViewModel? _selectedSchemaCompany;
    private SchemaNamedRowViewModel? _selectedSchemaBank;
    private SchemaFieldRowViewModel? _selectedSchemaField;
    private bool _schemaFieldIsRequired;
    private bool _schemaFieldIsSensitive;
    private bool _schemaFieldAllCompanies;
    private bool _currentUserIsAdministrator;
    private double _fieldColumnWidth;
    private double _frozenFieldOffset;
    private double _frozenHeaderOffset;
    private int _updateProgressPercentage;
    private bool _isSchemaNamePromptOpen;
    private SchemaManagementOption? _selectedVisibleSettingsBank;
    private SchemaManagementOption? _selectedVisibleSettingsCompany;
    private SchemaManagementOption? _selectedHiddenSettingsBank;
    private SchemaManagementOption? _selectedHiddenSettingsCompany;
    private bool _schemaRefreshPending;
    private long _schemaRefreshPendingCursor;
    private Task? _authorizedModuleLoadTask;
    private int _historyRequest;
    private bool _isHistoryRecordPickerVisible;
    private readonly Dictionary<Guid, HistoryRecordOption> _historyVersionRecords = [];

    public ObservableCollection<BankColumnViewModel> Banks { get; } = [];
    public ObservableCollection<AccessBlockViewModel> Blocks { get; } = [];
    public ObservableCollection<MatrixFilterOption> CompanyFilterOptions { get; } = [];
    public ObservableCollection<MatrixFilterOption> BankFilterOptions { get; } = [];
    public ObservableCollection<MatrixSortOption> MatrixSortOptions { get; } = [];
    public ObservableCollection<HistoryVersionDto> HistoryVersions { get; } = [];
    public ObservableCollection<HistoryDiffFieldDto> HistoryDiffFields { get; } = [];
    public ObservableCollection<HistoryRecordOption> HistoryRecordOptions { get; } = [];
    public ObservableCollection<PrincipalDto> Principals { get; } = [];
    public ObservableCollection<PermissionGrantDto> PermissionGrants { get; } = [];
    public ObservableCollection<PermissionGroupDto> PermissionGroups { get; } = [];
    public ObservableCollection<PermissionGrantRowViewModel> PermissionGrantRows { get; } = [];
    public ObservableCollection<UserPermissionRowViewModel> UserPermissionRows { get; } = [];
    public ObservableCollection<SchemaNamedRowViewModel> SchemaCompanies { get; } = [];
    public ObservableCollection<SchemaNamedRowViewModel> SchemaBanks { get; } = [];
    public ObservableCollection<SchemaFieldRowViewModel> SchemaFields { get; } = [];
    public ObservableCollection<SchemaCompanyChoiceViewModel> SchemaFieldCompanyChoices { get; } = [];
    public IReadOnlyList<string> SchemaFieldDataTypes { get; } = [
        Sync.SchemaFieldDataType.Text,
        Sync.SchemaFieldDataType.Url,
        Sync.SchemaFieldDataType.Email,
        Sync.SchemaFieldDataType.Phone,
        Sync.SchemaFieldDataType.Identifier,
        Sync.SchemaFieldDataType.Choice,
        Sync.SchemaFieldDataType.Secret];
    public ObservableCollection<AuditEventViewModel> AuditEvents { get; } = [];
    public ObservableCollection<ClientNotificationViewModel> Notifications { get; } = [];
    public ObservableCollection<SchemaManagementOption> VisibleSettingsBanks { get; } = [];
    public ObservableCollection<SchemaManagementOption> VisibleSettingsCompanies { get; } = [];
    public ObservableCollection<SchemaManagementOption> HiddenSettingsBanks { get; } = [];
    public ObservableCollection<SchemaManagementOption> HiddenSettingsCompanies { get; } = [];
    /// <summary>
    /// Starts with no permits and allows at most one. A Release while a permit is already pending
    /// throws SemaphoreFullException.
    /// </summary>
    private readonly SemaphoreSlim _connectionWake = new(0, 1);
    private readonly List<ClientNotification> _localNotifications = [];
    private BankingOrderPreferences _bankingOrder = BankingOrderPreferences.Default;
    private string _drawioCatalogStatus = string.Empty;
    private string _drawioRealtimeStatus = string.Empty;
    private readonly List<DrawioDiagramSummaryDto> _allDrawioDiagrams = [];
    private string? _bankingOrderPath;
    public ObservableCollection<DrawioDiagramRowViewModel> DrawioDiagrams { get; } = [];
    public ObservableCollection<DrawioParticipantRowViewModel> DrawioPresenceParticipants { get; } = [];
    private DrawioDiagramRowViewModel? _selectedDrawioDiagram;
    private readonly SemaphoreSlim _drawioInboxGate = new(1, 1);
    private IReadOnlyList<DrawioInboxItemDto> _drawioInbox = [];
    private bool _isDrawioCatalogLoading;
    private bool _showArchivedDrawio;
    private int _drawioScopeIndex;
    private IReadOnlyList<DrawioScopeOption> _drawioScopes;
    private UpdateNotificationState? _updateNotification;
    private bool _automaticUpdateChecking;
    public NotificationSettingsViewModel NotificationSettings { get; } = new();

    /// <summary>
    /// Subscribes to Blocks before anything else so every later change to Blocks reaches
    /// PresentedBlocks.
    /// </summary>
    public MainWindowViewModel(
        ClientConfiguration configuration,
        EntraAuthenticationService authenticationService,
        ClientLocalization localization,
        ClientSecurityPreferenceService securityPreferences,
        ClientLayoutPreferenceService layoutPreferences)
    {
        Blocks.CollectionChanged += OnPresentationBlocksChanged;
        _configuration = configuration;
        _authenticationService = authenticationService;
        _localization = localization;
        _securityPreferences = securityPreferences;
        _layoutPreferences = layoutPreferences;
        _localization.LanguageChanged += OnLanguageChanged;
        // UriKind.Absolute makes a relative or malformed BaseUrl throw UriFormatException, so
        // construction fails early.
        var apiRoot = new Uri(configuration.Api.BaseUrl, UriKind.Absolute);
        _healthClient = new HttpClient
        {
            BaseAddress = apiRoot,
            Timeout = TimeSpan.FromSeconds(5)
        };
        var bearerHandler = new EntraBearerTokenHandler(
            authenticationService,
            new HttpClientHandler());
        // Outermost handler: it sees each request before the bearer handler attaches a token, and
        // reports activity through OnServerRequestActivityChanged.
        var requestActivityHandler = new ServerRequestActivityHandler(
            OnServerRequestActivityChanged,
            bearerHandler);
        _authenticatedApiClient = new HttpClient(requestActivityHandler)
        {
            BaseAddress = apiRoot,
            Timeout = TimeSpan.FromSeconds(15)
        };
        _apiClient = new CyleRaApiClient(_authenticatedApiClient);
        // Requires a running WPF Application; Application.Current must not be null.
        var dispatcher = Application.Current.Dispatcher;
        _clipboard = new ClipboardAutoClearService(
            dispatcher,
            ClipboardClearDelay(securityPreferences.Settings));
        // Resolved first because both the update service and the reminder need the version and
        // build number.
        var updateIdentity = ResolveApplicationUpdateIdentity(configuration.Update.CurrentBuild);
        _manualUpdate = new ManualUpdateService(
            configuration.Update,
            updateIdentity.Version,
            updateIdentity.Build);
        LoadUpdateReminder(updateIdentity.Version, updateIdentity.Build);
        // The slider position is derived from the saved security settings, like the clipboard
        // delay above.
        _clipboardClearSeconds = ClipboardClearSliderValue(
            securityPreferences.Settings);
        _fieldColumnWidth = layoutPreferences.Settings.FieldColumnWidth;
        _editInCellEnabled = layoutPreferences.Settings.EditInCellEnabled;
        RebuildMatrixSortOptions(MatrixCompanySort.NameAscending);
        _authenticationStatus = L("AuthChecking");
        _matrixStatus = L("MatrixSignIn");
        _currentUserName = L("SignedOutUser");
    }
    private static (Version Version, int Build) ResolveApplicationUpdateIdentity(
        int configuredBuild)
    {
        if (Version.TryParse(
                FileVersionInfo.GetVersionInfo(Environment.ProcessPath ?? string.Empty)
                    .FileVersion,
                out var processVersion) &&
            processVersion.Build >= 0 && processVersion.Revision > 0)
        {
            return (new Version(processVersion.Major, processVersion.Minor, processVersion.Build), processVersion.Revision);
        }

        // Version.Build is -1 when the assembly version has only two parts. Math.Max clamps that
        // to 0, so version 1.2 becomes 1.2.0.
        var assemblyVersion = typeof(MainWindowViewModel).Assembly.GetName().Version
            ?? new Version(1, 0, 0);
        return (new Version(assemblyVersion.Major, assemblyVersion.Minor, Math.Max(0, assemblyVersion.Build)), configuredBuild);
    }

    /// <summary>
    /// Returns an empty string when the change set has no known record.
    /// </summary>
    public string GetHistoryRecordName(System.Guid changeSetId) => _historyVersionRecords.GetValueOrDefault(changeSetId)?.DisplayName ?? string.Empty;
    public string ApplicationVersion =>
        FileVersionInfo.GetVersionInfo(Environment.ProcessPath ?? string.Empty).FileVersion ?? "1.0.0.0";
    public string WindowTitle => $"VALLALIO CyleRa — {ApplicationVersion}";
    public double FieldColumnWidth
    {
        get => _fieldColumnWidth;
        private set
        {
            // Normalized before storing, so bindings and the change notification only ever see the
            // normalized width.
            value = ClientLayoutSettings.NormalizeWidth(value);
            SetField(ref _fieldColumnWidth, value);
        }
    }

    public double FrozenFieldOffset
    {
        get => _frozenFieldOffset;
        // Negative offsets are clamped to 0.
        set => SetField(ref _frozenFieldOffset, Math.Max(0, value));
    }

    public double FrozenHeaderOffset
    {
        get => _frozenHeaderOffset;
        set => SetField(ref _frozenHeaderOffset, Math.Max(0, value));
    }

    /// <summary>
    /// Width of the field column plus all visible bank columns, minus 28, but never less than the
    /// field column. For example, a field width of 200 with two visible banks of 150 each gives
    /// 472; with no visible banks, 172 is raised to 200.
    /// </summary>
    public double CompanyHeaderWidth => Math.Max(
        FieldColumnWidth + Banks.Where(item => item.IsVisible).Sum(item => item.Width) - 28,
        FieldColumnWidth);
    public AccessBlockViewModel? SelectedBlock
    {
        get => _selectedBlock;
        private set => SetField(ref _selectedBlock, value);
    }
    public string SelectedBankName => _selectedTarget?.BankName ?? string.Empty;
    public string EditorSubtitle => L("EditorSubtitleFormat", SelectedBankName);
    /// <summary>
    /// English maps to 1, and any other language maps to 0.
    /// </summary>
    public int CurrentLanguageIndex =>
        _localization.Language == ClientLanguage.English ? 1 : 0;
    public bool IsEditorOpen
    {
        get => _isEditorOpen;
        private set => SetField(ref _isEditorOpen, value);
    }

    public bool CanManagePermissions
    {
        get => _canManagePermissions;
        private set
        {
            // Dependent permission properties are re-raised only when the value actually changes.
            if (!SetField(ref _canManagePermissions, value)) return;
            OnPropertyChanged(nameof(CanRefreshPermissions));
            OnPropertyChanged(nameof(CanSearchEntraUser));
            OnPropertyChanged(nameof(CanAddEntraUser));
            OnPropertyChanged(nameof(CanManageSelectedDrawioSharing));
        }
    }
    public bool IsPermissionsRefreshing
    {
        get => _isPermissionsRefreshing;
        private set
        {
            if (!SetField(ref _isPermissionsRefreshing, value)) return;
            OnPropertyChanged(nameof(CanRefreshPermissions));
        }
    }
    public bool CanRefreshPermissions => CanManagePermissions && !IsPermissionsRefreshing;

    public string NewUserEmail
    {
        get => _newUserEmail;
        set
        {
            // Editing the address clears the previous lookup, so a user found for an old address
            // cannot be added.
            if (!SetField(ref _newUserEmail, value)) return;
            FoundEntraUser = null;
            OnPropertyChanged(nameof(CanSearchEntraUser));
        }
    }

    public EntraDirectoryUserDto? FoundEntraUser
    {
        get => _foundEntraUser;
        private set
        {
            if (!SetField(ref _foundEntraUser, value)) return;
            OnPropertyChanged(nameof(HasFoundEntraUser));
            OnPropertyChanged(nameof(CanAddEntraUser));
        }
    }

    public bool HasFoundEntraUser => FoundEntraUser is not null;

    public bool IsEntraUserSearching
    {
        get => _isEntraUserSearching;
        private set
        {
            if (!SetField(ref _isEntraUserSearching, value)) return;
            OnPropertyChanged(nameof(CanSearchEntraUser));
            OnPropertyChanged(nameof(CanAddEntraUser));
        }
    }

    public bool IsEntraUserAdding
    {
        get => _isEntraUserAdding;
        private set
        {
            if (!SetField(ref _isEntraUserAdding, value)) return;
            OnPropertyChanged(nameof(CanSearchEntraUser));
            OnPropertyChanged(nameof(CanAddEntraUser));
        }
    }

    /// <summary>
    /// The trimmed text must contain '@' and the raw text must have no whitespace at all. So " a@b"
    /// and "a@b " are both rejected, even though trimming would make them valid.
    /// </summary>
    public bool CanSearchEntraUser =>
        CanManagePermissions && !IsEntraUserSearching && !IsEntraUserAdding &&
        NewUserEmail.Trim().Contains('@', StringComparison.Ordinal) &&
        !NewUserEmail.Any(char.IsWhiteSpace);
    public bool CanAddEntraUser =>
        CanManagePermissions && FoundEntraUser is not null &&
        !IsEntraUserSearching && !IsEntraUserAdding;
    public bool CanAccessBanking
    {
        get => _canAccessBanking;
        private set
        {
            if (!SetField(ref _canAccessBanking, value)) return;
            // Losing banking access closes the banking access settings panel if it is the one
            // open.
            if (!value && ActiveModuleSettings is ClientModuleSettingsSection.BankingAccess)
            {
                CloseModuleSettings();
            }
        }
    }
    public bool CanAccessDrawio
    {
        get => _canAccessDrawio;
        private set
        {
            if (!SetField(ref _canAccessDrawio, value)) return;
            OnPropertyChanged(nameof(CanOpenNotifications));
            // Gaining access only refreshes notification availability. Losing it also drops the
            // Draw.io management flag, the CRUD mask and the inbox.
            if (value) return;
            CanManageDrawioPermissions = false;
            SetDrawioCrud(0);
            _drawioInbox = [];
            NotifyDrawioInboxChanged();
        }
    }
    public bool CanAccessVpn { get => _canAccessVpn; private set => SetField(ref _canAccessVpn, value); }
    /// <summary>
    /// Changing this flag also refreshes whether sharing of the selected diagram can be managed.
    /// </summary>
    public bool CanManageDrawioPermissions { get => _canManageDrawioPermissions; private set { if (SetField(ref _canManageDrawioPermissions, value)) OnPropertyChanged(nameof(CanManageSelectedDrawioSharing)); } }
    /// <summary>
    /// Both rights require module access plus the matching CRUD bit; for example, a mask of 4
    /// allows editing but not creating.
    /// </summary>
    public bool CanCreateDrawio => CanAccessDrawio && (_drawioCrud & CrudCreate) != 0;
    public bool CanEditDrawioModule => CanAccessDrawio && (_drawioCrud & CrudEdit) != 0;
}
