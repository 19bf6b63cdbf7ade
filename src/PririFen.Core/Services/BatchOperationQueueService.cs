/*
 * Persists batch jobs to a JSON file next to the configuration file and runs them one at a time on
 * a single background worker. Enqueue appends a job, saves the list and calls Start. The worker
 * repeatedly takes the first Queued or Running job, runs it, and stops once none is left. Each job
 * opens its library database, skips items already in its report, then remuxes or hashes each
 * remaining item, saving the list and raising JobChanged before every item and once at the end.
 * One lock guards the job list, while the worker changes each job object outside that lock.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using PririFen.Config;
using PririFen.Database;
using PririFen.Models;
using PririFen.Services.Remux;

namespace PririFen.Services;

/// <summary>
/// Keeps batch operations in a JSON file beside the configuration and runs them one at a time in the background.
/// </summary>
public sealed class BatchOperationQueueService
{
    public const string JobsFileName = "batch-jobs.json";

    /// <summary>
    /// Enums are written as names rather than numbers, with indented output; the same options read
    /// the file back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly AppConfig _config;
    private readonly string _jobsPath;
    /// <summary>
    /// Every access to the list goes through _syncRoot, because the worker, Enqueue and Jobs can
    /// reach it from different threads.
    /// </summary>
    private readonly List<BatchOperationJob> _jobs;
    private readonly object _syncRoot = new();
    /// <summary>
    /// Starts as a completed task, so Start can always return a valid task.
    /// </summary>
    private Task _worker = Task.CompletedTask;
    /// <summary>
    /// True from the moment a worker is launched until it finds no job left; read and written only
    /// under _syncRoot.
    /// </summary>
    private bool _isRunning;

    public BatchOperationQueueService(ConfigService configService, AppConfig config)
    {
        _config = config;
        // The jobs file sits in the directory of the configuration file.
        _jobsPath = Path.Combine(Path.GetDirectoryName(configService.ConfigPath)!, JobsFileName);
        // A missing file gives an empty list, and so does a file holding JSON null, but invalid
        // JSON makes the constructor throw. Jobs an earlier process left Running load unchanged
        // and the worker resumes them.
        _jobs = File.Exists(_jobsPath)
            ? JsonSerializer.Deserialize<List<BatchOperationJob>>(File.ReadAllText(_jobsPath), JsonOptions) ?? []
            : [];
    }

    /// <summary>
    /// Raised on the worker thread whenever a job's state, progress or report changes.
    /// </summary>
    public event EventHandler<BatchOperationJob>? JobChanged;

    public IReadOnlyList<BatchOperationJob> Jobs
    {
        get
        {
            lock (_syncRoot)
            {
                // Returns a copy of the list, so callers can enumerate while jobs are added. The
                // job objects inside are shared and keep changing.
                return _jobs.ToList();
            }
        }
    }

    public BatchOperationJob Enqueue(MediaLibraryConfig library, BatchOperationKind kind, string category = "")
    {
        var job = new BatchOperationJob
        {
            LibraryId = library.Id,
            LibraryName = library.Name,
            LibraryRoot = library.RootPath,
            Category = category,
            Kind = kind
        };
        // The job is added and saved under the lock; Start then launches a worker only if none is
        // active.
        lock (_syncRoot)
        {
            _jobs.Add(job);
            Save();
        }

        Start();
        return job;
    }

    /// <summary>
    /// Runs the queued jobs, and the one a closed application left running, unless the worker already runs.
    /// </summary>
    /// <returns>The worker, finished once no job is waiting.</returns>
    public Task Start()
    {
        lock (_syncRoot)
        {
            // Only one worker runs at a time; a call made while it runs returns the same task.
            if (!_isRunning)
            {
                _isRunning = true;
                _worker = Task.Run(RunQueuedJobsAsync);
            }

            return _worker;
        }
    }

    private async Task RunQueuedJobsAsync()
    {
        while (true)
        {
            BatchOperationJob? job;
            lock (_syncRoot)
            {
                // Taking Running as well as Queued lets an interrupted job resume, and taking the
                // first match runs jobs in the order they were added.
                job = _jobs.FirstOrDefault(queued => queued.State is BatchOperationState.Queued or BatchOperationState.Running);
                if (job is null)
                {
                    // The flag is cleared inside the same lock Enqueue uses, so a job added right
                    // after this check makes Start launch a fresh worker instead of waiting unrun.
                    _isRunning = false;
                    return;
                }
            }

            // Runs outside the lock, so Jobs, Enqueue and Start are not blocked during a long job.
            await RunJobAsync(job);
        }
    }

    private async Task RunJobAsync(BatchOperationJob job)
    {
        job.State = BatchOperationState.Running;
        // Keeps the first start time when a job is resumed.
        job.StartedUtc ??= DateTime.UtcNow;
        try
        {
            // A new database service and remux service are created for each job run, using the
            // library root stored on the job rather than the current configuration.
            var databaseService = new DatabaseService(Path.Combine(job.LibraryRoot, "database.sqlite"));
            var remuxService = new MkvRemuxService(_config);
            // Collects both the source and target paths of earlier entries, ignoring case, so
            // items already reported, including a remux's output file, are skipped when an
            // interrupted job runs again. Integrity checks that pass add no entry, so those files
            // are hashed again.
            var reportedPaths = job.ReportEntries
                .SelectMany(entry => new[] { entry.SourcePath, entry.TargetPath })
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Integrity checks cover every item. Remux takes only items whose Category equals the
            // job's, ignoring case, so an empty job category matches only items with an empty
            // category.
            var items = databaseService.GetAllMediaItems()
                .Where(item => job.Kind == BatchOperationKind.IntegrityCheck
                    || item.Category.Equals(job.Category, StringComparison.OrdinalIgnoreCase))
                .Where(item => !reportedPaths.Contains(Path.Combine(job.LibraryRoot, item.RelativePath)))
                .ToList();
            for (var index = 0; index < items.Count; index++)
            {
                job.CurrentItem = items[index].RelativePath;
                // Integer percent of items finished before this one: the third of 8 items (index
                // 2) gives 25. It never reaches 100 inside the loop, and an empty list skips the
                // loop, so nothing divides by zero.
                job.ProgressPercent = index * 100 / items.Count;
                // Persists CurrentItem and progress before each item starts.
                SaveAndNotify(job);

                BatchOperationReportEntry? entry;
                try
                {
                    // A null entry means there is nothing to report for the item.
                    entry = job.Kind == BatchOperationKind.Remux
                        ? await remuxService.RemuxAsync(databaseService, job.LibraryRoot, items[index])
                        : await CheckIntegrityAsync(databaseService, job.LibraryRoot, items[index]);
                }
                catch (Exception exception)
                {
                    entry = new BatchOperationReportEntry
                    {
                        Status = BatchOperationReportStatus.Failed,
                        SourcePath = Path.Combine(job.LibraryRoot, items[index].RelativePath),
                        MessageKey = "BatchQueue.Report.ItemError",
                        Diagnostic = exception.Message
                    };
                }

                if (entry is not null)
                {
                    // Entries are added under the lock because Save on another thread may be
                    // serializing this job's list at the same moment.
                    lock (_syncRoot)
                    {
                        job.ReportEntries.Add(entry);
                    }
                }
            }

            job.State = BatchOperationState.Completed;
        }
        catch (Exception exception)
        {
            job.State = BatchOperationState.Failed;
            job.ResultMessage = exception.Message;
        }

        // Cleared and timestamped for both outcomes, before the final save and notification.
        job.CurrentItem = "";
        job.CompletedUtc = DateTime.UtcNow;
        SaveAndNotify(job);
    }

    /// <summary>
    /// Hashes the file with SHA-256 and stores the new hash and local check time in the database
    /// before comparing it with the hash the item held when loaded. A missing file gives a Failed
    /// entry, no earlier hash or a match gives null, and a changed hash gives a Failed entry whose
    /// diagnostic reads "old -&gt; new".
    /// </summary>
    private static async Task<BatchOperationReportEntry?> CheckIntegrityAsync(
        DatabaseService databaseService,
        string libraryRoot,
        MediaItem item)
    {
        var filePath = Path.Combine(libraryRoot, item.RelativePath);
        if (!File.Exists(filePath))
        {
            return new BatchOperationReportEntry
            {
                Status = BatchOperationReportStatus.Failed,
                SourcePath = filePath,
                MessageKey = "BatchQueue.Integrity.FileMissing"
            };
        }

        string sha256;
        await using (var stream = File.OpenRead(filePath))
        {
            // Lowercase hex of 64 characters; the == below is an exact ordinal comparison, so it
            // matches only a stored value written the same way.
            sha256 = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream));
        }

        databaseService.UpdateMediaItemIntegrity(item.Id, sha256, DateTime.Now);
        if (string.IsNullOrEmpty(item.FileHashSha256) || item.FileHashSha256 == sha256)
        {
            return null;
        }

        return new BatchOperationReportEntry
        {
            Status = BatchOperationReportStatus.Failed,
            SourcePath = filePath,
            MessageKey = "BatchQueue.Integrity.HashChanged",
            Diagnostic = item.FileHashSha256 + " -> " + sha256
        };
    }

    /// <summary>
    /// The event is raised after the lock is released, on the calling thread, which is normally the
    /// worker.
    /// </summary>
    private void SaveAndNotify(BatchOperationJob job)
    {
        lock (_syncRoot)
        {
            Save();
        }

        JobChanged?.Invoke(this, job);
    }

    private void Save()
    {
        // Creates the directory if needed, then rewrites the whole file with every job; callers
        // hold _syncRoot.
        Directory.CreateDirectory(Path.GetDirectoryName(_jobsPath)!);
        File.WriteAllText(_jobsPath, JsonSerializer.Serialize(_jobs, JsonOptions));
    }
}
