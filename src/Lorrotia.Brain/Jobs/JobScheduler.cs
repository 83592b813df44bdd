using System.Diagnostics;
using Lorrotia.Brain.Context;
using Lorrotia.Brain.Packs;
using Lorrotia.Brain.Session;
using Lorrotia.Brain.Transport;
using Lorrotia.Core.Localization;
using Lorrotia.Core.Views;
using Lorrotia.Core.World;

namespace Lorrotia.Brain.Jobs;

/// <summary>
/// Keeps the fiction's eyes open while the player waits.
/// </summary>
/// <remarks>
/// Owns the background lane: picks due jobs after every turn, drains a FIFO on
/// its own task, and reads and writes the world only under <see cref="WorldGate"/>.
/// </remarks>
public sealed class JobScheduler : IDisposable
{
    /// <summary>How many finished jobs to keep for the console's log.</summary>
    public const int LogLength = 30;

    /// <summary>Most calls made per job per turn — bounds a job that keeps being due.</summary>
    public const int MaxRepeatsPerTurn = 6;

    private readonly WorldState _world;
    private readonly WorldPack _pack;
    private readonly WorldGate _gate;
    private readonly ContextBuilder _context;
    private readonly IReadOnlyList<IBackgroundJob> _jobs;
    private readonly Dictionary<string, JobMemory> _memory;
    private readonly Action _applied;
    private readonly CancellationTokenSource _stop = new();
    private readonly object _lock = new();
    private readonly Queue<IBackgroundJob> _queue = new();
    private readonly List<JobLine> _log = new();
    private readonly Dictionary<string, int> _repeats = new();
    private IBackgroundJob? _running;
    private Task _pump = Task.CompletedTask;
    private Task _enableCheck = Task.CompletedTask;
    private bool _pumping;
    private IModelTransport _transport;

    /// <summary>Called (off a lock) whenever the job log or queue changed.</summary>
    public event Action? Changed;

    public bool Enabled { get; private set; } = true;

    /// <summary>The ids of the enabled jobs this scheduler runs.</summary>
    public IReadOnlyList<string> JobIds => _jobs.Select(j => j.Id).ToList();

    /// <param name="gate">
    /// The shared world gate every job's reads and writes go through.
    /// <paramref name="applied"/> is called under the gate after each job's writes.
    /// </param>
    public JobScheduler(WorldState world, WorldPack pack, WorldGate gate,
        IModelTransport transport, IReadOnlyList<IBackgroundJob> jobs,
        Action applied, ContextBuilder? context = null)
    {
        _world = world;
        _pack = pack;
        _gate = gate;
        _transport = transport;
        _applied = applied;
        _context = context ?? new ContextBuilder();
        // Only jobs enabled in the pack's settings are kept. A disabled job gets no cursor or
        // memory, so the _memory lookups below never see its id.
        _jobs = jobs.Where(j => pack.JobSettings<JobSettingsBase>(j.Id).Enabled).ToList();
        _memory = [];
        // Cursors live with the save; a job without one starts from now.
        foreach (IBackgroundJob j in _jobs)
        {
            if (!world.JobCursors.TryGetValue(j.Id, out JobCursor? cur))
            {
                cur = new JobCursor
                {
                    LastMinute = world.Clock.TotalMinutes,
                    LastSeq = world.Journal.LastSeq,
                    TurnsSince = 0,
                };
                world.JobCursors[j.Id] = cur;
            }
            _memory[j.Id] = new JobMemory
            {
                LastSeq = cur.LastSeq,
                LastMinute = cur.LastMinute,
                TurnsSince = cur.TurnsSince,
            };
        }
    }

    /// <summary>
    /// Run when a turn ends: tick the jobs and queue the due ones.
    /// Returns immediately; due jobs run on the background task.
    /// </summary>
    public void AfterTurn()
    {
        // Repeat counts are per turn. Clearing them here restarts the MaxRepeatsPerTurn budget for
        // every job.
        lock (_lock) _repeats.Clear();
        foreach (IBackgroundJob job in _jobs)
        {
            JobMemory mem = _memory[job.Id];
            // TurnsSince is bumped and mirrored into the save before IsDue, so cadence checks
            // count the turn that just ended.
            mem.TurnsSince++;
            SyncCursor(job.Id, mem);
            if (Enabled && job.IsDue(Context(job))) Enqueue(job);
        }
    }

