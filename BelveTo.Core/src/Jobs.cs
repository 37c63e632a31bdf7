/*
 * Runs queued download-and-install jobs one at a time on a single background worker. Add and
 * Resume set a job to Waiting and ring a semaphore; the loop takes the first Waiting job, marks it
 * Downloading and awaits the Work delegate with a token linked to the queue's quit token. The
 * delegate reports back through Progress, BeginInstall, Stage and StartOver. Like every other
 * change, these take the lock on the job list, and readers only ever get copies. Pause and Cancel
 * cancel a job's token; the loop turns that into Paused and any other exception into Failed,
 * unless a pause got there first.
 */
using System.IO;

namespace BelveTo.Core;

/// <summary>One download and install.
///
/// It belongs to the queue, which copies it out before showing it, so whoever is drawing it
/// never shares one with the thing working on it.</summary>
public sealed class Job
{
    /// <summary>
    /// The key for the job: the queue holds at most one job per app.
    /// </summary>
    public required string AppId { get; init; }
    public required string Name { get; init; }
    public required string Version { get; init; }
    /// <summary>What kind of job this is, for labelling, not for acting.</summary>
    public required string Kind { get; init; }
    public JobState State { get; internal set; }
    /// <summary>
    /// Bytes downloaded so far. It starts at what was already on disk and is set to Total when the
    /// job is done.
    /// </summary>
    public long Done { get; internal set; }
    public long Total { get; init; }
    /// <summary>
    /// Bytes per second, smoothed by Progress; it is set to 0 whenever the job stops moving.
    /// </summary>
    public double Speed { get; internal set; }
    /// <summary>Where checking and unpacking have got to, once the bytes are all here.</summary>
    public string Stage { get; internal set; } = "";
    /// <summary>
    /// From 0 to 1 within the current stage. Unpacking at 0.5 gives a Share of 0.95, and Checking
    /// at 0.5 gives 0.875.
    /// </summary>
    public double StageShare { get; internal set; }
    public string? Error { get; internal set; }

    /// <summary>
    /// Failed and Done count as ended, so Add replaces them and ClearFinished removes them.
    /// </summary>
    public bool Active => State is JobState.Waiting or JobState.Downloading
                               or JobState.Installing or JobState.Paused;

    /// <summary>Where checking and unpacking share the last 15% between them;
    /// downloading takes the first 85%.</summary>
    public double Share => State switch
    {
        JobState.Installing => Stage == "Unpacking"
            ? 0.9 + 0.1 * StageShare
            : 0.85 + 0.05 * StageShare,
        JobState.Done => 1,
        _ => Total > 0 ? 0.85 * Done / Total : 0
    };

    /// <summary>The queue's copy, for whoever draws it.</summary>
    internal Job Copy() => (Job)MemberwiseClone();

    /// <summary>
    /// Handed to the Work delegate, and handed back by Cancel.
    /// </summary>
    internal CatalogApp App = null!;
    /// <summary>
    /// Made anew by the loop each time the job starts.
    /// </summary>
    internal CancellationTokenSource? Stop;   // cancels whatever this one is doing now
    /// <summary>
    /// Seconds on the tick clock at the last speed sample, where 0 means no sample yet; SpeedFrom
    /// is the byte count at that moment.
    /// </summary>
    internal double SpeedAt;
    internal long SpeedFrom;
}

/// <summary>Takes apps from a queue one at a time.
///
/// Jobs are changed only under the queue's lock; whoever draws them gets copies, so it never
/// reads a field half way through a change.</summary>
public sealed class JobQueue : IDisposable
{
    public delegate Task Work(Job job, CatalogApp app, CancellationToken stop);

    private readonly Work _work;
    private readonly Action<string> _log;
    /// <summary>
    /// Called after each change, always outside the lock.
    /// </summary>
    private readonly Action _changed;
    private readonly List<Job> _jobs = [];
    /// <summary>
    /// Released once for each job set to Waiting. A release can find no Waiting job, and the loop
    /// then waits again.
    /// </summary>
    private readonly SemaphoreSlim _bell = new(0);
    /// <summary>
    /// Linked into every job's token, so Dispose stops the job under way as well.
    /// </summary>
    private readonly CancellationTokenSource _quit = new();
    private readonly Task _worker;

