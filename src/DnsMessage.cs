using System.Net;
using System.Text;

namespace GallaRen.Core;

/// <summary>Minimal DNS parsing/building — just enough for a forwarding stub: read the
/// question, answer with an empty reply (NODATA or NXDOMAIN) or with A records, and extract
/// A records from the upstream's reply. No dependencies; names in the question are read
/// without compression.</summary>
public static class DnsMessage
{
    public const int TypeA = 1, TypeAaaa = 28;

    public record Question(string Name, int Type, int End);   // End = offset just past the question

    /// <summary>Parses the single question of a DNS message. Null if malformed.</summary>
    public static Question? ParseQuestion(byte[] m)
    {
        if (m.Length < 12 || U16(m, 4) < 1) return null;
        var labels = new List<string>();
        int i = 12;
        while (i < m.Length)
        {
            int len = m[i];
            if (len == 0) { i++; break; }
            if ((len & 0xC0) != 0 || i + 1 + len > m.Length) return null; // no name compression in queries
            labels.Add(Encoding.ASCII.GetString(m, i + 1, len)); i += 1 + len;
        }
        if (i + 4 > m.Length) return null;
        return new Question(string.Join('.', labels).ToLowerInvariant(), U16(m, i), i + 4);
    }

    /// <summary>Reply to a query with no answers. rcode 0 = NODATA, 3 = NXDOMAIN.</summary>
    public static byte[] EmptyReply(byte[] query, Question q, int rcode)
    {
        var r = query[..q.End];
        r[2] = (byte)(0x80 | (query[2] & 1)); // QR=1, keep RD
        r[3] = (byte)(0x80 | rcode);          // RA=1
        Put16(r, 6, 0); Put16(r, 8, 0); Put16(r, 10, 0); // ANCOUNT/NSCOUNT/ARCOUNT
        return r;
    }

    /// <summary>Reply with A answers. Only IPv4 addresses are used; others are skipped.</summary>
    public static byte[] AReply(byte[] query, Question q, IEnumerable<IPAddress> addrs, int ttl = 300)
    {
        var v4 = addrs.Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).ToList();
        var r = EmptyReply(query, q, 0);
        Put16(r, 6, v4.Count); // ANCOUNT
        var o = new List<byte>(r);
        foreach (var ip in v4)
        {
            o.AddRange([0xC0, 0x0C,       // name: pointer to the question
                        0, TypeA, 0, 1,   // type A, class IN
                        (byte)(ttl >> 24), (byte)(ttl >> 16), (byte)(ttl >> 8), (byte)ttl,
                        0, 4]);
            o.AddRange(ip.GetAddressBytes());
        }
        return [.. o];
    }

    /// <summary>Build a bare A query with recursion desired.</summary>
    public static byte[] AQuery(ushort id, string name)
    {
        var o = new List<byte> { (byte)(id >> 8), (byte)id,
            1, 0,                 // flags: RD
            0, 1, 0, 0, 0, 0, 0, 0 }; // QDCOUNT=1
        foreach (var l in name.Split('.', StringSplitOptions.RemoveEmptyEntries))
        { o.Add((byte)l.Length); o.AddRange(Encoding.ASCII.GetBytes(l)); }
        o.AddRange([0, 0, TypeA, 0, 1]); // root, QTYPE=A, QCLASS=IN
        return [.. o];
    }

    /// <summary>A addresses in an upstream reply (best-effort; malformed → empty).</summary>
    public static List<IPAddress> ParseA(byte[] r)
    {
        var ips = new List<IPAddress>();
        var q = ParseQuestion(r);
        if (q is null) return ips;
        int ansCount = U16(r, 6), i = q.End;
        for (int n = 0; n < ansCount; n++)
        {
            i = SkipName(r, i);
            if (i + 10 > r.Length) break;
            int type = U16(r, i), rdLen = U16(r, i + 8); i += 10;
            if (i + rdLen > r.Length) break;
            if (type == TypeA && rdLen == 4) ips.Add(new IPAddress(r[i..(i + 4)]));
            i += rdLen;
        }
        return ips;
    }

    private static int SkipName(byte[] b, int i)
    {
        while (i < b.Length)
        {
            int len = b[i];
            if (len == 0) return i + 1;
            if ((len & 0xC0) == 0xC0) return i + 2; // compression pointer ends the name
            i += 1 + len;
        }
        return i;
    }

    private static int U16(byte[] b, int i) => (b[i] << 8) | b[i + 1];
    private static void Put16(byte[] b, int i, int v) { b[i] = (byte)(v >> 8); b[i + 1] = (byte)v; }
}
