/*
 * Holds the main window's permission flags, panel open and loading flags, and the commands for
 * settings, notifications and manual update checks. Setters go through SetField, which reports
 * whether the value changed; only on a change do they raise notifications for the computed
 * properties that depend on them, and some also clear state the new permission no longer allows.
 * Opening notifications fetches history for each matrix target that has an entry, then diffs for
 * the newest 50 versions, with at most six requests in flight per stage, and only then rebuilds
 * the notification center. Settings and update commands write status strings for the settings
 * panel.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using VALLALIO.CyleRa.Client.Sync;
using VALLALIO.CyleRa.Client.Update;
using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client.ViewModels;

/// <summary>
/// Main window state and command entry points.
/// </summary>
public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
	/// <summary>
	/// Stores the Drawio permission value and raises change notifications for the five Drawio
	/// capability properties so bindings re-read them; an unchanged value returns early and raises
	/// nothing.
	/// </summary>
	private void SetDrawioCrud(int value)
	{
		if (_drawioCrud == value)
		{
			return;
		}

		_drawioCrud = value;
		OnPropertyChanged(nameof(CanCreateDrawio));
		OnPropertyChanged(nameof(CanEditDrawioModule));
		OnPropertyChanged(nameof(CanEditSelectedDrawioDiagram));
		OnPropertyChanged(nameof(CanArchiveSelectedDrawioDiagram));
		OnPropertyChanged(nameof(CanRestoreSelectedDrawioDiagram));
	}

	public bool CanAccessQwsTreasury
	{
		get => _canAccessQwsTreasury;
		private set => SetField(ref _canAccessQwsTreasury, value);
	}

	public bool CanAccessQwsLegal
	{
		get => _canAccessQwsLegal;
		private set => SetField(ref _canAccessQwsLegal, value);
	}

	/// <summary>
	/// A new Uri is built on every read; UriKind.Absolute makes the constructor throw if the
	/// configured origin is relative or malformed.
	/// </summary>
	public Uri QwsPublicOrigin => new(_configuration.Qws.PublicOrigin, UriKind.Absolute);

	public bool CanManageSchema
	{
		get => _canManageSchema;
		private set
		{
			// Losing schema permission discards any pending metadata import, so no import can be
			// applied after access is revoked; the three dependent flags are re-evaluated on
			// either transition.
			if (!SetField(ref _canManageSchema, value))
			{
				return;
			}

			if (!value)
			{
				ClearMetadataImportState();
			}
			OnPropertyChanged(nameof(CanApplyMetadataImport));
			OnPropertyChanged(nameof(CanExportMetadataImportIssues));
			OnPropertyChanged(nameof(CanConfirmSchemaNamePrompt));
		}
	}

	public bool CanViewAudit
	{
		get => _canViewAudit;
		private set => SetField(ref _canViewAudit, value);
	}

	public bool CanExportAudit
	{
		get => _canExportAudit;
		private set => SetField(ref _canExportAudit, value);
	}

	public bool CanExportMatrix
	{
		get => _canExportMatrix;
		private set
		{
			if (SetField(ref _canExportMatrix, value))
			{
				OnPropertyChanged(nameof(CanExportCurrentMatrix));
			}
		}
	}

	public bool CanWriteMatrix
	{
		get => _canWriteMatrix;
		private set
		{
			if (!SetField(ref _canWriteMatrix, value))
			{
				return;
			}
			// Revoking write access cancels an inline edit in progress before the editor flags and
			// per-row capabilities are refreshed.
			if (!value)
			{
				CancelInlineEdit();
			}
			OnPropertyChanged(nameof(IsEditorReadOnly));
			OnPropertyChanged(nameof(CanSaveEditor));
			ApplyCurrentCapabilitiesToRows();
		}
	}

	public bool IsEditorReadOnly => !CanWriteMatrix;

	public bool CanCopyMatrix
	{
		get => _canCopyMatrix;
		private set
		{
			if (!SetField(ref _canCopyMatrix, value))
			{
				return;
			}

			ApplyCurrentCapabilitiesToRows();
		}
	}

	/// <summary>
	/// Export needs permission plus a view result showing at least one company, one bank and one
	/// field; for example 3 visible companies, 2 banks and 0 fields gives false. The pattern checks
	/// VisibleFieldIds for null before its Count is read.
	/// </summary>
	public bool CanExportCurrentMatrix =>
		CanExportMatrix
		&& _matrixViewResult is
		{
			VisibleCompanyIds.Count: > 0,
			VisibleBankIds.Count: > 0,
			VisibleFieldIds: not null
		}
		&& _matrixViewResult.VisibleFieldIds.Count > 0;

	public bool IsExportSelectionMode
	{
		get => _isExportSelectionMode;
		private set
		{
			if (!SetField(ref _isExportSelectionMode, value))
			{
				return;
			}

			OnPropertyChanged(nameof(ExportButtonText));
		}
	}

	public string ExportButtonText => L(IsExportSelectionMode ? "ExportSelected" : "Export");
	public string ExpandCollapseText => L(_expandAllNext ? "ExpandAll" : "CollapseAll");
	/// <summary>
	/// Apply is possible only with schema permission, a preview that is valid and proposes changes,
	/// and a non-blank source path.
	/// </summary>
	public bool CanApplyMetadataImport
	{
		get
		{
			return CanManageSchema
				&& _pendingMetadataImportPreview is { IsValid: true, HasProposedChanges: true }
				&& !string.IsNullOrWhiteSpace(_pendingMetadataImportPath);
		}
	}
	public bool CanExportMetadataImportIssues =>
		CanManageSchema
		&& _lastMetadataImportIssuePreview is
		{
			Issues.Count: > 0
		};

	public bool IsHistoryOpen
	{
		get => _isHistoryOpen;
		private set => SetField(ref _isHistoryOpen, value);
	}

	public bool IsHistoryLoading
	{
		get => _isHistoryLoading;
		private set
		{
			if (SetField(ref _isHistoryLoading, value))
			{
				OnPropertyChanged(nameof(IsHistoryIdle));
				OnPropertyChanged(nameof(CanRestoreHistoryVersion));
			}
		}
	}

	public bool IsHistoryIdle => !IsHistoryLoading;

	/// <summary>
	/// Restoring needs an idle history panel and a selected version lower than the newest version
	/// of the same record. When the selected change set has a record, only versions whose record
	/// shares its EntryId count; without one, every listed version counts. If nothing qualifies,
	/// the selected target's version, or 0, is the maximum. For example, with versions 3, 4 and 5
	/// of one entry, selecting 5 gives false and selecting 3 gives true.
	/// </summary>
	public bool CanRestoreHistoryVersion =>
		IsHistoryIdle
		&& SelectedHistoryVersion is { } selected
		&& selected.Version < HistoryVersions
			.Where(version =>
				!_historyVersionRecords.TryGetValue(selected.ChangeSetId, out var option)
				|| _historyVersionRecords.GetValueOrDefault(version.ChangeSetId)?.EntryId == option.EntryId)
			.Select(version => version.Version)
			.DefaultIfEmpty(_selectedTarget?.Version ?? 0)
			.Max();

	public string RestoreHistoryButtonText =>
		SelectedHistoryVersion is { Version: var version }
			? L("RestoreHistoryVersionNumber", version)
			: L("RestoreVersion");

	public bool IsHistoryRecordPickerVisible
	{
		get => _isHistoryRecordPickerVisible;
		private set
		{
			if (!SetField(ref _isHistoryRecordPickerVisible, value))
			{
				return;
			}

			OnPropertyChanged(nameof(IsHistoryRecordContextVisible));
		}
	}

	public bool IsHistoryRecordContextVisible => !IsHistoryRecordPickerVisible;

	/// <summary>
	/// Shows "Company · Bank" for the selected block and target, or an empty string when either is
	/// missing.
	/// </summary>
	public string HistoryRecordContext =>
		SelectedBlock is null || _selectedTarget is null
			? string.Empty
			: SelectedBlock.CompanyName + " · " + _selectedTarget.BankName;

	public bool IsHistorySelectionMode
	{
		get => _isHistorySelectionMode;
		private set => SetField(ref _isHistorySelectionMode, value);
	}

	public bool IsPermissionsOpen
	{
		get => _isPermissionsOpen;
		private set => SetField(ref _isPermissionsOpen, value);
	}

	public bool IsSchemaOpen
	{
		get => _isSchemaOpen;
		private set => SetField(ref _isSchemaOpen, value);
	}

	public bool IsSchemaLoading
	{
		get => _isSchemaLoading;
		private set => SetField(ref _isSchemaLoading, value);
	}

	public bool IsAuditOpen
	{
		get => _isAuditOpen;
		private set => SetField(ref _isAuditOpen, value);
	}

	public bool IsAuditLoading
	{
		get => _isAuditLoading;
		private set => SetField(ref _isAuditLoading, value);
	}

	public bool IsAuditDetailOpen
	{
		get => _isAuditDetailOpen;
		private set => SetField(ref _isAuditDetailOpen, value);
	}

	public bool IsSettingsOpen
	{
		get => _isSettingsOpen;
		private set => SetField(ref _isSettingsOpen, value);
	}

	public bool IsModuleSettingsOpen
	{
		get => _isModuleSettingsOpen;
		private set => SetField(ref _isModuleSettingsOpen, value);
	}

	public ClientModuleSettingsSection ActiveModuleSettings
	{
		get => _activeModuleSettings;
		private set
		{
			if (SetField(ref _activeModuleSettings, value))
			{
				OnPropertyChanged(nameof(IsBankingModuleSettingsActive));
			}
		}
	}

	public bool IsBankingModuleSettingsActive => ActiveModuleSettings == ClientModuleSettingsSection.BankingAccess;

	public bool IsBankingTransitioning
	{
		get => _isBankingTransitioning;
		private set
		{
			if (SetField(ref _isBankingTransitioning, value))
				OnPropertyChanged(nameof(IsModuleNavigationEnabled));
		}
	}

	/// <summary>
	/// False while a Banking load/presentation transition is active.
	/// </summary>
	public bool IsModuleNavigationEnabled => !IsBankingTransitioning;

	/// <summary>
	/// True before download work has a real ratio.
	/// </summary>
	public bool IsBankingTransitionIndeterminate =>
		!_isPresentingBanking
		&& !IsMatrixInteractionReady
		&& MatrixLoadingPercentage == 0;

	/// <summary>
	/// Matrix loading fills 0–75% of the bar and presentation supplies its own percentage. For
	/// example, a loading percentage of 50 gives (int)37.5 = 37, and a ready matrix not yet
	/// presenting shows 75.
	/// </summary>
	public int BankingTransitionPercentage =>
		_isPresentingBanking
			? _bankingPresentationPercentage
			: IsMatrixInteractionReady
				? 75
				: (int)(MatrixLoadingPercentage * 0.75);

	public string BankingTransitionPercentageText => $"{BankingTransitionPercentage}%";

	public bool IsSchemaNamePromptOpen
	{
		get => _isSchemaNamePromptOpen;
		private set => SetField(ref _isSchemaNamePromptOpen, value);
	}

	public string SchemaNamePromptEntityType => _schemaNamePromptEntityType;
	/// <summary>
	/// The comparison is ordinal and case-sensitive; any other entity type, including an empty one,
	/// gets the company title.
	/// </summary>
	public string SchemaNamePromptTitle =>
		string.Equals(_schemaNamePromptEntityType, "Bank", StringComparison.Ordinal)
			? L("EnterBankName")
			: L("EnterCompanyName");

	public string SchemaNamePromptValue
	{
		get => _schemaNamePromptValue;
		set
		{
			if (SetField(ref _schemaNamePromptValue, value))
			{
				OnPropertyChanged(nameof(CanConfirmSchemaNamePrompt));
			}
		}
	}

	public bool CanConfirmSchemaNamePrompt =>
		CanManageSchema
		&& !string.IsNullOrWhiteSpace(SchemaNamePromptValue);

	public SchemaManagementOption? SelectedVisibleSettingsBank
	{
		get => _selectedVisibleSettingsBank;
		set => SetField(ref _selectedVisibleSettingsBank, value);
	}

	public SchemaManagementOption? SelectedVisibleSettingsCompany
	{
		get => _selectedVisibleSettingsCompany;
		set => SetField(ref _selectedVisibleSettingsCompany, value);
	}

	public SchemaManagementOption? SelectedHiddenSettingsBank
	{
		get => _selectedHiddenSettingsBank;
		set => SetField(ref _selectedHiddenSettingsBank, value);
	}

	public SchemaManagementOption? SelectedHiddenSettingsCompany
	{
		get => _selectedHiddenSettingsCompany;
		set => SetField(ref _selectedHiddenSettingsCompany, value);
	}

	public bool IsNotificationsOpen
	{
		get => _isNotificationsOpen;
		private set => SetField(ref _isNotificationsOpen, value);
	}

	public bool IsNotificationsLoading
	{
		get => _isNotificationsLoading;
		private set => SetField(ref _isNotificationsLoading, value);
	}

	/// <summary>
	/// Sums four sources: an unread update notice counts as 1, plus the notification center's
	/// unread count, unread local notifications, and Drawio inbox items neither seen nor dismissed.
	/// </summary>
	public int NotificationUnreadCount =>
		(_updateNotification is { IsRead: false } ? 1 : 0)
		+ _notificationCenter.UnreadCount
		+ _localNotifications.Count(item => !item.IsRead)
		+ _drawioInbox.Count(item => !item.IsSeen && !item.IsDismissed);

	public string NotificationsNavigationText =>
		NotificationUnreadCount > 0
			? L("NotificationsNavigationUnread", NotificationUnreadCount)
			: L("NotificationsNavigation");

	public string NotificationsStatus
	{
		get => _notificationsStatus;
		private set => SetField(ref _notificationsStatus, value);
	}

	public int ClipboardClearSeconds
	{
		get => _clipboardClearSeconds;
		set
		{
			// The value is clamped before comparison, so setting 2 stores 5, and a value that
			// clamps to the current one raises no change. The top slider value stands for "never
			// clear".
			if (SetField(ref _clipboardClearSeconds, Math.Clamp(value, 5, NeverClipboardClearSliderValue)))
			{
				OnPropertyChanged(nameof(ClipboardClearSecondsText));
			}
		}
	}

	public string ClipboardClearSecondsText =>
		ClipboardClearSeconds == NeverClipboardClearSliderValue
			? L("ClipboardClearNever")
			: L("ClipboardClearSeconds", ClipboardClearSeconds);

	public string SettingsStatus
	{
		get => _settingsStatus;
		private set => SetField(ref _settingsStatus, value);
	}

	public string UpdateStatus
	{
		get => _updateStatus;
		private set => SetField(ref _updateStatus, value);
	}

	public string UpdateReleaseNotes
	{
		get => _updateReleaseNotes;
		private set
		{
			if (SetField(ref _updateReleaseNotes, value))
			{
				OnPropertyChanged(nameof(HasUpdateReleaseNotes));
			}
		}
	}

	public bool HasUpdateReleaseNotes => !string.IsNullOrWhiteSpace(UpdateReleaseNotes);

	public int UpdateProgressPercentage
	{
		get => _updateProgressPercentage;
		private set
		{
			if (SetField(ref _updateProgressPercentage, Math.Clamp(value, 0, 100)))
			{
				OnPropertyChanged(nameof(UpdateProgressText));
			}
		}
	}

	public string UpdateProgressText => $"{UpdateProgressPercentage}%";
	public bool IsUpdateProgressVisible => IsUpdateChecking;
	/// <summary>
	/// Blocked while either a manual or an automatic check is running, or when manual updates are
	/// disabled.
	/// </summary>
	public bool CanCheckForUpdates => _manualUpdate.IsEnabled && !_isUpdateChecking && !_automaticUpdateChecking;

	/// <summary>
	/// Runs synchronously and returns a completed task. Closing module settings first keeps one
	/// settings panel open at a time, and reloading the slider from saved preferences discards any
	/// unsaved slider value.
	/// </summary>
	public Task OpenSettingsAsync()
	{
		CloseModuleSettings();
		ClipboardClearSeconds = ClipboardClearSliderValue(_securityPreferences.Settings);
		SettingsStatus = ClipboardSettingsStatus("SettingsCurrent", "SettingsCurrentNever");
		UpdateStatus = HasAvailableUpdate
			? AvailableUpdateText
			: _manualUpdate.IsEnabled
				? L("UpdateReady")
				: L("UpdateSigningPending");
		UpdateReleaseNotes = string.Empty;
		IsSettingsOpen = true;
		return Task.CompletedTask;
	}

	public async Task OpenModuleSettingsAsync(ClientModuleSettingsSection section)
	{
		// Only the banking access section is handled, and only with banking access; any other
		// request is ignored. Schema options load only when the user may manage the schema.
		if (section != ClientModuleSettingsSection.BankingAccess || !CanAccessBanking)
		{
			return;
		}

		CloseSettings();
		ActiveModuleSettings = section;
		IsModuleSettingsOpen = true;
		if (CanManageSchema)
		{
			await LoadSettingsSchemaOptionsAsync();
		}
	}

	public void CloseModuleSettings()
	{
		IsModuleSettingsOpen = false;
		ActiveModuleSettings = ClientModuleSettingsSection.None;
		ClearSettingsSchemaOptions();
	}

	/// <summary>
	/// Clearing the presenting flag makes BankingTransitionPercentage follow matrix loading again,
	/// and the presented blocks are emptied until EndBankingTransition re-synchronizes them.
	/// </summary>
	public void BeginBankingTransition()
	{
		IsBankingTransitioning = true;
		_isPresentingBanking = false;
		PresentedBlocks.Clear();
		NotifyBankingTransitionProgress();
	}

	public void EndBankingTransition()
	{
		IsBankingTransitioning = false;
		SynchronizePresentedBlocks();
	}

	/// <summary>
	/// The panel opens and the update reminder is marked read before loading starts. On an HTTP
	/// failure, or a cancellation not caused by shutdown, the collection is still rebuilt from what
	/// is held and a failure status shown; a shutdown cancellation propagates to the caller.
	/// </summary>
	public async Task OpenNotificationsAsync()
	{
		if (!CanOpenNotifications)
		{
			return;
		}

		IsNotificationsOpen = true;
		MarkUpdateReminderRead();
		IsNotificationsLoading = true;
		try
		{
			await RefreshDrawioInboxAsync();
			await LoadNotificationsFromHistoryAsync();
			_notificationCenter.MarkAllRead();
			for (var index = 0; index < _localNotifications.Count; index++)
			{
				// Each local notification is replaced in place by a copy with IsRead set, made
				// with the with expression.
				_localNotifications[index] = _localNotifications[index] with { IsRead = true };
			}
			RefreshNotificationCollection();
			// The available update counts as one extra item, so zero notifications with an update
			// pending reports "loaded" with 1.
			NotificationsStatus = Notifications.Count == 0 && !HasAvailableUpdate
				? L("NotificationsEmpty")
				: L("NotificationsLoaded", Notifications.Count + (HasAvailableUpdate ? 1 : 0));
		}
		catch (HttpRequestException)
		{
			RefreshNotificationCollection();
			NotificationsStatus = L("NotificationsLoadFailed");
		}
		catch (OperationCanceledException) when (!_shutdown.IsCancellationRequested)
		{
			RefreshNotificationCollection();
			NotificationsStatus = L("NotificationsLoadFailed");
		}
		finally
		{
			IsNotificationsLoading = false;
		}
	}

	private async Task LoadNotificationsFromHistoryAsync()
	{
		// Flattens all blocks into the targets that have an entry id, carrying company and bank
		// names for later display.
		var targets = Blocks
			.SelectMany(block => block.Targets
				.Where(target => target.EntryId is not null)
				.Select(target => new HistoricalEntryContext(
					target.EntryId!.Value,
					block.CompanyName,
					target.BankName)))
			.ToArray();
		// With no entries, old history notifications are cleared so none remain from earlier data.
		if (targets.Length == 0)
		{
			_notificationCenter.Clear();
			return;
		}

		// Limits history requests to six at once. Each entry is requested with arguments 0 and 20,
		// and a Forbidden response yields no versions for that entry instead of failing the whole
		// Task.WhenAll; other HTTP errors propagate.
		using var historyGate = new SemaphoreSlim(6, 6);
		// Merges every entry's versions, orders them newest first by timestamp and then by version
		// number, and keeps at most 50.
		HistoricalVersionContext[] candidateVersions = (await Task.WhenAll(targets.Select(async entry =>
			{
				await historyGate.WaitAsync(_shutdown.Token);
				try
				{
					return (await _apiClient.GetHistoryAsync(entry.EntryId, 0, 20, _shutdown.Token))
						.Versions
						.Select(version => new HistoricalVersionContext(entry, version))
						.ToArray();
				}
				catch (HttpRequestException ex)
					when (ex.StatusCode == HttpStatusCode.Forbidden)
				{
					return Array.Empty<HistoricalVersionContext>();
				}
				finally
				{
					historyGate.Release();
				}
			})))
				.SelectMany(items => items)
				.OrderByDescending(item => item.Version.TimestampUtc)
				.ThenByDescending(item => item.Version.Version)
				.Take(50)
				.ToArray();

		// A second gate of six fetches the diff from each candidate's previous version to its own;
		// Forbidden gives null, which is filtered out below.
		using var diffGate = new SemaphoreSlim(6, 6);
		HistoricalDiffContext?[] contexts = await Task.WhenAll(candidateVersions.Select(async candidate =>
			{
				await diffGate.WaitAsync(_shutdown.Token);
				try
				{
					var diff = await _apiClient.GetHistoryDiffAsync(
						candidate.Entry.EntryId,
						candidate.Version.PreviousVersion,
						candidate.Version.Version,
						_shutdown.Token);
					return new HistoricalDiffContext(candidate, diff.Fields);
				}
				catch (HttpRequestException ex)
					when (ex.StatusCode == HttpStatusCode.Forbidden)
				{
					return null;
				}
				finally
				{
					diffGate.Release();
				}
			}));

		// Clearing happens only after every request has finished, so a failure above leaves the
		// previous notifications untouched.
		_notificationCenter.Clear();
		// Append history oldest→newest.
		foreach (var context in contexts
			.Where(item => item is not null)
			.Cast<HistoricalDiffContext>()
			.OrderBy(item => item.Version.Version.TimestampUtc)
			.ThenBy(item => item.Version.Version.Version))
		{
			// One notification is added for each changed field, with the version number passed in
			// both version arguments.
			foreach (var field in context.Fields)
			{
				_notificationCenter.AddEntryFieldChanged(
					context.Version.Version.Version,
					context.Version.Version.Version,
					context.Version.Entry.CompanyName,
					context.Version.Entry.BankName,
					LocalizedHistoryFieldName(field),
					field.FromValue,
					field.ToValue,
					context.Version.Version.TimestampUtc,
					context.Version.Entry.EntryId,
					field.FieldId);
			}
		}
	}

	public void CloseNotifications() => IsNotificationsOpen = false;

	/// <summary>
	/// The update notice is only marked read, not removed, so the status still reports one item
	/// while an update is available.
	/// </summary>
	public void ClearNotifications()
	{
		MarkUpdateReminderRead();
		_notificationCenter.Clear();
		_localNotifications.Clear();
		RefreshNotificationCollection();
		NotificationsStatus = HasAvailableUpdate
			? L("NotificationsLoaded", 1)
			: L("NotificationsEmpty");
	}

	/// <summary>
	/// Closing reloads the slider from saved preferences, so an unsaved slider change is discarded,
	/// and clears all status text.
	/// </summary>
	public void CloseSettings()
	{
		IsSettingsOpen = false;
		ClipboardClearSeconds = ClipboardClearSliderValue(_securityPreferences.Settings);
		SettingsStatus = string.Empty;
		UpdateStatus = string.Empty;
		UpdateReleaseNotes = string.Empty;
	}

	public void ResetSecuritySettings()
	{
		// Only moves the slider to 30 seconds; nothing is persisted until SaveSecuritySettings.
		ClipboardClearSeconds = 30;
		SettingsStatus = L("SettingsDefaultSelected");
	}

	public void SaveSecuritySettings()
	{
		// The "never" slider position is stored as 0; any other position is stored as its seconds
		// value.
		var normalized = ClipboardClearSeconds == NeverClipboardClearSliderValue ? 0 : ClipboardClearSeconds;
		// When saving fails, the slider returns to the stored setting so it does not show an
		// unsaved value.
		if (!_securityPreferences.Save(normalized))
		{
			ClipboardClearSeconds = ClipboardClearSliderValue(_securityPreferences.Settings);
			SettingsStatus = L("SettingsSaveFailed");
			return;
		}

		// The clipboard service receives a delay derived from the settings just saved.
		_clipboard.UpdateClearAfter(ClipboardClearDelay(_securityPreferences.Settings));
		SettingsStatus = ClipboardSettingsStatus("SettingsSaved", "SettingsSavedNever");
	}

	/// <summary>
	/// Returns null when checks are not allowed, on shutdown, when the remote channel is behind the
	/// installed build, or on the listed verification and network failures.
	/// </summary>
	public async Task<CheckedManualUpdate?> CheckForUpdateAsync()
	{
		if (!CanCheckForUpdates)
		{
			return null;
		}

		SetUpdateChecking(true);
		UpdateProgressPercentage = 0;
		UpdateReleaseNotes = string.Empty;
		UpdateStatus = L("UpdateCheckingProgress", UpdateProgressPercentage);
		try
		{
			// Each reported percentage updates both the progress value and the status text;
			// Progress<T> runs this callback on the synchronization context captured here.
			var progress = new Progress<int>(percentage =>
			{
				UpdateProgressPercentage = percentage;
				UpdateStatus = L("UpdateCheckingProgress", percentage);
			});
			var checkedUpdate = await _manualUpdate.CheckAsync(_shutdown.Token, progress);
			ObserveUpdate(checkedUpdate.Decision);
			// The bar is forced to 100 on success whatever the last reported value was.
			UpdateProgressPercentage = 100;
			UpdateReleaseNotes = checkedUpdate.Manifest.ReleaseNotes;
			UpdateStatus = checkedUpdate.Decision.Availability == ManualUpdateAvailability.UpToDate
				? L("UpdateCurrent", checkedUpdate.Decision.CurrentVersion, checkedUpdate.Decision.CurrentBuild)
				: L("UpdateAvailable", checkedUpdate.Manifest.Version, checkedUpdate.Manifest.Build);
			return checkedUpdate;
		}
		catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
		{
			return null;
		}
		catch (ManualUpdateChannelBehindException ex)
		{
			// The remote build is older than the installed one, so the ahead message shows both
			// versions and builds.
			UpdateProgressPercentage = 100;
			UpdateStatus = L("UpdateAhead", ex.CurrentVersion, ex.CurrentBuild, ex.RemoteVersion, ex.RemoteBuild);
			return null;
		}
		catch (Exception ex) when (ex is HttpRequestException or InvalidDataException or System.Security.Cryptography.CryptographicException or InvalidOperationException or OperationCanceledException)
		{
			UpdateStatus = L("UpdateVerificationFailed");
			return null;
		}
		finally
		{
			// Always clears the checking flag, so CanCheckForUpdates can become true again after
			// success or failure.
			SetUpdateChecking(false);
		}
	}

}
