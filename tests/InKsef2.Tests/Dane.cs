namespace InKsef2.Tests;

// Seeded host-program rows that the tests build invoices from.
public static class Dane
{
    // ttd of dokset: the kind of invoice at index 59 ('1' VAT, '2' correction, '0' not for KSeF), single lines.
    public static string Ttd(char rodzaj)
    {
        var t = new string('1', 70).ToCharArray();
        t[45] = '0';
        t[59] = rodzaj;
        return new string(t);
    }

    // A remscan `dokument` with two lines (23 % and 8 %), its buyer, bank with a "??" account prefix, unpaid.
    public static void RemscanD(Srodowisko s, string baza, int id, string numer, char rodzaj = '1', decimal ilosc = 2, int id2 = 0)
    {
        var dzis = DateTime.Today;
        s.Wykonaj(baza, @"
INSERT IGNORE INTO dokset (id, ttd) VALUES (@id, @ttd);
INSERT IGNORE INTO magazyny (filia, magazyn, kod, miasto) VALUES ('1', '1', 0, 'Kielce');
INSERT IGNORE INTO zamowie (id, numerobcy) VALUES (1, 'ZAM/7');
INSERT IGNORE INTO banki (id, kod, kontprefix) VALUES (1, 0, '??10901014000007');
INSERT IGNORE INTO kontrahenci (kod, nip, kto, ulica, miasto, kodpocz, bankid) VALUES (1, @nip, 'Nabywca Sp. z o.o.', 'ul. Krótka 2', 'Radom', '26-600', 1);
INSERT IGNORE INTO sltowarow (ind_mat, ind_typ, nazw_mat, jm, pasek) VALUES (1, 'T001', 'Śruba M8', 'szt', '5901234123457'), (2, 'T002', 'Nakrętka M8', 'kg', '5901234123464');
INSERT INTO dokument (id, id2, iddokset, idz, kod, filia, magazyn, dokument, status, data, datazrodla, datz, dozaplaty, zaplata, kwota)
  VALUES (@id, @id2, @id, 1, 1, '1', '1', @numer, '<', @dzis, @dzis, @termin, 177.00, 0, 150.00);
INSERT INTO dokvat (idd, wara, vara, warb, varb) VALUES (@id, 100.00, 23.00, 50.00, 4.00);
INSERT INTO obroty (idd, poz, ind_mat, ind_typ, rozch, rozwart, warvat, vat) VALUES
  (@id, 1, 1, 'T001', @ilosc, 100.00, 23.00, 'A'), (@id, 2, 2, 'T002', 1, 50.00, 4.00, 'B');",
            ("@id", id), ("@id2", id2), ("@ttd", Ttd(rodzaj)), ("@nip", Srodowisko.NipNabywcy), ("@numer", numer),
            ("@dzis", dzis), ("@termin", dzis.AddDays(14)), ("@ilosc", ilosc));
    }

    // A remscan `faktury` invoice over the given `dokument` ids (each one RemscanD), with its fakvat, unpaid.
    public static void RemscanF(Srodowisko s, string baza, int id, string numer, params int[] dokumenty)
    {
        foreach (var d in dokumenty)
        {
            RemscanD(s, baza, d, "WZ " + d);
            s.Wykonaj(baza, "UPDATE dokument SET idf=@id WHERE id=@d", ("@id", id), ("@d", d));
        }
        var dzis = DateTime.Today;
        s.Wykonaj(baza, @"
INSERT IGNORE INTO dokset (id, ttd) VALUES (@id, @ttd);
INSERT INTO faktury (id, iddokset, status, dokument, data, termin, kod, filia, dozaplaty, zaplata, kwota)
  VALUES (@id, @id, '<', @numer, @dzis, @termin, 1, '1', @brutto, 0, @netto);
INSERT INTO fakvat (idf, wara, vara, warb, varb) VALUES (@id, @wara, @vara, @warb, @varb);",
            ("@id", id), ("@ttd", Ttd('1')), ("@numer", numer), ("@dzis", dzis), ("@termin", dzis.AddDays(14)),
            ("@brutto", 177m * dokumenty.Length), ("@netto", 150m * dokumenty.Length),
            ("@wara", 100m * dokumenty.Length), ("@vara", 23m * dokumenty.Length), ("@warb", 50m * dokumenty.Length), ("@varb", 4m * dokumenty.Length));
    }

    // Restaurant (wrest) or hotel (ihotel) rates, document kind (dokseth.ksef '1') and buyer (slowodb).
    static void Hot(Srodowisko s, string baza, string slowodb)
    {
        s.Wykonaj(baza, $@"
INSERT IGNORE INTO startmag (pomeg, tresc) VALUES (111111, '23 | 08 | 05 | 00 | 00 | 00');
INSERT IGNORE INTO dokseth (id, ksef) VALUES (1, '1');
INSERT IGNORE INTO slowodb ({slowodb}, nip, kto, ulica, miasto, kodpocz) VALUES (1, @nip, 'Nabywca Sp. z o.o.', 'ul. Krótka 2', 'Radom', '26-600');",
            ("@nip", Srodowisko.NipNabywcy));
    }

    // A wrest bill: two dishes at 8 % (B) and a beer at 23 % (A), gross prices, unpaid; ksefgrup as given.
    public static void Wrest(Srodowisko s, string baza, int id, string numer, string grupa)
    {
        Hot(s, baza, "kod");
        s.Wykonaj(baza, @"
INSERT INTO dokument (id, typ, sdow, ksefgrup, data, datasp, termin, kod, dozaplaty, kwota, bra, brb) VALUES (@id, 1, @numer, @grupa, @dzis, @dzis, @dzis, 1, 131.50, 131.50, 61.50, 70.00);
INSERT INTO obroty (idd, ind_typ, usluga, jm, vat, cena, ilosc) VALUES
  (@id, 'P1', 'Żurek', 'szt', 'B', 15.00, 2), (@id, 'N1', 'Piwo', 'szt', 'A', 12.30, 5), (@id, 'P2', 'Schabowy', 'szt', 'B', 40.00, 1);",
            ("@id", id), ("@numer", numer), ("@grupa", grupa), ("@dzis", DateTime.Today));
    }

    // An ihotel bill: nights and an extra bed at 8 % (hotel), breakfast at 8 % and wine at 23 % (gastronomy), unpaid.
    public static void Ihotel(Srodowisko s, string baza, int id, string numer)
    {
        Hot(s, baza, "id");
        s.Wykonaj(baza, @"
INSERT INTO dokument (id, typ, sdow, data, datasp, termin, kod, kwota, bra, brb) VALUES (@id, 1, @numer, @dzis, @dzis, @dzis, 1, 640.00, 60.00, 580.00);
INSERT INTO obroty (idd, ind_typ, usluga, jm, vat, gastro, cena, ilosc) VALUES
  (@id, 'NOC', 'Nocleg', 'doba', 'B', '0', 200.00, 2), (@id, 'SN', 'Śniadanie', 'szt', 'B', '1', 40.00, 2),
  (@id, 'WI', 'Wino', 'but', 'A', '1', 60.00, 1), (@id, 'DOS', 'Dostawka', 'doba', 'B', '0', 50.00, 2);",
            ("@id", id), ("@numer", numer), ("@dzis", DateTime.Today));
    }
}
