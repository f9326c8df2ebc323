// Stand-in for the KSeF 2.0 API (auth, online sessions, invoice queries and exports), in memory, on 127.0.0.1.
// Start: dotnet KsefStub.dll --port 5099 --token "<id>|nip-1234567890|<secret>" [--token ...]; GET /stub/state shows what it holds.
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml;
using System.Xml.Linq;

int port = 5099;
var tokenyKsef = new HashSet<string>();
for (int i = 0; i + 1 < args.Length; i++)
    if (args[i] == "--port") port = int.Parse(args[++i]);
    else if (args[i] == "--token") tokenyKsef.Add(args[++i]);

CryptoConfig.AddAlgorithm(typeof(Ecdsa256), "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256");
var klucze = new[] { RSA.Create(2048), RSA.Create(2048) };
// These keys are made anew at every start, unlike the KSeF public-key certificates, which a client
// can keep using across runs. A certificate fetched from an earlier run of the stub no longer
// works here.
var certy = klucze.Select((k, i) => new CertificateRequest($"CN=KSeF stub {i}", k, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
    .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2))).ToArray();
var kluczJwt = RandomNumberGenerator.GetBytes(32);
var jo = new JsonSerializerOptions(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
jo.Converters.Add(new JsonStringEnumConverter());
XNamespace n = "http://crd.gov.pl/wzor/2025/06/25/13775/";

var S = new object();
var wyzwania = new Dictionary<string, long>();
var uwierzytelnienia = new Dictionary<string, Auth>();
var tokeny = new Dictionary<string, Tok>();
var sesje = new Dictionary<string, Sesja>();
var faktury = new List<Faktura>();
var eksporty = new Dictionary<string, Eksport>();
var zapytaneEksporty = new HashSet<string>();
int wydaneAccess = 0;

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Services.ConfigureHttpJsonOptions(o =>
{
    o.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
    o.SerializerOptions.Converters.Add(new JsonStringEnumConverter());
});
var app = builder.Build();

app.MapGet("/v2/security/public-key-certificates", () => certy.Select((c, i) => new
{
    certificate = Convert.ToBase64String(c.RawData),
    validFrom = c.NotBefore.ToUniversalTime(),
    validTo = c.NotAfter.ToUniversalTime(),
    usage = new[] { i == 0 ? "KsefTokenEncryption" : "SymmetricKeyEncryption" }
}));

app.MapPost("/v2/auth/challenge", () =>
{
    var t = DateTimeOffset.FromUnixTimeMilliseconds(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    var c = Ref("CR");
    lock (S) wyzwania[c] = t.ToUnixTimeMilliseconds();
    return new { challenge = c, timestamp = t, timestampMs = t.ToUnixTimeMilliseconds() };
});

app.MapPost("/v2/auth/ksef-token", (TokenReq r) =>
{
    string nip = r.ContextIdentifier?.Value, blad = null;
    lock (S)
    {
        if (!wyzwania.Remove(r.Challenge ?? "", out long ms)) blad = "Wyzwanie (challenge) nie zostało wydane albo już je użyto.";
        else
        {
            string txt = null;
            try { txt = Encoding.UTF8.GetString(klucze[0].Decrypt(Convert.FromBase64String(r.EncryptedToken), RSAEncryptionPadding.OaepSHA256)); } catch { }
            int p = txt?.LastIndexOf('|') ?? -1;
            if (p < 0) blad = "Nie można odszyfrować tokena.";
            else if (!tokenyKsef.Contains(txt[..p])) blad = "Nieznany token KSeF.";
            else if (txt[(p + 1)..] != ms.ToString()) blad = "Znacznik czasu nie jest znacznikiem wyzwania.";
            else if ((txt.Split('|').ElementAtOrDefault(1) ?? "").PadRight(14).Substring(4, 10) != nip) blad = $"NIP kontekstu {nip} nie jest NIP-em tokena.";
        }
        return NoweUwierzytelnienie(nip, "Token", blad);
    }
});

app.MapPost("/v2/auth/xades-signature", async (HttpRequest rq) =>
{
    var doc = new XmlDocument { PreserveWhitespace = true };
    try { doc.LoadXml(await new StreamReader(rq.Body).ReadToEndAsync()); }
    catch (Exception e) { return Blad(400, "Nieprawidłowy dokument XML: " + e.Message); }
    var ns = new XmlNamespaceManager(doc.NameTable);
    ns.AddNamespace("a", "http://ksef.mf.gov.pl/auth/token/2.0");
    string ch = doc.SelectSingleNode("/a:AuthTokenRequest/a:Challenge", ns)?.InnerText;
    string nip = doc.SelectSingleNode("/a:AuthTokenRequest/a:ContextIdentifier/a:Nip", ns)?.InnerText, blad = null;
    lock (S) if (!wyzwania.Remove(ch ?? "")) blad = "Wyzwanie (challenge) nie zostało wydane albo już je użyto.";
    // The stub checks only a plain XML signature. It must exist, cover the whole document and
    // verify with the KeyInfo certificate, whose subject must carry the context NIP. XAdES signed
    // properties are not read, and CheckSignature with true skips the certificate chain and
    // validity checks that KSeF performs.
    blad ??= SprawdzPodpis(doc, nip);
    lock (S) return NoweUwierzytelnienie(nip, "QualifiedSignature", blad);
});

app.MapGet("/v2/auth/{r}", (string r, HttpRequest rq) =>
{
    var t = Nosiciel(rq, "auth");
    if (t == null || t.Ref != r) return Results.Unauthorized();
    Auth a;
    // The outcome is fixed when authentication starts, so this status is already final. KSeF
    // processes authentication asynchronously and can first answer 100, in progress.
    lock (S) a = uwierzytelnienia[r];
    return Results.Json(new
    {
        startDate = a.Start,
        authenticationMethod = a.Metoda,
        status = new { code = a.Kod, description = a.Kod == 200 ? "Uwierzytelnianie zakończone sukcesem" : "Uwierzytelnianie zakończone niepowodzeniem", details = a.Szczegoly },
        isTokenRedeemed = a.Odebrany
    });
});

app.MapPost("/v2/auth/token/redeem", (HttpRequest rq) =>
{
    var t = Nosiciel(rq, "auth");
    if (t == null) return Results.Unauthorized();
    lock (S)
    {
        var a = uwierzytelnienia[t.Ref];
        if (a.Kod != 200 || a.Odebrany) return Blad(400, "Uwierzytelnianie nie zakończyło się sukcesem albo tokeny już odebrano.");
        a.Odebrany = true;
        wydaneAccess++;
        return Results.Json(new { accessToken = NowyToken("access", a, TimeSpan.FromMinutes(15)), refreshToken = NowyToken("refresh", a, TimeSpan.FromDays(7)) });
    }
});

app.MapPost("/v2/sessions/online", (SesjaReq r, HttpRequest rq) =>
{
    var t = Nosiciel(rq, "access");
    if (t == null) return Results.Unauthorized();
    if (r.FormCode?.SystemCode != "FA (3)") return Blad(400, "Nieobsługiwany kod formularza: " + r.FormCode?.SystemCode);
    var k = Klucz(r.Encryption);
    if (k == null) return Blad(400, "Nie można odszyfrować klucza symetrycznego.");
    var s = new Sesja { Ref = Ref("SO"), Nip = t.Nip, Klucz = k.Value.K, Iv = k.Value.Iv, Do = DateTimeOffset.UtcNow.AddHours(12) };
    lock (S) sesje[s.Ref] = s;
    return Results.Json(new { referenceNumber = s.Ref, validUntil = s.Do }, statusCode: 201);
});

app.MapPost("/v2/sessions/online/{r}/invoices", (string r, FakturaReq q, HttpRequest rq) =>
{
    var t = Nosiciel(rq, "access");
    if (t == null) return Results.Unauthorized();
    var s = SesjaDla(r, t);
    if (s == null) return Blad(404, "Nie ma sesji " + r);
    if (s.Zamknieta) return Blad(400, "Sesja jest zamknięta.");
    var f = new Faktura { Ref = Ref("EE"), SesjaRef = r, Tryb = q.OfflineMode ? "Offline" : "Online", Data = DateTimeOffset.UtcNow, Hash = q.InvoiceHash ?? "" };
    string blad = null;
    byte[] xml = null;
    try
    {
        var zaszyfr = Convert.FromBase64String(q.EncryptedInvoiceContent);
        if (zaszyfr.Length != q.EncryptedInvoiceSize || Sha(zaszyfr) != q.EncryptedInvoiceHash) blad = "Rozmiar lub skrót zaszyfrowanej faktury niezgodny z treścią.";
        else
        {
            using var aes = Aes.Create();
            aes.Key = s.Klucz;
            xml = aes.DecryptCbc(zaszyfr, s.Iv);
            f.Hash = Sha(xml);
            if (xml.Length != q.InvoiceSize || f.Hash != q.InvoiceHash) blad = "Rozmiar lub skrót faktury niezgodny z treścią.";
        }
    }
    catch (Exception e) { blad = "Nie można odczytać zaszyfrowanej faktury: " + e.Message; }
    // The invoice is checked and numbered within this request, so its status is final as soon as
    // it is read back. KSeF processes sent invoices asynchronously and can report one as still in
    // progress.
    blad ??= CzytajFakture(f, xml, s.Nip);
    lock (S)
    {
        f.Lp = ++s.Liczba;
        var o = faktury.FirstOrDefault(x => x.Kod == 200 && x.Nip == f.Nip && x.Numer == f.Numer);
        if (blad != null) (f.Kod, f.Opis, f.Szczegoly) = (450, "Błąd weryfikacji semantyki dokumentu faktury", [blad]);
        else if (o != null)
        {
            (f.Kod, f.Opis) = (440, "Duplikat faktury");
            f.Szczegoly = [$"Duplikat faktury. Faktura o numerze KSeF: {o.KsefNr} została już prawidłowo przesłana do systemu w sesji: {o.SesjaRef}"];
            f.Rozszerzenia = new { originalSessionReferenceNumber = o.SesjaRef, originalKsefNumber = o.KsefNr };
        }
        else (f.Kod, f.Opis, f.KsefNr, f.Xml) = (200, "Sukces", NumerKsef(f.Nip, f.Data), xml);
        faktury.Add(f);
    }
    return Results.Json(new { referenceNumber = f.Ref }, statusCode: 202);
});

app.MapPost("/v2/sessions/online/{r}/close", (string r, HttpRequest rq) =>
{
    var t = Nosiciel(rq, "access");
    if (t == null) return Results.Unauthorized();
    var s = SesjaDla(r, t);
    if (s == null) return Blad(404, "Nie ma sesji " + r);
    lock (S)
    {
        if (s.Zamknieta) return Blad(400, "Sesja jest już zamknięta.");
        s.Zamknieta = true;
    }
    return Results.NoContent();
});

app.MapGet("/v2/sessions/{r}", (string r, HttpRequest rq) =>
{
    var t = Nosiciel(rq, "access");
    if (t == null) return Results.Unauthorized();
    var s = SesjaDla(r, t);
    if (s == null) return Blad(404, "Nie ma sesji " + r);
    int ile, ok;
    lock (S) (ile, ok) = (faktury.Count(x => x.SesjaRef == r), faktury.Count(x => x.SesjaRef == r && x.Kod == 200));
    var (kod, opis) = !s.Zamknieta ? (100, "Sesja interaktywna otwarta") : ile == 0 ? (440, "Sesja anulowana")
        : ok == 0 ? (445, "Błąd weryfikacji, brak poprawnych faktur") : (200, "Sesja interaktywna przetworzona pomyślnie");
    return Results.Json(new { status = new { code = kod, description = opis }, validUntil = s.Do, invoiceCount = ile, successfulInvoiceCount = ok, failedInvoiceCount = ile - ok });
});

app.MapGet("/v2/sessions/{r}/invoices/{fr}", (string r, string fr, HttpRequest rq) =>
{
    var t = Nosiciel(rq, "access");
    if (t == null) return Results.Unauthorized();
    Faktura f;
    lock (S) f = SesjaDla(r, t) == null ? null : faktury.FirstOrDefault(x => x.SesjaRef == r && x.Ref == fr);
    if (f == null) return Blad(404, "Nie ma faktury " + fr);
    return Results.Json(new
    {
        ordinalNumber = f.Lp, invoiceNumber = f.Numer, ksefNumber = f.KsefNr, referenceNumber = f.Ref, invoiceHash = f.Hash,
        invoicingDate = f.Data, acquisitionDate = f.Kod == 200 ? f.Data : (DateTimeOffset?)null,
        permanentStorageDate = f.Kod == 200 ? f.Data : (DateTimeOffset?)null, invoicingMode = f.Tryb,
        status = new { code = f.Kod, description = f.Opis, details = f.Szczegoly, extensions = f.Rozszerzenia }
    });
});

app.MapPost("/v2/invoices/query/metadata", (Filtry q, HttpRequest rq, string sortOrder, int? pageOffset, int? pageSize) =>
{
    var t = Nosiciel(rq, "access");
    if (t == null) return Results.Unauthorized();
    if (ZlyFiltr(q) is string blad) return Blad(400, blad);
    var lista = Wybierz(q, t.Nip);
    if (sortOrder == "Desc") lista.Reverse();
    int rozmiar = Math.Clamp(pageSize ?? 10, 10, 250), od = (pageOffset ?? 0) * rozmiar;
    return Results.Json(new { hasMore = lista.Count > od + rozmiar, isTruncated = false, invoices = lista.Skip(od).Take(rozmiar).Select(Opis) });
});

app.MapGet("/v2/invoices/ksef/{nr}", (string nr, HttpRequest rq) =>
{
    var t = Nosiciel(rq, "access");
    if (t == null) return Results.Unauthorized();
    Faktura f;
    lock (S) f = faktury.FirstOrDefault(x => x.KsefNr == nr && (x.Nip == t.Nip || x.NabywcaNip == t.Nip));
    return f == null ? Blad(404, $"Faktura o numerze KSeF {nr} nie istnieje.") : Results.Bytes(f.Xml, "application/xml");
});

app.MapPost("/v2/invoices/exports", (EksportReq q, HttpRequest rq) =>
{
    var t = Nosiciel(rq, "access");
    if (t == null) return Results.Unauthorized();
    if (ZlyFiltr(q.Filters) is string blad) return Blad(400, blad);
    var k = Klucz(q.Encryption);
    if (k == null) return Blad(400, "Nie można odszyfrować klucza symetrycznego.");
    var lista = Wybierz(q.Filters, t.Nip);
    var ms = new MemoryStream();
    using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
    {
        foreach (var f in lista)
            using (var s = zip.CreateEntry(f.KsefNr + ".xml").Open()) s.Write(f.Xml);
        using var m = zip.CreateEntry("_metadata.json").Open();
        JsonSerializer.Serialize(m, new { invoices = lista.Select(Opis) }, jo);
    }
    using var aes = Aes.Create();
    aes.Key = k.Value.K;
    var e = new Eksport(Ref("EX"), t.Nip, lista.Count, ms.ToArray(), aes.EncryptCbc(ms.ToArray(), k.Value.Iv), DateTimeOffset.UtcNow);
    lock (S) eksporty[e.Ref] = e;
    return Results.Json(new { referenceNumber = e.Ref }, statusCode: 201);
});

app.MapGet("/v2/invoices/exports/{r}", (string r, HttpRequest rq) =>
{
    var t = Nosiciel(rq, "access");
    if (t == null) return Results.Unauthorized();
    Eksport e;
    lock (S) eksporty.TryGetValue(r, out e);
    if (e == null || e.Nip != t.Nip) return Blad(404, "Nie ma eksportu " + r);
    // Like KSeF, the package is still being prepared (100) when its status is first asked for.
    lock (S) if (zapytaneEksporty.Add(r)) return Results.Json(new { status = new { code = 100, description = "Eksport faktur w trakcie" } });
    return Results.Json(new
    {
        status = new { code = 200, description = "Eksport faktur zakończony sukcesem" },
        completedDate = e.Data,
        package = new
        {
            invoiceCount = e.Liczba, size = e.Zip.Length, isTruncated = false,
            parts = new[] { new {
                ordinalNumber = 1, partName = r + "-001.zip.aes", method = "GET", url = $"{rq.Scheme}://{rq.Host}/parts/{r}-001.zip.aes",
                partSize = e.Zip.Length, partHash = Sha(e.Zip), encryptedPartSize = e.Zaszyfr.Length, encryptedPartHash = Sha(e.Zaszyfr),
                expirationDate = e.Data.AddHours(1) } }
        }
    });
});

app.MapGet("/parts/{nazwa}", (string nazwa) =>
{
    Eksport e;
    lock (S) eksporty.TryGetValue(nazwa.Replace("-001.zip.aes", ""), out e);
    return e == null ? Results.NotFound() : Results.Bytes(e.Zaszyfr, "application/octet-stream");
});

app.MapGet("/stub/state", () =>
{
    lock (S) return Results.Json(new
    {
        accessTokens = wydaneAccess,
        authentications = uwierzytelnienia.Values.Select(a => new { referenceNumber = a.Ref, nip = a.Nip, method = a.Metoda, code = a.Kod, details = a.Szczegoly }).ToList(),
        invoices = faktury.Select(f => new
        {
            referenceNumber = f.Ref, sessionReferenceNumber = f.SesjaRef, ksefNumber = f.KsefNr, invoiceNumber = f.Numer,
            sellerNip = f.Nip, buyerNip = f.NabywcaNip, invoicingMode = f.Tryb, code = f.Kod
        }).ToList()
    });
});

await app.StartAsync();
Console.WriteLine($"KsefStub: http://127.0.0.1:{port}, tokenów: {tokenyKsef.Count}");
await app.WaitForShutdownAsync();

string Hex(int bajty) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bajty));
string Ref(string rodzaj) => $"{DateTime.UtcNow:yyyyMMdd}-{rodzaj}-{Hex(5)}-{Hex(5)}-{Hex(1)}";
string Sha(byte[] b) => Convert.ToBase64String(SHA256.HashData(b));
string B64u(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

IResult Blad(int http, string szczegol) => Results.Json(new
{
    exception = new
    {
        exceptionDetailList = new[] { new {
            exceptionCode = http == 404 ? 21164 : 21405,
            exceptionDescription = http == 404 ? "Nie znaleziono zasobu." : "Błąd walidacji danych wejściowych.",
            details = new[] { szczegol } } },
        timestamp = DateTimeOffset.UtcNow
    }
}, statusCode: http);

Tok Nosiciel(HttpRequest rq, string rodzaj)
{
    var h = rq.Headers.Authorization.ToString();
    lock (S)
        return h.StartsWith("Bearer ") && tokeny.TryGetValue(h[7..].Trim(), out var t) && t.Rodzaj == rodzaj && t.Do > DateTimeOffset.UtcNow ? t : null;
}

object NowyToken(string rodzaj, Auth a, TimeSpan waznosc)
{
    var t = new Tok(rodzaj, a.Nip, a.Ref, DateTimeOffset.UtcNow.Add(waznosc));
    var naglowek = B64u("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"u8.ToArray()) + "." + B64u(JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
    {
        ["token-type"] = rodzaj, ["cit"] = "Nip", ["civ"] = a.Nip, ["jti"] = Hex(8),
        ["per"] = rodzaj == "access" ? "[\"InvoiceRead\",\"InvoiceWrite\"]" : "[]",
        ["iat"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["exp"] = t.Do.ToUnixTimeSeconds()
    }, jo));
    var token = naglowek + "." + B64u(HMACSHA256.HashData(kluczJwt, Encoding.ASCII.GetBytes(naglowek)));
    tokeny[token] = t;
    return new { token, validUntil = t.Do };
}

IResult NoweUwierzytelnienie(string nip, string metoda, string blad)
{
    var a = new Auth { Ref = Ref("AU"), Nip = nip, Metoda = metoda, Start = DateTimeOffset.UtcNow, Kod = blad == null ? 200 : 450, Szczegoly = blad == null ? null : [blad] };
    uwierzytelnienia[a.Ref] = a;
    return Results.Json(new { referenceNumber = a.Ref, authenticationToken = NowyToken("auth", a, TimeSpan.FromMinutes(15)) }, statusCode: 202);
}

string SprawdzPodpis(XmlDocument doc, string nip)
{
    var el = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl).OfType<XmlElement>().FirstOrDefault();
    if (el == null) return "Dokument nie jest podpisany.";
    try
    {
        var sx = new SignedXml(doc);
        sx.LoadXml(el);
        var cert = sx.KeyInfo.OfType<KeyInfoX509Data>().SelectMany(d => d.Certificates.OfType<X509Certificate2>()).FirstOrDefault();
        if (cert == null) return "Brak certyfikatu w KeyInfo.";
        var nipy = cert.SubjectName.EnumerateRelativeDistinguishedNames().Where(r => !r.HasMultipleElements
            && r.GetSingleElementType().Value is "2.5.4.5" or "2.5.4.97").Select(r => r.GetSingleElementValue());
        if (!nipy.Contains("TINPL-" + nip) && !nipy.Contains("VATPL-" + nip)) return $"Certyfikat ({cert.Subject}) nie zawiera NIP-u kontekstu {nip}.";
        if (!sx.SignedInfo.References.OfType<Reference>().Any(r => r.Uri == "")) return "Podpis nie obejmuje całego dokumentu.";
        return sx.CheckSignature(cert, true) ? null : "Podpis nie weryfikuje się certyfikatem z KeyInfo.";
    }
    catch (Exception e) { return "Błędny podpis: " + e.Message; }
}

