/*
 * Sets up what all test classes of the "Ksef" collection share. The constructor registers
 * code-page encodings and walks up from the test output to the repository root. It initialises and
 * starts MariaDB on a free loopback port, then starts KsefStub with a token for every known NIP,
 * and waits until each one answers. Tests get their own database from NowaBaza, run SQL through
 * Wykonaj and Zapytaj, and read the stub through Stan. Dispose kills both processes and deletes
 * the data folder.
 */
using System.Data;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MySql.Data.MySqlClient;

namespace InKsef2.Tests;

// Shared for the whole run: MariaDB in a private data folder and the KSeF stand-in, both on 127.0.0.1.
public sealed class Srodowisko : IDisposable
{
    public const string NipSprzedawcy = "5260250274";
    public const string NipNabywcy = "1219812874";
    // Buyers of the purchase tests, each with its own KSeF token.
    public static readonly string[] NipyZakupu = { "7010002137", "9512345672", "8567346215" };
    /// <summary>
    /// Ustawienia and the stub's --token list both use this, so a NIP's token matches what the stub
    /// was given; for 5260250274 the pieces are 526025 and 0274.
    /// </summary>
    public static string Token(string nip) => $"20261214-EC-{nip[..6]}|nip-{nip}|sekret{nip[6..]}";

    public string Repo { get; }
    public string KsefUrl { get; }
    readonly int dbPort;
    readonly string dbDir;
    readonly Process mariadb, ksef;
    /// <summary>
    /// Counter behind unique database names such as remscan1, remscan2.
    /// </summary>
    int numerBazy;

    public Srodowisko()
    {
        // Must run before any Encoding.GetEncoding(1250) call, such as the one in
        // Instancja.Wyslij.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "src", "InKsef2.csproj"))) dir = dir.Parent;
        Repo = dir.FullName;

        dbPort = WolnyPort();
        dbDir = Directory.CreateTempSubdirectory("inksef2-db").FullName;
        // Initialisation must finish before the server starts on the same data folder. Normal root
        // authentication lets root log in over TCP with the empty password used by Polaczenie.
        Uruchom("mariadb-install-db", $"--user=root --datadir={dbDir}/data --auth-root-authentication-method=normal").WaitForExit();
        // --no-defaults ignores system option files, and the socket and pid file stay in the
        // temporary folder.
        mariadb = Uruchom("mariadbd", $"--no-defaults --user=root --datadir={dbDir}/data --socket={dbDir}/sock --port={dbPort} --bind-address=127.0.0.1 --pid-file={dbDir}/pid");
        Czekaj(() => { using var c = new MySqlConnection(Polaczenie("mysql")); c.Open(); });

        int port = WolnyPort();
        KsefUrl = $"http://127.0.0.1:{port}";
        var cfg = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
        // One --token argument per NIP: the three purchase buyers, the seller and the buyer, five
        // in all.
        ksef = Uruchom("dotnet", $"{Repo}/stubs/ksef/bin/{cfg}/net10.0/KsefStub.dll --port {port} {string.Join(" ", NipyZakupu.Append(NipSprzedawcy).Append(NipNabywcy).Select(n => $"--token \"{Token(n)}\""))}");
        // A failed request makes Wait throw, so Czekaj retries until the stub serves this path.
        Czekaj(() => new HttpClient().GetStringAsync(KsefUrl + "/v2/security/public-key-certificates").Wait());
    }

    /// <summary>
    /// Binding port 0 lets the OS choose a free loopback port; the listener is then released and
    /// the number returned.
    /// </summary>
    public static int WolnyPort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    static Process Uruchom(string plik, string argumenty)
    {
        var psi = new ProcessStartInfo(plik, argumenty) { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        var p = Process.Start(psi);
        // Empty handlers plus the asynchronous reads keep draining the redirected pipes, so the
        // child does not stall on a full pipe.
        p.OutputDataReceived += (_, _) => { };
        p.ErrorDataReceived += (_, _) => { };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        return p;
    }

    /// <summary>
    /// Failures on tries 0 to 299 are swallowed with a 100 ms pause, about 30 seconds in all; the
    /// failure of the 301st try propagates.
    /// </summary>
    static void Czekaj(Action proba)
    {
        for (int i = 0; ; i++)
        {
            try { proba(); return; }
            catch when (i < 300) { Thread.Sleep(100); }
        }
    }

    public string Polaczenie(string baza) =>
        $"Server=127.0.0.1;Port={dbPort};Database={baza};Uid=root;Pwd=;SslMode=Disabled;CharSet=utf8mb4";

    public string PolaczenieOdbc(string baza) =>
        $"Driver={{MariaDB Unicode}};Server=127.0.0.1;Port={dbPort};Database={baza};User=root;Password=;";

    // A fresh database with the host program's schema from db/<program>.sql.
    public string NowaBaza(string program)
    {
        string baza = $"{program}{Interlocked.Increment(ref numerBazy)}";
        Wykonaj("mysql", $"CREATE DATABASE {baza}");
        Wykonaj(baza, File.ReadAllText(Path.Combine(Repo, "db", program + ".sql")));
        return baza;
    }

    public void Wykonaj(string baza, string sql, params (string, object)[] parametry)
    {
        // AllowUserVariables lets schema scripts use @variables that are not command parameters.
        using var c = new MySqlConnection(Polaczenie(baza) + ";AllowUserVariables=true");
        c.Open();
        using var cmd = new MySqlCommand(sql, c);
        foreach (var (n, v) in parametry) cmd.Parameters.AddWithValue(n, v);
        cmd.ExecuteNonQuery();
    }

    public DataTable Zapytaj(string baza, string sql)
    {
        using var c = new MySqlConnection(Polaczenie(baza));
        var t = new DataTable();
        new MySqlDataAdapter(sql, c).Fill(t);
        return t;
    }

    // What the KSeF stand-in holds: accessTokens, authentications, invoices.
    public System.Text.Json.JsonElement Stan() =>
        System.Text.Json.JsonDocument.Parse(new HttpClient().GetStringAsync(KsefUrl + "/stub/state").Result).RootElement;

    public void Dispose()
    {
        foreach (var p in new[] { ksef, mariadb })
        {
            try { p.Kill(true); p.WaitForExit(10000); } catch { }
        }
        try { Directory.Delete(dbDir, true); } catch { }
    }
}

/// <summary>
/// xUnit creates one Srodowisko for all classes marked [Collection("Ksef")], runs those classes one
/// at a time, and disposes it after them.
/// </summary>
[CollectionDefinition("Ksef")]
public class KsefKolekcja : ICollectionFixture<Srodowisko> { }
