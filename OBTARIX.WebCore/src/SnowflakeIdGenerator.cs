/*
 * Generates 64-bit snowflake IDs: milliseconds since a configured epoch in the high bits, then
 * 5-bit datacenter, 5-bit worker and a 12-bit per-millisecond sequence. The constructor validates
 * the configured IDs and epoch. NextId runs under a write lock, so the shared sequence and
 * last-timestamp state change one caller at a time. ParseTimestamp reverses the time part.
 */
using Microsoft.Extensions.Options;
using System.Diagnostics;

namespace OBTARIX.WebCore;

internal class SnowflakeIdGenerator : ISnowflakeId
{
    // 工作机器 ID 占 5 bits
    private const int WorkerIdBits = 5;
    // 数据中心 ID 同样占 5 bits
    private const int DatacenterIdBits = 5;
    // 序列号占 12 bits
    private const int SequenceBits = 12;

    // 最大工作机器 ID (2^5 - 1)
    private const long MaxWorkerId = -1L ^ (-1L << WorkerIdBits);
    // 最大数据中心 ID (2^5 - 1)  
    private const long MaxDatacenterId = -1L ^ (-1L << DatacenterIdBits);
    // 序列号掩码 (2^12 - 1)
    private const long SequenceMask = -1L ^ (-1L << SequenceBits);

    // 工作机器 ID 向高位的偏移
    private const int WorkerIdShift = SequenceBits;
    // 数据中心 ID 向高位的偏移
    private const int DatacenterIdShift = SequenceBits + WorkerIdBits;
    // 时间戳向高位的偏移
    private const int TimestampLeftShift = SequenceBits + WorkerIdBits + DatacenterIdBits;

    /// <summary>
    /// Epoch as milliseconds since 1970-01-01, subtracted from each timestamp before shifting.
    /// </summary>
    private readonly long _twepoch;
    private readonly long _workerId;
    private readonly long _datacenterId;
    /// <summary>
    /// Counts IDs within the current millisecond and wraps through SequenceMask (0..4095).
    /// </summary>
    private long _sequence;
    /// <summary>
    /// Starts at -1 so the first call always takes the reset branch and begins at sequence 0.
    /// </summary>
    private long _lastTimestamp = -1L;

    // 计时器
    private readonly Stopwatch _stopwatch;

    // 线程安全保护  
    private readonly ReaderWriterLockSlim _lockSlim = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);

    // 注入配置选项的构造函数
    public SnowflakeIdGenerator(IOptions<DbConfig> options)
    {
        if (options == null)
        {
            throw new ArgumentNullException(nameof(options));
        }
        var config = options.Value;
        if (config == null)
        {
            throw new ArgumentException("DbConfig cannot be null", nameof(options));
        }
        if (config.WorkId < 0 || config.WorkId > MaxWorkerId)
        {
            throw new ArgumentException(
                $"WorkId must be between 0 and {MaxWorkerId}, but got {config.WorkId}",
                nameof(config.WorkId));
        }

        if (config.DatacenterId < 0 || config.DatacenterId > MaxDatacenterId)
        {
            throw new ArgumentException(
                $"DatacenterId must be between 0 and {MaxDatacenterId}, but got {config.DatacenterId}",
                nameof(config.DatacenterId));
        }

        // An epoch in the future would give negative time offsets.
        if (config.EpochTime > DateTime.UtcNow)
        {
            throw new ArgumentException(
                $"EpochTime cannot be in the future. Current: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}, Got: {config.EpochTime:yyyy-MM-dd HH:mm:ss}",
                nameof(config.EpochTime));
        }

        _twepoch = (long)(config.EpochTime - new DateTime(1970, 1, 1)).TotalMilliseconds;
        _workerId = config.WorkId;
        _datacenterId = config.DatacenterId;
        _sequence = 0L;
        _lastTimestamp = -1L;
        // 初始化Stopwatch
        _stopwatch = Stopwatch.StartNew();
    }

    /// <summary>
    /// 生成下一个Id
    /// </summary>
    /// <returns>ID值</returns>
    public long NextId()
    {
        // With NoRecursion, re-entering NextId on the same thread throws instead of deadlocking.
        _lockSlim.EnterWriteLock();
        try
        {
            long timestamp = TimeGen();

            // 检测时钟回拨
            if (timestamp < _lastTimestamp)
            {
                var backwards = _lastTimestamp - timestamp;
                throw new InvalidOperationException(
                    $"Clock moved backwards. Refusing to generate id for {backwards}ms");
            }

            if (timestamp == _lastTimestamp)
            {
                // At 4095, (4095 + 1) & 4095 becomes 0, meaning the millisecond is used up. The
                // call then waits for the next millisecond, keeping sequence 0.
                _sequence = (_sequence + 1) & SequenceMask;
                if (_sequence == 0L)
                {
                    timestamp = TilNextMillis(_lastTimestamp);
                }
            }
            else
            {
                _sequence = 0L;
            }

            _lastTimestamp = timestamp;

            // Timestamp delta shifted 22 bits, datacenter 17, worker 12. E.g. delta 1000,
            // datacenter 1, worker 2, sequence 3 gives 4194304000 + 131072 + 8192 + 3 =
            // 4194443267.
            return ((timestamp - _twepoch) << TimestampLeftShift) |
                   (_datacenterId << DatacenterIdShift) |
                   (_workerId << WorkerIdShift) |
                   _sequence;
        }
        finally
        {
            _lockSlim.ExitWriteLock();
        }
    }

    // 从ID中提取时间戳
    public DateTime ParseTimestamp(long id)
    {
        // Shifting right 22 drops the datacenter, worker and sequence bits. Adding the epoch
        // restores milliseconds since 1970.
        var timestamp = (id >> TimestampLeftShift) + _twepoch;
        return DateTime.SpecifyKind(new DateTime(1970, 1, 1).AddMilliseconds(timestamp), DateTimeKind.Utc);
    }

    private long TilNextMillis(long lastTimestamp)
    {
        // 使用自旋等待确保获得下一个毫秒
        long timestamp = TimeGen();
        // Strictly greater is required so the returned millisecond is new and sequence 0 cannot
        // repeat an ID.
        while (timestamp <= lastTimestamp)
        {
            Thread.SpinWait(1);
            timestamp = TimeGen();
        }
        return timestamp;
    }

    /// <summary>
    /// 返回以毫秒为单位的当前时间，统一使用UTC
    /// </summary>
    private long TimeGen()
    {
        // Uses whole milliseconds of UTC wall-clock time. If that clock is set back, NextId
        // throws.
        return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
    }

    // 释放资源
    public void Dispose()
    {
        _lockSlim?.Dispose();
        _stopwatch?.Stop();
    }
}
