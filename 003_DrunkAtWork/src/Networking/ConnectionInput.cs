/*
 * Checks a typed host address and port before any connection attempt, and accepts only a parsed
 * IPv4 address with a nonzero port, returning the address in normalized text form.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace DrunkAtWork.Networking;

/// <summary>Conservative, player-facing validation before Unity Transport is disturbed.</summary>
public static class ConnectionInput
{
    public static bool TryParse(string address, string portText, out string ipv4, out ushort port)
    {
        ipv4 = string.Empty;
        port = 0;
        if (!IPAddress.TryParse(address?.Trim(), out var parsed) || parsed.AddressFamily != AddressFamily.InterNetwork)
            return false;
        if (!ushort.TryParse(portText, out port) || port == 0) return false;
        // The any and broadcast addresses are refused; on this false return the port output still
        // holds the parsed number, so callers should read the outputs only after true.
        if (parsed.Equals(IPAddress.Any) || parsed.Equals(IPAddress.Broadcast)) return false;
        ipv4 = parsed.ToString();
        return true;
    }
}