    public event Action<Job>? Finished;
    public event Action<Job>? Failed;

    public JobQueue(Work work, Action changed, Action<string> log)
    {
        _work = work;
        _changed = changed;
        _log = log;
        // The worker starts here and runs until Dispose.
        _worker = Task.Run(Loop);
    }

    /// <summary>Copies of the jobs, so whoever is drawing them reads nothing that is changing.</summary>
    public List<Job> All { get { lock (_jobs) return _jobs.Select(j => j.Copy()).ToList(); } }

    public Job? Find(string id) { lock (_jobs) return Mine(id)?.Copy(); }
    /// <summary>
    /// Returns the live job, so it is only called under the lock.
    /// </summary>
    private Job? Mine(string id) => _jobs.Find(j => j.AppId == id);

    /// <summary>Puts an app in line, unless it already has an active job; a finished one for
    /// the same app is replaced.</summary>
    public void Add(CatalogApp a, string kind, long alreadyHere, bool paused)
    {
        var job = new Job
        {
            AppId = a.Id, Name = a.Name, Version = a.Version, Kind = kind,
            Total = a.Package.Size, Done = alreadyHere,
            State = paused ? JobState.Paused : JobState.Waiting,
            App = a
        };
        lock (_jobs)
        {
            // The same app twice at once would be the same download twice over;
            // the one already there is the one to keep.
            var clash = Mine(a.Id);
            // The new request is dropped without notice; the job already there keeps its progress.
            if (clash is not null && clash.Active) return;
            _jobs.RemoveAll(j => j.AppId == a.Id);   // one that ended before doesn't get in the way
            _jobs.Add(job);
        }
        _changed();
        // A paused job rings no bell; Resume rings it later.
        if (!paused) _bell.Release();
    }

    public void Pause(string id)
    {
        lock (_jobs)
        {
            var j = Mine(id);
            // An install cannot be paused. A Waiting job only changes state, and the loop passes
            // it by.
            if (j is not null && j.State is (JobState.Waiting or JobState.Downloading))
            {
                j.State = JobState.Paused;
                j.Speed = 0;
                j.Stop?.Cancel();   // the copy stops; whatever was written is still there to be asked for
            }
        }
        _changed();
    }

    public void Resume(string id)
    {
        lock (_jobs)
        {
            var j = Mine(id);
            // A Failed job is also resumed, which is how a failure is tried again.
            if (j is null || j.State is not (JobState.Paused or JobState.Failed)) return;
            j.State = JobState.Waiting;   // lines up behind the download that is under way
            j.Error = null;               // a failure is something to try again, not one to keep shown
            j.SpeedAt = 0;                // speed is measured afresh
        }
        _changed();
        _bell.Release();
    }

    /// <summary>Takes the app off the list, after stopping whatever this one was doing.
    /// An install already under way is not stopped; nothing is returned then.</summary>
    public CatalogApp? Cancel(string id)
    {
        Job? took;
        lock (_jobs)
        {
            took = Mine(id);
            // State is set to Paused before cancelling. When the loop catches the cancellation,
            // the job is then neither Downloading nor Installing, so no Failed event is raised for
            // it.
            if (took is null || took.State == JobState.Installing) return null;
            took.State = JobState.Paused;
            took.Stop?.Cancel();
            _jobs.Remove(took);
        }
        _changed();
        return took.App;
    }

    public void ClearFinished()
    {
        lock (_jobs) _jobs.RemoveAll(j => !j.Active);
        _changed();
    }