(byte[] K, byte[] Iv)? Klucz(Szyfr e)
{
    try
    {
        var k = klucze[1].Decrypt(Convert.FromBase64String(e.EncryptedSymmetricKey), RSAEncryptionPadding.OaepSHA256);
        var iv = Convert.FromBase64String(e.InitializationVector);
        return k.Length == 32 && iv.Length == 16 ? (k, iv) : null;
    }
    catch { return null; }
}

Sesja SesjaDla(string r, Tok t)
{
    lock (S) return sesje.TryGetValue(r, out var s) && s.Nip == t.Nip ? s : null;
}

string CzytajFakture(Faktura f, byte[] xml, string nip)
{
    try
    {
        var x = XDocument.Load(new MemoryStream(xml)).Root;
        if (x.Name != n + "Faktura") return $"Dokument nie jest fakturą FA(3): korzeń {x.Name}.";
        var fa = x.Element(n + "Fa");
        var p1 = x.Element(n + "Podmiot1")?.Element(n + "DaneIdentyfikacyjne");
        var p2 = x.Element(n + "Podmiot2")?.Element(n + "DaneIdentyfikacyjne");
        string W(XElement e, string nazwa) => e?.Element(n + nazwa)?.Value;
        decimal D(XElement e) => decimal.Parse(e.Value, CultureInfo.InvariantCulture);
        (f.Nip, f.Numer, f.Nazwa) = (W(p1, "NIP"), W(fa, "P_2"), W(p1, "Nazwa"));
        if (f.Nip == null || f.Numer == null || W(fa, "P_1") == null || W(fa, "P_15") == null) return "Brak Podmiot1/DaneIdentyfikacyjne/NIP, Fa/P_1, Fa/P_2 lub Fa/P_15.";
        if (f.Nip != nip) return $"NIP sprzedawcy {f.Nip} nie jest NIP-em kontekstu sesji {nip}.";
        f.DataWyst = DateTime.ParseExact(W(fa, "P_1"), "yyyy-MM-dd", CultureInfo.InvariantCulture);
        (f.NabywcaNip, f.NabywcaNazwa) = (W(p2, "NIP"), W(p2, "Nazwa"));
        (f.NabywcaTyp, f.NabywcaId) = f.NabywcaNip != null ? ("Nip", f.NabywcaNip) : W(p2, "NrVatUE") != null ? ("VatUe", W(p2, "KodUE") + W(p2, "NrVatUE"))
            : W(p2, "NrID") != null ? ("Other", W(p2, "NrID")) : ("None", null);
        f.Netto = fa.Elements().Where(e => e.Name.LocalName.StartsWith("P_13_")).Sum(D);
        f.Vat = fa.Elements().Where(e => e.Name.LocalName.StartsWith("P_14_") && !e.Name.LocalName.EndsWith("W")).Sum(D);
        f.Brutto = D(fa.Element(n + "P_15"));
        f.Waluta = W(fa, "KodWaluty") ?? "PLN";
        f.Rodzaj = string.Concat((W(fa, "RodzajFaktury") ?? "VAT").Split('_').Select(c => c[..1] + c[1..].ToLower()));
        return null;
    }
    catch (Exception e) { return "Dokument nie jest poprawnym XML faktury FA(3): " + e.Message; }
}

