/*
 * These tests send a seeded remscan invoice after the program signs in with a personal
 * certificate, then check the reply and the counters that the shared `Srodowisko` reports.
 * `Wyslij` builds the certificate and places it in the CurrentUser/My store. It then seeds a fresh
 * database, points the ini at the certificate's thumbprint and sends one line. The certificate is
 * taken out of the store again whether or not the send succeeds.
 */
using System.Security.Cryptography.X509Certificates;

namespace InKsef2.Tests;

[Collection("Ksef")]
public class CertyfikatTests(Srodowisko s)
{
    // Puts a certificate made by the program's own builder into CurrentUser/My and starts a sender using it.
    string Wyslij(string nipCertyfikatu, int id, string numer, Ksef.EncryptionMethodEnum typ = Ksef.EncryptionMethodEnum.ECDsa, string nazwa = "Jan Kowalski")
    {
        var cert = Ksef.GetPersonalCertificate("Jan", "Kowalski", "TINPL", nipCertyfikatu, nazwa, typ);
        // Reloading the PKCS#12 export with PersistKeySet keeps the private key with the copy
        // placed in the store, so a lookup by thumbprint finds a certificate that can sign.
        using var zapisany = X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pkcs12), null, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
        using var magazyn = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        magazyn.Open(OpenFlags.ReadWrite);
        magazyn.Add(zapisany);
        try
        {
            var baza = s.NowaBaza("remscan");
            Dane.RemscanD(s, baza, id, numer);
            var ini = Instancja.Ustawienia(s, baza);
            ini["Root/certyfikat"] = "Tak";
            ini["Root/odciskPalca"] = zapisany.Thumbprint;
            using var p = new Instancja(s, ini);
            return p.Wyslij($"SendFaktId|remscan|d|{id}");
        }
        finally
        {
            // Each call adds its own certificate, so removing it in finally keeps failed sends
            // from piling certificates up in the user's store.
            magazyn.Remove(zapisany);
        }
    }

    [Fact]
    public void WysylaPoUwierzytelnieniuCertyfikatem()
    {
        Assert.Contains("OK|", Wyslij(Srodowisko.NipSprzedawcy, 60, "FV 60/12/2026"));
        // A certificate sign-in shows up in the state as a "QualifiedSignature" authentication
        // that ended with code 200.
        Assert.Contains(s.Stan().GetProperty("authentications").EnumerateArray(),
            a => a.GetProperty("method").GetString() == "QualifiedSignature" && a.GetProperty("code").GetInt32() == 200);
    }

    [Fact]
    public void PodpisujeKluczemRsaIWystawcaZAmpersandem()
    {
        // An RSA key signs with rsa-sha256; an "&" in the issuer name is escaped in the XAdES properties.
        Assert.Contains("OK|", Wyslij(Srodowisko.NipSprzedawcy, 62, "FV 62/12/2026", Ksef.EncryptionMethodEnum.Rsa));
        // This send uses the default ECDsa key, with the issuer name changed to one containing
        // "&".
        Assert.Contains("OK|", Wyslij(Srodowisko.NipSprzedawcy, 63, "FV 63/12/2026", nazwa: "Kowalski & Syn"));
    }

    [Fact]
    public void CertyfikatInnegoNipuJestOdrzucony()
    {
        var przed = s.Stan().GetProperty("accessTokens").GetInt32();
        // The certificate carries the buyer's NIP, while the invoice is issued by the seller.
        Assert.Contains("error|", Wyslij(Srodowisko.NipNabywcy, 61, "FV 61/12/2026"));
        // An unchanged access-token count shows that the rejected sign-in produced no token.
        Assert.Equal(przed, s.Stan().GetProperty("accessTokens").GetInt32());
    }
}
