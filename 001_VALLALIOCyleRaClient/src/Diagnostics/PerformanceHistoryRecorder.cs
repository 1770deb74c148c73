/*
 * Records a rolling one-second history of whole-machine and per-process performance on Windows,
 * keeping up to 300 JSON samples in memory and rewriting them all to performance.jsonl after each
 * tick. The constructor starts a background loop that calls Capture once per tick. Capture diffs
 * system times and per-process CPU and I/O counters against the previous tick, and reads PDH
 * counters through NativeCounters. The sample queue is shared with Snapshot under _sync, and
 * PulseUi stamps a UI heartbeat whose age goes into each sample. Dispose cancels the loop and
 * frees the cancellation source only after the worker ends.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;
using System.Text.Json;
using VALLALIO.CyleRa.Client.Sync;
namespace VALLALIO.CyleRa.Client.Diagnostics;
public sealed class PerformanceHistoryRecorder : IDisposable
{
    /// <summary>
    /// At one sample per second this keeps roughly five minutes of history.
    /// </summary>
    private const int MaximumSamples = 300;
    private readonly string _path;
    private readonly Task _worker;
    /// <summary>
    /// Set by the worker when a capture or write fails, cleared after a successful write, and
    /// reported by Snapshot.
    /// </summary>
    private string? _storageError;
    private readonly CancellationTokenSource _shutdown = new();
    private readonly object _sync = new();
    private readonly Queue<JsonElement> _samples = new();
    /// <summary>
    /// Previous system times and sample tick form the baseline for the next delta; zero means no
    /// sample has been taken yet.
    /// </summary>
    private ulong _idle, _kernel, _user; private long _lastSampleTick, _lastUiPulse = Environment.TickCount64;
    /// <summary>
    /// Cumulative CPU seconds and read/write bytes per PID from the previous tick, used to turn
    /// totals into rates.
    /// </summary>
    private readonly Dictionary<int,(double Cpu,long Read,long Write)> _previous=new();
    public PerformanceHistoryRecorder(string directory){Directory.CreateDirectory(directory);_path=Path.Combine(directory,"performance.jsonl");_worker=Task.Run(RunAsync);}
    public void PulseUi()=>Interlocked.Exchange(ref _lastUiPulse,Environment.TickCount64);
    /// <summary>
    /// The queue is copied under the lock, so the caller gets a stable array even while the worker
    /// keeps appending.
    /// </summary>
    public object Snapshot(DateTimeOffset eventAtUtc){lock(_sync)return new{SchemaVersion=2,MaximumSamples,EventAtUtc=eventAtUtc,StorageError=_storageError,Samples=_samples.ToArray(),Semantics="CPU is normalized to the whole PC. Missing counters mean unavailable. Gaps may include sleep or a stopped client. History exists only while CyleRa runs."};}
    /// <summary>
    /// The oldest sample is dropped at the cap and the array copied under the lock, while the file
    /// write happens outside it so Snapshot is not blocked. Any failure except cancellation only
    /// sets _storageError and the loop continues. Cancellation ends the loop quietly.
    /// </summary>
    private async Task RunAsync(){using var timer=new PeriodicTimer(TimeSpan.FromSeconds(1));using var counters=new NativeCounters();try{while(await timer.WaitForNextTickAsync(_shutdown.Token).ConfigureAwait(false)){try{var sample=Capture(counters);JsonElement[] samples;lock(_sync){if(_samples.Count==MaximumSamples)_samples.Dequeue();_samples.Enqueue(sample);samples=_samples.ToArray();} await File.WriteAllLinesAsync(_path,samples.Select(s=>s.GetRawText()),_shutdown.Token).ConfigureAwait(false);_storageError=null;}catch(Exception exception) when(exception is not OperationCanceledException){_storageError="The bounded performance history is unavailable.";}}}catch(OperationCanceledException){}}
    private JsonElement Capture(NativeCounters counters)
    {
        var stopwatch=Stopwatch.StartNew();
        var now=Environment.TickCount64;
        // The first sample has elapsed 0, so every per-process rate in it is null.
        var elapsed=_lastSampleTick==0?0:(now-_lastSampleTick)/1000.0;
        _lastSampleTick=now;
        double? cpu=null;
        if(GetSystemTimes(out var idle,out var kernel,out var user))
        {
            var total=kernel-_kernel+user-_user;
            // Kernel time includes idle time, so busy time is total minus idle. For example,
            // kernel delta 8,000,000 plus user delta 2,000,000 with idle delta 6,000,000 gives
            // 40%. The _kernel check skips the first call, which has no baseline.
            if(_kernel!=0&&total>0)cpu=Math.Round(Math.Clamp(100*(total-(idle-_idle))/(double)total,0,100),2);
            _idle=idle;_kernel=kernel;_user=user;
        }
        // GlobalMemoryStatusEx needs Length set to the struct size before the call.
        var memory=new MemoryStatus{Length=(uint)Marshal.SizeOf<MemoryStatus>()};
        var memoryAvailable=GlobalMemoryStatusEx(ref memory);
        var all=new List<ProcessSample>();var current=new Dictionary<int,(double,long,long)>();var denied=0;
        foreach(var process in Process.GetProcesses())
        {
            using(process)
            {
                // A process that cannot be read or has already exited is counted in denied and
                // left out of the sample.
                try
                {
                    var name=process.ProcessName;
                    var cpuSeconds=process.TotalProcessorTime.TotalSeconds;
                    var ioAvailable=GetProcessIoCounters(process.Handle,out var io);
                    _previous.TryGetValue(process.Id,out var previous);
                    // CPU seconds used, divided by wall seconds and core count. For example, 2 CPU
                    // seconds over 1 second on 8 cores gives 25%. A PID with no baseline, or whose
                    // counter went backwards, gets null.
                    double? processCpu=elapsed>0&&_previous.ContainsKey(process.Id)&&cpuSeconds>=previous.Cpu?Math.Round(Math.Clamp(100*(cpuSeconds-previous.Cpu)/elapsed/Environment.ProcessorCount,0,100),2):null;
                    // When the I/O call fails, io holds zeros, which are stored as the next
                    // baseline.
                    long? read=ioAvailable&&elapsed>0&&_previous.ContainsKey(process.Id)&&io.ReadBytes>=previous.Read?(long)((io.ReadBytes-previous.Read)/elapsed):null;
                    long? write=ioAvailable&&elapsed>0&&_previous.ContainsKey(process.Id)&&io.WriteBytes>=previous.Write?(long)((io.WriteBytes-previous.Write)/elapsed):null;
                    current[process.Id]=(cpuSeconds,io.ReadBytes,io.WriteBytes);
                    all.Add(new(process.Id,DiagnosticPrivacy.Text(name,100),processCpu,process.WorkingSet64,process.PrivateMemorySize64,read,write));
                }catch(Exception ex) when(ex is Win32Exception or InvalidOperationException or NotSupportedException){denied++;}
            }
        }
        // The baseline is rebuilt from this tick only, so exited processes drop out.
        _previous.Clear();foreach(var entry in current)_previous[entry.Key]=entry.Value;
        // Top 5 by CPU, top 5 by working set, top 3 by combined I/O and up to 12 named processes.
        // DistinctBy keeps the first occurrence, so the list has at most 25 entries.
        var process_list=all.OrderByDescending(p=>p.CpuPercent??0).Take(5).Concat(all.OrderByDescending(p=>p.WorkingSetBytes).Take(5)).Concat(all.OrderByDescending(p=>(p.ReadBytesPerSecond??0)+(p.WriteBytesPerSecond??0)).Take(3)).Concat(all.Where(p=>IsRelevant(p.Name)).OrderByDescending(p=>p.WorkingSetBytes).Take(12)).DistinctBy(p=>p.Pid).ToArray();
        // Web serializer defaults give camelCase property names. The UI pulse age is clamped at
        // zero.
        return JsonSerializer.SerializeToElement(new{EventAtUtc=DateTimeOffset.UtcNow,IntervalSeconds=Math.Round(elapsed,3),SystemCpuNormalizedPercent=cpu,MemoryAvailableBytes=memoryAvailable?(ulong?)memory.AvailablePhysical:null,MemoryTotalBytes=memoryAvailable?(ulong?)memory.TotalPhysical:null,LastUiPulseAgeMilliseconds=Math.Max(0,now-Interlocked.Read(ref _lastUiPulse)),Native=counters.Read(),Processes=process_list,DeniedCount=denied,CollectionMilliseconds=stopwatch.ElapsedMilliseconds},Options);
    }
    private static bool IsRelevant(string name)=>name.Contains("vallalio",StringComparison.OrdinalIgnoreCase)||name.Contains("cylera",StringComparison.OrdinalIgnoreCase)||name is "openvpn" or "sing-box" or "avp" or "MsMpEng" or "msedgewebview2" or "dwm";
    /// <summary>
    /// Returns without waiting; the token source is disposed only after the worker stops using it.
    /// </summary>
    public void Dispose(){_shutdown.Cancel();_worker.ContinueWith(_=>_shutdown.Dispose(),TaskScheduler.Default);}
    private static readonly JsonSerializerOptions Options=new(JsonSerializerDefaults.Web);
    [DllImport("kernel32.dll")] private static extern bool GetSystemTimes(out ulong idle,out ulong kernel,out ulong user);
    [DllImport("kernel32.dll")] private static extern bool GlobalMemoryStatusEx(ref MemoryStatus memory);
    private sealed record ProcessSample(int Pid,string Name,double? CpuPercent,long WorkingSetBytes,long PrivateBytes,long? ReadBytesPerSecond,long? WriteBytesPerSecond);
    [StructLayout(LayoutKind.Sequential)] private struct MemoryStatus{public uint Length,Load;public ulong TotalPhysical,AvailablePhysical,TotalPageFile,AvailablePageFile,TotalVirtual,AvailableVirtual,AvailableExtendedVirtual;}
    [DllImport("kernel32.dll")] private static extern bool GetProcessIoCounters(nint process,out IoCounters counters);
    [StructLayout(LayoutKind.Sequential)] private struct IoCounters{public long ReadOperations,WriteOperations,OtherOperations,ReadBytes,WriteBytes,OtherBytes;}
    private sealed class NativeCounters : IDisposable
    {
        [DllImport("pdh.dll",CharSet=CharSet.Unicode)] private static extern uint PdhOpenQuery(string? source,nint user,out nint query);
        [DllImport("pdh.dll",CharSet=CharSet.Unicode)] private static extern uint PdhAddEnglishCounter(nint query,string path,nint user,out nint counter);
        [DllImport("pdh.dll")] private static extern uint PdhCollectQueryData(nint query);
        [DllImport("pdh.dll")] private static extern uint PdhGetFormattedCounterValue(nint counter,uint format,out uint type,out CounterValue value);
        /// <summary>
        /// Status is at offset 0 and the double at offset 8, matching the PDH formatted-value
        /// layout.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)] private struct CounterValue{[FieldOffset(0)] public uint Status;[FieldOffset(8)] public double Value;}
        [DllImport("pdh.dll")] private static extern uint PdhCloseQuery(nint query);
        private nint _query;
        private readonly Dictionary<string,(nint Counter,uint AddStatus)> _counters=new();
        public NativeCounters()
        {
            // If the query cannot open, _query stays 0 and no counters are added, so Read reports
            // status 1 with empty values.
            if(PdhOpenQuery(null,0,out _query)!=0)return;
            foreach(var counter in new[]{("dpcPercent",@"\Processor(_Total)\% DPC Time"),("interruptPercent",@"\Processor(_Total)\% Interrupt Time"),("diskQueue",@"\PhysicalDisk(_Total)\Current Disk Queue Length"),("diskReadSeconds",@"\PhysicalDisk(_Total)\Avg. Disk sec/Read"),("diskWriteSeconds",@"\PhysicalDisk(_Total)\Avg. Disk sec/Write"),("pagesInputPerSecond",@"\Memory\Pages Input/sec")})
            {
                var add_status=PdhAddEnglishCounter(_query,counter.Item2,0,out var handle);
                _counters[counter.Item1]=(handle,add_status);
            }
            // Rate and average counters need two collections, so this primes the first one.
            PdhCollectQueryData(_query);
        }
        public object Read()
        {
            var values=new Dictionary<string,object?>();
            var collect=_query==0?1u:PdhCollectQueryData(_query);
            foreach(var(name,(counter,add_status))in _counters)
            {
                var value=default(CounterValue);
                // The earliest failure wins: an add failure, then a collect failure, then the
                // result of formatting as a double (0x200).
                var counter_status=add_status!=0?add_status:collect!=0?collect:PdhGetFormattedCounterValue(counter,0x200,out _,out value);
                // A value is given only when every call succeeded and the counter status is 0 or
                // 1. Otherwise the first nonzero status is reported.
                values[name]=new{Value=counter_status==0&&value.Status<=1&&double.IsFinite(value.Value)?Math.Round(value.Value,6):(double?)null,Status=counter_status==0&&value.Status>1?value.Status:counter_status};
            }
            return new{CollectionStatus=collect,Values=values};
        }
        public void Dispose(){if(_query!=0)PdhCloseQuery(_query);}
    }
}
