/*
 * Tracks one user's failed and successful logins as a LiteDB document keyed by username, and
 * applies an account lockout policy to them. The times are held in memory as UTC, and the Internal
 * properties are the stored fields: they write values with Unspecified kind and mark them as Utc
 * when read back. UpdateLoginHistoryOnLogin never changes the current object. It returns either
 * this same instance or a copy with updated counters and times, so the caller must keep the
 * returned value.
 */
using System;
using Rebex.SftpServer.Config.RuntimeConfig;

namespace Rebex.SftpServer.Users
{
    public class UserLoginHistory
    {
        public UserLoginHistory()
        {
        }

        public UserLoginHistory(string username)
        {
            Username = username;
        }

        /// <summary>
        /// Copies all four values, so UpdateLoginHistoryOnLogin can build each update without
        /// touching its source.
        /// </summary>
        public UserLoginHistory(UserLoginHistory lh)
        {
            Username = lh.Username;
            LastFailedLoginUtc = lh.LastFailedLoginUtc;
            FailedLoginCount = lh.FailedLoginCount;
            LastSuccessfulLoginUtc = lh.LastSuccessfulLoginUtc;
        }

        public int FailedLoginCount
        {
            get => failedLoginCount;
            set => failedLoginCount = value;
        }

        [LiteDB.BsonIgnore]
        public DateTime? LastFailedLoginUtc
        {
            get => lastFailedLoginUtc;
            set => lastFailedLoginUtc = value;
        }

        [LiteDB.BsonField("LastFailedLoginUtc")]
        // ReSharper disable once UnusedMember.Global
        public DateTime? LastFailedLoginUtcInternal
        {
            // The stored value drops its Utc kind on write, and the setter restores that kind on
            // read.
            get => LastFailedLoginUtc.SelectValue(v => DateTime.SpecifyKind(v, DateTimeKind.Unspecified));
            set => LastFailedLoginUtc = value.SelectValue(v => DateTime.SpecifyKind(v, DateTimeKind.Utc));
        }

        [LiteDB.BsonIgnore]
        public DateTime? LastSuccessfulLoginUtc
        {
            get => lastSuccessfulLoginUtc;
            set => lastSuccessfulLoginUtc = value;
        }

        [LiteDB.BsonField("LastSuccessfulLoginUtc")]
        // ReSharper disable once UnusedMember.Global
        public DateTime? LastSuccessfulLoginUtcInternal
        {
            get => LastSuccessfulLoginUtc.SelectValue(v => DateTime.SpecifyKind(v, DateTimeKind.Unspecified));
            set => LastSuccessfulLoginUtc = value.SelectValue(v => DateTime.SpecifyKind(v, DateTimeKind.Utc));
        }

        [LiteDB.BsonId]
        public string Username
        {
            get => username;
            set => username = value;
        }

        /// <summary>
        /// With a 15-minute period and the last failure 20 minutes ago, this returns true; with no
        /// recorded failure, it returns false.
        /// </summary>
        public bool IsAfterResetPeriod(TimeSpan resetPeriod)
        {
            if (LastFailedLoginUtc != null)
            {
                var TS = DateTime.UtcNow.Subtract(resetPeriod);
                return LastFailedLoginUtc < TS;
            }

            return false;
        }

        /// <summary>
        /// With threshold 3, count 3 and a 10-minute duration, a last failure 5 minutes ago means
        /// locked, and one 11 minutes ago does not, although the count stays 3.
        /// </summary>
        public bool IsLockedOut(AccountLockoutPolicy lp)
        {
            var res = false;

            var threshold = lp.Threshold;

            // A null threshold disables lockout.
            if (threshold.HasValue && FailedLoginCount >= threshold.Value)
                if (LastFailedLoginUtc != null && LastFailedLoginUtc.Value + lp.LockoutDuration >= DateTime.UtcNow)
                {
                    res = true;
                }

            return res;
        }

        public UserLoginHistory UpdateLoginHistoryOnLogin(AccountLockoutPolicy lp, bool successfulLogin)
        {
            var (_, isLockedOut) = (successfulLogin, IsLockedOut(lp));

            if (isLockedOut)
            {
                // A correct password during lockout is ignored, and the same instance comes back
                // with its counters unchanged.
                if (successfulLogin)
                {
                    return this;
                }

                // Each failure during lockout refreshes the failure time, so the lockout window
                // restarts from that failure.
                return new UserLoginHistory(this)
                {
                    FailedLoginCount = FailedLoginCount + 1, LastFailedLoginUtc = DateTime.UtcNow
                };
            }

            if (successfulLogin)
            {
                // A successful login outside lockout clears the failure count and time and records
                // the success.
                return new UserLoginHistory(this) {FailedLoginCount = 0, LastFailedLoginUtc = null, LastSuccessfulLoginUtc = DateTime.UtcNow};
            }

            var previous = this;
            // When the last failure is older than the reset period, counting restarts, so with a
            // count of 2 the result is 1 rather than 3.
            if (IsAfterResetPeriod(lp.ResetCounterPeriod))
                previous = new UserLoginHistory(previous) {FailedLoginCount = 0};

            return new UserLoginHistory(previous) {FailedLoginCount = previous.FailedLoginCount + 1, LastFailedLoginUtc = DateTime.UtcNow};
        }

        private int failedLoginCount;

        private DateTime? lastFailedLoginUtc;

        private DateTime? lastSuccessfulLoginUtc;

        private string username;
    }
}