    /// <summary>How far the current download is.
    /// Works out how fast it is going as well, and steadily enough to read: a step back
    /// starts the measuring again.</summary>
    internal void Progress(Job j, long bytes)
    {
        var now = Environment.TickCount64 / 1000.0;
        lock (_jobs)
        {
            // A first sample, or fewer bytes than before (a restart), sets a new baseline. After
            // at least 0.5 s a rate is taken and blended: 2 MB/s so far and 4 MB/s now give 2.8
            // MB/s. A speed of 0 takes the new rate as it is.
            if (j.SpeedAt == 0 || bytes < j.SpeedFrom) { j.SpeedAt = now; j.SpeedFrom = bytes; }
            else if (now - j.SpeedAt >= 0.5)
            {
                var rate = (bytes - j.SpeedFrom) / (now - j.SpeedAt);
                j.Speed = j.Speed <= 0 ? rate : j.Speed * 0.6 + rate * 0.4;
                j.SpeedAt = now; j.SpeedFrom = bytes;
            }
            j.Done = bytes;
        }
    }

    /// <summary>Marks the download finished and the install begun.
    /// A pause that arrived before this throws here, under the lock, so a paused job is
    /// never installed.</summary>
    internal void BeginInstall(Job j, CancellationToken stop)
    {
        lock (_jobs)
        {
            // Thrown under the lock, so a pause cannot slip in between this check and the change
            // to Installing.
            stop.ThrowIfCancellationRequested();
            j.State = JobState.Installing;
            j.Speed = 0;
            j.Stage = "Checking";
            j.StageShare = 0;
        }
        _changed();
    }

    internal void Stage(Job j, string stage, double share)
    {
        // Calls no changed callback; the step shows up on the next change or the next read of All.
        lock (_jobs) { j.Stage = stage; j.StageShare = share; }
    }

    /// <summary>From the top again: the download restarts from nothing.</summary>
    internal void StartOver(Job j)
    {
        lock (_jobs)
        {
            j.State = JobState.Downloading;
            j.Done = 0;
            j.SpeedAt = 0;
        }
        _changed();
    }

    private async Task Loop()
    {
        while (true)
        {
            // Waits for a bell; the quit token ends the loop.
            try { await _bell.WaitAsync(_quit.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }

            Job job;
            CancellationToken stop;
            lock (_jobs)
            {
                var next = _jobs.Find(j => j.State == JobState.Waiting);
                // The job that rang may have been paused or cancelled since; with nothing Waiting
                // the loop goes back to waiting.
                if (next is null) continue;
                next.State = JobState.Downloading;
                next.Stop = CancellationTokenSource.CreateLinkedTokenSource(_quit.Token);
                job = next;
                stop = job.Stop.Token;
            }
            _changed();

            try
            {
                // Awaited outside the lock, so Pause, Cancel and the progress calls can take it
                // meanwhile.
                await _work(job, job.App, stop).ConfigureAwait(false);
                lock (_jobs) { job.State = JobState.Done; job.Done = job.Total; }
                _changed();
                Finished?.Invoke(job.Copy());
            }
            catch (OperationCanceledException)
            {
                // Stopped on purpose: paused, or the app is closing. What was written stays.
                lock (_jobs) { if (job.State is JobState.Downloading or JobState.Installing) job.State = JobState.Paused; }
                _changed();
            }
            catch (Exception e)
            {
                // Expected errors show their own message. Anything else is logged with its stack
                // trace and shown with a general message.
                var expected = e is PackageRejected or IOException or UnauthorizedAccessException
                    or InvalidOperationException or HttpRequestException;
                _log(job.AppId + ": " + (expected ? e.Message : e.ToString()));
                bool failed;
                lock (_jobs)
                    if (job.State is JobState.Downloading or JobState.Installing)
                    {
                        failed = true;
                        job.State = JobState.Failed;
                        job.Speed = 0;
                        job.Error = expected ? e.Message : "Something went wrong. Try again.";
                    }
                    else failed = false;   // paused while it was running
                _changed();
                // The event gets a copy, raised on the worker's thread.
                if (failed) Failed?.Invoke(job.Copy());
            }
            // This run's token source goes with it; the next run of the job makes a new one.
            finally { lock (_jobs) { job.Stop?.Dispose(); job.Stop = null; } }
        }
    }

    public void Dispose()
    {
        _quit.Cancel();
        // Waits up to 5 s for the loop to end after the quit token is cancelled.
        try { _worker.Wait(5000); } catch (AggregateException) { }
    }
}
