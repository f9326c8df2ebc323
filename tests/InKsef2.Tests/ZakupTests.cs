/*
 * Checks reading of purchase invoices. Sprzedaj sends an invoice from a seller database to one
 * buyer NIP. The program is then started as that buyer against a fresh database from BazaNabywcy
 * and fetches the invoice through GetFakt, GetFakts or automatic fetching. SprawdzZapis checks the
 * saved header, VAT and line rows. Each test uses a different entry of NipyZakupu, so in the
 * run-wide stub each buyer has one purchase invoice, which the asserted counts rely on.
 */
namespace InKsef2.Tests;

[Collection("Ksef")]
public class ZakupTests(Srodowisko s)
{
    // The seller sends invoice `numer` to the buyer `nip`; returns its KSeF number.
    string Sprzedaj(string nip, string numer)
    {
        var baza = s.NowaBaza("remscan");
        Dane.RemscanD(s, baza, 50, numer);
        // Every contractor row gets the buyer's NIP, so the invoice is addressed to that buyer.
        s.Wykonaj(baza, "UPDATE kontrahenci SET nip=@nip", ("@nip", nip));
        using var p = new Instancja(s, Instancja.Ustawienia(s, baza));
        Assert.Contains("OK|", p.Wyslij("SendFaktId|remscan|d|50"));
        return (string)s.Zapytaj(baza, "select KsefeNumber from ksef where idd=50").Rows[0][0];
    }

    // A buyer's database that knows the seller and the first line's barcode.
    string BazaNabywcy()
    {
        var baza = s.NowaBaza("remscan");
        // Contractor kod 5 carries the seller's NIP, and goods item 7 carries the barcode of the
        // invoice's first line. SprawdzZapis expects both to match, and "------" for the second,
        // unmatched line.
        s.Wykonaj(baza, @"INSERT INTO kontrahenci (kod, nip, kto) VALUES (5, @nip, 'Firma Testowa');
INSERT INTO sltowarow (ind_mat, ind_typ, nazw_mat, pasek) VALUES (7, 'IDX-7', 'Śruba zakupowa', '5901234123457');", ("@nip", Srodowisko.NipSprzedawcy));
        return baza;
    }

    void SprawdzZapis(string baza, string ksefNr, string numer)
    {
        var d = s.Zapytaj(baza, "select * from dokksef").Rows[0];
        Assert.Equal(ksefNr, d["ksef"]);
        Assert.Equal(numer, d["dokument"]);
        Assert.Equal(5, d["kod"]);
        Assert.Equal(Srodowisko.NipSprzedawcy, d["nip"]);
        Assert.StartsWith("Firma Testowa", (string)d["nazwa"]);
        // Gross 177.00 is net 150.00 plus VAT 27.00, the sums of the two rate groups checked
        // below.
        Assert.Equal(177.00m, d["kwota"]);
        Assert.Equal(150.00m, d["kwotan"]);
        Assert.Contains(numer, (string)d["xml"]);
        var v = s.Zapytaj(baza, "select * from dokksefVat").Rows[0];
        // Rate groups are 100.00 net with 23.00 VAT and 50.00 net with 4.00 VAT, both tied to the
        // header row's id.
        Assert.Equal((d["id"], 100.00m, 23.00m, 50.00m, 4.00m), (v["idd"], v["wara"], v["vara"], v["warb"], v["varb"]));
        var o = s.Zapytaj(baza, "select * from obrotyksef order by NrWierszaFa");
        Assert.Equal(2, o.Rows.Count);
        Assert.Equal(("IDX-7", "Śruba zakupowa", "5901234123457"), (o.Rows[0]["ind_typ"], o.Rows[0]["nazw_mat"], o.Rows[0]["GTIN"]));
        Assert.Equal(("------", "------"), (o.Rows[1]["ind_typ"], o.Rows[1]["nazw_mat"]));
    }

    [Fact]
    public void GetFaktZapisujeFakturyZakupu()
    {
        string nip = Srodowisko.NipyZakupu[0], numer = "FV 50/12/2026";
        var ksefNr = Sprzedaj(nip, numer);
        var baza = BazaNabywcy();
        using var p = new Instancja(s, Instancja.Ustawienia(s, baza, nip));
        p.Wyslij("GetFakt|x|x|0");
        SprawdzZapis(baza, ksefNr, numer);
        // The first call already saved the invoice, so a second call finds nothing new.
        Assert.Contains("Nie było nowych faktur", p.Wyslij("GetFakt|x|x|0"));
    }

    [Fact]
    public void GetFaktBezFakturZakupu()
    {
        // The default nip is the seller's, and no invoices were sent to it.
        using var p = new Instancja(s, Instancja.Ustawienia(s, BazaNabywcy()));
        var odp = p.Wyslij("GetFakt|x|x|0");
        Assert.Contains("error|2002|Zanleziono 0 faktur", odp);
        Assert.DoesNotContain("zerwane", odp);
    }

    [Fact]
    public void GetFaktListujeSprzedazWszystkichStron()
    {
        var baza = s.NowaBaza("remscan");
        var ids = Enumerable.Range(70, 11).ToList();
        foreach (var id in ids) Dane.RemscanD(s, baza, id, $"FV {id}/12/2026");
        using var p = new Instancja(s, Instancja.Ustawienia(s, baza));
        // Splitting on "OK|" gives one more piece than there are matches, hence the minus one.
        Assert.Equal(11, p.Wyslij("SendFaktId|remscan|d|" + string.Join(",", ids)).Split("OK|").Length - 1);
        // Eleven invoices take two pages of ten; the answer lists them all.
        var odp = p.Wyslij("GetFakt|x|x|1");
        Assert.Contains("OK| [", odp);
        foreach (var ksefNr in s.Zapytaj(baza, "select KsefeNumber from ksef").Rows.Cast<System.Data.DataRow>().Select(r => (string)r[0]))
            Assert.Contains($"\"KsefNumber\":\"{ksefNr}\"", odp);
    }

    [Fact]
    public void GetFaktsPobieraEksport()
    {
        string nip = Srodowisko.NipyZakupu[1], numer = "FV 52/12/2026";
        var ksefNr = Sprzedaj(nip, numer);
        var baza = BazaNabywcy();
        using var p = new Instancja(s, Instancja.Ustawienia(s, baza, nip));
        // A field value of -200 is rejected with error 400, while -5 loads the one invoice.
        Assert.Contains("error|400|", p.Wyslij("GetFakts|x|-200|1"));
        Assert.Contains("OK| Wczytano:1 faktur", p.Wyslij("GetFakts|x|-5|1"));
        SprawdzZapis(baza, ksefNr, numer);
    }

    [Fact]
    public void AutozakupPobieraSam()
    {
        string nip = Srodowisko.NipyZakupu[2], numer = "FV 53/12/2026";
        var ksefNr = Sprzedaj(nip, numer);
        var baza = BazaNabywcy();
        var ini = Instancja.Ustawienia(s, baza, nip);
        ini["Root/autozakup"] = "Tak";
        using var p = new Instancja(s, ini);
        // With autozakup on, no command is sent; the test waits up to 90 seconds for the two line
        // rows to appear.
        p.Czekaj(() => s.Zapytaj(baza, "select * from obrotyksef").Rows.Count == 2, 90);
        SprawdzZapis(baza, ksefNr, numer);
    }
}
