/*
 * Writes single extensions to a PacketWriter. Each method rejects a null writer, wraps its value
 * in an AlpnExtension tagged with an AlertDescription2 kind, and writes that extension.
 */
using System;

static class ExtensionWriters
{
    public static void WriteApplicationProtocols(PacketWriter packetStream, DataBuffer<string> protocols)
    {
        if (packetStream == null)
            throw new ArgumentNullException("packetStream");

        ((Extension)new AlpnExtension(protocols, AlertDescription2.Alpn)).Write(packetStream);
    }

    public static void WriteServerName(PacketWriter packetStream, string serverName)
    {
        if (packetStream == null)
            throw new ArgumentNullException("packetStream");

        ((Extension)new AlpnExtension(serverName, AlertDescription2.ServerName)).Write(packetStream);
    }
}
