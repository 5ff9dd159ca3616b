// Stand-in for the FluentScheduler package (not served here): a job with a run specification,
// run on a timer at each next run time that the specification gives.
namespace FluentScheduler;

public class Schedule
{
    private readonly Action _job;
    private readonly RunSpecifier _specifier = new();
    private readonly Lock _lock = new();
    private Timer _timer;
    private Task _running = Task.CompletedTask;
    private bool _stopped;

    public Schedule(Action job, Action<RunSpecifier> specifier)
    {
        _job = job;
        specifier(_specifier);
    }

    public void Start()
    {
        lock (_lock)
        {
            _stopped = false;
            var now = DateTime.Now;
            Arm(_specifier.RunsNow ? now : _specifier.NextRun(now));
        }
    }

    /// <summary>Stops the timer and waits for a run already started to end.</summary>
    public void StopAndBlock()
    {
        Task running;
        lock (_lock)
        {
            _stopped = true;
            _timer?.Dispose();
            _timer = null;
            running = _running;
        }

        running.Wait();
    }

    private void Arm(DateTime at)
    {
        var due = at - DateTime.Now;
        _timer?.Dispose();
        _timer = new Timer(_ => Run(), null, due < TimeSpan.Zero ? TimeSpan.Zero : due, Timeout.InfiniteTimeSpan);
    }

    private void Run()
    {
        lock (_lock)
        {
            if (_stopped) return;
            _running = Task.Run(_job);
            Arm(_specifier.NextRun(DateTime.Now));
        }
    }
}

/// <summary>
/// The chain UpdateManager calls: Now, then an interval (Every/AndEvery with Days or Months, a
/// weekday, or Everyday), then On (day of month) and At (time of day).
/// </summary>
public class RunSpecifier
{
    private enum Unit { Days, Weekday, Months }

    private Unit _unit = Unit.Days;
    private int _interval = 1;
    private DayOfWeek _weekday;
    private int _dayOfMonth = 1;
    private TimeSpan? _at;

    internal bool RunsNow { get; private set; }

    public RunSpecifier Now()
    {
        RunsNow = true;
        return this;
    }

    public RunSpecifier Every(int interval)
    {
        _interval = interval;
        return this;
    }

    public RunSpecifier Every(DayOfWeek weekday)
    {
        _unit = Unit.Weekday;
        _weekday = weekday;
        return this;
    }

    public RunSpecifier AndEvery(int interval) => Every(interval);

    public RunSpecifier AndEvery(DayOfWeek weekday) => Every(weekday);

    public RunSpecifier Everyday() => Every(1).Days();

    public RunSpecifier Days()
    {
        _unit = Unit.Days;
        return this;
    }

    public RunSpecifier Months()
    {
        _unit = Unit.Months;
        return this;
    }

    public RunSpecifier On(int dayOfMonth)
    {
        _dayOfMonth = dayOfMonth;
        return this;
    }

    public RunSpecifier At(int hours, int minutes)
    {
        _at = new TimeSpan(hours, minutes, 0);
        return this;
    }

    /// <summary>
    /// The first run time after <paramref name="now"/>. Without At, a day interval counts from now;
    /// with it, runs fall on that time of day.
    /// </summary>
    internal DateTime NextRun(DateTime now)
    {
        switch (_unit)
        {
            case Unit.Weekday:
            {
                var next = now.Date.AddDays(((int)_weekday - (int)now.DayOfWeek + 7) % 7) + (_at ?? TimeSpan.Zero);
                return next > now ? next : next.AddDays(7);
            }
            case Unit.Months:
            {
                var next = new DateTime(now.Year, now.Month, _dayOfMonth) + (_at ?? TimeSpan.Zero);
                return next > now ? next : next.AddMonths(_interval);
            }
            default:
            {
                if (_at == null) return now.AddDays(_interval);
                var next = now.Date + _at.Value;
                return next > now ? next : next.AddDays(_interval);
            }
        }
    }
}
