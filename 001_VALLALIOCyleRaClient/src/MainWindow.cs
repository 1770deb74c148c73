/*
 * Runs the Draw.io module of the main window. It switches between the diagram catalogue and an
 * embedded WebView2 editor, and it creates, imports, exports and analyses diagrams through the
 * view model. It talks to the editor page through script calls and posted messages. Each handler
 * that leaves the editor first calls CloseDrawioEditorForNavigationAsync and stops if that returns
 * false. Exports of the open diagram are serialized by _drawioExportGate: ExportOpenDrawioAsync
 * stores one PendingDrawioExport, posts an export request, and waits until TryCompleteDrawioExport
 * resolves it from an incoming editor message or 60 seconds pass. Failures go to
 * HandleDrawioOperationError with a localization key.
 */
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Threading;
using System.Xml;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using VALLALIO.CyleRa.Client.Diagnostics;
using VALLALIO.CyleRa.Client.Sync;
using VALLALIO.CyleRa.Client.ViewModels;
using VALLALIO.CyleRa.Client.Vpn;
using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client;

public partial class MainWindow : Window
{
    /// <summary>
    /// Host name the editor pages are served under. The bootstrap script below compares
    /// location.hostname against the same literal, so both must change together.
    /// </summary>
    private const string DrawioVirtualHost = "drawio.cylera.local";
    /// <summary>
    /// Each of these three semaphores admits one holder at a time. The export gate keeps at most
    /// one export request in flight, and TryCompleteDrawioExport relies on that when it matches
    /// responses against the single _pendingDrawioExport.
    /// </summary>
    private readonly SemaphoreSlim _drawioSaveGate = new(1, 1);
    private readonly SemaphoreSlim _drawioExportGate = new(1, 1);
    private readonly SemaphoreSlim _drawioOperationGate = new(1, 1);
    private CancellationTokenSource? _drawioAutosaveCancellation;
    /// <summary>
    /// Set only while ExportOpenDrawioAsync holds _drawioExportGate, and cleared in its finally
    /// block. While it is null, export messages from the editor are not matched.
    /// </summary>
    private PendingDrawioExport? _pendingDrawioExport;
    private const int DrawioHostOperationReadyAttempts = 180;
    private DrawioDiagramDto? _openDrawioDiagram;
    private bool _drawioDirty;
    private bool _drawioConflictDialogOpen;
    private bool _drawioWindowClosePending;
    private bool _drawioWindowCloseApproved;
    /// <summary>
    /// Ticks every 15 seconds once started; StartDrawioAccessValidation is called each time the
    /// catalogue is shown.
    /// </summary>
    private readonly DispatcherTimer _drawioAccessValidationTimer = new() { Interval = TimeSpan.FromSeconds(15) };
    private bool _drawioAccessValidationTimerInitialized;
    private bool _drawioAccessValidationRunning;
    private DrawioSharingDialog? _drawioSharingDialog;
    private IReadOnlyList<DrawioCorporatePaletteOption> _drawioCorporatePalettes = Array.Empty<DrawioCorporatePaletteOption>();
    private readonly DrawioRealtimeClient _drawioRealtimeClient;
    private DrawioRealtimeSessionResponse? _drawioRealtimeSession;
    private Guid? _drawioRealtimePendingSessionId;
    private Guid? _drawioRealtimeOpenOperationId;
    private Guid? _drawioRealtimeHeartbeatOperationId;
    private long _drawioPresenceRevision;
    private bool _drawioPresenceRefreshRunning;
    private readonly Queue<PendingDrawioOperation> _drawioPendingOperations = new();
    private long _drawioOperationRevision;
    private long _drawioClientOperationSequence;
    private bool _drawioOperationSyncStarted;
    private bool _drawioOperationFlushRunning;
    private bool _drawioOperationRetryScheduled;
    private long _drawioCatchUpTargetRevision;
    private bool _drawioCatchUpRunning;
    private bool _drawioInboxPolling;
    private readonly HashSet<Guid> _drawioWindowsItems = new();
    private HashSet<(Guid Id, string DiagramName, DrawioDiagramRole Role)> _drawioInboxCatalogue = new();
    private bool _drawioNotificationOpening;
    private int _resumeUiPending;
    private readonly SemaphoreSlim _networkRecoveryGate = new(1, 1);
    private readonly ApplicationNotificationService _applicationNotifications = new(new Notifications.WindowsToastNotificationSink());
    /// <summary>
    /// Ticks every 30 seconds.
    /// </summary>
    private readonly DispatcherTimer _notificationTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    private bool _notificationPolling;
    private bool _notificationActivationOpening;
    private string? _notificationAccount;
    private PerformanceHistoryRecorder? _performanceHistory;
    private readonly CancellationTokenSource _reportShutdown = new();
    /// <summary>
    /// Ticks once per second.
    /// </summary>
    private readonly DispatcherTimer _reportTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private bool _problemReportInProgress;
    private bool _problemUploadInProgress;
    private int _reportTick;
    private readonly SemaphoreSlim _vpnGate = new(1, 1);
    private readonly CancellationTokenSource _vpnShutdown = new();
    private readonly DispatcherTimer _vpnStatusTimer = new();
    private DateTimeOffset _nextVpnLeaseRenewalAttempt;
    private DateTimeOffset _vpnServiceLeaseValidUntil;
    private readonly VpnActivityTracker _vpnActivity = new();
    private readonly VpnUiLogBuffer _vpnUiLog = new();
    private readonly VpnProfilePreferenceService _vpnProfilePreferences = new();
    private HttpClient? _vpnBrokerHttpClient;
    private HttpClient? _vpnControlPlaneHttpClient;
    private HttpClient? _vpnProfileHttpClient;
    private HttpClient? _usbCollectorHttpClient;
    private VpnEnrollmentCoordinator? _vpnEnrollment;
    private VpnPolicyCoordinator? _vpnPolicy;
    private IVpnServiceClient? _vpnService;
    private VpnTunnelCoordinator? _vpnTunnel;
    private VpnDiagnosticsCoordinator? _vpnDiagnostics;
    private UsbCollectorRegistrationCoordinator? _usbCollectorRegistration;
    private VpnPolicySnapshot? _vpnSnapshot;
    private VpnPolicyState _vpnPolicyState;
    private Guid? _selectedVpnProfileId;
    private bool _vpnEnabled;
    private bool _vpnBusy;
    private bool _vpnProfileSelectionUpdateInProgress;
    private bool _vpnProfileSwitchInProgress;
    private bool _vpnDiagnosticAttemptInProgress;
    private bool _vpnContentsValidated;
    private int _vpnStatusPollInProgress;
    private VpnTunnelState? _lastLoggedVpnTunnelState;
    private VpnTunnelState? _lastNotificationVpnTunnelState;
    private bool? _taskbarVpnConnected;
    private DateTimeOffset? _vpnProgressStartedAt;
    private string? _vpnProgressMessage;
    private int _usbCollectorRegistrationInProgress;
    private bool _usbCollectorRegistrationFailureLogged;
    private readonly VpnRecoveryLog _vpnRecoveryLog = new();
    private bool _vpnRepairInProgress;
    /// <summary>
    /// Windows WM_MOUSEHWHEEL message number (0x020E), sent for horizontal wheel or tilt input.
    /// </summary>
    private const int WmMouseHorizontalWheel = 526;

