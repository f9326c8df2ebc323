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
}
