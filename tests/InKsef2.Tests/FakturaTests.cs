/*
 * These tests seed rows for each host program (remscan D and F, wrest, ihotel) in a fresh
 * database. Each one sends a "SendFaktId|program|kind|id" line to a started instance and compares
 * fields of the invoice XML it returns. `Xml` cuts the XML out of the reply, and `W` finds the
 * first element with a given local name, whatever its namespace. `Pola` asserts name/value pairs
 * in turn. Error cases check the reply text instead.
 */
using System.Xml.Linq;

namespace InKsef2.Tests;

[Collection("Ksef")]
public class FakturaTests(Srodowisko s)
{
    public static XDocument Xml(string odpowiedz)
    {
        int a = odpowiedz.IndexOf("<?xml"), b = odpowiedz.IndexOf("</Faktura>");
        Assert.True(a >= 0 && b > a, odpowiedz);
        // The 10 added is the length of "</Faktura>", so the closing tag is kept. For example, a=5
        // and b=100 take 105 characters, from 5 to 114.
        return XDocument.Parse(odpowiedz.Substring(a, b - a + 10));
    }

    /// <summary>
    /// Searches in document order and throws if no element has that name, so a missing field fails
    /// the test.
    /// </summary>
    public static string W(XContainer x, string nazwa) => x.Descendants().First(e => e.Name.LocalName == nazwa).Value;

    static IEnumerable<XElement> Wiersze(XDocument x) => x.Descendants().Where(e => e.Name.LocalName == "FaWiersz");

    static readonly string Dzis = DateTime.Today.ToString("yyyy-MM-dd");

    // Starts the program with the ini, sends the line, checks there is no error and gives the XML.
    XDocument Odpowiedz(Dictionary<string, string> ini, string linia)
    {
        using var p = new Instancja(s, ini);
        var odp = p.Wyslij(linia);
        // The instance's output is added to the failure message to show why the send failed.
        Assert.False(odp.Contains("error|"), odp + p.Wyjscie);
        return Xml(odp);
    }

    static void Pola(XContainer x, params (string, string)[] pola)
    {
        foreach (var (n, v) in pola) Assert.Equal(v, W(x, n));
    }

    static string Nabywca(XDocument x) => W(x.Descendants().First(e => e.Name.LocalName == "Podmiot2"), "NIP");

    [Fact]
    public void RemscanDokument()
    {
        var baza = s.NowaBaza("remscan");
        Dane.RemscanD(s, baza, 10, "FV 10/12/2026");
        var x = Odpowiedz(Instancja.Ustawienia(s, baza), "SendFaktId|remscan|D|10");
        Assert.Equal(Srodowisko.NipSprzedawcy, W(x.Descendants().First(e => e.Name.LocalName == "Podmiot1"), "NIP"));
        Assert.Equal(Srodowisko.NipNabywcy, Nabywca(x));
        // The account's check digits come from the "??" prefix and the buyer's NIP.
        Pola(x, ("P_2", "FV 10/12/2026"), ("P_1", Dzis), ("P_13_1", "100.00"), ("P_14_1", "23.00"), ("P_13_2", "50.00"), ("P_15", "177.00"),
            ("NrRB", "61109010140000071219812874"), ("Termin", DateTime.Today.AddDays(14).ToString("yyyy-MM-dd")));
        // Each `dokument` line becomes one FaWiersz, in order of position.
        var w = Wiersze(x).ToList();
        Assert.Equal(2, w.Count);
        Pola(w[0], ("P_7", "Śruba M8"), ("GTIN", "5901234123457"), ("P_12", "23"));
        Pola(w[1], ("P_12", "8"));
    }

    [Fact]
    public void RemscanFaktura()
    {
        var baza = s.NowaBaza("remscan");
        Dane.RemscanF(s, baza, 40, "FV 40/12/2026", 41, 42);
        var x = Odpowiedz(Instancja.Ustawienia(s, baza), "SendFaktId|remscan|F|40");
        Assert.Equal(Srodowisko.NipNabywcy, Nabywca(x));
        // The two delivery documents each carry 100/23 at 23 % and 50/4 at 8 %, so every sum
        // doubles: 200, 46, 100, 8, and 2 × 177 = 354.
        Pola(x, ("P_2", "FV 40/12/2026"), ("P_1", Dzis), ("P_13_1", "200.00"), ("P_14_1", "46.00"), ("P_13_2", "100.00"), ("P_14_2", "8.00"), ("P_15", "354.00"));
        // The lines of both delivery documents, summed per item.
        var w = Wiersze(x).ToList();
        Assert.Equal(2, w.Count);
        // Quantities add up to 2 + 2 = 4 for the screw and 1 + 1 = 2 for the nut.
        Pola(w[0], ("P_7", "Śruba M8"), ("P_8B", "4.0000"), ("P_11", "200.00"), ("P_12", "23"));
        Pola(w[1], ("P_7", "Nakrętka M8"), ("P_8B", "2.0000"), ("P_11", "100.00"), ("P_12", "8"));
    }

