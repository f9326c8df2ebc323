/*
 * Checks startup and the TCP command loop with no database configured. It covers a normal start
 * with a reply to SendFakt, a missing ini that the program writes before exiting, a token of
 * another NIP that stops it, and a too-short command that fails without stopping it.
 */
using System.Net.Sockets;
using System.Text;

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
        // The program wrote this ksef2.ini itself, since the constructor copies none when ini is
        // null.
        foreach (var klucz in new[] { "[Firma]", "NipFirmy=1234567844", "[Root]", "PORT=(ini)[Root]PORT=10010", "tokenKsef=", "ConnString=", "odciskPalca=", "certyfikat=Nie" })
            Assert.Contains(klucz, ini);
    }

    [Fact]
    public void TokenInnegoNipuZatrzymujeProgram()
    {
        // The stub accepts this token, but it belongs to the buyer's NIP while nip stays the
        // seller's.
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
        // Connection 3 waits while connection 4 opens, then answers with its own number.
        using var trzecie = new TcpClient("127.0.0.1", p.Port);
        p.Czekaj(() => p.Wyjscie.Contains("3|Ksef.polaczenie"), 10);
        using var czwarte = new TcpClient("127.0.0.1", p.Port);
        p.Czekaj(() => p.Wyjscie.Contains("4|Ksef.polaczenie"), 10);
        trzecie.GetStream().Write(Encoding.GetEncoding(1250).GetBytes("SendFakt|x\r\n"));
        Assert.StartsWith("3|error|", new StreamReader(trzecie.GetStream(), Encoding.GetEncoding(1250)).ReadToEnd());
    }
}
