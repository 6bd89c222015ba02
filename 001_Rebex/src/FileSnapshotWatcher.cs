/*
 * Keeps an in-memory snapshot of one file's bytes and SHA-1 hash, and reloads it when a
 * FileSystemWatcher reports a change. Change events go through _changeReaction, which is built
 * around FileExists; that method reads the file and passes the bytes to ParseData, which skips
 * content whose hash matches the current one. Every published snapshot goes through
 * LoadCallbackInvoker, which sets Current, runs the matching callback and completes the task that
 * WaitForChangeAsync callers are awaiting.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Castle.Core;

internal class FileSnapshotWatcher : IDisposable, IStartable
{
    private readonly string _fileName;
    private FileSystemWatcher _watcher;
    private TaskCompletionSource<BytePair> _completionSource;
    private readonly Action<BytePair> _callback;
    private readonly Action _noChangeCallback;
    private int _generation;
    private readonly DrainingDisposable _changeReaction;
    private readonly HashAlgorithm _hashAlgorithm = SHA1.Create();
    private readonly object _lockSynchronizationObject = new object();

    public FileSnapshotWatcher(string fileName, bool start, bool createIfMissing, Action<BytePair> callback = null, Action noChangeCallback = null)
    {
        if (fileName == null)
        {
            throw new ArgumentNullException(nameof(fileName));
        }

        _fileName = fileName;
        _callback = callback;
        _noChangeCallback = noChangeCallback;
        // Path.GetDirectoryName gives null for a root path and an empty string for a bare file
        // name, so these become "/" and "." to keep FileSystemWatcher from rejecting the path.
        var directoryName = Path.GetDirectoryName(fileName);
        if (directoryName == null)
        {
            directoryName = "/";
        }

        if (directoryName == string.Empty)
        {
            directoryName = ".";
        }

        _watcher = new FileSystemWatcher(directoryName, Path.GetFileName(fileName));

        _watcher.Changed += FileChanged;
        _watcher.Deleted += FileDeleted;

        _changeReaction = new DrainingDisposable(FileExists);

        _completionSource = new TaskCompletionSource<BytePair>();

        // With createIfMissing set, Current is filled right away, either from the file on disk or
        // with an empty pair.
        if (createIfMissing)
        {
            if (File.Exists(_fileName))
            {
                FileExists();
            }
            else
            {
                LoadCallbackInvoker(BytePair.Empty);
            }
        }

        if (start)
        {
            Start();
        }
    }

    public BytePair Current { get; private set; }

    /// <summary>
    ///     Load file
    /// </summary>
    private void FileExists()
    {
        lock (_lockSynchronizationObject)
        {
            byte[] fileData;
            try
            {
                fileData = File.ReadAllBytes(_fileName);
            }
            catch (FileNotFoundException)
            {
                LoadCallbackInvoker(BytePair.Empty);
                return;
            }
            catch (IOException)
            {
                // An IOException such as a sharing violation while another process writes is
                // retried after 100 ms through _changeReaction, instead of publishing a partial
                // read.
                Task.Delay(100).ContinueWith((t) => _changeReaction.BeginDrain());
                return;
            }

            ParseData(fileData);
        }
    }

    private BytePair ParseData(byte[] fileData)
    {
        lock (_lockSynchronizationObject)
        {
            byte[] sha1;
            sha1 = _hashAlgorithm.ComputeHash(fileData);

            var previousHash = Current.Second;

            // Identical content returns the existing snapshot, so no callback fires and waiters
            // are not released.
            if (previousHash != null && previousHash.SequenceEqual(sha1))
            {
                return Current;
            }

            // Increment minus one numbers snapshots from zero: the first new content gets
            // generation 0 and the next gets 1.
            BytePair data = new BytePair(fileData, sha1, Interlocked.Increment(ref _generation) - 1);

            return LoadCallbackInvoker(data);
        }
    }

    private BytePair LoadCallbackInvoker(BytePair data)
    {
        Current = data;

        // A pair with a null First, as in a missing or deleted file, fires only the no-change
        // callback.
        if (data.First == null)
        {
            var callback = _noChangeCallback;
            callback?.Invoke();
        }
        else
        {
            var callback = _callback;
            callback?.Invoke(data);
        }

        // The completion source is swapped before the old one is completed, so waiters that
        // already hold the old task get this snapshot and later waiters get the next one.
        Interlocked.Exchange(ref _completionSource, new TaskCompletionSource<BytePair>()).SetResult(data);
        return data;
    }

    public void Dispose()
    {
        _watcher?.Dispose();
        _watcher = null;
    }

    public void Start()
    {
        _watcher.EnableRaisingEvents = true;
    }

    public void Stop()
    {
        _watcher.EnableRaisingEvents = false;
    }

    public async Task<BytePair> WaitForChangeAsync(TimeSpan timeOut)
    {
        var timeoutTask = Task.Delay(timeOut);
        // The task is captured once, so only a load that happens after this call can complete it.
        var completionTask = _completionSource.Task;
        await Task.WhenAny(timeoutTask, completionTask).ConfigureAwait(false);

        // The delay task is not cancelled; a timeout is detected only because the completion task
        // is still pending.
        if (!completionTask.IsCompleted)
            throw new TimeoutException();

        return completionTask.Result;
    }

    public async Task<BytePair> SaveContentAsync(byte[] newValue)
    {
        await using var fs = File.OpenWrite(_fileName);
        fs.SetLength(0);
        // The hash is updated before the write, so the Changed event caused by this write finds a
        // matching hash and does not raise the callbacks again.
        var result = ParseData(newValue);
        await fs.WriteAsync(newValue, 0, newValue.Length).ConfigureAwait(false);
        return result;
    }

    private void FileChanged(Object sender, FileSystemEventArgs args)
    {
        if (args.ChangeType != WatcherChangeTypes.Changed)
        {
            return;
        }

        _changeReaction.BeginDrain();
    }

    private void FileDeleted(Object sender, FileSystemEventArgs args) => LoadCallbackInvoker(BytePair.Empty);
}