    /// <summary>
    /// Minimal diagram file with one page whose graph model holds only the two base cells, 0 and
    /// its child 1, that a draw.io page starts from. It is used for new diagrams and as the initial
    /// _drawioXml.
    /// </summary>
    private const string EmptyDrawioDocument =
        "<mxfile host=\"CyleRa\" version=\"31.1.5\"><diagram id=\"cylera-page-1\" name=\"Page-1\"><mxGraphModel dx=\"1422\" dy=\"794\" grid=\"1\" gridSize=\"10\" guides=\"1\" tooltips=\"1\" connect=\"1\" arrows=\"1\" fold=\"1\" page=\"1\" pageScale=\"1\" pageWidth=\"827\" pageHeight=\"1169\" math=\"0\" shadow=\"0\"><root><mxCell id=\"0\"/><mxCell id=\"1\" parent=\"0\"/></root></mxGraphModel></diagram></mxfile>";

    /// <summary>
    /// Injected into editor pages and acts only on the core index page of the Draw.io host. It
    /// delays every window load listener by 50 ms and polls every 10 ms, up to 1000 tries, for
    /// App.main. It wraps App.main once, using the cyleraWrapped flag to avoid wrapping twice. The
    /// wrapper exposes the UI as window.editorUi and adds a configuration action if one is missing.
    /// It merges images from local library files into the scratchpad and saves it. It posts library
    /// and scratchpad counts to the parent on library loads and at 0, 250 and 1000 ms.
    /// </summary>
    private const string DrawioEditorBootstrapScript =
        "(() => {\n" +
        "  'use strict';\n" +
        "  if (location.hostname !== 'drawio.cylera.local' ||\n" +
        "      !location.pathname.endsWith('/core/index.html')) return;\n" +
        "  const nativeAddEventListener = window.addEventListener;\n" +
        "  window.addEventListener = function(type, listener, options) {\n" +
        "    if (type === 'load' && typeof listener === 'function') {\n" +
        "      return nativeAddEventListener.call(this, type, function(event) {\n" +
        "        setTimeout(() => listener.call(this, event), 50);\n" +
        "      }, options);\n" +
        "    }\n" +
        "    return nativeAddEventListener.call(this, type, listener, options);\n" +
        "  };\n" +
        "  let attempts = 0;\n" +
        "  const timer = setInterval(() => {\n" +
        "    attempts++;\n" +
        "    if (!window.App || typeof window.App.main !== 'function') {\n" +
        "      if (attempts >= 1000) clearInterval(timer);\n" +
        "      return;\n" +
        "    }\n" +
        "    if (window.App.main.cyleraWrapped) {\n" +
        "      clearInterval(timer);\n" +
        "      return;\n" +
        "    }\n" +
        "    const originalMain = window.App.main;\n" +
        "    const wrappedMain = function(callback, createUi) {\n" +
        "      return originalMain.call(this, function(ui) {\n" +
        "        window.editorUi = ui;\n" +
        "        const reportLibraryState = () => {\n" +
        "          let scratchpadEntries = 0;\n" +
        "          try {\n" +
        "            if (ui.scratchpad && typeof ui.scratchpad.getData === 'function') {\n" +
        "              const document = new DOMParser().parseFromString(\n" +
        "                ui.scratchpad.getData(), 'text/xml');\n" +
        "              const entries = JSON.parse(document.documentElement.textContent || '[]');\n" +
        "              scratchpadEntries = Array.isArray(entries) ? entries.length : 0;\n" +
        "            }\n" +
        "          } catch (_) {\n" +
        "            scratchpadEntries = 0;\n" +
        "          }\n" +
        "          const libraries = Array.isArray(ui.openLibraries) ? ui.openLibraries : [];\n" +
        "          const libraryEntries = libraries.reduce((total, library) =>\n" +
        "            total + (Array.isArray(library.images) ? library.images.length : 0), 0);\n" +
        "          window.parent.postMessage(JSON.stringify({\n" +
        "            event: 'cylera-library-state',\n" +
        "            openLibraries: libraries.length,\n" +
        "            libraryEntries,\n" +
        "            scratchpadEntries\n" +
        "          }), location.origin);\n" +
        "        };\n" +
        "        if (!ui.actions.get('configuration')) {\n" +
        "          ui.actions.addAction('configuration...', function() {\n" +
        "            ui.showConfigurationEditorDialog(\n" +
        "              mxResources.get('configuration') + ':',\n" +
        "              Editor.configurationKey,\n" +
        "              [],\n" +
        "              null);\n" +
        "          });\n" +
        "        }\n" +
        "        const pendingImportedImages = [];\n" +
        "        const persistImportedImages = () => {\n" +
        "          if (!ui.scratchpad || pendingImportedImages.length === 0) return;\n" +
        "          let existing = [];\n" +
        "          try {\n" +
        "            const document = new DOMParser().parseFromString(\n" +
        "              ui.scratchpad.getData(), 'text/xml');\n" +
        "            const parsed = JSON.parse(document.documentElement.textContent || '[]');\n" +
        "            if (Array.isArray(parsed)) existing = parsed;\n" +
        "          } catch (_) {\n" +
        "            existing = [];\n" +
        "          }\n" +
        "          const combined = existing.concat(pendingImportedImages.splice(0));\n" +
        "          ui.saveLibrary('.scratchpad', combined, ui.scratchpad,\n" +
        "            App.MODE_BROWSER, true, false, reportLibraryState);\n" +
        "        };\n" +
        "        const originalLibraryLoaded = ui.libraryLoaded;\n" +
        "        ui.libraryLoaded = function(file, images) {\n" +
        "          const result = originalLibraryLoaded.apply(this, arguments);\n" +
        "          if (file && window.LocalLibrary && file.constructor === window.LocalLibrary &&\n" +
        "              Array.isArray(images)) {\n" +
        "            pendingImportedImages.push(...images);\n" +
        "          }\n" +
        "          persistImportedImages();\n" +
        "          reportLibraryState();\n" +
        "          return result;\n" +
        "        };\n" +
        "        ui.editor.addListener('libraryLoaded', reportLibraryState);\n" +
        "        setTimeout(reportLibraryState, 0);\n" +
        "        setTimeout(reportLibraryState, 250);\n" +
        "        setTimeout(reportLibraryState, 1000);\n" +
        "        if (typeof callback === 'function') callback(ui);\n" +
        "      }, createUi);\n" +
        "    };\n" +
        "    wrappedMain.cyleraWrapped = true;\n" +
        "    window.App.main = wrappedMain;\n" +
        "    clearInterval(timer);\n" +
        "  }, 10);\n" +
        "})();";

