using SelviVia.Crypto;

namespace SelviVia.Client.Services;

/// <summary>One message as the export records it.</summary>
/// <remarks>
///     A message whose content is not available is a placeholder carrying a <c> <see cref="MissingReason" /> </c> and,
///     optionally, a <c> <see cref="MissingDetail" /> </c>. <c> <see cref="SenderLabel" /> </c> is the display name
///     resolved by the caller; <c> <see cref="SenderDeviceId" /> </c> keeps the identity it was resolved from.
/// </remarks>
public sealed record ChatExportMessage(
    Guid? MessageId,
    Guid? ClientMessageId,
    DateTime? SentAtUtc,
    string SenderLabel,
    Guid? SenderDeviceId,
    bool IsOwn,
    string Status,
    string Text,
    ChatExportAttachment? Attachment,
    ChatExportSource Source,
    ChatExportGapKind? MissingReason = null,
    string? MissingDetail = null)
{
    public bool IsMissing => MissingReason is not null;
}

/// <summary>An attachment's file metadata; <c> <see cref="ContentIncluded" /> </c> tells whether its content is part of
/// the export.</summary>
public sealed record ChatExportAttachment(
    string FileName,
    string MimeType,
    long SizeBytes,
    string? Sha256,
    bool ContentIncluded);

/// <summary>Something the export left out or stopped at, recorded so that it is stated rather than silently
/// dropped.</summary>
public sealed record ChatExportGap(
    ChatExportGapKind Kind,
    string Summary,
    Guid? ConversationId = null,
    string? ConversationLabel = null,
    Guid? MessageId = null,
    DateTime? SentAtUtc = null,
    string? SenderLabel = null,
    string? Detail = null,
    int Count = 1)
{
    /// <summary>
    /// Only ConversationsNotEnumerable and GroupHistoryNotPersisted, the limits of the stack that
    /// every export records, count as known limits; every other kind is a filter.
    /// </summary>
    public bool IsKnownLimit => IsKnownLimitKind(Kind);

    /// <summary>Whether a kind is one of the known limits rather than a filter.</summary>
    public static bool IsKnownLimitKind(ChatExportGapKind kind) => kind
        is ChatExportGapKind.ConversationsNotEnumerable
        or ChatExportGapKind.GroupHistoryNotPersisted;
}

/// <summary>Paces an export by handing the thread over once a time window has passed. The window starts at the floor and
/// after each yield becomes four times what that yield cost, clamped between the floor and
/// <c> <see cref="MaxSlice" /> </c>.</summary>
public sealed class ChatExportPacer
{
    /// <summary>The default floor of the window between yields.</summary>
    public static readonly TimeSpan MinSlice = TimeSpan.FromMilliseconds(40);

    /// <summary>The longest window between yields.</summary>
    public static readonly TimeSpan MaxSlice = TimeSpan.FromSeconds(2);

    private const int WorkPerYieldCost = 4;

    private readonly TimeSpan _minSlice;
    private readonly Func<CancellationToken, Task> _yield;

    /// <summary>
    /// The first window counts from construction, not from the first tick.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch _sinceLastYield = System.Diagnostics.Stopwatch.StartNew();

    private TimeSpan _slice;

    public ChatExportPacer(TimeSpan? slice = null, Func<CancellationToken, Task>? @yield = null)
    {
        _minSlice = slice ?? MinSlice;
        // Timeout.InfiniteTimeSpan is negative, so the None pacer keeps a negative window and
        // never yields or resizes it.
        _slice = _minSlice;
        // The default yield passes the token to Task.Delay, so cancellation during a yield
        // surfaces as a cancelled task.
        _yield = @yield ?? (ct => Task.Delay(1, ct));
    }

    /// <summary>A pacer that never yields.</summary>
    public static ChatExportPacer None { get; } = new(Timeout.InfiniteTimeSpan);

    /// <summary>The times this pacer has handed its thread over.</summary>
    public int Yields { get; private set; }

    /// <summary>The window the next yield waits on, i.e. the floor or the cost of the last yield times four.</summary>
    public TimeSpan CurrentSlice => _slice;

    /// <summary>How long the last yield held the thread; <see cref="TimeSpan.Zero" /> until the first one.</summary>
    public TimeSpan LastYieldCost { get; private set; }

    /// <summary>Marks a natural yield point: nothing while the window has time left in it, so it can be called for every
    /// message.</summary>
    public Task TickAsync(CancellationToken ct = default)
    {
        // Cancellation is reported even when no yield is due, so a per-message tick stops a
        // cancelled export promptly.
        if (ct.IsCancellationRequested)
        {
            return Task.FromCanceled(ct);
        }

        //  A negative slice never yields.
        if (_slice < TimeSpan.Zero || _sinceLastYield.Elapsed < _slice)
        {
            return Task.CompletedTask;
        }

        return YieldNowAsync(ct);
    }

    private async Task YieldNowAsync(CancellationToken ct)
    {
        // This counts before awaiting, so a yield that throws or is cancelled is still counted.
        Yields++;

        var handedOverAt = System.Diagnostics.Stopwatch.GetTimestamp();
        await _yield(ct).ConfigureAwait(false);

        // This cost runs from handing the thread over to resuming, so it includes whatever else
        // ran in between.
        var resumedFor = System.Diagnostics.Stopwatch.GetElapsedTime(handedOverAt);

        LastYieldCost = resumedFor;

        //  With a floor of zero or less the window stays as it was.
        if (_minSlice > TimeSpan.Zero)
        {
            // Each yield resizes the window to four times its cost, clamped between the floor and
            // MaxSlice. For example, 10 ms gives 40 ms, 200 ms gives 800 ms, 5 ms is raised to the
            // 40 ms floor, and 1 s is capped at 2 s.
            var scheduled = resumedFor * WorkPerYieldCost;
            _slice = scheduled < _minSlice ? _minSlice : scheduled > MaxSlice ? MaxSlice : scheduled;
        }

        // The window is restarted only after resuming, so the time spent yielded does not count
        // toward the next window.
        _sinceLastYield.Restart();
    }
}

public sealed record ChatExportResult(ChatExportDocument Document, ChatExportFile Json, ChatExportFile Html);
