/*
 * Starts one InKsef2 program for a test and talks to it. The constructor copies the app's build
 * output into a fresh temporary folder and writes the pairs from Ustawienia there as ksef2.ini. It
 * then starts the program with dotnet and gathers its stdout and stderr into one buffer, which
 * tests poll through Wyjscie and Czekaj. Wyslij sends commands over TCP on the port taken from the
 * ini. Dispose kills the process tree and deletes the folder.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;

namespace InKsef2.Tests;

// One running InKsef2: its build output copied into a temporary folder with its own ksef2.ini.
public sealed class Instancja : IDisposable
{
    public string Folder { get; }
    readonly string korzen;
    public int Port { get; }
    readonly Process proces;
    /// <summary>
    /// Filled from the two output event threads and read by tests, so every access goes through a
    /// lock on this builder.
    /// </summary>
    readonly StringBuilder wyjscie = new StringBuilder();

    public string Wyjscie { get { lock (wyjscie) return wyjscie.ToString(); } }

    /// <summary>
    /// Keys are "Section/key" pairs. A null baza leaves ConnString empty, each call picks a fresh
    /// free port, and the token is built for the chosen NIP unless one is passed.
    /// </summary>
    public static Dictionary<string, string> Ustawienia(Srodowisko s, string baza, string nip = Srodowisko.NipSprzedawcy, string token = null) => new()
    {
        ["Root/PORT"] = Srodowisko.WolnyPort().ToString(),
        ["Root/ksefBaseUrl"] = s.KsefUrl,
        ["Root/tokenKsef"] = token ?? Srodowisko.Token(nip),
        ["Root/nip"] = nip,
        ["Firma/NipFirmy"] = nip,
        ["Root/ConnString"] = baza == null ? "" : s.Polaczenie(baza),
        ["Root/odbc"] = "Nie",
        ["Root/zaplata"] = "Tak",
        ["Root/autozakup"] = "Nie",
        ["Root/groupHot"] = "Tak",
        ["Root/groupRest"] = "Tak",
        ["Root/certyfikat"] = "Nie",
        ["Firma/nazwa1"] = "Firma Testowa Sp. z o.o.",
        ["Firma/UlicaFirmy"] = "ul. Długa 1",
        ["Firma/MiastoFirmy"] = "25-001 Kielce",
        ["Firma/konto"] = "61109010140000071219812874",
        ["Firma/nazwaBanku"] = "Bank Testowy",
    };

    public Instancja(Srodowisko s, Dictionary<string, string> ini, bool czekaj = true)
    {
        // Logs go to "<folder>\kseflog_…", a sibling name on Linux, so the folder sits one level down.
        korzen = Directory.CreateTempSubdirectory("inksef2-").FullName;
        Folder = Directory.CreateDirectory(Path.Combine(korzen, "app")).FullName;
        // Name of the folder above the test's own output folder, so the app build of the same
        // configuration is copied.
        var cfg = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
        var zrodlo = Path.Combine(s.Repo, "src", "bin", cfg, "net10.0");
        // The build's own ksef2.ini is left out, so the program sees only the file written below,
        // or none at all.
        foreach (var plik in Directory.GetFiles(zrodlo, "*", SearchOption.AllDirectories).Where(f => Path.GetFileName(f) != "ksef2.ini"))
        {
            var cel = Path.Combine(Folder, Path.GetRelativePath(zrodlo, plik));
            Directory.CreateDirectory(Path.GetDirectoryName(cel));
            File.Copy(plik, cel);
        }
        if (ini != null)
        {
            Port = int.Parse(ini["Root/PORT"]);
            var tekst = new StringBuilder();
            // For example "Root/PORT" is written as "PORT=…" under a [Root] header. GroupBy puts
            // all keys of a section under one header even when they are interleaved.
            foreach (var sekcja in ini.GroupBy(k => k.Key.Split('/')[0]))
            {
                tekst.Append($"[{sekcja.Key}]\r\n");
                foreach (var k in sekcja) tekst.Append($"{k.Key.Split('/')[1]}={k.Value}\r\n");
            }
            File.WriteAllText(Path.Combine(Folder, "ksef2.ini"), tekst.ToString());
        }
        var psi = new ProcessStartInfo("dotnet", "InKsef2.dll") { WorkingDirectory = Folder, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        proces = Process.Start(psi);
        // Closing stdin at once gives any console read in the program end of input instead of a
        // wait.
        proces.StandardInput.Close();
        proces.OutputDataReceived += (_, e) => { lock (wyjscie) wyjscie.AppendLine(e.Data); };
        proces.ErrorDataReceived += (_, e) => { lock (wyjscie) wyjscie.AppendLine(e.Data); };
        proces.BeginOutputReadLine();
        proces.BeginErrorReadLine();
        // On timeout Czekaj throws with the whole captured output as its message.
        if (czekaj) Czekaj(() => Wyjscie.Contains("Oczekiwanie na połączenie"), 30);
    }

    public bool Czekaj(Func<bool> warunek, int sekundy)
    {
        var koniec = DateTime.Now.AddSeconds(sekundy);
        while (!warunek())
        {
            if (DateTime.Now > koniec) throw new TimeoutException(Wyjscie);
            Thread.Sleep(100);
        }
        return true;
    }

    /// <summary>
    /// True only if the program exits within 30 seconds; the &amp;&amp; skips the unbounded second
    /// wait when the first one times out.
    /// </summary>
    public bool Zakonczony => proces.WaitForExit(30000) && proces.WaitForExit(-1);

    // Sends one command line in Windows-1250 and reads the answer until the program closes the connection.
    public string Wyslij(string linia)
    {
        using var tcp = new TcpClient("127.0.0.1", Port);
        // Code page 1250 is available only after the provider registration in the Srodowisko
        // constructor.
        var kodowanie = Encoding.GetEncoding(1250);
        var strumien = tcp.GetStream();
        var bajty = kodowanie.GetBytes(linia + "\r\n");
        strumien.Write(bajty);
        using var czytnik = new StreamReader(strumien, kodowanie);
        return czytnik.ReadToEnd();
    }

    public void Dispose()
    {
        // Failures here and in the folder delete are swallowed, so disposal never throws.
        try { proces.Kill(true); proces.WaitForExit(10000); } catch { }
        try { Directory.Delete(korzen, true); } catch { }
    }
}
