namespace InKsef2.Tests;

[Collection("Ksef")]
public class StartTests(Srodowisko s)
{
    [Fact]
    public void StartujeIOdpowiadaNaSendFakt()
    {
        using var p = new Instancja(s, Instancja.Ustawienia(s, null));
        Assert.Contains("Nip:" + Srodowisko.NipSprzedawcy, p.Wyjscie);
        Assert.Contains("Base URL:" + s.KsefUrl, p.Wyjscie);
        Assert.Contains("2ewwrwrr", p.Wyslij("SendFakt|x|x|x"));
    }

    [Fact]
    public void BezIniZapisujeKluczeIKonczy()
    {
        using var p = new Instancja(s, null, czekaj: false);
        Assert.True(p.Zakonczony);
        Assert.Contains("Błędny nip lub nip firmy w pliku ini", p.Wyjscie);
        var ini = File.ReadAllText(Path.Combine(p.Folder, "ksef2.ini"));
        foreach (var klucz in new[] { "[Firma]", "NipFirmy=1234567844", "[Root]", "PORT=(ini)[Root]tokenKsef=10010", "tokenKsef=", "ConnString=", "odciskPalca=", "certyfikat=Nie" })
            Assert.Contains(klucz, ini);
    }

    [Fact]
    public void TokenInnegoNipuZatrzymujeProgram()
    {
        var ini = Instancja.Ustawienia(s, null, token: Srodowisko.Token(Srodowisko.NipNabywcy));
        using var p = new Instancja(s, ini, czekaj: false);
        Assert.True(p.Zakonczony);
        Assert.Contains("Błędny nip lub token", p.Wyjscie);
    }

    [Fact]
    public void ZaKrotkaKomendaDajeBladIProgramDziala()
    {
        using var p = new Instancja(s, Instancja.Ustawienia(s, null));
        Assert.Contains("error|Połączenie zostało zerwane", p.Wyslij("SendFakt|x"));
        Assert.Contains("2ewwrwrr", p.Wyslij("SendFakt|x|x|x"));
    }
}