    /// <summary>
    /// Wait until the queue has drained and the worker is between jobs.
    /// </summary>
    public async Task WhenIdleAsync()
    {
        // This loops because a job can be re-queued, or an enable check started, while we await.
        // The tasks are read under the lock, awaited outside it, and then the state is checked
        // again.
        while (true)
        {
            Task enableCheck;
            Task pump;
            lock (_lock)
            {
                enableCheck = _enableCheck;
                pump = _pump;
            }

            await enableCheck;
            await pump;

            lock (_lock)
            {
                // Returns only when no pump is active, the queue is empty and the last enable
                // check has finished.
                if (!_pumping && _queue.Count == 0 && _enableCheck.IsCompleted)
                    return;
            }
        }
    }

    public string TransportName => _transport.Name;

    /// <summary>Swap the model backend used for the next calls.</summary>
    public void SetTransport(IModelTransport transport) => _transport = transport;

    public BackgroundView View
    {
        get
        {
            lock (_lock)
            {
                bool busy = _running is not null || _queue.Count > 0;
                return new BackgroundView(busy, _running?.Label,
                    _log.AsEnumerable().Reverse().ToList());
            }
        }
    }

    /// <summary>
    /// Switch background modules on/off. Turning off drops what is queued (a
    /// module already running finishes its call); turning on reconsiders what
    /// has become due.
    /// </summary>
    public void SetEnabled(bool enabled)
    {
        lock (_lock)
        {
            if (Enabled == enabled) return;
            Enabled = enabled;
            if (!enabled)
            {
                // The running job is not interrupted. PumpAsync sees Enabled false at its next
                // dequeue and stops.
                _queue.Clear();
            }
            else
            {
                // Each check awaits the one before it, so enable checks never overlap and
                // WhenIdleAsync only has to track the newest.
                _enableCheck = CheckDueAfterEnableAsync(_enableCheck);
            }
        }
        // Enabling raises Changed through Enqueue once something becomes due.
        if (!enabled) Changed?.Invoke();
    }

