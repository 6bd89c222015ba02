using System;
using System.Globalization;
using System.Text;

namespace Rebex
{
    /// <summary>
    /// Base of the log writers: drops entries below <see cref="Level"/>, formats each entry as one
    /// line (data blocks as a hex dump after it) and hands the text to <see cref="WriteMessage"/>.
    /// </summary>
    public abstract class LogWriterBase : ILogWriter, IDisposable
    {
        private LogLevel level = LogLevel.Info;

        public LogLevel Level
        {
            get { return level; }
            set { level = value; }
        }

        protected virtual bool IsDisposed
        {
            get { return false; }
        }

        /// <summary>
        /// Logs that an instance of a library component starts, naming the component.
        /// </summary>
        internal static void LogStart(ILogWriter writer, ProductInfo product, Type objectType, int objectId)
        {
            if (writer != null)
                writer.Write(LogLevel.Info, objectType, objectId, "Info", product.Name + " component.");
        }

        public virtual void Write(LogLevel level, Type objectType, int objectId, string area, string message)
        {
            if (level < this.level)
                return;

            WriteLogEntry(level, objectType, objectId, area, message);
        }

        public virtual void Write(LogLevel level, Type objectType, int objectId, string area, string message, byte[] buffer, int offset, int length)
        {
            if (level < this.level)
                return;

            StringBuilder text = new StringBuilder(message);
            if (buffer != null)
            {
                for (int line = 0; line < length; line += 16)
                {
                    text.AppendLine();
                    text.AppendFormat(CultureInfo.InvariantCulture, " {0:X4} |", line);
                    int count = Math.Min(16, length - line);
                    for (int i = 0; i < count; i++)
                        text.AppendFormat(CultureInfo.InvariantCulture, "{0}{1:X2}", i == 8 ? "-" : " ", buffer[offset + line + i]);
                }
            }

            WriteLogEntry(level, objectType, objectId, area, text.ToString());
        }

        /// <summary>Formats an entry that passed the level check and writes it.</summary>
        public virtual void WriteLogEntry(LogLevel level, Type objectType, int objectId, string area, string message)
        {
            string line = string.Format(
                CultureInfo.InvariantCulture,
                "{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}({3}) {4}: {5}",
                DateTime.Now,
                level,
                objectType != null ? objectType.Name : "-",
                objectId,
                area,
                message);

            WriteMessage(line + Environment.NewLine);
        }

        /// <summary>Writes a formatted line; the default drops it.</summary>
        protected virtual void WriteMessage(string line)
        {
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