    private readonly System.Windows.Media.ImageSource _defaultWindowIcon = null;
    private readonly System.Windows.Media.ImageSource _connectedVpnWindowIcon = null;
    private readonly System.Windows.Media.ImageSource _connectedVpnTaskbarOverlay = null;
    private readonly VALLALIO.CyleRa.Client.ViewModels.MainWindowViewModel _viewModel = null;
    private readonly string _drawioProfilePartition = null;
    private System.Windows.Interop.HwndSource _windowSource = null;
    private VALLALIO.CyleRa.Client.ViewModels.SchemaFieldRowViewModel _draggedSchemaField = null;
    private VALLALIO.CyleRa.Client.ViewModels.SchemaNamedRowViewModel _draggedSchemaNamedRow = null;
    private VALLALIO.CyleRa.Client.ViewModels.BankColumnViewModel _draggedBankColumn = null;
    private readonly System.Collections.Generic.Dictionary<VALLALIO.CyleRa.Client.ViewModels.AccessCellViewModel, System.Threading.CancellationTokenSource> _pendingCellClicks = new();
    private readonly VALLALIO.CyleRa.Client.Sync.QwsProfileSessions _qwsSessions = new();
    private readonly System.Threading.SemaphoreSlim _qwsOperationGate = new(1, 1);
    private readonly System.Collections.Generic.Dictionary<Microsoft.Web.WebView2.Core.CoreWebView2, PendingQwsNavigation> _qwsPendingNavigations = new();
    private readonly System.Collections.Generic.Dictionary<Microsoft.Web.WebView2.Core.CoreWebView2, string> _qwsEntriesByCore = new();
    private System.Windows.Controls.ContextMenu _matrixPreparationMenu = null;
    private System.Windows.Controls.MenuItem _matrixPreparationMenuItem = null;
    private VALLALIO.CyleRa.Client.ViewModels.AccessCellViewModel _matrixPreparationCell = null;
    private System.Nullable<double> _matrixHeaderContentTop = null;
    private bool _isClosingQws = false;
    /// <summary>
    /// Starts as the empty document, so a value exists before any diagram is loaded.
    /// </summary>
    private string _drawioXml = EmptyDrawioDocument;
    private bool _isWindowClosed = false;
    private bool _startupServicesInitialized = false;
    private readonly System.Windows.Threading.DispatcherTimer _updateCheckTimer = new() { Interval = TimeSpan.FromHours(6) };
    private System.Windows.Point _matrixDragStart;
    private VALLALIO.CyleRa.Client.ViewModels.AccessBlockViewModel _draggedCompanyBlock = null;