string NumerKsef(string nip, DateTimeOffset data)
{
    var s = $"{nip}-{data:yyyyMMdd}-{Hex(6)}";
    byte crc = 0;
    foreach (byte b in Encoding.ASCII.GetBytes(s))
    {
        crc ^= b;
        for (int i = 0; i < 8; i++) crc = (byte)((crc & 0x80) != 0 ? (crc << 1) ^ 0x07 : crc << 1);
    }
    return $"{s}-{crc:X2}";
}

string ZlyFiltr(Filtry q) => q?.DateRange == null ? "Brak zakresu dat (DateRange)."
    : (q.DateRange.To ?? DateTimeOffset.UtcNow) > q.DateRange.From.AddMonths(3) ? "Zakres dat nie może przekraczać 3 miesięcy." : null;

List<Faktura> Wybierz(Filtry q, string nip)
{
    var z = q.DateRange;
    DateTimeOffset Data(Faktura f) => z.DateType == TypDaty.Issue ? new DateTimeOffset(f.DataWyst, TimeSpan.Zero) : f.Data;
    DateTimeOffset od = z.DateType == TypDaty.Issue ? new DateTimeOffset(z.From.UtcDateTime.Date, TimeSpan.Zero) : z.From;
    DateTimeOffset doo = z.To ?? DateTimeOffset.MaxValue;
    lock (S) return faktury.Where(f => f.Kod == 200 && (q.SubjectType == Podmiot.Subject1 ? f.Nip == nip : q.SubjectType == Podmiot.Subject2 && f.NabywcaNip == nip)
        && Data(f) >= od && Data(f) <= doo).OrderBy(Data).ToList();
}

