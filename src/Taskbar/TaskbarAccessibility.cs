/*
 * Collects the visible UI Automation descendants of a taskbar window and derives from them the
 * tray area, the span of the task buttons and the free space before them. Read is polled and never
 * blocks. It starts a background Query at most every 500 ms, adopts a finished result on a later
 * call and serves that result only while it is under two seconds old. Resolve turns the elements
 * into the three rectangles. TaskbarFrameCache keeps the last complete frame for one taskbar.
 * While the shell has focus it serves that frame with live bounds merged in, and it drops the
 * frame when the bar, monitor or DPI changes.
 */
using System.Runtime.InteropServices;
using System.Windows.Automation;

namespace Reprise.Platform.Windows.Taskbar;

internal sealed record TaskbarElement(
    string Id,
    string Class,
    bool Button,
    TaskbarRect Bounds);

internal static class TaskbarAccessibility
{
    /// <summary>
    /// All state is static, so every caller of Read shares one result, one in-flight query and one
    /// throttle.
    /// </summary>
    private static TaskbarElement[] _elements = [];
    private static Task<TaskbarElement[]>? _pending;
    private static DateTimeOffset _lastRequest;
    private static DateTimeOffset _lastResult;
    private static nint _root;
    /// <summary>
    /// The handle the in-flight query was started for, so a result for an old taskbar can be
    /// rejected.
    /// </summary>
    private static nint _pendingRoot;
    internal static string? LastError { get; private set; }
    /// <summary>
    /// Null when no query is in flight.
    /// </summary>
    internal static string? QueryStatus => _pending?.Status.ToString();

    internal static TaskbarElement[] Read(nint taskbar)
    {
        var now = DateTimeOffset.UtcNow;
        // Changing the handle clears the elements but not _lastResult. The old handle's query, if
        // any, is discarded when it completes.
        if (_root != taskbar)
        {
            _root = taskbar;
            _elements = [];
        }

        if (_pending is { IsCompleted: true })
        {
            if (_pending.IsCompletedSuccessfully && _pendingRoot == taskbar)
            {
                _elements = _pending.Result;
                _lastResult = now;
            }
            else
            {
                // Reading Exception marks a faulted task as observed. This branch also throws away
                // a successful result that belongs to a previous handle.
                _ = _pending.Exception;
                _elements = [];
            }
            _pending = null;
        }

        // Throttle: even when Read is polled every 100 ms, a new query starts at most every 500
        // ms, and only when none is running.
        if (_pending is null && now - _lastRequest >= TimeSpan.FromMilliseconds(500))
        {
            _lastRequest = now;
            _pendingRoot = taskbar;
            _pending = Task.Run(() => Query(taskbar));
        }

        // _lastResult starts at its default, so Read returns an empty array until a first query
        // succeeds. If queries keep failing or one hangs, callers get an empty array two seconds
        // after the last good result.
        return now - _lastResult <= TimeSpan.FromSeconds(2)
            ? _elements
            : [];
    }

    private static TaskbarElement[] Query(nint taskbar)
    {
        try
        {
            // Runs on a thread-pool thread, so LastError is written off the caller's thread.
            LastError = null;
            var request = new CacheRequest();
            request.Add(AutomationElement.AutomationIdProperty);
            request.Add(AutomationElement.ClassNameProperty);
            request.Add(AutomationElement.BoundingRectangleProperty);
            request.Add(AutomationElement.ControlTypeProperty);
            request.Add(AutomationElement.IsOffscreenProperty);
            // The activated cache request applies to FindAll on this thread until disposal. The
            // listed properties are fetched in bulk and read below through Cached.
            using var _ = request.Activate();
            var root = AutomationElement.FromHandle(taskbar);
            var descendants = root.FindAll(TreeScope.Descendants, Condition.TrueCondition);
            var result = new List<TaskbarElement>();
            // At most 512 descendants are examined.
            for (var i = 0; i < Math.Min(descendants.Count, 512); i++)
            {
                var current = descendants[i].Cached;
                var rect = current.BoundingRectangle;
                // Elements that are offscreen or have no area are skipped.
                if (current.IsOffscreen || rect.IsEmpty || rect.Width <= 0 || rect.Height <= 0) continue;
                // Bounds are rounded outward. For example, left 10.4 and right 20.2 become 10 and
                // 21.
                result.Add(new(
                    current.AutomationId,
                    current.ClassName,
                    current.ControlType == ControlType.Button,
                    new((int)Math.Floor(rect.Left), (int)Math.Floor(rect.Top),
                        (int)Math.Ceiling(rect.Right), (int)Math.Ceiling(rect.Bottom))));
            }
            return [.. result];
        }
        catch (Exception exception) when (
            exception is ElementNotAvailableException or COMException or InvalidOperationException
            or UnauthorizedAccessException)
        {
            LastError = exception.GetType().Name + ": " + exception.Message;
            return [];
        }
    }