    /// <summary>
    /// Win32 call that returns the system double-click interval in milliseconds.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetDoubleClickTime")]
    private static extern uint GetDoubleClickTime();

    /// <summary>
    /// Returns to the catalogue. If CloseDrawioEditorForNavigationAsync returns false, the editor
    /// stays visible and nothing else runs. Otherwise it swaps the panels, starts the periodic
    /// access check and reloads the list. A load failure goes to HandleDrawioOperationError with
    /// the key DrawioCatalogLoadFailed instead of propagating.
    /// </summary>
    private async Task ShowDrawioCatalogAsync()
    {
        if (!await CloseDrawioEditorForNavigationAsync())
        {
            return;
        }

        DrawioCatalogPanel.Visibility = Visibility.Visible;
        DrawioEditorPanel.Visibility = Visibility.Collapsed;
        StartDrawioAccessValidation();
        try
        {
            await _viewModel.LoadDrawioCatalogAsync();
        }
        catch (Exception exception)
        {
            HandleDrawioOperationError(exception, "DrawioCatalogLoadFailed", true);
        }
    }

    /// <summary>
    /// Async void because it is a WPF event handler; exceptions from OpenDrawioAsync are not caught
    /// here.
    /// </summary>
    private async void OnOpenDrawioCatalog(object sender, RoutedEventArgs e)
    {
        await OpenDrawioAsync();
    }

