using System;

namespace TerminalService.Sdk.RabbitMQ;

internal static class Util
{
    private static readonly Random Random = new Random();

    /// <summary>
    /// A worker id from 0 to maxWorkerId, both included.
    /// </summary>
    public static long GenerateWorkerId(int maxWorkerId)
    {
        lock (Random)
            return Random.Next(0, maxWorkerId + 1);
    }
}
