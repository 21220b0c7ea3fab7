/*
 * Declares one async call that posts a byte body to an address and yields a MailboxAnswer, bounded
 * by most and time.
 */
using System.Buffers;
using System.IO.Pipes;
using System.Net.Mime;
using System.Net.Sockets;
using System.Text.Json;

namespace Valberix.Core.Members;

public interface ISharedLinksMailboxTransport
{
    Task<MailboxAnswer> PostAsync(Uri address, byte[] body, int most, TimeSpan time, CancellationToken cancel);
}
