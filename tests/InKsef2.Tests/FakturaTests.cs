using System.Xml.Linq;

namespace InKsef2.Tests;

[Collection("Ksef")]
public class FakturaTests(Srodowisko s)
{
    public static XDocument Xml(string odpowiedz)
    {
        int a = odpowiedz.IndexOf("<?xml"), b = odpowiedz.IndexOf("</Faktura>");
        Assert.True(a >= 0 && b > a, odpowiedz);
        return XDocument.Parse(odpowiedz.Substring(a, b - a + 10));
    }

    public static string W(XContainer x, string nazwa) => x.Descendants().First(e => e.Name.LocalName == nazwa).Value;

    static IEnumerable<XElement> Wiersze(XDocument x) => x.Descendants().Where(e => e.Name.LocalName == "FaWiersz");

    [Fact]
    public void RemscanDokument()
    {
        var baza = s.NowaBaza("remscan");
        Dane.RemscanD(s, baza, 10, "FV 10/12/2026");
        using var p = new Instancja(s, Instancja.Ustawienia(s, baza));
        var odp = p.Wyslij("SendFaktId|remscan|D|10");
        Assert.False(odp.Contains("error|"), odp + p.Wyjscie);
        var x = Xml(odp);
        Assert.Equal("FV 10/12/2026", W(x, "P_2"));
        Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), W(x, "P_1"));
        Assert.Equal(Srodowisko.NipSprzedawcy, W(x.Descendants().First(e => e.Name.LocalName == "Podmiot1"), "NIP"));
        Assert.Equal(Srodowisko.NipNabywcy, W(x.Descendants().First(e => e.Name.LocalName == "Podmiot2"), "NIP"));
        Assert.Equal("100.00", W(x, "P_13_1"));
        Assert.Equal("23.00", W(x, "P_14_1"));
        Assert.Equal("50.00", W(x, "P_13_2"));
        Assert.Equal("177.00", W(x, "P_15"));
        var w = Wiersze(x).ToList();
        Assert.Equal(2, w.Count);
        Assert.Equal("Śruba M8", W(w[0], "P_7"));
        Assert.Equal("5901234123457", W(w[0], "GTIN"));
        Assert.Equal("23", W(w[0], "P_12"));
        Assert.Equal("8", W(w[1], "P_12"));
        // The account's check digits come from the "??" prefix and the buyer's NIP.
        Assert.Equal("61109010140000071219812874", W(x, "NrRB"));
        Assert.Equal(DateTime.Today.AddDays(14).ToString("yyyy-MM-dd"), W(x, "Termin"));
    }
}
