/*
 * Enumerations labelling where an exported message came from, whether a conversation is direct or
 * group, and what kind of gap an export recorded.
 */
namespace SelviVia.Client.Services;

public enum ChatExportSource
{
    LocalStore,
    LocalStoreUnsent,
    ServerBackfill,
    InMemory,
    NotRecovered,
    LocalStoreUnreadable,
}

public enum ChatExportConversationKind
{
    Direct,
    Group,
}

public enum ChatExportGapKind
{
    LocalRecordUnreadable,
    ServerMessageUndecryptable,
    SessionStateMissing,
    OwnMessagePlaintextLost,
    AttachmentContentNotExported,
    ServerHistoryUnavailable,
    GroupHistoryNotPersisted,
    ConversationsNotEnumerable,
}