    [Fact]
    public void Wrest()
    {
        var baza = s.NowaBaza("wrest");
        Dane.Wrest(s, baza, 7, "R 7/2026", "G");
        var ini = Instancja.Ustawienia(s, baza);
        ini["Root/groupRest"] = "Nie";
        var x = Odpowiedz(ini, "SendFaktId|wrest|D|7");
        Assert.Equal(Srodowisko.NipNabywcy, Nabywca(x));
        // At 8 %, gross 2 × 15 + 40 = 70.00 splits into 70 / 1.08 = 64.81 net and 5.19 VAT. At 23
        // %, 5 × 12.30 = 61.50 splits into 50.00 net and 11.50 VAT.
        Pola(x, ("P_2", "R 7/2026"), ("P_1", Dzis), ("P_13_1", "50.00"), ("P_14_1", "11.50"), ("P_13_2", "64.81"), ("P_14_2", "5.19"), ("P_15", "131.50"));
        // ksefgrup G (groupRest=Nie): one gross line per VAT rate.
        var w = Wiersze(x).ToList();
        Assert.Equal(2, w.Count);
        Pola(w[0], ("P_7", "usługa gastronomiczna B"), ("P_8B", "1"), ("P_11A", "70.00"), ("P_12", "8"));
        Pola(w[1], ("P_7", "usługa gastronomiczna A"), ("P_8B", "1"), ("P_11A", "61.50"), ("P_12", "23"));
    }

