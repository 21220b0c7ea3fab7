/*
 * Holds two strings and a map from string keys to MobileChatItem lists, which stay mutable.
 */
using System.Collections.Generic;

namespace Valberix.Core;

internal sealed record KeptChats(string Hub, string Db, Dictionary<string, List<MobileChatItem>> Chats);
