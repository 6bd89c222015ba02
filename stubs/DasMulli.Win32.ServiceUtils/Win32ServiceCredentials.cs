// Stand-in for DasMulli.Win32.ServiceUtils.Win32ServiceCredentials (package not served here): the account a service runs as.
using System;

namespace DasMulli.Win32.ServiceUtils
{
    public struct Win32ServiceCredentials : IEquatable<Win32ServiceCredentials>
    {
        public Win32ServiceCredentials(string userName, string password)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; }

        public string Password { get; }

        public static Win32ServiceCredentials LocalSystem { get; } = new Win32ServiceCredentials(null, null);

        public static Win32ServiceCredentials LocalService { get; } = new Win32ServiceCredentials(@"NT AUTHORITY\LocalService", null);

        public static Win32ServiceCredentials NetworkService { get; } = new Win32ServiceCredentials(@"NT AUTHORITY\NetworkService", null);

        public bool Equals(Win32ServiceCredentials other)
            => string.Equals(UserName, other.UserName, StringComparison.OrdinalIgnoreCase) && string.Equals(Password, other.Password);

        public override bool Equals(object obj) => obj is Win32ServiceCredentials other && Equals(other);

        public override int GetHashCode() => (UserName ?? string.Empty).ToUpperInvariant().GetHashCode();

        public static bool operator ==(Win32ServiceCredentials left, Win32ServiceCredentials right) => left.Equals(right);

        public static bool operator !=(Win32ServiceCredentials left, Win32ServiceCredentials right) => !left.Equals(right);
    }
}
