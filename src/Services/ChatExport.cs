/*
 * Turns a ChatExportDocument into two export forms, a self-contained HTML transcript and an
 * indented JSON serialization, and writes both into a ChatExportFileBuilder. The HTML writer
 * builds markup in one StringBuilder and hands it to the sink in stages. The first stage is the
 * head, header, completeness panel and contents list. Then each conversation section goes out,
 * with an extra hand-off whenever the buffer reaches DrainAtChars between messages, and last come
 * the footer and closing tags. Strings from the document are passed through E before they are
 * appended, while counts and GUID anchors go in directly; the JSON writer streams the whole
 * document through one shared options instance.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelviVia.Client.Services;

/// <summary>
/// The HTML transcript + completeness page written alongside the JSON archive: a small, dependency-free,
/// static page with inline CSS only.
/// </summary>
public static class ChatExportHtmlWriter
{
    /// <summary>
    /// Writes the HTML transcript + completeness page into an open <see cref="ChatExportFileBuilder"/>.
    /// The page is self-contained — inline CSS only, no script, no external references.
    /// </summary>
    internal static async Task WriteAsync(ChatExportDocument document, ChatExportFileBuilder sink, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // A null document or sink throws ArgumentNullException before anything is written, so the
        // sink is never left holding a half page from this check.
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(sink);

        // The starting capacity of 65,536 chars is twice the 32,768-char threshold that triggers a
        // hand-off to the sink while messages are written.
        StringBuilder sb = new(64 * 1024);
        // The generation time is formatted once and reused in the title and the header, so the two
        // always show the same text.
        string generated = Timestamp(document.GeneratedAtUtc);

        sb.Append("<!DOCTYPE html>\n<html lang=\"en\">\n<head>\n");
        sb.Append("<meta charset=\"utf-8\">\n");
        sb.Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n");
        sb.Append("<title>SelviVia transcript — ").Append(E(generated)).Append("</title>\n");
        sb.Append("<style>\n").Append(Css).Append("</style>\n");
        sb.Append("</head>\n<body>\n");

        WriteHeader(sb, document, generated);
        WriteCompleteness(sb, document);
        WriteContents(sb, document);
        // This first hand-off holds everything that comes before the conversations: the head with
        // inline CSS, the header, the completeness panel and the contents list, or the
        // no-conversations panel.
        await sink.AppendAsync(sb, ct).ConfigureAwait(false);

        // The counter is 1-based for progress text, so the first conversation reports
        // "conversation 1 of N" and the last reports "N of N".
        int index = 0;
        foreach (ChatExportConversation conversation in document.Conversations)
        {
            index++;
            // When no progress sink is given, nothing is reported and the output is unchanged.
            progress?.Report(TranscriptProgress(index, document.Conversations.Count));
            // WriteConversationAsync appends into the same buffer and sends it to the sink at the
            // end of its section, and also mid-section once the buffer passes DrainAtChars.
            await WriteConversationAsync(sb, sink, conversation, ct).ConfigureAwait(false);
        }

        sb.Append("<footer><p>Generated in the browser by the SelviVia client-side export. ")
          .Append("No plaintext left this device to produce this file.</p></footer>\n");
        sb.Append("</body>\n</html>\n");
        // The footer and closing tags go out only after every section has been written, so the
        // document closes after the last conversation.
        await sink.AppendAsync(sb, ct).ConfigureAwait(false);
    }

    /// <summary>Drain the text buffer into the sink once it passes this size.</summary>
    private const int DrainAtChars = 32 * 1024;

    /// <summary>
    /// In this raw string literal, the indentation of the closing quotes is removed from each line,
    /// and the text ends without a trailing newline. A dark palette overrides the light one under
    /// prefers-color-scheme, and print keeps each message box on one page.
    /// </summary>
    const string Css = """
        :root { color-scheme: light dark; }
        body { margin: 0 auto; padding: 2rem 1.25rem 4rem; max-width: 52rem;
               font: 16px/1.55 system-ui, -apple-system, "Segoe UI", Roboto, sans-serif;
               color: #16191d; background: #fff; }
        h1 { font-size: 1.6rem; margin: 0 0 .5rem; }
        h2 { font-size: 1.2rem; margin: 2rem 0 .5rem; }
        h3 { font-size: 1rem; margin: 1.25rem 0 .35rem; }
        header .lede { border-left: 3px solid #6b7280; padding-left: .85rem; color: #374151; }
        dl.meta { display: grid; grid-template-columns: max-content 1fr; gap: .15rem .75rem; margin: .75rem 0; }
        dl.meta dt { color: #6b7280; }
        dl.meta dd { margin: 0; font-family: ui-monospace, SFMono-Regular, Menlo, monospace; font-size: .875rem; }
        .panel { border-radius: .5rem; padding: 1rem 1.25rem; margin: 1.5rem 0; }
        .panel.partial { background: #fff7ed; border: 1px solid #fdba74; }
        .panel.complete { background: #f0fdf4; border: 1px solid #86efac; }
        .panel h2 { margin-top: 0; }
        ul.counts { margin: .5rem 0; padding-left: 1.1rem; }
        ul.notes { margin: .5rem 0; padding-left: 1.1rem; }
        table.gaps { border-collapse: collapse; width: 100%; margin: .5rem 0; }
        table.gaps th, table.gaps td { border-bottom: 1px solid #e5e7eb; padding: .35rem .5rem; text-align: left; vertical-align: top; }
        table.gaps td.num { font-variant-numeric: tabular-nums; width: 4rem; font-weight: 600; }
        nav ol { padding-left: 1.25rem; }
        .warn { color: #b45309; font-weight: 600; }
        section.conversation { border-top: 2px solid #e5e7eb; padding-top: .5rem; margin-top: 2.5rem; }
        .conv-meta { color: #6b7280; font-size: .85rem; margin: 0 0 1rem; }
        .conv-note { background: #fff7ed; border: 1px solid #fdba74; border-radius: .4rem;
                     padding: .5rem .75rem; margin: 0 0 1rem; font-size: .9rem; }
        .msg { border: 1px solid #e5e7eb; border-radius: .5rem; padding: .5rem .75rem; margin: .5rem 0; }
        .msg.own { background: #f8fafc; border-color: #cbd5e1; }
        .msg.missing { background: #fff7ed; border-color: #fdba74; border-style: dashed; }
        .msg-head { display: flex; gap: .75rem; align-items: baseline; font-size: .8rem; color: #6b7280; }
        .msg-head .who { font-weight: 600; color: #16191d; }
        .msg-head .tag { border: 1px solid #cbd5e1; border-radius: 1rem; padding: 0 .5rem; font-size: .7rem; }
        .body { margin: .35rem 0 0; white-space: normal; overflow-wrap: anywhere; }
        .body.empty, .empty { color: #6b7280; font-style: italic; }
        .missing-body { margin: .35rem 0 0; color: #9a3412; }
        .attachment { margin: .35rem 0 0; font-size: .9rem; }
        footer { margin-top: 3rem; border-top: 1px solid #e5e7eb; padding-top: .75rem;
                 color: #6b7280; font-size: .85rem; }
        @media (prefers-color-scheme: dark) {
          body { color: #e5e7eb; background: #0f1115; }
          .msg { border-color: #374151; } .msg.own { background: #161b22; border-color: #30363d; }
          .msg-head .who { color: #e5e7eb; }
          .panel.partial { background: #2a1d0e; border-color: #92400e; }
          .panel.complete { background: #0f2418; border-color: #166534; }
          .msg.missing, .conv-note { background: #2a1d0e; border-color: #92400e; }
          .missing-body { color: #fdba74; }
          table.gaps th, table.gaps td { border-color: #374151; }
          header .lede { color: #cbd5e1; }
          footer { border-color: #374151; }
        }
        @media print { body { max-width: none; } .msg { break-inside: avoid; } }
        """;

    /// <summary>
    /// Writes the title block: a definition list of export time, source, device and format,
    /// followed by a fixed explanatory paragraph.
    /// </summary>
    private static void WriteHeader(StringBuilder sb, ChatExportDocument doc, string generated)
    {
        sb.Append("<header>\n<h1>SelviVia transcript</h1>\n");
        sb.Append("<dl class=\"meta\">\n");
        sb.Append("<dt>Exported</dt><dd>").Append(E(generated)).Append("</dd>\n");
        sb.Append("<dt>Source</dt><dd>").Append(E(doc.SourceStack)).Append("</dd>\n");
        // A missing DeviceId prints "unknown", and a present one prints in the hyphenated "D" GUID
        // form.
        sb.Append("<dt>Device</dt><dd>").Append(E(doc.DeviceId?.ToString("D") ?? "unknown")).Append("</dd>\n");
        // The version is an int, so it is appended without encoding, for example
        // "selvivia.client-export v1".
        sb.Append("<dt>Format</dt><dd>").Append(E(doc.Format)).Append(" v").Append(doc.FormatVersion).Append("</dd>\n");
        sb.Append("</dl>\n");
        sb.Append("<p class=\"lede\">SelviVia is end-to-end encrypted and the keys live only in the browser that made this file. " +
            "No server could ever read these messages, and none can reproduce this transcript. If the original browser storage is " +
            "cleared, this file is the only remaining copy.</p>\n");
        sb.Append("</header>\n");
    }

    /// <summary>
    /// Renders the completeness panel, which holds the counts, a table of concrete gap tallies and
    /// then the two gap lists.
    /// </summary>
    private static void WriteCompleteness(StringBuilder sb, ChatExportDocument doc)
    {
        ChatExportSummary summary = doc.Summary;
        // The class pair selects either the green ".panel.complete" style or the orange
        // ".panel.partial" style from the CSS.
        string cls = summary.IsComplete ? "panel complete" : "panel partial";
        sb.Append("<section class=\"").Append(cls).Append("\" id=\"completeness\">\n");
        sb.Append("<h2>").Append(summary.IsComplete
            ? "Everything this browser holds is in this file"
            : "This export is incomplete — read this part").Append("</h2>\n");

        sb.Append("<ul class=\"counts\">\n");
        // Plural returns the singular only for exactly 1, so the output reads "0 messages", "1
        // message" and "2 messages".
        sb.Append("<li><strong>").Append(summary.MessagesExported).Append("</strong> ").Append(Plural(summary.MessagesExported, "message", "messages")).Append(" exported</li>\n");
        sb.Append("<li><strong>").Append(summary.MessagesNotExported).Append("</strong> ").Append(Plural(summary.MessagesNotExported, "message", "messages")).Append(" could NOT be exported</li>\n");
        sb.Append("<li><strong>").Append(summary.AttachmentsNotExported).Append("</strong> ").Append(Plural(summary.AttachmentsNotExported, "attachment file", "attachment files")).Append(" not included (metadata only)</li>\n");
        sb.Append("<li><strong>").Append(summary.Conversations).Append("</strong> ").Append(Plural(summary.Conversations, "conversation", "conversations"))
          .Append(", of which <strong>").Append(summary.ConversationsPartial).Append("</strong> ")
          .Append(summary.ConversationsPartial == 1 ? "is" : "are").Append(" incomplete</li>\n");
        sb.Append("</ul>\n");

        // Tallies whose kind counts as a known limit are dropped here, and the table is written
        // only if at least one tally remains.
        List<ChatExportGapTally> concrete = summary.GapsByKind.Where(t => !ChatExportGap.IsKnownLimitKind(t.Kind)).ToList();
        if (concrete.Count > 0)
        {
            sb.Append("<h3>What is missing, and why</h3>\n<table class=\"gaps\">\n");
            sb.Append("<thead><tr><th>Count</th><th>What</th></tr></thead>\n<tbody>\n");
            foreach (ChatExportGapTally tally in concrete)
                sb.Append("<tr><td class=\"num\">").Append(tally.Count).Append("</td><td>").Append(E(tally.Description)).Append("</td></tr>\n");
            sb.Append("</tbody>\n</table>\n");
        }

        // These two calls split doc.Gaps on IsKnownLimit, and either heading disappears when its
        // half is empty.
        WriteGapList(sb, "What this export did not manage to include", doc.Gaps.Where(g => !g.IsKnownLimit));
        WriteGapList(sb, "Limits that apply to every export from this stack", doc.Gaps.Where(g => g.IsKnownLimit));

        sb.Append("</section>\n");
    }

    private static void WriteGapList(StringBuilder sb, string heading, IEnumerable<ChatExportGap> gaps)
    {
        // The gaps are materialized once, so the emptiness check and the loop see the same items
        // and the query is enumerated a single time.
        List<ChatExportGap> list = gaps.ToList();
        if (list.Count == 0) return;

        sb.Append("<h3>").Append(E(heading)).Append("</h3>\n<ul class=\"notes\">\n");
        foreach (ChatExportGap gap in list)
        {
            sb.Append("<li><strong>").Append(E(gap.Summary)).Append("</strong>");
            // Detail is appended after a space only when it has non-whitespace content, otherwise
            // the item is just the bold summary.
            if (!string.IsNullOrWhiteSpace(gap.Detail)) sb.Append(' ').Append(E(gap.Detail));
            sb.Append("</li>\n");
        }
        sb.Append("</ul>\n");
    }

    /// <summary>
    /// Builds the contents list, with one link per conversation that shows its exported count and
    /// its missing count when there is one.
    /// </summary>
    private static void WriteContents(StringBuilder sb, ChatExportDocument doc)
    {
        // With zero conversations, a partial-styled notice replaces the contents list, and the
        // rest of the page still gets its footer.
        if (doc.Conversations.Count == 0)
        {
            sb.Append("<section class=\"panel partial\"><h2>No conversations were found</h2>" +
                      "<p>This browser held no chat history at the time of export. That is not proof that you never had any — see the limits above.</p></section>\n");
            return;
        }

        sb.Append("<nav><h2>Conversations</h2>\n<ol>\n");
        foreach (ChatExportConversation conversation in doc.Conversations)
        {
            // The anchor uses the "N" GUID form, which is 32 hex digits with no hyphens, and it
            // must match the section id that WriteConversationAsync emits.
            sb.Append("<li><a href=\"#c-").Append(conversation.Id.ToString("N")).Append("\">")
              .Append(E(conversation.Label)).Append("</a> — ")
              .Append(conversation.MessagesExported).Append(" exported");
            // The warning span appears only for a positive count, so a fully exported conversation
            // shows just "n exported".
            if (conversation.MessagesNotExported > 0)
                sb.Append(", <span class=\"warn\">").Append(conversation.MessagesNotExported).Append(" missing</span>");
            sb.Append("</li>\n");
        }
        sb.Append("</ol>\n</nav>\n");
    }

    /// <summary>
    /// Writes one conversation section: a heading, a meta line, conversation-wide gap notes and
    /// then each message, sending the buffer to the sink as it grows.
    /// </summary>
    private static async Task WriteConversationAsync(
        StringBuilder sb, ChatExportFileBuilder sink, ChatExportConversation c, CancellationToken ct)
    {
        sb.Append("<section class=\"conversation\" id=\"c-").Append(c.Id.ToString("N")).Append("\">\n");
        sb.Append("<h2>").Append(E(c.Label)).Append("</h2>\n");

        sb.Append("<p class=\"conv-meta\">").Append(c.Kind == ChatExportConversationKind.Group ? "Group thread" : "Direct conversation")
          .Append(" · id ").Append(E(c.Id.ToString("D")));
        // The last-activity fragment is left out entirely when LastActivityAtUtc is null.
        if (c.LastActivityAtUtc is { } last) sb.Append(" · last activity ").Append(E(Timestamp(last)));
        sb.Append(" · ").Append(c.MessagesExported).Append(" exported");
        if (c.MessagesNotExported > 0)
            sb.Append(" · <span class=\"warn\">").Append(c.MessagesNotExported).Append(" not exported</span>");
        sb.Append("</p>\n");

        // Conversation-wide notes (no per-message target).
        foreach (ChatExportGap gap in c.Gaps.Where(g => g.SenderLabel == null && g.MessageId == null))
            sb.Append("<p class=\"conv-note\"><strong>Incomplete:</strong> ").Append(E(gap.Detail ?? gap.Summary)).Append("</p>\n");

        // An empty message list still produces the section, heading and meta line, with this
        // placeholder added.
        if (c.Messages.Count == 0)
            sb.Append("<p class=\"empty\">No messages were recoverable for this conversation.</p>\n");

        foreach (ChatExportMessage message in c.Messages)
        {
            WriteMessage(sb, message);
            // The size check runs only after a whole message is written, so one large message can
            // push the buffer well past the threshold before it is handed off.
            if (sb.Length >= DrainAtChars) await sink.AppendAsync(sb, ct).ConfigureAwait(false);
        }

        sb.Append("</section>\n");
        // The closing tag is always followed by a hand-off, so each conversation ends on a sink
        // append.
        await sink.AppendAsync(sb, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Renders one message in one of two layouts: a dashed "missing" box that explains why it is
    /// absent, or a normal box with its text, attachment and tags.
    /// </summary>
    private static void WriteMessage(StringBuilder sb, ChatExportMessage m)
    {
        // A missing message needs MissingReason set, because reading .Value on a null reason
        // throws InvalidOperationException. Missing boxes never show text or an attachment.
        if (m.IsMissing)
        {
            sb.Append("<div class=\"msg missing\">\n");
            sb.Append("<div class=\"msg-head\"><span class=\"who\">").Append(E(m.SenderLabel)).Append("</span><span class=\"when\">")
              .Append(E(m.SentAtUtc is { } sentAt ? Timestamp(sentAt) : "time unknown")).Append("</span></div>\n");
            sb.Append("<p class=\"missing-body\">[not exported] ").Append(E(ChatExportBuilder.DescribeGap(m.MissingReason!.Value)));
            if (!string.IsNullOrWhiteSpace(m.MissingDetail)) sb.Append(' ').Append(E(m.MissingDetail));
            sb.Append("</p>\n</div>\n");
            return;
        }

        // Own messages get the extra "own" class, which the CSS shades differently in both colour
        // schemes.
        sb.Append("<div class=\"msg").Append(m.IsOwn ? " own" : string.Empty).Append("\">\n");
        sb.Append("<div class=\"msg-head\"><span class=\"who\">").Append(E(m.SenderLabel)).Append("</span><span class=\"when\">")
          .Append(E(m.SentAtUtc is { } t ? Timestamp(t) : "time unknown")).Append("</span>");
        // The two tags are independent, so an unsent message whose Status is "Failed" shows both.
        if (m.Source == ChatExportSource.LocalStoreUnsent) sb.Append("<span class=\"tag\">never sent</span>");
        // Status is compared with == to the exact string "Failed", so a different casing shows no
        // tag.
        if (m.Status == "Failed") sb.Append("<span class=\"tag\">send failed</span>");
        sb.Append("</div>\n");

        // Null or empty text skips the body paragraph, while whitespace-only text is still
        // written.
        if (!string.IsNullOrEmpty(m.Text))
            sb.Append("<p class=\"body\">").Append(EMultiline(m.Text)).Append("</p>\n");

        if (m.Attachment is { } a)
        {
            sb.Append("<p class=\"attachment\">Attachment: <strong>").Append(E(a.FileName)).Append("</strong> (")
              .Append(E(a.MimeType)).Append(", ").Append(a.SizeBytes).Append(" bytes, sha256 ").Append(E(a.Sha256)).Append("). ");
            sb.Append(a.ContentIncluded ? "Included in this export." : "<span class=\"warn\">The file itself is not in this export — it is stored on the server.</span>");
            sb.Append("</p>\n");
        }

        // The placeholder appears only when both text and attachment are absent, so a message with
        // an attachment alone never shows it.
        if (string.IsNullOrEmpty(m.Text) && m.Attachment is null)
            sb.Append("<p class=\"body empty\">(empty message)</p>\n");

        sb.Append("</div>\n");
    }

    /// <summary>"Writing the readable transcript — conversation 3 of 12…"</summary>
    private static string TranscriptProgress(int index, int total) =>
        $"Writing the readable transcript — conversation {index} of {total}…";

    /// <summary>
    /// Only a count of exactly 1 selects the singular, and zero and negative counts use the plural.
    /// </summary>
    private static string Plural(int count, string singular, string plural) => count == 1 ? singular : plural;

    /// <summary>
    /// The value is formatted as given with the invariant culture and a 24-hour clock, and the
    /// literal "UTC" is added without any time-zone conversion.
    /// </summary>
    private static string Timestamp(DateTime utc) => utc.ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture);

    /// <summary>HTML-encode for element content.</summary>
    private static string E(string? value) => WebUtility.HtmlEncode(value ?? string.Empty);

    /// <summary>HTML-encode and preserve line breaks.</summary>
    private static string EMultiline(string value) => E(value).Replace("\r\n", "\n", StringComparison.Ordinal).Replace("\n", "<br>\n", StringComparison.Ordinal);
}

/// <summary>
/// The structured export serializer. camelCase, indented, every enum by name — a file a human might have to read
/// is also a file someone will want to feed to a script.
/// </summary>
public static class ChatExportJsonWriter
{
    /// <summary>The one serializer configuration the export format is defined by.</summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    /// <summary>
    /// Serializes the document into an open <see cref="ChatExportFileBuilder"/>.
    /// </summary>
    internal static async Task WriteAsync(ChatExportDocument document, ChatExportFileBuilder sink, CancellationToken ct = default)
    {
        // Both arguments are checked before serialization starts, so a null argument leaves the
        // sink untouched.
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(sink);

        // The sink is passed where JsonSerializer.SerializeAsync expects a Stream. Options makes
        // null properties appear as null instead of being skipped, and writes enums as camelCase
        // names rather than numbers.
        await JsonSerializer.SerializeAsync(sink, document, Options, ct).ConfigureAwait(false);
    }
}