    private async void OnRefreshDrawioCatalog(object sender, RoutedEventArgs e)
    {
        await ReloadDrawioCatalogAsync();
    }

    private async void OnDrawioArchiveFilterChanged(object sender, RoutedEventArgs e)
    {
        // The filter control can raise this before the window is loaded, before DataContext is
        // set, or while the module is hidden. Each of those cases returns without a reload.
        if (!IsLoaded || DataContext is null || DrawioModuleHost.Visibility != Visibility.Visible)
        {
            return;
        }

        await ReloadDrawioCatalogAsync();
    }

    /// <summary>
    /// Same catalogue load and error handling as ShowDrawioCatalogAsync, but without closing the
    /// editor or switching panels.
    /// </summary>
    private async Task ReloadDrawioCatalogAsync()
    {
        try
        {
            await _viewModel.LoadDrawioCatalogAsync();
        }
        catch (Exception exception)
        {
            HandleDrawioOperationError(exception, "DrawioCatalogLoadFailed", true);
        }
    }

    /// <summary>
    /// Checks the create permission, closes any open editor, then asks for a name; a null name
    /// means the prompt was cancelled. The diagram is created from EmptyDrawioDocument with kind
    /// New, and the editor opens the DTO returned by the view model.
    /// </summary>
    private async void OnCreateDrawioDiagram(object sender, RoutedEventArgs e)
    {
        if (!_viewModel.CanCreateDrawio)
        {
            return;
        }

        if (!await CloseDrawioEditorForNavigationAsync())
        {
            return;
        }

        var name = PromptForDrawioName("DrawioCreateTitle", string.Empty);
        if (name is null)
        {
            return;
        }

        try
        {
            var diagram = await _viewModel.CreateDrawioDiagramAsync(name, EmptyDrawioDocument, DrawioCreationKind.New);
            await OpenDrawioEditorAsync(diagram);
        }
        catch (Exception exception)
        {
            HandleDrawioOperationError(exception, "DrawioOperationFailed", false);
        }
    }

