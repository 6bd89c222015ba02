/*
 * Keeps an in-memory snapshot of one file's bytes and SHA-1 hash, refreshed by a
 * FileSystemWatcher. Change events notify the SignalLoop built around UpdateFromFile, which reads
 * the file and hands the bytes to UpdateFromContent; content whose hash matches the current
 * snapshot is ignored, and otherwise a new ByteBlocks with the next version number is made.
 * UpdateState publishes each state: it sets Current, calls onDeleted or onUpdate, and completes
 * the pending task that WaitForChangeAsync awaits. Reading and hashing run under the cs lock.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

internal class FileWatcher : IDisposable, Castle.Core.IStartable {

    private readonly string filename;
    private FileSystemWatcher watcher;
    private TaskCompletionSource<ByteBlocks> tcs;
    private readonly HashAlgorithm sha1 = SHA1.Create();
    private readonly Action<ByteBlocks> onUpdate;
    private readonly Action onDeleted;
    private readonly object cs = new();

    private int version;
    private readonly SignalLoop invoke;
    private ByteBlocks snapshot;

    public FileWatcher(string fileName, bool autostart, bool loadInitialState, Action<ByteBlocks> onUpdate = null, Action onDeleted = null)
    {
        filename = fileName ?? throw new ArgumentNullException(nameof(fileName));
        this.onUpdate = onUpdate;
        this.onDeleted = onDeleted;

        var directoryName = Path.GetDirectoryName(fileName);

        // A root path yields null, so "/" is watched instead.
        if (directoryName == null)
        {
            directoryName = "/";
        }

        var folder = directoryName;

        // A bare file name has an empty directory, which means the current directory.
        if (folder == string.Empty)
        {
            folder = ".";
        }

        this.invoke = new SignalLoop(() => UpdateFromFile());

        this.watcher = new(folder, Path.GetFileName(fileName));

        watcher.Changed += this.OnChanged;
        watcher.Deleted += this.OnDeleted;

        this.tcs = new();

        if (loadInitialState)
        {
            // A missing file at startup publishes the empty state, so onDeleted fires.
            if (!File.Exists(this.filename))
            {
                UpdateState(ByteBlocks.Empty);
            }
            else
            {
                UpdateFromFile();
            }
        }

        if(autostart)
        {
            this.Start();
        }
    }

    public ByteBlocks Current { get => snapshot; private set => snapshot = value; }

    private void UpdateFromFile()
    {
        lock (cs)
        {
            byte[] bytes;

            try
            {
                bytes = File.ReadAllBytes(this.filename);
            }
            catch (FileNotFoundException)
            {
                UpdateState(ByteBlocks.Empty);
                return;
            }
            catch (IOException)
            {
                Task.Delay(100).ContinueWith(t => invoke.Notify());
                return;
            }

            UpdateFromContent(bytes);
        }
    }

    private ByteBlocks UpdateFromContent(byte[] contentBytes)
    {
        lock (cs)
        {
            var hash = sha1.ComputeHash(contentBytes);

            var current = this.snapshot?.Second;

            // Unchanged content returns the existing snapshot without callbacks or completing
            // waiters.
            if (current != null && current.SequenceEqual(hash))
                return snapshot;

            // Subtracting one gives the value before the increment, so the first content gets
            // version 0, the next 1.
            var newVersion = new ByteBlocks(contentBytes, hash, Interlocked.Increment(ref version) - 1);

            return UpdateState(newVersion);
        }
        
    }

    private ByteBlocks UpdateState(ByteBlocks newState)
    {
        this.Current = newState;

        if (newState.First == null)
        {
            onDeleted?.Invoke();
        } else
        {
            onUpdate?.Invoke(newState);
        }

        // Swapping before SetResult means a continuation that waits again gets the next change,
        // not this completed task.
        var t = Interlocked.Exchange(ref tcs, new()); //Force new for next
        t.SetResult(newState);

        return newState;
    }

    public void Dispose()
    {
        watcher?.Dispose();
        watcher = null;
    }

    public void Start()
    {
        watcher.EnableRaisingEvents = true;
    }

    public void Stop()
    {
        watcher.EnableRaisingEvents = false;
    }

    public async Task<ByteBlocks> WaitForChangeAsync(TimeSpan timeout)
    {
        var delay = Task.Delay(timeout);
        // Only the first state published after this call satisfies the wait; on timeout a
        // TimeoutException is thrown.
        var change = tcs.Task;

        await Task.WhenAny(delay, change).ConfigureAwait(false);

        if (change.IsCompleted)
        {
            return change.Result;
        }

        throw new TimeoutException();
    }

    public async Task<ByteBlocks> WriteFileAsync(byte[] contentBytes)
    {
        await using (var target = File.OpenWrite(this.filename))
        {
            target.SetLength(0);

            // The snapshot takes the new hash before writing, so a Changed event that reads the
            // finished file finds a match and publishes nothing more.
            var result = UpdateFromContent(contentBytes);

            await target.WriteAsync(contentBytes, 0, contentBytes.Length).ConfigureAwait(false);

            return result;
        }
    }

    private void OnChanged(object sender, FileSystemEventArgs e)
    {
        if (e.ChangeType != WatcherChangeTypes.Changed)
        {
            return;
        }

        invoke.Notify();
    }

    private void OnDeleted(object sender, FileSystemEventArgs e)
    {
        UpdateState(ByteBlocks.Empty);
    }
}
