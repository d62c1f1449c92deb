/*
 * Picks a TCP port that no active listener or connection on this machine is using, working from a
 * snapshot of the system's TCP tables. FindFreePort tries the preferred port first, then draws the
 * rest of the range at random without repeats and returns -1 when all are taken. IsPortFree
 * answers for a single endpoint from a fresh snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

static class PortFinder
{
    public static string LocalHostName
    {
        get { return Environment.MachineName; }
    }

    public static int FindFreePort(IPAddress address, int minPort, int maxPort, int preferredPort)
    {
        IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();
        // One snapshot serves every candidate, so a port taken after this point is not seen.
        IPEndPoint[] listeners = properties.GetActiveTcpListeners();
        TcpConnectionInformation[] connections = properties.GetActiveTcpConnections();

        // A negative preferredPort skips this step.
        if (preferredPort >= 0 && IsPortFree(new IPEndPoint(address, preferredPort), listeners, connections))
            return preferredPort;

        // Inclusive range: 5000 to 5002 gives three candidates, each tried at most once.
        List<int> candidates = Enumerable.Range(minPort, maxPort - minPort + 1).ToList();

        var random = new Random();

        do
        {
            int index = random.Next(candidates.Count);
            int port = candidates[index];
            candidates.RemoveAt(index);

            if (IsPortFree(new IPEndPoint(address, port), listeners, connections))
                return port;
        }
        while (candidates.Count > 0);

        return -1;
    }

    public static bool IsPortFree(IPEndPoint endPoint)
    {
        IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();
        IPEndPoint[] listeners = properties.GetActiveTcpListeners();
        TcpConnectionInformation[] connections = properties.GetActiveTcpConnections();

        return IsPortFree(endPoint, listeners, connections);
    }

    static bool IsPortFree(IPEndPoint endPoint, IPEndPoint[] listeners, TcpConnectionInformation[] connections)
    {
        // Matches address and port exactly, or a listener on the any-address with the same port, so
        // a listener bound to another specific address on the same port is not seen as a conflict.
        return !listeners.Any(listener => listener.Port == endPoint.Port
                && (listener.Address.Equals(endPoint.Address)
                    || listener.Address.Equals(IPAddress.Any)
                    || listener.Address.Equals(IPAddress.IPv6Any)))
            && !connections.Any(connection => Equals(connection.LocalEndPoint, endPoint));
    }
}