    internal static (TaskbarRect? TrayButtons, TaskbarRect? TaskList, TaskbarRect? LeadingSpace)
        Resolve(TaskbarRect bar, TaskbarElement[] elements, uint dpi = 96)
    {
        // Tray candidates name SystemTray in their id or class, are narrower than half the bar and
        // lie within the bar vertically, with 2 px of slack at the bottom.
        var tray = elements.Where(item =>
            (item.Id.Contains("SystemTray", StringComparison.OrdinalIgnoreCase) ||
             item.Class.Contains("SystemTray", StringComparison.OrdinalIgnoreCase)) &&
            item.Bounds.Width < bar.Width / 2 &&
            item.Bounds.Top >= bar.Top && item.Bounds.Bottom <= bar.Bottom + 2).ToArray();
        // Without a tray, nothing else is resolved.
        if (tray.Length == 0) return (null, null, null);
        // The tray area runs from the leftmost candidate to the bar's right edge.
        var trayButtons = new TaskbarRect(
            tray.Min(item => item.Bounds.Left), bar.Top, bar.Right, bar.Bottom);

        var buttons = elements.Where(item =>
            item.Button && item.Bounds.Right <= trayButtons.Left &&
            item.Bounds.Top >= bar.Top && item.Bounds.Bottom <= bar.Bottom + 2).ToArray();
        // Widgets and DynamicContent buttons cannot set the task list's left edge, but they still
        // count toward its right edge below.
        var stable = buttons.Where(item =>
            !item.Id.Equals("WidgetsButton", StringComparison.OrdinalIgnoreCase) &&
            !item.Id.StartsWith("DynamicContent", StringComparison.OrdinalIgnoreCase)).ToArray();
        TaskbarRect? taskList = stable.Length == 0 ? null : new TaskbarRect(
            stable.Min(item => item.Bounds.Left), bar.Top,
            buttons.Max(item => item.Bounds.Right), bar.Bottom);
        TaskbarRect? space = null;
        // Leading space is resolved only when a task list exists and a StartButton element is
        // present.
        if (taskList is { } list &&
            elements.Any(item => item.Id == "StartButton"))
        {
            var predecessors = elements.Where(item =>
                item.Bounds.Left >= bar.Left && item.Bounds.Right <= list.Left &&
                item.Bounds.Top >= bar.Top && item.Bounds.Bottom <= bar.Bottom + 2).ToArray();
            // The space starts after the rightmost element lying between the bar's left edge and
            // the task list.
            var spaceLeft = predecessors.Length == 0 ? bar.Left : predecessors.Max(item => item.Bounds.Right);
            var hasWidgetButton = predecessors.Any(item => item.Id == "WidgetsButton");
            // The reserved width is 256 at 96 DPI, scaled by dpi, with 0 treated as 96. At dpi
            // 144, the space starts at least 384 px from the bar's left.
            if (!hasWidgetButton && predecessors.Any(item =>
                    item.Id.Contains("DynamicContent", StringComparison.OrdinalIgnoreCase) ||
                    item.Id.Contains("Widget", StringComparison.OrdinalIgnoreCase)))
                // Windows supplies no public accessibility metadata for this
                // transient cell. Reserve its width only when a dynamic
                // element proves the cell is present.
                spaceLeft = Math.Max(spaceLeft,
                    bar.Left + (int)Math.Ceiling(256d * (dpi == 0 ? 96 : dpi) / 96));
            // A space of zero or negative width is left null.
            if (spaceLeft < list.Left) space = new(spaceLeft, bar.Top, list.Left, bar.Bottom);
        }
        return (trayButtons, taskList, space);
    }
}