object Opis(Faktura f) => new
{
    ksefNumber = f.KsefNr, invoiceNumber = f.Numer, issueDate = f.DataWyst.ToString("yyyy-MM-dd"),
    invoicingDate = f.Data, acquisitionDate = f.Data, permanentStorageDate = f.Data,
    seller = new { nip = f.Nip, name = f.Nazwa },
    buyer = new { identifier = new { type = f.NabywcaTyp, value = f.NabywcaId }, name = f.NabywcaNazwa },
    netAmount = f.Netto, grossAmount = f.Brutto, vatAmount = f.Vat, currency = f.Waluta,
    invoicingMode = f.Tryb, invoiceType = f.Rodzaj, formCode = new { systemCode = "FA (3)", schemaVersion = "1-0E", value = "FA" },
    isSelfInvoicing = false, hasAttachment = false, invoiceHash = f.Hash
};

class Auth { public string Ref, Nip, Metoda; public DateTimeOffset Start; public int Kod; public string[] Szczegoly; public bool Odebrany; }
record Tok(string Rodzaj, string Nip, string Ref, DateTimeOffset Do);
class Sesja { public string Ref, Nip; public byte[] Klucz, Iv; public bool Zamknieta; public DateTimeOffset Do; public int Liczba; }
class Faktura
{
    public string Ref, SesjaRef, Tryb, Hash, KsefNr, Nip, Numer, Nazwa, NabywcaNip, NabywcaNazwa, NabywcaTyp, NabywcaId, Waluta, Rodzaj, Opis;
    public int Lp, Kod;
    public string[] Szczegoly;
    public object Rozszerzenia;
    public byte[] Xml;
    public DateTimeOffset Data;
    public DateTime DataWyst;
    public decimal Netto, Vat, Brutto;
}
record Eksport(string Ref, string Nip, int Liczba, byte[] Zip, byte[] Zaszyfr, DateTimeOffset Data);
record Kontekst(string Type, string Value);
record TokenReq(string Challenge, Kontekst ContextIdentifier, string EncryptedToken);
record Szyfr(string EncryptedSymmetricKey, string InitializationVector);
record KodFormularza(string SystemCode, string SchemaVersion, string Value);
record SesjaReq(KodFormularza FormCode, Szyfr Encryption);
record FakturaReq(string InvoiceHash, long InvoiceSize, string EncryptedInvoiceHash, long EncryptedInvoiceSize, string EncryptedInvoiceContent, bool OfflineMode, string HashOfCorrectedInvoice);
enum Podmiot { Subject1, Subject2, Subject3, SubjectAuthorized }
enum TypDaty { Issue, Invoicing, PermanentStorage }
record Zakres(DateTimeOffset From, DateTimeOffset? To, TypDaty DateType);
record Filtry(Podmiot SubjectType, Zakres DateRange);
record EksportReq(Szyfr Encryption, Filtry Filters);

// ECDSA P-256 SHA-256 for SignedXml; the signature value is IEEE P1363 (r||s), as the program writes it.
public class Ecdsa256 : SignatureDescription
{
    public Ecdsa256() { KeyAlgorithm = typeof(ECDsa).AssemblyQualifiedName; DigestAlgorithm = "SHA256"; }
    public override HashAlgorithm CreateDigest() => SHA256.Create();
    public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key) => new Sprawdzacz((ECDsa)key);
    class Sprawdzacz(ECDsa k) : AsymmetricSignatureDeformatter
    {
        public override void SetKey(AsymmetricAlgorithm key) { }
        public override void SetHashAlgorithm(string name) { }
        public override bool VerifySignature(byte[] hash, byte[] podpis) => k.VerifyHash(hash, podpis);
    }
}
