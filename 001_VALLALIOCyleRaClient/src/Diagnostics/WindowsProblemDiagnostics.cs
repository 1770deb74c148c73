/*
 * Collects a fixed set of Windows health snapshots by running each PowerShell query in its own
 * hidden powershell.exe process and turning its JSON output into a DiagnosticSection. CaptureAsync
 * starts one task per entry in Sources and lets at most two run at once. It returns the sections
 * in Sources order, because Task.WhenAll keeps input order. CaptureSectionAsync gives each query
 * an 18-second deadline, reads its output through ReadBoundedAsync and maps the outcome to
 * collected, unavailable or timeout. Only the caller's cancellation escapes as an exception.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using VALLALIO.CyleRa.Client.Sync;

namespace VALLALIO.CyleRa.Client.Diagnostics;

/// <summary>
/// Status is collected, unavailable or timeout; Data is set only when collected, and Error holds a
/// short failure code otherwise.
/// </summary>
public sealed record DiagnosticSection(
    string Name,
    string Status,
    long DurationMs,
    JsonElement? Data,
    string? Error = null);

public static class WindowsProblemDiagnostics
{
    /// <summary>
    /// Name labels both the section and its progress report, and the value of Command becomes the
    /// section data. Event queries span 48 hours, and several lists are capped with -First or
    /// -MaxEvents.
    /// </summary>
    private static readonly (string Name, string Command)[] Sources =
    [
        ("operatingSystem", "Get-CimInstance Win32_OperatingSystem | Select-Object Caption,Version,BuildNumber,OSArchitecture,FreePhysicalMemory,TotalVisibleMemorySize,@{n='LastBootUtc';e={$_.LastBootUpTime.ToUniversalTime().ToString('o')}}"),
        ("hardware", "@{Computer=(Get-CimInstance Win32_ComputerSystem | Select-Object Manufacturer,Model,TotalPhysicalMemory,NumberOfLogicalProcessors); Cpu=@(Get-CimInstance Win32_Processor | Select-Object Name,NumberOfCores,NumberOfLogicalProcessors,MaxClockSpeed,CurrentClockSpeed); Bios=(Get-CimInstance Win32_BIOS | Select-Object SMBIOSBIOSVersion)}"),
        ("storage", "@{Physical=@(Get-PhysicalDisk | Select-Object FriendlyName,MediaType,BusType,HealthStatus,OperationalStatus,Size); Volumes=@(Get-Volume | Where-Object DriveLetter | Select-Object DriveLetter,FileSystem,HealthStatus,Size,SizeRemaining)}"),
        ("storageReliability", "@(Get-PhysicalDisk | Get-StorageReliabilityCounter | Select-Object DeviceId,Temperature,TemperatureMax,Wear,PowerOnHours,ReadErrorsTotal,ReadErrorsUncorrected,WriteErrorsTotal,WriteErrorsUncorrected)"),
        ("memoryAndDiskPressure", "@{Memory=(Get-CimInstance Win32_PerfFormattedData_PerfOS_Memory | Select-Object AvailableMBytes,CommittedBytes,CommitLimit,PagesInputPersec,PageReadsPersec,PoolNonpagedBytes); Paging=@(Get-CimInstance Win32_PageFileUsage | Select-Object AllocatedBaseSize,CurrentUsage,PeakUsage); Disk=@(Get-CimInstance Win32_PerfFormattedData_PerfDisk_PhysicalDisk | Select-Object Name,CurrentDiskQueueLength,DiskBytesPersec,PercentDiskTime)}"),
        ("drivers", "@(Get-CimInstance Win32_PnPSignedDriver | Where-Object {$_.DeviceClass -in @('NET','DISPLAY','DISKDRIVE','SCSIADAPTER','USB','MEDIA','SYSTEM')} | Sort-Object DeviceClass,DeviceName | Select-Object -First 100 DeviceName,DeviceClass,DriverVersion,DriverProviderName,IsSigned)"),
        ("deviceProblems", "@(Get-CimInstance Win32_PnPEntity | Where-Object {$_.ConfigManagerErrorCode -ne 0} | Select-Object -First 80 Name,PNPClass,Status,ConfigManagerErrorCode)"),
        ("network", "@{Adapters=@(Get-NetAdapter -IncludeHidden | Select-Object -First 40 Name,InterfaceDescription,Status,LinkSpeed,ifIndex); Addresses=@(Get-NetIPAddress | Select-Object -First 80 InterfaceAlias,AddressFamily,IPAddress,PrefixLength,AddressState); Dns=@(Get-DnsClientServerAddress | Where-Object ServerAddresses | Select-Object -First 40 InterfaceAlias,AddressFamily,ServerAddresses); Routes=@(Get-NetRoute | Sort-Object RouteMetric | Select-Object -First 100 InterfaceAlias,DestinationPrefix,NextHop,RouteMetric,State)}"),
        ("servicesAndSecurity", "@{Services=@(Get-CimInstance Win32_Service | Where-Object {$_.Name -match 'Vallalio|CyleRa|avp|WinDefend|WlanSvc|Dnscache|BFE|MpsSvc'} | Select-Object Name,State,StartMode,ProcessId,ExitCode); SecurityProducts=@(Get-CimInstance -Namespace root/SecurityCenter2 -ClassName AntiVirusProduct -ErrorAction SilentlyContinue | Select-Object displayName,productState); Firewall=@(Get-NetFirewallProfile | Select-Object Name,Enabled,DefaultInboundAction,DefaultOutboundAction)}"),
        ("systemEvents", "@{WindowHours=48; Limit=160; Events=@(Get-WinEvent -FilterHashtable @{LogName='System';StartTime=(Get-Date).AddHours(-48);Level=1,2,3} -MaxEvents 160 -ErrorAction SilentlyContinue | Select-Object @{n='AtUtc';e={$_.TimeCreated.ToUniversalTime().ToString('o')}},Id,ProviderName,LevelDisplayName,Message)}"),
        ("applicationFailures", "@{WindowHours=48; Limit=80; Events=@(Get-WinEvent -FilterHashtable @{LogName='Application';StartTime=(Get-Date).AddHours(-48);Id=1000,1001,1002,1026} -MaxEvents 80 -ErrorAction SilentlyContinue | Select-Object @{n='AtUtc';e={$_.TimeCreated.ToUniversalTime().ToString('o')}},Id,ProviderName,LevelDisplayName,Message)}"),
        ("powerTransitions", "@{WindowHours=48; Events=@(Get-WinEvent -FilterHashtable @{LogName='System';StartTime=(Get-Date).AddHours(-48);ProviderName='Microsoft-Windows-Kernel-Power','Microsoft-Windows-Power-Troubleshooter'} -MaxEvents 60 -ErrorAction SilentlyContinue | Select-Object @{n='AtUtc';e={$_.TimeCreated.ToUniversalTime().ToString('o')}},Id,ProviderName,Message); Scheme=((& powercfg.exe /getactivescheme) -join ' ')}"),
        ("thermalZones", "@(Get-CimInstance -Namespace root/wmi -ClassName MSAcpi_ThermalZoneTemperature | Select-Object InstanceName,CurrentTemperature,CriticalTripPoint)"),
        ("recentUpdates", "@(Get-CimInstance Win32_QuickFixEngineering | Select-Object -First 40 HotFixID,Description,InstalledOn)"),
    ];

    public static async Task<IReadOnlyList<DiagnosticSection>> CaptureAsync(
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // Limits the collectors to two concurrent processes. The semaphore is disposed only after
        // WhenAll finishes, when every task has released it.
        using var gate = new SemaphoreSlim(2);
        return await Task.WhenAll(Sources.Select(async source =>
        {
            // If the caller cancels during this wait, OperationCanceledException propagates
            // through WhenAll and no sections are returned.
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Reported when a slot is acquired, so names arrive in start order, not completion
                // order.
                progress?.Report(source.Name);
                return await CaptureSectionAsync(source.Name, source.Command, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                gate.Release();
            }
        })).ConfigureAwait(false);
    }

    private static async Task<DiagnosticSection> CaptureSectionAsync(
        string name,
        string command,
        CancellationToken cancellationToken)
    {
        var watch = Stopwatch.StartNew();
        // Fires on the caller's token or on the 18-second timer set below; the catch filters tell
        // the two apart by checking the caller's token.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        using var process = new Process();

        try
        {
            deadline.CancelAfter(TimeSpan.FromSeconds(18));
            // $ErrorActionPreference='Stop' turns non-terminating errors into exceptions the try
            // block catches. That way each run prints one compressed JSON object: {ok:true,data}
            // on success, or {ok:false,error,code} with the exception type name and HResult.
            // Output is forced to UTF-8 without a BOM to match StandardOutputEncoding.
            var wrapped = "$ErrorActionPreference='Stop';$ProgressPreference='SilentlyContinue';" +
                "[Console]::OutputEncoding=[Text.UTF8Encoding]::new($false);" +
                "try{$data=& {" + command + "};@{ok=$true;data=$data}|ConvertTo-Json -Depth 12 -Compress}" +
                "catch{@{ok=$false;error=$_.Exception.GetType().Name;code=$_.Exception.HResult}|ConvertTo-Json -Compress}";
            // -EncodedCommand takes Base64 of UTF-16LE text, which Encoding.Unicode produces, so
            // the script's quotes and braces need no command-line escaping.
            var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(wrapped));
            process.StartInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.System),
                    "WindowsPowerShell\\v1.0\\powershell.exe"),
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            foreach (var argument in new[] { "-NoLogo", "-NoProfile", "-NonInteractive", "-EncodedCommand", encoded })
            {
                process.StartInfo.ArgumentList.Add(argument);
            }

            process.Start();
            // Both pipes are drained concurrently before waiting for exit, so the child cannot
            // stall on a full buffer; the stderr text is read but discarded.
            var output = ReadBoundedAsync(process.StandardOutput, deadline.Token);
            var error = ReadBoundedAsync(process.StandardError, deadline.Token);
            await process.WaitForExitAsync(deadline.Token).ConfigureAwait(false);
            var stdout = await output.ConfigureAwait(false);
            // Empty or non-JSON output throws JsonException, which the general catch turns into an
            // unavailable section.
            using var document = JsonDocument.Parse(stdout.TrimStart('\uFEFF'));
            await error.ConfigureAwait(false);
            var root = document.RootElement;
            // A nonzero exit code or ok=false gives unavailable, with the script's error field if
            // present and collector_failed otherwise. A missing ok property throws
            // KeyNotFoundException and also ends as unavailable.
            if (process.ExitCode != 0 || root.GetProperty("ok").GetBoolean() is false)
            {
                return new DiagnosticSection(name, "unavailable", watch.ElapsedMilliseconds,
                    null, root.TryGetProperty("error", out var value)
                        ? DiagnosticPrivacy.Text(value.GetString(), 100)
                        : "collector_failed");
            }
            return new DiagnosticSection(name, "collected", watch.ElapsedMilliseconds,
                DiagnosticPrivacy.Json(root.GetProperty("data")));
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached when the linked token fired but the caller's did not, meaning the deadline
            // expired; the caller's cancellation is excluded by both filters and propagates.
            return new DiagnosticSection(name, "timeout", watch.ElapsedMilliseconds,
                null, "collection_timeout");
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Start failures, parse errors and the output limit are reported by exception type
            // name only.
            return new DiagnosticSection(name, "unavailable", watch.ElapsedMilliseconds,
                null, exception.GetType().Name);
        }
        finally
        {
            try
            {
                // Stops a collector still running after a timeout or error, including its child
                // processes. HasExited throws InvalidOperationException if the process never
                // started. InvalidOperationException and Win32Exception are swallowed so cleanup
                // never replaces the section result.
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                }
            }
            catch (Exception exception)
                when (exception is InvalidOperationException or Win32Exception)
            {
            }
        }
    }

    /// <summary>
    /// Reads in 4096-character chunks and throws InvalidDataException once the total would exceed
    /// 524,288 characters. For example, with 522,240 characters buffered another full chunk makes
    /// 526,336, so it fails before appending. The exception surfaces where CaptureSectionAsync
    /// awaits the task.
    /// </summary>
    private static async Task<string> ReadBoundedAsync(StreamReader reader, CancellationToken cancellationToken)
    {
        var builder = new StringBuilder();
        var buffer = new char[4096];
        const int maxCharacters = 524_288;
        while (await reader.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false) is > 0 and var read)
        {
            if (builder.Length + read > maxCharacters)
            {
                throw new InvalidDataException("collector_output_limit");
            }
            builder.Append(buffer, 0, read);
        }
        return builder.ToString();
    }
}
