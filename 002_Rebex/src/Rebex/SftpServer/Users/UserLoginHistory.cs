using Rebex.SftpServer.Config.RuntimeConfig;
using System;
using LiteDB;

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
        public UserLoginHistory(UserLoginHistory lh)
        {
            Username = lh.Username;
            LastFailedLoginUtc = lh.LastFailedLoginUtc;
            LastSuccessfulLoginUtc = lh.LastSuccessfulLoginUtc;
            FailedLoginCount = lh.FailedLoginCount;
        }

        /// <summary>
        /// Retrieves the date of last failed login in format consumable by database where there's no notion of timezone.
        /// Always convert from <see cref="DateTimeKind"/> UTC
        /// </summary>
        [BsonField("LastFailedLoginUtc")]
        public DateTime? LastFailedLoginUtcInternal
        {
            // Stored without a kind and marked as UTC again on load, so the database keeps the
            // same clock value and no local-time conversion happens.
            get => NullableExtensions.SelectValue(LastFailedLoginUtc, v => DateTime.SpecifyKind(v, DateTimeKind.Unspecified));
            set => LastFailedLoginUtc = NullableExtensions.SelectValue(value, v => DateTime.SpecifyKind(v, DateTimeKind.Utc));
        }

        /// <summary>
        /// Retrieves the date of last successfull login in format consumable by database where there's no notion of timezone.
        /// Always convert from <see cref="DateTimeKind"/> UTC
        /// </summary>
        [BsonField("LastSuccessfulLoginUtc")]
        public DateTime? LastSuccessfulLoginUtcInternal
        {
            get => NullableExtensions.SelectValue(LastSuccessfulLoginUtc, v => DateTime.SpecifyKind(v, DateTimeKind.Unspecified));
            set => LastSuccessfulLoginUtc = NullableExtensions.SelectValue(value, v => DateTime.SpecifyKind(v, DateTimeKind.Utc));
        }


        /// <summary>
        /// This is not exposed to database and used as regular memeber for internal purposes
        /// Always interpret as UTC.
        /// </summary>
        [BsonIgnore] public DateTime? LastFailedLoginUtc { get; set; }

        /// <summary>
        /// This is not exposed to database and used as regular memeber for internal purposes
        /// Always interpret as UTC.
        /// </summary>
        [BsonIgnore] public DateTime? LastSuccessfulLoginUtc { get; set; }
        public int FailedLoginCount { get; set; }

        /// <summary>
        /// Name of user.
        /// </summary>
        [BsonId] public string Username { get; set; }

        /// <summary>
        /// False when no failure has been recorded, so the counter is never reset for an account
        /// without failures.
        /// </summary>
        public bool IsAfterResetPeriod(TimeSpan resetPeriod)
        {
            var date = LastFailedLoginUtc;
            var after = date.HasValue && date.GetValueOrDefault() < DateTime.UtcNow.Subtract(resetPeriod);
            return after;
        }

        /// <summary>
        /// Locked only when a threshold is set, the failure count has reached it, and the last
        /// failure is still inside the lockout window. With a threshold of 3 and a 10 minute
        /// duration, a third failure at 12:00 locks the account until 12:10.
        /// </summary>
        public bool IsLockedOut(AccountLockoutPolicy lp)

        {
            var locked =
                lp.Threshold.HasValue &&
                (FailedLoginCount >= lp.Threshold) &&
                (LastFailedLoginUtc != null) &&
                (LastFailedLoginUtc.Value + lp.LockoutDuration >= DateTime.UtcNow);
            return locked;
        }

        /// <summary>
        /// Returns a new record, or this same one when nothing changes; the caller has to store the
        /// result.
        /// </summary>
        public UserLoginHistory UpdateLoginHistoryOnLogin(AccountLockoutPolicy lp, bool successfulLogin)
        {
            var (isSucessfull, isLocked) = (successfulLogin, IsLockedOut(lp));

            // A correct password during lockout changes nothing, so a login inside the window does
            // not clear the failure count.
            if (isSucessfull && isLocked)
            {
                return this;
            }

            if (isSucessfull && !isLocked)
            {
                return new UserLoginHistory(this)
                {
                    LastSuccessfulLoginUtc = DateTime.UtcNow,
                    LastFailedLoginUtc = default,
                    FailedLoginCount = default
                };
            }

            // Each failure during lockout moves the last failure time forward, which extends the
            // lockout window.
            if (!isSucessfull && isLocked)
            {
                return new UserLoginHistory(this)
                {
                    LastFailedLoginUtc = DateTime.UtcNow,
                    FailedLoginCount = FailedLoginCount + 1,
                };
            }

            //for !isSucessfull && !isLocked
            var res = this;

            // Once the reset period has passed since the last failure, counting starts again, so
            // this failure counts as 1.
            if (IsAfterResetPeriod(lp.ResetCounterPeriod))
                res = new UserLoginHistory(res) { FailedLoginCount = default };

            return new UserLoginHistory(res)
            {
                LastFailedLoginUtc = DateTime.UtcNow,
                FailedLoginCount = res.FailedLoginCount + 1,
            };
        }
    }
}