    [Fact]
    public void Ihotel()
    {
        var baza = s.NowaBaza("ihotel");
        Dane.Ihotel(s, baza, 8, "H 8/2026");
        var x = Odpowiedz(Instancja.Ustawienia(s, baza), "SendFaktId|ihotel|D|8");
        Assert.Equal(Srodowisko.NipNabywcy, Nabywca(x));
        // The wine's 60.00 gross gives 48.78 net and 11.22 VAT. At 8 %, 400 for nights, 100 for
        // the extra bed and 80 for breakfast make 580.00, which gives 537.04 net and 42.96 VAT.
        Pola(x, ("P_2", "H 8/2026"), ("P_1", Dzis), ("P_13_1", "48.78"), ("P_14_1", "11.22"), ("P_13_2", "537.04"), ("P_14_2", "42.96"), ("P_15", "640.00"));
        // groupHot=Tak: hotel and gastronomy lines apart, one per VAT rate.
        var w = Wiersze(x).Select(e => (W(e, "P_7"), W(e, "P_11A"), W(e, "P_12"))).ToList();
        // Hotel B is 2 × 200 + 2 × 50 = 500, and gastronomy B is 2 × 40 = 80.
        Assert.Equal([("usługa hotelowa B", "500.00", "8"), ("usługa gastronomiczna B", "80.00", "8"), ("usługa gastronomiczna A", "60.00", "23")], w);
        // A correction (dokseth ksef '2', idk) names its original only, not itself.
        s.Wykonaj(baza, @"INSERT INTO dokseth (id, ksef) VALUES (2, '2');
INSERT INTO dokument (id, typ, idk, sdow, data, datasp, termin, kod, kwota, brb) VALUES (9, 2, 8, 'HK 9/2026', @dzis, @dzis, @dzis, 1, -200.00, -200.00);
INSERT INTO obroty (idd, ind_typ, usluga, jm, vat, gastro, cena, ilosc) VALUES (9, 'NOC', 'Nocleg', 'doba', 'B', '0', 200.00, -1);", ("@dzis", DateTime.Today));
        x = Odpowiedz(Instancja.Ustawienia(s, baza), "SendFaktId|ihotel|D|9");
        // Exactly one NrFaKorygowanej is expected, and it is bill 8's number.
        Assert.Equal(["H 8/2026"], x.Descendants().Where(e => e.Name.LocalName == "NrFaKorygowanej").Select(e => e.Value));
    }

    [Fact]
    public void RemscanOdbc()
    {
        var baza = s.NowaBaza("remscan");
        Dane.RemscanF(s, baza, 11, "FV 11/12/2026", 12, 13);
        var ini = Instancja.Ustawienia(s, baza);
        ini["Root/odbc"] = "Tak";
        // With odbc=Tak, the connection string for the same database comes from the environment.
        ini["Root/ConnString"] = s.PolaczenieOdbc(baza);
        var x = Odpowiedz(ini, "SendFaktId|remscan|F|11");
        Assert.Equal(Srodowisko.NipNabywcy, Nabywca(x));
        Pola(x, ("P_2", "FV 11/12/2026"), ("P_1", Dzis), ("P_13_1", "200.00"), ("P_14_1", "46.00"), ("P_15", "354.00"), ("NrRB", "61109010140000071219812874"));
        // The delivery documents are found through a "?" parameter, their lines summed per item.
        Assert.Equal([("Śruba M8", "4.0000"), ("Nakrętka M8", "2.0000")], Wiersze(x).Select(e => (W(e, "P_7"), W(e, "P_8B"))));
    }

    [Fact]
    public void RemscanKorekta()
    {
        var baza = s.NowaBaza("remscan");
        Dane.RemscanD(s, baza, 20, "FV 20/12/2026");
        // The KSeF number saved for document 20 is the one the correction must report as
        // NrKSeFFaKorygowanej.
        s.Wykonaj(baza, "INSERT INTO ksef (idd, data, KsefeNumber) VALUES (20, NOW(), @nr)", ("@nr", "5260250274-20261214-0A1B2C3D4E5F-7A"));
        // Rodzaj '2' makes it a correction, with quantity -1 and id2 pointing at document 20.
        Dane.RemscanD(s, baza, 21, "KOR 21/12/2026", '2', -1, 20);
        var x = Odpowiedz(Instancja.Ustawienia(s, baza), "SendFaktId|remscan|D|21");
        Pola(x, ("RodzajFaktury", "KOR"), ("NrFaKorygowanej", "FV 20/12/2026"), ("NrKSeFFaKorygowanej", "5260250274-20261214-0A1B2C3D4E5F-7A"));
        // A negative quantity is allowed on a correction.
        Assert.Equal("-1.0000", W(Wiersze(x).First(), "P_8B"));
        // An F correction with status "}" names the original dokument given by idem2.
        Dane.RemscanF(s, baza, 22, "KOR 22/12/2026");
        // RemscanF with no documents seeds zero amounts and kind '1'. The status, idem2 and ttd
        // are then rewritten so the invoice becomes a correction of document 20.
        s.Wykonaj(baza, "UPDATE faktury SET status='}', idem2=20 WHERE id=22; UPDATE dokset SET ttd=@ttd WHERE id=22", ("@ttd", Dane.Ttd('2')));
        x = Odpowiedz(Instancja.Ustawienia(s, baza), "SendFaktId|remscan|F|22");
        Pola(x, ("RodzajFaktury", "KOR"), ("NrFaKorygowanej", "FV 20/12/2026"), ("NrKSeFFaKorygowanej", "5260250274-20261214-0A1B2C3D4E5F-7A"));
    }

    [Fact]
    public void RemscanBledy()
    {
        var baza = s.NowaBaza("remscan");
        // Kind '0' marks the document as not for KSeF.
        Dane.RemscanD(s, baza, 30, "PA 30/12/2026", '0');
        // A negative quantity on an ordinary VAT document is rejected, unlike on a correction.
        Dane.RemscanD(s, baza, 31, "FV 31/12/2026", ilosc: -2);
        // One instance serves all three sends, so an error reply does not end it.
        using var p = new Instancja(s, Instancja.Ustawienia(s, baza));
        Assert.Contains("|error|Dokument o id30 nie jest zadeklarowany do wysyłki KSEF", p.Wyslij("SendFaktId|remscan|D|30"));
        Assert.Contains("|error|Brak dokumentu o id99", p.Wyslij("SendFaktId|remscan|D|99"));
        Assert.Contains("|error|Error: W dokumencie 31 jest ujemna ilość", p.Wyslij("SendFaktId|remscan|D|31"));
    }
}
