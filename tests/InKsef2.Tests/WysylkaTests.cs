/*
 * Checks sending of sales invoices from a remscan database seeded by Dane.RemscanD. Each test
 * reads the reply lines, the ksef table row written for each document id, and the invoice the stub
 * recorded, found by KSeF number through Stan.
 */
using System.Text.Json;

namespace InKsef2.Tests;

[Collection("Ksef")]
public class WysylkaTests(Srodowisko s)
{
    /// <summary>
    /// Single throws unless exactly one stub invoice carries this KSeF number.
    /// </summary>
    static JsonElement FakturaWKsef(Srodowisko s, string ksefNr) =>
        s.Stan().GetProperty("invoices").EnumerateArray().Single(f => f.TryGetProperty("ksefNumber", out var k) && k.GetString() == ksefNr);

    [Fact]
    public void WysylaDwieFakturyWJednejSesji()
    {
        var baza = s.NowaBaza("remscan");
        Dane.RemscanD(s, baza, 20, "FV 20/12/2026");
        Dane.RemscanD(s, baza, 21, "FV 21/12/2026");
        // Invoice 20 is dated yesterday: its link carries its own date, not that of the last one sent.
        s.Wykonaj(baza, "UPDATE dokument SET data=data - INTERVAL 1 DAY WHERE id=20");
        using var p = new Instancja(s, Instancja.Ustawienia(s, baza));
        // The reply is split on CRLF and only OK lines are kept, one per sent invoice.
        var linie = p.Wyslij("SendFaktId|remscan|d|20,21").Split("\r\n").Where(l => l.Contains("OK|")).ToList();
        Assert.Equal(2, linie.Count);
        var sesje = new HashSet<string>();
        // The first OK line is paired with id 20 and its number, so the check relies on replies
        // coming in the order the ids were sent.
        foreach (var (linia, id, numer) in linie.Zip(new[] { 20, 21 }, new[] { "FV 20/12/2026", "FV 21/12/2026" }).Select(z => (z.First, z.Second, z.Third)))
        {
            var pola = linia.Split('|').Select(x => x.Trim()).ToArray();
            Assert.Equal(numer, pola[4]);
            // Field 3 is the KSeF number: seller NIP, 8 digits, 12 uppercase hex digits and 2
            // more.
            Assert.Matches(@"^" + Srodowisko.NipSprzedawcy + @"-\d{8}-[0-9A-F]{12}-[0-9A-F]{2}$", pola[3]);
            var r = s.Zapytaj(baza, $"select * from ksef where idd={id}").Rows[0];
            Assert.Equal(pola[3], r["KsefeNumber"]);
            Assert.Equal(0, r["error"]);
            Assert.Contains(numer, (string)r["ksef"]);
            // Link shape: stub URL, seller NIP, the invoice's own date as dd-MM-yyyy, and 43
            // URL-safe characters.
            Assert.Matches($"^{s.KsefUrl}/client-app/invoice/{Srodowisko.NipSprzedawcy}/{DateTime.Today.AddDays(id == 20 ? -1 : 0):dd-MM-yyyy}/[A-Za-z0-9_-]{{43}}$", (string)r["ksefrefno"]);
            // ksefx holds a base64 PNG image, recognised by the first four bytes of the PNG
            // signature.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, Convert.FromBase64String((string)r["ksefx"])[..4]);
            var f = FakturaWKsef(s, pola[3]);
            Assert.Equal("Online", f.GetProperty("invoicingMode").GetString());
            Assert.Equal(Srodowisko.NipNabywcy, f.GetProperty("buyerNip").GetString());
            sesje.Add(f.GetProperty("sessionReferenceNumber").GetString());
        }
        // Both invoices must carry the same session reference.
        Assert.Single(sesje);
    }

    [Fact]
    public void WysylaFaktureOffline()
    {
        var baza = s.NowaBaza("remscan");
        Dane.RemscanD(s, baza, 22, "FV 22/12/2026");
        using var p = new Instancja(s, Instancja.Ustawienia(s, baza));
        // The OffLine command with mode o must reach the stub as an Offline invoice.
        Assert.Contains("OK|", p.Wyslij("OffLine|remscan|o|22"));
        var ksefNr = (string)s.Zapytaj(baza, "select KsefeNumber from ksef where idd=22").Rows[0][0];
        Assert.Equal("Offline", FakturaWKsef(s, ksefNr).GetProperty("invoicingMode").GetString());
    }

    [Fact]
    public void DuplikatIBlednyDokument()
    {
        var baza = s.NowaBaza("remscan");
        Dane.RemscanD(s, baza, 30, "FV 30/DUP");
        Dane.RemscanD(s, baza, 31, "FV 30/DUP");
        using var p = new Instancja(s, Instancja.Ustawienia(s, baza));
        // An id with no document fails alone; the other id of the line is still sent.
        var odp = p.Wyslij("SendFaktId|remscan|d|999,30");
        Assert.Contains("error|991|Brak dokumentu o id999", odp);
        Assert.Contains("OK|", odp);
        var oryginal = (string)s.Zapytaj(baza, "select KsefeNumber from ksef where idd=30").Rows[0][0];
        // The same invoice number again is a duplicate: the row gets the original's KSeF number.
        Assert.Contains("error|440|", p.Wyslij("SendFaktId|remscan|d|31"));
        Assert.Equal(oryginal, s.Zapytaj(baza, "select KsefeNumber from ksef where idd=31").Rows[0][0]);
    }

    [Fact]
    public void NieznanyTokenNicNieZapisuje()
    {
        var baza = s.NowaBaza("remscan");
        Dane.RemscanD(s, baza, 40, "FV 40/TOK");
        var ini = Instancja.Ustawienia(s, baza, token: "20261214-EC-000000|nip-" + Srodowisko.NipSprzedawcy + "|nieznany");
        using var p = new Instancja(s, ini);
        // The answer names the cause that KSeF gave.
        Assert.Contains("error|997|Błąd autoryzacji KSeF. Status: 450", p.Wyslij("SendFaktId|remscan|d|40"));
        // A failed authorisation leaves the ksef table empty.
        Assert.Equal(0, s.Zapytaj(baza, "select * from ksef").Rows.Count);
    }
}