    private async void OnImportDrawioDiagram(object sender, RoutedEventArgs e)
    {
        // Gated by CanEditDrawioModule rather than CanCreateDrawio.
        if (!_viewModel.CanEditDrawioModule)
        {
            return;
        }

        if (!await CloseDrawioEditorForNavigationAsync())
        {
            return;
        }

        var dialog = new OpenFileDialog
        {
            CheckFileExists = true,
            CheckPathExists = true,
            Multiselect = false,
            Filter = App.LocalizationService.Localization.Get("DrawioImportFilter"),
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // The file name without its extension is only the suggested name; the user may change it
        // or cancel, which yields null.
        var suggestedName = Path.GetFileNameWithoutExtension(dialog.SafeFileName);
        var name = PromptForDrawioName("DrawioImportTitle", suggestedName);
        if (name is null)
        {
            return;
        }

        try
        {
            // DecodeImport turns the raw file content into diagram XML before anything is created.
            // A read or decode failure reaches the catch with the key DrawioImportFailed and
            // leaves no new diagram behind.
            var content = await ReadDrawioImportAsync(dialog.FileName);
            var xml = DrawioTransferPolicy.DecodeImport(content);
            var diagram = await _viewModel.CreateDrawioDiagramAsync(name, xml, DrawioCreationKind.Import);
            await OpenDrawioEditorAsync(diagram);
        }
        catch (Exception exception)
        {
            HandleDrawioOperationError(exception, "DrawioImportFailed", false);
        }
    }

    private async void OnImportDrawioLibrary(object sender, RoutedEventArgs e)
    {
        // Needs both the editor's WebView2 core and an open diagram; without either it returns
        // silently.
        var core = DrawioWebView.CoreWebView2;
        if (core is null || _openDrawioDiagram is null)
        {
            return;
        }

        var dialog = new OpenFileDialog
        {
            CheckFileExists = true,
            CheckPathExists = true,
            Multiselect = false,
            Filter = App.LocalizationService.Localization.Get("DrawioLibraryFilter"),
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            var library = await ReadDrawioLibraryAsync(dialog.FileName);
            // Serializing the library with JsonSerializer produces a quoted, escaped JavaScript
            // string literal that becomes the function argument.
            var scriptResult = await core.ExecuteScriptAsync(
                "window.cyleraDrawio.importLibraryIntoScratchpad(" + JsonSerializer.Serialize(library) + ")");
            // ExecuteScriptAsync returns the script result as JSON, so a string result arrives
            // quoted and must be deserialized. A JSON null becomes "invalid-response", which then
            // counts as a rejection.
            var outcome = JsonSerializer.Deserialize<string>(scriptResult) ?? "invalid-response";
            if (!string.Equals(outcome, "accepted", StringComparison.Ordinal))
            {
                // The rejection outcome is written into the automation help text before throwing,
                // so UI automation can read why the import failed.
                AutomationProperties.SetHelpText(
                    DrawioEditorAutomationSurface,
                    "scratchpad;custom-libraries;configuration;library-import=" + outcome);
                throw new InvalidOperationException("Draw.io rejected the custom library.");
            }

            _viewModel.SetDrawioCatalogStatus("DrawioLibraryImported");
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException
            or InvalidDataException
            or XmlException
            or InvalidOperationException
            or ArgumentException)
        {
            // Only the exception types in the filter reach this handler, including the
            // InvalidOperationException thrown above. Other exception types are not caught by this
            // method.
            HandleDrawioOperationError(exception, "DrawioLibraryImportFailed", false);
        }
    }

    private async void OnExportSelectedDrawioXml(object sender, RoutedEventArgs e)
    {
        // Exports the catalogue selection without opening the editor. The diagram is fetched again
        // by id, so the stored XML, not the list row, is written. DecodeExport gets that XML and
        // no rendered data.
        var selected = _viewModel.SelectedDrawioDiagram;
        if (selected is null)
        {
            return;
        }

        try
        {
            var diagram = await _viewModel.GetDrawioDiagramAsync(selected.Id);
            var payload = DrawioTransferPolicy.DecodeExport("xml", null, diagram.Xml);
            // The save dialog appears only after the fetch succeeds; a null path means the user
            // cancelled.
            var path = PromptForDrawioExportPath(diagram.Name, payload.Extension, null);
            if (path is null)
            {
                return;
            }

            await WriteDrawioExportAsync(path, payload.Content);
            _viewModel.SetDrawioCatalogStatus("DrawioExported", Path.GetFileName(path));
        }
        catch (Exception exception)
        {
            HandleDrawioOperationError(exception, "DrawioExportFailed", true);
        }
    }

    private void OnAnalyzeSelectedDrawio(object sender, RoutedEventArgs e)
    {
        // Analyses the version shown in the catalogue row, without saving anything.
        var selected = _viewModel.SelectedDrawioDiagram;
        if (selected is null)
        {
            return;
        }

        ShowDrawioAnalysisDialog(selected.Id, selected.Name, selected.CurrentVersion);
    }

    private async void OnAnalyzeOpenDrawio(object sender, RoutedEventArgs e)
    {
        // Pending autosave is cancelled before the explicit save. Analysis starts only if the save
        // succeeds and a diagram is still open, and it then uses that diagram's CurrentVersion as
        // it stands after the save.
        CancelDrawioAutosave();
        if (!await SaveOpenDrawioDiagramAsync(true) || _openDrawioDiagram is not { } diagram)
        {
            return;
        }

        ShowDrawioAnalysisDialog(diagram.Id, diagram.Name, diagram.CurrentVersion);
    }

    /// <summary>
    /// The analysis callback captures diagramId and version, so each analysis started from this
    /// dialog targets that fixed version. ShowDialog blocks, showing the dialog as a modal window
    /// owned by this one.
    /// </summary>
    private void ShowDrawioAnalysisDialog(Guid diagramId, string name, long version)
    {
        new DrawioAnalysisDialog(
            name,
            version,
            (analysisType, cancellationToken) =>
                _viewModel.AnalyzeDrawioDiagramAsync(diagramId, version, analysisType, cancellationToken),
            exception => HandleDrawioOperationError(exception, "DrawioAnalysisFailed", true))
        {
            Owner = this,
        }.ShowDialog();
    }

    private async void OnExportOpenDrawioXml(object sender, RoutedEventArgs e)
    {
        await ExportOpenDrawioAsync("xml");
    }

    private async void OnExportOpenDrawioPng(object sender, RoutedEventArgs e)
    {
        await ExportOpenDrawioAsync("png");
    }

    private async void OnExportOpenDrawioSvg(object sender, RoutedEventArgs e)
    {
        await ExportOpenDrawioAsync("svg");
    }

    private async Task ExportOpenDrawioAsync(string format)
    {
        // Needs an open diagram and an editor core; otherwise nothing happens.
        if (_openDrawioDiagram is null || DrawioWebView.CoreWebView2 is not { } core)
        {
            return;
        }

        // Asks for the target path before taking _drawioExportGate, so a cancelled dialog never
        // waits on the gate.
        var path = PromptForDrawioExportPath(_openDrawioDiagram.Name, format, null);
        if (path is null)
        {
            return;
        }

        await _drawioExportGate.WaitAsync();
        PendingDrawioExport? pending = null;
        try
        {
            // RunContinuationsAsynchronously keeps the rest of this method from running inline
            // inside TryCompleteDrawioExport when the editor's response sets the result.
            var completion = new TaskCompletionSource<DrawioExportResponse>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // The request id is a fresh GUID in "N" form, 32 hex digits without hyphens. The
            // response must carry it in its embedded message object, which is how
            // TryCompleteDrawioExport tells this request from an older one.
            pending = new PendingDrawioExport(Guid.NewGuid().ToString("N"), format, completion);
            _pendingDrawioExport = pending;
            _viewModel.SetDrawioCatalogStatus("DrawioExportPending");
            await SendDrawioMessageAsync(core, new
            {
                action = "export",
                format,
                requestId = pending.RequestId,
                spin = "export",
                embedImages = true,
                border = 0,
            });

            DrawioExportResponse response;
            try
            {
                // Waits at most 60 seconds. On timeout the method returns, and the finally block
                // clears _pendingDrawioExport, so a late response finds no pending request and is
                // ignored.
                response = await completion.Task.WaitAsync(TimeSpan.FromSeconds(60));
            }
            catch (TimeoutException)
            {
                // The status is set before the blocking message box, so the catalogue already
                // shows the timeout while the box is open.
                _viewModel.SetDrawioCatalogStatus("DrawioExportTimeout");
                MessageBox.Show(
                    this,
                    App.LocalizationService.Localization.Get("DrawioExportTimeout"),
                    "Draw.io",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // DecodeExport receives the format plus both response fields and returns the content
            // to write.
            var payload = DrawioTransferPolicy.DecodeExport(format, response.Data, response.Xml);
            await WriteDrawioExportAsync(path, payload.Content);
            _viewModel.SetDrawioCatalogStatus("DrawioExported", Path.GetFileName(path));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            HandleDrawioOperationError(exception, "DrawioExportFailed", false);
        }
        finally
        {
            // Clears the field only if it still holds this call's request, then releases the gate
            // on every path, including the early return after a timeout.
            if (ReferenceEquals(_pendingDrawioExport, pending))
            {
                _pendingDrawioExport = null;
            }

            _drawioExportGate.Release();
        }
    }

    /// <summary>
    /// Handles one message from the editor and returns true only when it answers the current
    /// pending export. The message's format must equal the pending format, and its embedded message
    /// object must carry the stored requestId. For example, a png response carrying the id of an
    /// earlier, timed-out request returns false, because the pending field is then null or holds a
    /// different id.
    /// </summary>
    private bool TryCompleteDrawioExport(JsonElement message)
    {
        var pending = _pendingDrawioExport;
        if (pending is null
            || !message.TryGetProperty("format", out var format)
            || !string.Equals(format.GetString(), pending.Format, StringComparison.Ordinal)
            || !message.TryGetProperty("message", out var request)
            || request.ValueKind != JsonValueKind.Object
            || !request.TryGetProperty("requestId", out var requestId)
            || !string.Equals(requestId.GetString(), pending.RequestId, StringComparison.Ordinal))
        {
            return false;
        }

        // data and xml are each taken only when they are JSON strings; otherwise they are null.
        var data = message.TryGetProperty("data", out var dataElement) && dataElement.ValueKind == JsonValueKind.String
            ? dataElement.GetString()
            : null;
        var xml = message.TryGetProperty("xml", out var xmlElement) && xmlElement.ValueKind == JsonValueKind.String
            ? xmlElement.GetString()
            : null;
        // TrySetResult does nothing if the task has already completed, so a duplicate response
        // still returns true without error.
        pending.Completion.TrySetResult(new DrawioExportResponse(data, xml));
        return true;
    }
}
