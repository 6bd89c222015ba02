/*
 * Holds the timestamps for an archive entry. The write time is always set, while the access and
 * creation times may be null. They are either given directly or read from a local path, and the
 * write time falls back to the current local time.
 */
using System;
using Rebex.IO;

internal class EntryLocation
{
    public DateTime WriteTime;
    public DateTime? AccessTime;
    public DateTime? CreatedTime;

    public EntryLocation()
    {
        // by default LastWrite time is now
        this.WriteTime = DateTime.Now;
    }

    public EntryLocation(DateTime lastWriteTime)
    {
        this.WriteTime = lastWriteTime;
    }

    public EntryLocation(string localPath, bool followDirLink)
    {
        if (localPath == null)
        {
            // init at now
            this.WriteTime = DateTime.Now;
            return;
        }
        LocalItem item = new LocalItem(localPath);
        // A local item that reports no write time still gets the current time, so WriteTime is
        // never left unset.
        this.WriteTime = item.LastWriteTime ?? DateTime.Now;
        this.AccessTime = item.LastAccessTime;
        this.CreatedTime = item.CreationTime;
    }
}