    /// <summary>
    /// Re-checks the due jobs under the world gate after enabling, so that
    /// SetEnabled itself never holds the gate. The stored task lets
    /// WhenIdleAsync wait for this check.
    /// </summary>
    private async Task CheckDueAfterEnableAsync(Task previous)
    {
        try
        {
            await previous;
            using (await _gate.EnterAsync(_stop.Token))
            {
                // Enabled is re-read after the gate wait, because the modules may have been
                // switched off in the meantime.
                if (!Enabled || _stop.IsCancellationRequested) return;
                foreach (IBackgroundJob job in _jobs)
                    if (job.IsDue(Context(job))) Enqueue(job);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancelled by disposal; not a job failure.
        }
    }

    private JobContext Context(IBackgroundJob job) => new(_world, _pack, _context, _memory[job.Id]);

    /// <summary>Mirrors the in-memory cursor into the save.</summary>
    private void SyncCursor(string jobId, JobMemory memory)
    {
        if (!_world.JobCursors.TryGetValue(jobId, out JobCursor? cur))
            _world.JobCursors[jobId] = cur = new JobCursor();
        cur.LastSeq = memory.LastSeq;
        cur.LastMinute = memory.LastMinute;
        cur.TurnsSince = memory.TurnsSince;
    }

    private void Enqueue(IBackgroundJob job)
    {
        lock (_lock)
        {
            // A job is never queued twice or queued while it runs. Repeated calls come only
            // through the re-queue in PumpAsync.
            if (_queue.Contains(job) || ReferenceEquals(_running, job)) return;
            _queue.Enqueue(job);
            // _pumping is set here and cleared in PumpAsync under the same lock. An enqueue
            // therefore either reaches a live pump or starts a new one, and never strands a job in
            // the queue.
            if (!_pumping)
            {
                _pumping = true;
                _pump = Task.Run(PumpAsync);
            }
        }
        Changed?.Invoke();
    }

    private async Task PumpAsync()
    {
        while (true)
        {
            IBackgroundJob job;
            lock (_lock)
            {
                // The pump exits on stop, on disable or on an empty queue. The next Enqueue starts
                // a new pump.
                if (_stop.IsCancellationRequested || !Enabled || !_queue.TryDequeue(out job!))
                {
                    _running = null;
                    _pumping = false;
                    return;
                }
                _running = job;
            }
            Changed?.Invoke();

            (JobLine line, bool again) = await RunOneAsync(job);

            lock (_lock)
            {
                _running = null;
                _log.Add(line);
                // Only the newest LogLength lines are kept, oldest first; View reverses them so
                // the newest shows first.
                if (_log.Count > LogLength) _log.RemoveAt(0);
                // Every completed call counts, including ones queued by AfterTurn. Re-queueing
                // stops once n reaches MaxRepeatsPerTurn: with 6, the sixth call of a turn is not
                // repeated.
                int n = _repeats[job.Id] = _repeats.GetValueOrDefault(job.Id) + 1;
                if (Enabled && again && n < MaxRepeatsPerTurn && !_queue.Contains(job))
                    _queue.Enqueue(job);
            }
            Changed?.Invoke();
        }
    }

    private async Task<(JobLine line, bool again)> RunOneAsync(IBackgroundJob job)
    {
        Stopwatch clock = Stopwatch.StartNew();
        var ct = _stop.Token;
        try
        {
            JobPrompt prompt;
            // The gate is held only to prepare and to apply, and is released during the model
            // call. The world can therefore change between Prepare and Apply.
            using (await _gate.EnterAsync(ct))
            {
                // Disabling while a job waited for the gate ends it without a model call and
                // without moving its cursor.
                if (!Enabled) return (Line(job, "done", Loc.Pick("Paused.", "已暂停。"), clock), false);
                JobPrompt? made = job.Prepare(Context(job));
                // A null prompt returns before the cursor update, so the job's memory is left as
                // it was.
                if (made is null) return (Line(job, "done", Loc.Pick("Nothing to do.", "暂无需要处理的内容。"), clock), false);
                prompt = made;
            }

            string reply = await _transport.CompleteAsync(new ModelRequest(
                job.Phase, _pack.SystemPrompt(), prompt.User), ct);

            using (await _gate.EnterAsync(ct))
            {
                string detail = job.Apply(Context(job), prompt, reply);
                JobMemory mem = _memory[job.Id];
                // The covered range has now been shown to the model whether or not it acted.
                if (prompt.CoveredThroughSeq >= 0)
                    mem.LastSeq = Math.Max(mem.LastSeq, prompt.CoveredThroughSeq);
                // A CoveredMinute of zero or less falls back to the current clock.
                mem.LastMinute = prompt.CoveredMinute > 0 ? prompt.CoveredMinute : _world.Clock.TotalMinutes;
                mem.TurnsSince = 0;
                SyncCursor(job.Id, mem);
                _applied();
                // "Again" is judged from a fresh context after the writes and the reset cursor.
                return (Line(job, "done", detail, clock), Enabled && job.IsDue(Context(job)));
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return (Line(job, "failed", Loc.Pick("Stopped.", "已中止。"), clock), false);
        }
        catch (Exception ex)
        {
            // A model problem must never break the player's game.
            return (Line(job, "failed", ex is JobRejected or BrainException ? ex.Message : ex.GetType().Name + ": " + ex.Message, clock), false);
        }
    }

    private static JobLine Line(IBackgroundJob job, string status, string detail, Stopwatch clock)
        => new(job.Label, status, detail, Math.Round(clock.Elapsed.TotalSeconds, 1), DateTimeOffset.Now);

    public void Dispose()
    {
        // Dispose does not wait for the pump. It stops at its next dequeue check, and pending gate
        // waits see the cancelled token.
        _stop.Cancel();
        _stop.Dispose();
    }
}
