/*
 * Speaks SNMP over UDP to one agent using BER encoding. QueryAsync sends a GET for an OID. If
 * walking is on and that OID has no value, it walks the OID's subtree with GETNEXT or GETBULK.
 * Each request goes through RequestAsync, which uses a fresh socket and its own timeout and
 * converts bindings to Rows through Decode. Missing marks exceptions and error replies.
 */
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Row = (string Oid, string Value, bool Missing);

namespace SNMPQueryTool.Avalonia.Services;

/// <summary>
/// version 0 is SNMPv1 and 1 is SNMPv2c.
/// </summary>
public class SnmpClient(string host, int port, string community, int version, int timeoutMs)
{
    public async IAsyncEnumerable<Row> QueryAsync(string oid, bool walkTables,
        [EnumeratorCancellation] CancellationToken token)
    {
        // A table OID such as ifTable has no instance, so its GET reply is Missing and the subtree
        // is walked instead.
        var value = (await RequestAsync(0, oid, token))[0];
        if (!walkTables || !value.Missing)
        {
            yield return value;
            yield break;
        }
        for (var next = oid; ;)
        {
            // v1 walks with GETNEXT (type 1), one row per request; v2c uses GETBULK (type 5), up
            // to 20 rows per request.
            foreach (var row in await RequestAsync(version == 0 ? 1 : 5, next, token))
            {
                // The trailing dot stops 1.3.6.1.2.1.2.20 from passing as part of 1.3.6.1.2.1.2.2;
                // error replies and exceptions also end the walk.
                if (row.Missing || !row.Oid.StartsWith(oid + "."))
                {
                    yield break;
                }
                yield return row;
                next = row.Oid;
            }
        }
    }

    private async Task<List<Row>> RequestAsync(int pduType, string oid, CancellationToken token)
    {
        // The random request-id lets the receive loop skip replies to other requests.
        var id = Random.Shared.Next();
        var writer = new AsnWriter(AsnEncodingRules.BER);
        using (writer.PushSequence())
        {
            writer.WriteInteger(version);
            writer.WriteOctetString(Encoding.ASCII.GetBytes(community));
            using (writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, pduType, true)))
            {
                writer.WriteInteger(id);
                // For GETBULK these are non-repeaters 0 and max-repetitions 20; otherwise they are
                // error-status 0 and error-index 0.
                writer.WriteInteger(0);
                writer.WriteInteger(pduType == 5 ? 20 : 0);
                using (writer.PushSequence())
                using (writer.PushSequence())
                {
                    writer.WriteObjectIdentifier(oid);
                    writer.WriteNull();
                }
            }
        }
        using var udp = new UdpClient();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // One deadline covers the connect, the send and all receives together.
        timeout.CancelAfter(timeoutMs);
        try
        {
            await udp.Client.ConnectAsync(host, port, timeout.Token);
            await udp.SendAsync(writer.Encode(), timeout.Token);
            AsnReader pdu;
            // Replies with another request-id are skipped; context tag 2 is the Response PDU.
            do
            {
                var message = new AsnReader((await udp.ReceiveAsync(timeout.Token)).Buffer, AsnEncodingRules.BER)
                    .ReadSequence();
                message.ReadInteger();
                message.ReadOctetString();
                pdu = message.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 2, true));
            }
            while (pdu.ReadInteger() != id);
            // A nonzero error-status marks every binding in the reply as Missing.
            var status = pdu.ReadInteger();
            pdu.ReadInteger();
            var bindings = pdu.ReadSequence();
            var rows = new List<Row>();
            while (bindings.HasData)
            {
                var binding = bindings.ReadSequence();
                var name = binding.ReadObjectIdentifier();
                rows.Add(status == 0 ? Decode(name, binding) : (name, $"error-status {status}", true));
            }
            return rows;
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // Only the internal deadline becomes a TimeoutException; cancellation by the caller
            // propagates as OperationCanceledException.
            throw new TimeoutException($"No reply from {host}:{port} within {timeoutMs} ms");
        }
    }

    /// <summary>
    /// Application tags are SNMP types, read with their implicit tag. Context tags 0 to 2 are v2
    /// exceptions and set Missing. Any other tag shows its whole encoding as hex.
    /// </summary>
    private static Row Decode(string oid, AsnReader value)
    {
        var tag = value.PeekTag();
        var text = (tag.TagClass, tag.TagValue) switch
        {
            (TagClass.Universal, 2) => $"INTEGER: {value.ReadInteger()}",
            (TagClass.Universal, 4) => Octets(value.ReadOctetString()),
            (TagClass.Universal, 5) => "NULL",
            (TagClass.Universal, 6) => $"OID: {value.ReadObjectIdentifier()}",
            (TagClass.Application, 0) => $"IpAddress: {new IPAddress(value.ReadOctetString(tag))}",
            (TagClass.Application, 1) => $"Counter32: {value.ReadInteger(tag)}",
            (TagClass.Application, 2) => $"Gauge32: {value.ReadInteger(tag)}",
            (TagClass.Application, 3) => $"Timeticks: {value.ReadInteger(tag)}",
            (TagClass.Application, 6) => $"Counter64: {value.ReadInteger(tag)}",
            (TagClass.ContextSpecific, var n) => new[] { "noSuchObject", "noSuchInstance", "endOfMibView" }[n],
            _ => $"Hex-STRING: {Convert.ToHexString(value.ReadEncodedValue().Span)}"
        };
        return (oid, text, tag.TagClass == TagClass.ContextSpecific);
    }

    /// <summary>
    /// Printable ASCII, tab, LF and CR show as text; anything else shows as spaced hex, so bytes 0
    /// and 26 give "Hex-STRING: 00 1A".
    /// </summary>
    private static string Octets(byte[] bytes) => bytes.All(b => b is >= 32 and < 127 or 9 or 10 or 13)
        ? $"STRING: {Encoding.ASCII.GetString(bytes)}"
        : $"Hex-STRING: {BitConverter.ToString(bytes).Replace('-', ' ')}";
}
