/*
 * Runs a Drawio diagram analysis through a caller-supplied delegate and shows the result. The user
 * picks an analysis type, "quality" or "technical", and OnRun passes its id and a cancellation
 * token to the delegate. The response fills a summary, a metrics grid and a findings grid. Known
 * metric keys, severities and finding codes are localized, and anything else falls back to the raw
 * text. Closing the dialog cancels the running request through the shared cancellation source,
 * while any other failure closes the dialog and goes to the error callback.
 */
using System.Windows;
using VALLALIO.CyleRa.Client.Sync;
using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client;

public partial class DrawioAnalysisDialog : Window
{
    /// <summary>
    /// The delegate takes the selected option id and a token and returns the response; the dialog
    /// never sees how the request is made.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<DrawioAnalysisResponse>> _analyze;
    private readonly Action<Exception> _handleError;
    private readonly ClientLocalization _localization;
    /// <summary>
    /// Holds the cancellation source of the run in progress, or null when no run is active; the
    /// Closing handler cancels through it.
    /// </summary>
    private CancellationTokenSource? _analysisCancellation;

    public DrawioAnalysisDialog(
        string diagramName,
        long version,
        Func<string, CancellationToken, Task<DrawioAnalysisResponse>> analyze,
        Action<Exception> handleError)
    {
        InitializeComponent();
        _analyze = analyze;
        _handleError = handleError;
        _localization = App.LocalizationService.Localization;
        DiagramVersionText.Text = _localization.Get("DrawioAnalysisDiagramVersion", diagramName, version);
        Title = _localization.Get("DrawioAnalysisTitle");
        AnalysisTypeSelector.ItemsSource = new[]
        {
            new AnalysisTypeOption("quality", _localization.Get("DrawioAnalysisQuality")),
            new AnalysisTypeOption("technical", _localization.Get("DrawioAnalysisTechnical"))
        };
        // Preselecting the first entry makes "quality" the default choice.
        AnalysisTypeSelector.SelectedIndex = 0;
        Closing += (_, _) => _analysisCancellation?.Cancel();
    }

    private async void OnRun(object sender, RoutedEventArgs e)
    {
        if (AnalysisTypeSelector.SelectedItem is not AnalysisTypeOption option)
            return;

        // The controls stay disabled for the whole run, so a second click cannot start a parallel
        // request; the finally block re-enables them.
        RunButton.IsEnabled = false;
        AnalysisTypeSelector.IsEnabled = false;
        AnalysisProgress.Visibility = Visibility.Visible;
        StatusText.Text = _localization.Get("DrawioAnalysisRunning");
        var cancellation = new CancellationTokenSource();
        // Closing this dialog must stop the long-running analysis request.
        _analysisCancellation = cancellation;
        try
        {
            var analysis = await _analyze(option.Id, cancellation.Token);
            // GetValueOrDefault yields 0 for any missing key, so a response without "edges" shows
            // 0 edges in the summary.
            SummaryText.Text = _localization.Get(
                "DrawioAnalysisSummary",
                analysis.Metrics.GetValueOrDefault("pages"),
                analysis.Metrics.GetValueOrDefault("elements"),
                analysis.Metrics.GetValueOrDefault("vertices"),
                analysis.Metrics.GetValueOrDefault("edges"),
                analysis.Findings.Count);
            // Ordinal ordering keeps the grid order independent of culture; for example,
            // "danglingEdges" sorts before "disconnectedVertices".
            MetricsGrid.ItemsSource = analysis.Metrics
                .OrderBy(metric => metric.Key, StringComparer.Ordinal)
                .Select(metric => new MetricRow(LocalizeMetric(metric.Key), metric.Value))
                .ToArray();
            FindingsGrid.ItemsSource = analysis.Findings
                .Select(finding => new FindingRow(
                    LocalizeSeverity(finding.Severity),
                    LocalizeFinding(finding),
                    string.Join(", ", finding.Elements.Select(element => $"{element.PageId}:{element.ElementId}"))))
                .ToArray();
            StatusText.Text = _localization.Get(
                "DrawioAnalysisCompleted",
                analysis.Version,
                analysis.Findings.Count);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // The filter catches only cancellation from this run's own source, which normally
            // comes from the window closing, so Close is called only if the window is still
            // visible.
            if (IsVisible)
                Close();
        }
        catch (Exception ex)
        {
            // Any other failure closes the dialog first and then hands the exception to the
            // caller's handler.
            if (IsVisible)
                Close();
            _handleError(ex);
        }
        finally
        {
            // The field is cleared before the source is disposed, so a later Closing event cannot
            // call Cancel on a disposed source.
            if (ReferenceEquals(_analysisCancellation, cancellation))
                _analysisCancellation = null;
            cancellation.Dispose();
            RunButton.IsEnabled = true;
            AnalysisTypeSelector.IsEnabled = true;
            AnalysisProgress.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Unrecognised metric keys are shown as the raw key.
    /// </summary>
    private string LocalizeMetric(string key) => key switch
    {
        "pages" => _localization.Get("DrawioMetricPages"),
        "elements" => _localization.Get("DrawioMetricElements"),
        "vertices" => _localization.Get("DrawioMetricVertices"),
        "edges" => _localization.Get("DrawioMetricEdges"),
        "groups" => _localization.Get("DrawioMetricGroups"),
        "disconnectedVertices" => _localization.Get("DrawioMetricDisconnectedVertices"),
        "danglingEdges" => _localization.Get("DrawioMetricDanglingEdges"),
        "unlabeledVertices" => _localization.Get("DrawioMetricUnlabeledVertices"),
        "duplicateLabels" => _localization.Get("DrawioMetricDuplicateLabels"),
        _ => key
    };

    private string LocalizeSeverity(string severity) => severity switch
    {
        "info" => _localization.Get("DrawioSeverityInfo"),
        "warning" => _localization.Get("DrawioSeverityWarning"),
        "error" => _localization.Get("DrawioSeverityError"),
        _ => severity
    };

    /// <summary>
    /// Unknown finding codes fall back to the message text sent with the finding.
    /// </summary>
    private string LocalizeFinding(DrawioAnalysisFindingDto finding) => finding.Code switch
    {
        "dangling_edge" => _localization.Get("DrawioFindingDanglingEdge"),
        "disconnected_vertex" => _localization.Get("DrawioFindingDisconnectedVertex"),
        "unlabeled_vertex" => _localization.Get("DrawioFindingUnlabeledVertex"),
        "duplicate_label" => _localization.Get("DrawioFindingDuplicateLabel"),
        _ => finding.Message
    };

    /// <summary>
    /// The Id is what is sent to the analysis delegate, and Name is the localized label shown in
    /// the selector.
    /// </summary>
    private sealed record AnalysisTypeOption(string Id, string Name);
    private sealed record MetricRow(string Name, long Value);
    private sealed record FindingRow(string Severity, string Message, string Elements);
}
