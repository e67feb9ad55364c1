namespace Link.Core.Analytics;

/// <summary>Rate limit for error reports: each key (an exception's fingerprint, a crash's kind) may be reported
/// <see cref="PerHour"/> times an hour; what is refused is counted and told with the next one let through.</summary>
public sealed class ExceptionLimiter
{
    const int PerHour = 5;
    static readonly TimeSpan Window = TimeSpan.FromHours(1);
    readonly Dictionary<string, (Queue<DateTime> Sent, int Suppressed)> _keys = new();

    public bool Allow(string key, out int suppressed)
    {
        lock (_keys)
        {
            var now = DateTime.UtcNow;
            var entry = _keys.TryGetValue(key, out var e) ? e : (Sent: new Queue<DateTime>(), Suppressed: 0);
            while (entry.Sent.Count > 0 && now - entry.Sent.Peek() >= Window) entry.Sent.Dequeue();
            if (entry.Sent.Count >= PerHour)
            {
                _keys[key] = (entry.Sent, entry.Suppressed + 1);
                suppressed = 0;
                return false;
            }
            entry.Sent.Enqueue(now);
            suppressed = entry.Suppressed;
            _keys[key] = (entry.Sent, 0);
            return true;
        }
    }
}
