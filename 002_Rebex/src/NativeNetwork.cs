using System;
using System.Runtime.InteropServices;

/// <summary>
/// P/Invoke binding to Windows GetNetworkParams; bufferLength passes the buffer size in and the
/// needed size out.
/// </summary>
internal static class NativeNetwork
{
    [DllImport("iphlpapi.dll", EntryPoint = "GetNetworkParams", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int GetNetworkParams(IntPtr fixedInfo, ref int bufferLength);
}
