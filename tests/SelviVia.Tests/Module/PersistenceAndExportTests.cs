/*
 * Exercises ChatPersistenceStore over an InMemoryBrowserKv, alone and behind ChatExportService and
 * ChatStateService. TwoConversationsAsync stores two summaries and three confirmed messages, two
 * for PeerA a minute apart and one for PeerB at Now, then flushes so reads see them. The tests
 * check export totals and gaps, promotion of pending rows to confirmed ones, re-keying of a chat a
 * peer started to the server's conversation id, and eviction by age. A fixed Now keeps every
 * timestamp and cutoff the same from run to run.
 */
using Xunit;
using SelviVia.Client.Services;
using SelviVia.Tests.Support;

namespace SelviVia.Tests.Module;

public class PersistenceAndExportTests
{
    private static readonly DateTime Now = new(2026, 12, 1, 12, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// New ids on every run. Each id serves as both a peer user id and, in the summaries, a
    /// conversation id.
    /// </summary>
    private static readonly Guid PeerA = Guid.NewGuid(), PeerB = Guid.NewGuid();

    /// <summary>
    /// Every bubble is a received message from PeerA named Ann, whichever conversation it is saved
    /// under.
    /// </summary>
    private static MessageBubble Bubble(string text, DateTime sentAt, Guid? messageId = null, Guid? clientId = null) =>
        new(messageId ?? Guid.NewGuid(), clientId, PeerA, "Ann", text, sentAt, MessageStatus.Received, IsOwn: false);

    /// <summary>Two conversations with three confirmed messages between them.</summary>
    private static async Task<ChatPersistenceStore> TwoConversationsAsync(InMemoryBrowserKv kv)
    {
        var store = new ChatPersistenceStore(kv, new FixedSecretKeyProvider());
        store.SaveSummary(new ConversationSummary(PeerA, PeerA, "Ann", "hi", Now, 0));
        store.SaveSummary(new ConversationSummary(PeerB, PeerB, "Bob", "yo", Now, 0));
        store.SaveConfirmedMessage(PeerA, Bubble("hello-ann", Now.AddMinutes(-2)));
        store.SaveConfirmedMessage(PeerA, Bubble("second-ann", Now.AddMinutes(-1)));
        store.SaveConfirmedMessage(PeerB, Bubble("hello-bob", Now));
        await store.FlushAsync();
        return store;
    }

    /// <summary>
    /// Reports no server messages for any conversation, so exports count local rows only, while
    /// still counting as a server scan.
    /// </summary>
    private sealed class EmptyServerHistory : IChatExportHistorySource
    {
        public Task<ChatExportServerScan> ScanAsync(Guid conversationId, IReadOnlySet<Guid> alreadyExportedMessageIds, CancellationToken ct = default) =>
            Task.FromResult(new ChatExportServerScan(conversationId, 0, [], []));
    }

    [Fact]
    public async Task Export_writes_both_conversations_to_html_and_json_and_is_complete()
    {
        var store = await TwoConversationsAsync(new InMemoryBrowserKv());

        var result = await new ChatExportService(store).CreateAsync(Guid.NewGuid(), new EmptyServerHistory(), [], Now);

        var summary = result.Document.Summary;
        Assert.Equal(2, summary.Conversations);
        Assert.Equal(3, summary.MessagesExported);
        Assert.Equal(0, summary.MessagesNotExported);
        // Two conversations, three messages and nothing left out, so the export is marked
        // complete.
        Assert.True(summary.IsComplete);
        Assert.EndsWith(".json", result.Json.FileName);
        Assert.EndsWith(".html", result.Html.FileName);
        foreach (var text in new[] { "hello-ann", "second-ann", "hello-bob" })
        {
            Assert.Contains(text, result.Json.Text);
            Assert.Contains(text, result.Html.Text);
        }
    }

    [Fact]
    public async Task Export_reports_an_unreadable_row_as_a_gap_and_without_a_server_scan_is_incomplete()
    {
        var kv = new InMemoryBrowserKv();
        var store = await TwoConversationsAsync(kv);
        // Writes a non-ciphertext value under PeerA's message key prefix, which the store then
        // meets as a row it can't read.
        kv.Strings[$"chat.state.msg.{PeerA:D}.{Guid.NewGuid():D}"] = "not-a-ciphertext";

        var result = await new ChatExportService(store).CreateAsync(Guid.NewGuid(), new EmptyServerHistory(), [], Now);

        Assert.Equal(1, result.Document.Summary.MessagesNotExported);
        Assert.False(result.Document.Summary.IsComplete);
        Assert.Contains(result.Document.Summary.GapsByKind, g => g.Kind == ChatExportGapKind.LocalRecordUnreadable);

        // Passing no history source at all records a gap saying server history was unavailable.
        var noScan = await new ChatExportService(store).CreateAsync(Guid.NewGuid(), null, [], Now);
        Assert.Contains(noScan.Document.Gaps, g => g.Kind == ChatExportGapKind.ServerHistoryUnavailable);
    }

    [Fact]
    public async Task Pending_rows_are_not_hydrated_until_promoted_and_survive_only_as_confirmed()
    {
        var kv = new InMemoryBrowserKv();
        var store = new ChatPersistenceStore(kv, new FixedSecretKeyProvider());
        var clientId = Guid.NewGuid();
        var convId = Guid.NewGuid();
        // A pending row has only a client id. Its server message id is cleared.
        store.SavePendingMessage(PeerA, Bubble("draft", Now, clientId: clientId) with { MessageId = null });
        await store.FlushAsync();
        // LoadAllAsync leaves pending rows out, but ExportScanAsync still lists the one under
        // PeerA.
        Assert.Empty((await store.LoadAllAsync()).MessagesByConversation);
        Assert.Single((await store.ExportScanAsync()).PendingByConversation[PeerA]);

        // Promotion finds the pending row by client id and stores the confirmed copy under convId,
        // not under PeerA.
        store.PromotePendingToConfirmed(PeerA, convId, clientId, Bubble("draft", Now, clientId: clientId));
        await store.FlushAsync();

        // A fresh store over the same KV shows the promoted row was persisted.
        var reloaded = await new ChatPersistenceStore(kv, new FixedSecretKeyProvider()).LoadAllAsync();
        Assert.Equal("draft", Assert.Single(reloaded.MessagesByConversation[convId]).Plaintext);
        Assert.Empty((await store.ExportScanAsync()).PendingByConversation);
    }

    [Fact]
    public async Task A_chat_started_with_a_peer_is_hydrated_once_under_the_server_id_after_its_echo()
    {
        var kv = new InMemoryBrowserKv();
        var store = new ChatPersistenceStore(kv, new FixedSecretKeyProvider());
        var chat = new ChatStateService(store: store);
        var (clientId, serverConvId) = (Guid.NewGuid(), Guid.NewGuid());
        // The conversation is keyed by PeerB at first, and the optimistic message carries
        // clientId.
        await chat.StartConversationWithAsync(PeerB, "bob", Guid.NewGuid());
        chat.AppendOptimistic(PeerB, "hi bob", clientId, PeerA);
        // The local echo has the same clientId and the server's conversation id, which ties the
        // optimistic row to serverConvId.
        chat.Ingest(new DecryptedDirectMessage(Guid.NewGuid(), serverConvId, PeerA, PeerB, "Me", "hi bob", Now, clientId, IsLocalEcho: true));
        await store.FlushAsync();

        var reloaded = new ChatStateService(store: new ChatPersistenceStore(kv, new FixedSecretKeyProvider()));
        await reloaded.HydrateAsync();

        // After reloading there is one conversation under the server id, with one copy of the
        // message, not one under PeerB as well.
        Assert.Equal(serverConvId, Assert.Single(reloaded.Conversations).ConversationId);
        Assert.Equal("hi bob", Assert.Single(reloaded.MessagesFor(serverConvId)).Plaintext);
    }

    [Fact]
    public async Task Eviction_removes_only_confirmed_rows_older_than_the_cutoff_and_clear_all_removes_everything()
    {
        var kv = new InMemoryBrowserKv();
        var store = await TwoConversationsAsync(kv);

        // With the cutoff at Now, the two Ann rows at Now-2 and Now-1 minutes are removed. The Bob
        // row at exactly Now stays, so only rows strictly older are evicted.
        Assert.Equal(2, await store.EvictOlderThanAsync(Now));

        var state = await store.LoadAllAsync();
        // Eviction leaves both summaries in place.
        Assert.Equal(2, state.Summaries.Count);
        Assert.Equal("hello-bob", Assert.Single(state.MessagesByConversation.Values.SelectMany(m => m)).Plaintext);

        // Clearing removes summaries as well as messages.
        await store.ClearAllAsync();
        var cleared = await store.LoadAllAsync();
        Assert.Empty(cleared.Summaries);
        Assert.Empty(cleared.MessagesByConversation);
    }
}
