/*
 * Round-trips DNS wire messages through DnsMessage. It builds an A query for a mixed-case name,
 * then the empty and A replies made from it. Malformed or truncated input must give a null
 * question or no addresses.
 */
using System.Net;

namespace GallaRen.Core.Tests;

public class DnsMessageTests
{
    static readonly byte[] Query = DnsMessage.AQuery(0x1234, "WWW.Example.com");
    static readonly DnsMessage.Question Q = DnsMessage.ParseQuestion(Query)!;

    [Fact]
    public void AQuery_ParsesBackToItsQuestion() =>
        Assert.Equal(new DnsMessage.Question("www.example.com", DnsMessage.TypeA, 12 + 17 + 4), Q);

    [Theory]
    [InlineData(0)]
    [InlineData(3)]
    public void EmptyReply_KeepsIdAndRd_SetsQrRaAndRcode(int rcode)
    {
        var r = DnsMessage.EmptyReply(Query, Q, rcode);
        Assert.Equal(Query[..2], r[..2]);
        Assert.Equal(0x81, r[2]);
        Assert.Equal(0x80 | rcode, r[3]);
        // The header counts are one question and no answer, authority or additional records.
        Assert.Equal(new byte[] { 0, 1, 0, 0, 0, 0, 0, 0 }, r[4..12]);
        Assert.Equal(Q, DnsMessage.ParseQuestion(r));
        Assert.Empty(DnsMessage.ParseA(r));
    }

    [Fact]
    public void AReply_ParsesBackToItsIPv4Addresses()
    {
        var r = DnsMessage.AReply(Query, Q, [IPAddress.Parse("1.2.3.4"), IPAddress.IPv6Loopback, IPAddress.Parse("5.6.7.8")]);
        Assert.Equal(2, r[7]); // ANCOUNT
        Assert.Equal([IPAddress.Parse("1.2.3.4"), IPAddress.Parse("5.6.7.8")], DnsMessage.ParseA(r));
        // Dropping the last byte cuts off the second record, and ParseA still keeps the complete
        // first one.
        Assert.Equal([IPAddress.Parse("1.2.3.4")], DnsMessage.ParseA(r[..^1])); // truncated in the second answer
    }

    [Fact]
    public void ParseQuestion_RefusesMalformedQueries()
    {
        Assert.Null(DnsMessage.ParseQuestion(Query[..11]));
        Assert.Null(DnsMessage.ParseQuestion(Query[..^1]));
        // A question whose name is a compression pointer is refused.
        Assert.Null(DnsMessage.ParseQuestion([.. Query[..12], 0xC0, 0x0C, 0, 1, 0, 1]));
        var noQuestion = Query.ToArray();
        // Zeroing the low byte of the question count leaves a query with no question.
        noQuestion[5] = 0;
        Assert.Null(DnsMessage.ParseQuestion(noQuestion));
        Assert.Empty(DnsMessage.ParseA(Query[..20]));
    }
}
