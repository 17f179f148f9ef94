/*
 * Generates 64-bit ids by OR-ing a worker id, shifted above bit 53, with a counter that packs a
 * millisecond timestamp over a 12-bit sequence. The counter starts at the current time shifted by
 * SequenceBits. It is incremented under a lock on every NextId, so ids from one instance increase
 * with each call. Default lazily builds one shared instance.
 */
using System;
using System.Threading;

namespace TerminalService.Sdk.RabbitMQ;

/// <summary>
/// 19位id
/// </summary>
public class SnowflakeId
{
    /// <summary>
    /// 2010-11-04 01:42:54 UTC
    /// </summary>
    public const long Twepoch = 1288834974657L;
    
    private const int WorkerIdBits = 10;
    
    private const int TimestampBits = 41;

    private const int SequenceBits = 12;
    
    /// <summary>
    /// -1 ^ (-1 &lt;&lt; 10) sets the low 10 bits, so MaxWorkerId is 1023. The mask below keeps the
    /// low 53 bits, because + binds tighter than &lt;&lt;.
    /// </summary>
    private const int MaxWorkerId = -1 ^ (-1 << WorkerIdBits);
    private const long TimestampAndSequenceMask = -1 ^ (-1L << TimestampBits + SequenceBits);

    private static SnowflakeId _snowflakeId;

    private long _timestampAndSequence;
    
    private readonly object _lock = new object();

    public SnowflakeId(long workerId)
    {
        InitTimestampAndSequence();
        if (workerId > MaxWorkerId || workerId < 0)
        {
            throw new ArgumentException($"worker Id can't be greater than {MaxWorkerId} or less than 0");
        }

        // Shifting by 53 places the worker id above the timestamp and sequence bits. For worker 1
        // this gives 1 << 53 = 9007199254740992.
        WorkerId = workerId << (TimestampBits + SequenceBits);
    }

    /// <summary>
    /// Gets the default.
    /// </summary>
    /// <returns>return used Snowflake instance.</returns>
    public static SnowflakeId Default()
    {
        // Double-checked locking: the unlocked read skips the lock once the instance exists, and
        // the second check stops two threads from both creating one.
        if (_snowflakeId != null) return _snowflakeId;

        lock (SLock)
        {
            if (_snowflakeId != null) return _snowflakeId;

            // A CAP_WORKERID value that parses as a long sets the worker id, and a value outside
            // 0..1023 makes the constructor throw. Otherwise Util.GenerateWorkerId is called with
            // MaxWorkerId.
            if (!long.TryParse(Environment.GetEnvironmentVariable("CAP_WORKERID"), out var workerId))
                workerId = Util.GenerateWorkerId(MaxWorkerId);
            return _snowflakeId = new SnowflakeId(workerId);
        }
    }
    
    private long WorkerId { get; }

    public virtual long NextId()
    {
        lock (_lock)
        {
            // WaitIfNecessary advances the counter before it is read here, so each call yields a
            // new value.
            WaitIfNecessary();
            var timestampAndSequence = _timestampAndSequence & TimestampAndSequenceMask;
            var id = WorkerId | timestampAndSequence;
            return id;
        }
    }

    private void InitTimestampAndSequence()
    {
        var timestamp = GetNewestTimestamp();
        var timestampWithSequence = timestamp << SequenceBits;

        _timestampAndSequence = timestampWithSequence;
    }

    private void WaitIfNecessary()
    {
        // Each increment adds one to the sequence. After 4096 increments within a millisecond it
        // carries into the timestamp part, so the counter can run ahead of the clock.
        var currentWithSequence = ++_timestampAndSequence;
        var current = currentWithSequence >> SequenceBits;
        var newest = GetNewestTimestamp();

        // When the counter's timestamp has reached or passed the clock, the call sleeps 5 ms. The
        // id still uses the counter value that was already incremented.
        if (current >= newest)
        {
            Thread.Sleep(5);
        }
    }

    private long GetNewestTimestamp()
    {
        // Time is measured in milliseconds from Twepoch rather than the Unix epoch; this is the
        // value placed above the sequence bits.
        return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - Twepoch;
    }

    private static readonly object SLock = new object();
}