/// <summary>
/// Holds a single taskbar handle and the last frame remembered for it.
/// </summary>
internal sealed class TaskbarFrameCache
{
    private nint _taskbar;
    private TaskbarFrame? _frame;

    internal TaskbarFrame Remember(nint taskbar, TaskbarFrame frame)
    {
        _taskbar = taskbar;
        _frame = frame;
        return frame;
    }

    internal TaskbarFrame? Resolve(
        nint taskbar,
        TaskbarRect bar,
        TaskbarRect monitor,
        uint dpi,
        TaskbarRect? tray,
        TaskbarRect? occupied,
        bool shellHasFocus,
        TaskbarRect? leadingSpace = null)
    {
        // While the shell has focus, the frame comes only from the cache. The tray's left edge can
        // only move left, and the cached leading space is narrowed to its overlap with the
        // observed one.
        if (shellHasFocus)
        {
            var frame = DuringShell(taskbar, bar, monitor, dpi, occupied, shellHasFocus: true);
            if (frame is null) return null;
            // If the sibling system-tray frame resolves, retain its left edge.
            if (tray is { } trayFrame && trayFrame.Width > 0 &&
                trayFrame.Left > bar.Left && trayFrame.Right <= bar.Right + 2)
                frame = frame with { Tray = frame.Tray with { Left = Math.Min(frame.Tray.Left, trayFrame.Left) } };
            if (leadingSpace is { } observedSpace && frame.LeadingSpace is { } cachedSpace)
                frame = frame with
                {
                    LeadingSpace = cachedSpace with
                    {
                        Left = Math.Max(cachedSpace.Left, observedSpace.Left),
                        Right = Math.Min(cachedSpace.Right, observedSpace.Right)
                    }
                };
            return Remember(taskbar, frame);
        }
        // Outside shell focus, a complete live reading replaces the cached frame.
        if (tray is { } trayBoundary && occupied is { } currentTaskList)
            return Remember(taskbar, new(bar, trayBoundary, currentTaskList, monitor, dpi, leadingSpace));

        // This call always returns null. It is kept for its side effect of clearing the cache when
        // the bar, monitor or DPI no longer match.
        return DuringShell(taskbar, bar, monitor, dpi, occupied, shellHasFocus: false);
    }

    internal TaskbarFrame? DuringShell(
        nint taskbar,
        TaskbarRect bar,
        TaskbarRect monitor,
        uint dpi,
        TaskbarRect? currentTaskList,
        bool shellHasFocus)
    {
        // A different handle, a missing frame or any change in bar, monitor or DPI discards the
        // cache.
        if (_taskbar != taskbar || _frame is not { } frame || frame.Bar != bar ||
            frame.Monitor != monitor || frame.Dpi != dpi)
        {
            Clear();
            return null;
        }

        if (!shellHasFocus) return null;

        // The task list is the union of the live and cached spans, so a list that shrinks briefly
        // does not shrink the frame. For example, live 400–700 and cached 380–650 give 380–700.
        var occupied = currentTaskList ?? frame.TaskList;
        if (currentTaskList is { } live && frame.TaskList is { } observed)
            occupied = live with
            {
                Left = Math.Min(live.Left, observed.Left),
                Right = Math.Max(live.Right, observed.Right)
            };
        // The leading space is clipped to end where the task list begins.
        return frame with
        {
            TaskList = occupied,
            LeadingSpace = frame.LeadingSpace is { } space && occupied is { } leftEdge
                ? space with { Right = Math.Min(space.Right, leftEdge.Left) }
                : frame.LeadingSpace
        };
    }

    internal void Clear()
    {
        _taskbar = 0;
        _frame = null;
    }
}
