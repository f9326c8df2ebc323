/*
 * Turns one stored sales document into KSeF e-invoice XML. RobEFaktureXml picks a loader from the
 * program name and document kind: PobierzFaktury for remscan "D", PobierzFakturyF for remscan "F",
 * PobierzFakturyWrest or PobierzFakturyIhotel. The loader fills the shared DataSet ds with tables
 * under fixed names and sets rodzajFaktury, konto, nazwaBanku and the advance-invoice fields, or
 * returns a Polish error message. The builder then reads those tables into a Models.Faktura
 * object, serializes it with XmlSerializer, strips two empty elements and validates the text
 * against XSD files. Loaders and builder share the instance fields, so a loader must run before
 * the builder reads the tables.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Linq;
using System.Threading.Tasks;
using System.Xml.Schema;
using System.Linq;
using System.Collections;
using InKsef2.Models;

namespace InKsef2
{
    /// <summary>
    /// Holds the state of one conversion. Each loader adds tables to ds and sets fields, and
    /// RobEFaktureXml reads them back by table name in the same instance.
    /// </summary>
    class EFaktura
    {
        /// <summary>
        /// Customer code taken from the document row. The loaders use it to select the kontrahenci
        /// row, which supplies the NIP for the account number and the third-party data.
        /// </summary>
        private int kod;
        DataTable dt = new DataTable();
        /// <summary>
        /// Every query result the builder needs lives here under a fixed name, such as dokument,
        /// dokset, dokvat, obroty, kontrahenci, kontrahenciPla, banki, faktor, raport and zamowie.
        /// Correction paths also add dokumentK, and settlement invoices add dokumentZ.
        /// </summary>
        private DataSet ds = new DataSet();
        db b = new db(Ksef.d["ConnString"]);
        /// <summary>
        /// 1-  faktura
        /// 2-korekta
        /// 4- faktura rozliczeniowa
        /// </summary>
        private string rodzajFaktury = "";
        /// <summary>
        /// Set to "1" by the wrest and ihotel loaders when the advance invoice has no ksef row.
        /// Otherwise it keeps its initial empty value. It is read only when rodzajFaktury is "4".
        /// </summary>
        public string NrKsefZN = "";
        /// <summary>
        /// Receives either the advance invoice's local number or its KSeF number, depending on
        /// whether a ksef row was found. The builder sends it in FakturaZaliczkowa.
        /// </summary>
        public string NrFakturyZaliczkowej = "";
        /// <summary>
        /// Account number used for RachunekBankowy. The remscan loaders fill it from liczKonto,
        /// padded to 30 characters, or from Ksef.d["konto"]. The wrest and ihotel loaders set it
        /// only when Ksef.d["konto"] is not empty.
        /// </summary>
        private string konto = "";
        /// <summary>
        /// Set only by the wrest and ihotel loaders, from Ksef.d["nazwaBanku"]. When it is empty,
        /// the seller's bank account is written without a bank name.
        /// </summary>
        private string nazwaBanku = "";

        /// <summary>
        /// All fields, including b, are initialised at their declarations, so constructing an
        /// instance already reads Ksef.d["ConnString"].
        /// </summary>
        public EFaktura()
        {

        }
        /// <summary>
        /// Value type of the static banki list that is passed to liczKonto. Its konto, kontprefix
        /// and klauzula fields have counterparts in the banki table columns that this class reads
        /// from ds.
        /// </summary>
        public struct bankiStruct
        {
            public int id;
            public string bank;
            public string nazwa;
            public string opis;
            public int numer;
            public string konto;
            public string kontprefix;
            public string klauzula;

        }

        /// <summary>
        /// Static, so one list is shared by every EFaktura instance and outlives each conversion.
        /// </summary>
        public static SortedList<int, bankiStruct> banki = new SortedList<int, bankiStruct>();
        /// <summary>
        /// Loads a remscan delivery document ("D") into ds and returns "OK" or a Polish error
        /// message. It checks, in order, the document, its definition, the invoice kind, the
        /// original for corrections, the order, the VAT totals, the payer NIP and the bank. It then
        /// derives konto. Returning early on the first missing piece leaves ds partly filled.
        /// </summary>
        public string PobierzFaktury(int id, bool upd)
        {
            // Besides the document, this reads its three note columns, the warehouse city that
            // becomes P_1M, and the gln of the contractor joined through the warehouse.
            string z = $"select d.*,k.gln,m.miasto,y.dopis1,y.dopis2,y.dopis3 from dokument d left join dokument_dopisy y " +
                $" on d.id=y.idd left join magazyny m on d.filia=m.filia and d.magazyn=m.magazyn left join kontrahenci k on m.kod=k.kod where d.id={id}";
            b.FillLocal(ds, "dokument", z);
            // An id with no dokument row stops here, before any other table is loaded.
            if (ds.Tables["dokument"].Rows.Count == 0)
            {
                return $"Brak dokumentu o id{id}";
            }

            // Newest first, so Rows[0] is the latest payment. The builder reads its date as the
            // payment date and lists every row as payment details.
            z = $"select * from raport where idd={id} order by id desc";
            b.FillLocal(ds, "raport", z);
            if (ds.Tables["raport"].Rows.Count == 0)
            {
                // Gives a fallback payment row dated 2000-01-01 so that raport.Rows[0] exists
                // later; that date is treated elsewhere as no payment.
                z = $"select CAST('2000-01-01' AS DATETIME) AS data;";
                b.FillLocal(ds, "raport", z);
            }
            // The document's definition row. Its ttd string holds one-character flags at fixed
            // positions, which this class reads at 24, 45 and 59.
            z = $"select * from dokset where id=" + ds.Tables["dokument"].Rows[0]["iddokset"].ToString();
            b.FillLocal(ds, "dokset", z);
            if (ds.Tables["dokset"].Rows.Count == 0)
            {
                return $"Brak definicji dokumentu o id{id}";
            }
            // The invoice kind is the character at index 59 of ttd, padded with '0' to 70
            // characters. A short ttd therefore reads as "0" and the document is rejected as not
            // declared for sending.
            rodzajFaktury = ds.Tables["dokset"].Rows[0]["ttd"].ToString().PadRight(70, '0').Substring(59, 1);
            // Kind "0" covers both an explicit zero and a ttd shorter than 60 characters, because
            // of the padding.
            if (rodzajFaktury == "0")
            {
                return $"Dokument o id{id} nie jest zadeklarowany do wysyłki KSEF";
            }


            if (rodzajFaktury == "2")
            {
                // Status "}" means the original is found through idem2; otherwise it is found
                // through id2.
                if (ds.Tables["dokument"].Rows[0]["status"].ToString() == "}")
                {
                    // coalesce gives idksef -1 when the original has no ksef row. The builder then
                    // references the original by the NrKSeFN marker instead of a number.
                    z = $"select d.id,d.id2,d.idem,d.idem2,d.status,d.DOWOD,dokument,formapl,coalesce(f.id,-1) idksef ,ksefenumber,d.data,f.data dataf,kod " +
                                                             $" from dokument d left join ksef f on d.id=f.idd " +
                                                             $" where d.id =({ds.Tables["dokument"].Rows[0]["idem2"].ToString()}) order by id";
                }
                else
                {
                    z = $"select d.id,d.id2,d.idem,d.idem2,d.status,d.DOWOD,dokument,formapl,coalesce(f.id,-1) idksef ,ksefenumber,d.data,f.data dataf,kod" +
                        $" from dokument d left join ksef f on d.id=f.idd " +
                        $" where d.id={ds.Tables["dokument"].Rows[0]["id2"].ToString()} order by id";
                }
                // The builder uses dokumentK for DaneFaKorygowanej and for the "Forma rozliczenia"
                // note. Its first row gives the document number quoted there.
                b.FillLocal(ds, "dokumentK", z);
                if (ds.Tables["dokumentK"].Rows.Count == 0)
                {
                    return $"Brak dokumentu pierwotnego do id:{id}";
                }
                // Originals dated after 2026-02-01 must already have a KSeF number before a
                // correction can reference them. Earlier originals may be referenced without one,
                // as NrKSeFN.
                if (ds.Tables["dokumentK"].Rows[0]["data"].ObjToDateTime() > "2026-02-01".ObjToDateTime() && ds.Tables["dokumentK"].Rows[0]["ksefenumber"] == DBNull.Value)
                {
                    return $"Nie nadano jeszcze nr ksef do faktury pierwotnej id:{id}";
                }
            }
            // The order row is required. Its opis and opis2 columns can later become the Terminal
            // and billing-period notes.
            z = $"select * from zamowie where id=" + ds.Tables["dokument"].Rows[0]["idz"].ToString();
            b.FillLocal(ds, "zamowie", z);
            if (ds.Tables["zamowie"].Rows.Count == 0)//brak zamówienia
            {
                return $"Brak zamówienia dokumentu o id{id}";
            }

            // Rows with storno '^' pointing back through idds give the linked delivery documents.
            // Their order (idz) feeds the order number and the WZ list.
            z = $"select * from dokument where storno='^' and idds=" + ds.Tables["dokument"].Rows[0]["id"].ToString();
            b.FillLocal(ds, "dokumentds", z);
            // "0" makes the next query return no rows when there is no linked document, so
            // zamowieds stays empty instead of failing.
            string idzds = "0";
            if (ds.Tables["dokumentds"].Rows.Count > 0)
            {
                idzds = ds.Tables["dokumentds"].Rows[0]["idz"].ToString();
            }

            // With idzds "0", the query asks for order id 0. Otherwise it asks for the delivery's
            // order, whose numerobcy becomes the order number.
            z = $"select * from zamowie where id=" + idzds;
            b.FillLocal(ds, "zamowieds", z);
            // Holds the per-bracket net and VAT totals that the builder copies into P_13_x and
            // P_14_x. A document without them is rejected.
            z = $"select * from dokvat where idd={id}";
            b.FillLocal(ds, "dokvat", z);
            if (ds.Tables["dokvat"].Rows.Count == 0)//brak definicji vat
            {
                return $"Brak definicji vat (dokvat) dokumentu o id{id}";
            }
            z = $"select * from dokument_dopisy where idd={id}";
            b.FillLocal(ds, "dokument_dopisy", z);
            if (ds.Tables["dokument_dopisy"].Rows.Count == 0)//brak opisu w Ksef2 do zeksportowania
            {
                // Gives a one-row table with empty notes so later code can always read Rows[0].
                z = $"select '' as dopis1,'' as dopis2,'' as dopis3";
                b.FillLocal(ds, "dokument_dopisy", z);
            }

            // Ungrouped form: one invoice line per obroty row, with name, unit, batch and expiry
            // data, barcode and GTU class joined from the product tables.
            z = $"select o.*,nazw_mat,jm,l.seria,l.wytworca,l.warunki,l.kraj,l.dawka,l.termin_waznosci,s.pasek,s.gtu from obroty o " +
                $"left join sltowarow s on o.ind_mat=s.ind_mat " +
                $" left join slowlekow l on s.ind_mat=l.ind_mat" +
                $" where idd={id}";

            // A '0' at index 24 of ttd switches to grouped lines, one per ind_typ and korekta,
            // with the quantities and values summed.
            if (ds.Tables["dokset"].Rows[0]["ttd"].ToString().PadRight(70, '0').Substring(24, 1) == "0")
            {
                // Only quantities, values, deposit and VAT amounts are summed. The other plain
                // columns are not aggregated, so they take one row's value from the group. The
                // query groups by korekta, so before-correction and after-correction rows never
                // merge.
                string z1 = " o.idd,o.idem,o.poz opoz,o.ind_mat ,o.ind_typ ind_typ,SUM(o.przych) as przych,SUM(o.rozch) as rozch, sum(o.rozwart) as rozwart,SUM(o.rozwart1) as rozwart1,SUM(o.rozwarta) as rozwarta,SUM(o.rozwartb) as rozwartb, SUM(o.kaucja) as kaucja, o.upust as upust,o.vat as vat,o.lk as lk,korekta,tx1,tx2,tx3,tx4,cenaeur,o.idp oidp,SUM(warvat) as warvat  ";
                z = $"select {z1},nazw_mat,jm,l.seria,l.wytworca,l.warunki,l.kraj,l.dawka,l.termin_waznosci,s.pasek,s.gtu from obroty o " +
              $"left join sltowarow s on o.ind_mat=s.ind_mat " +
              $" left join slowlekow l on s.ind_mat=l.ind_mat" +
              $" where idd={id} group by o.ind_typ,korekta";
            }
            b.FillLocal(ds, "obroty", z);



            // kodpla on the document can name a payer that differs from the customer in kod.
            kod = ds.Tables["dokument"].Rows[0]["kod"].ObjToInt(0);
            int kp = ds.Tables["dokument"].Rows[0]["kodpla"].ObjToInt(0);
            // gln is selected as an empty string here, so the third-party GLN that the builder
            // takes from this row is empty on the "D" path.
            z = $"select k.*,h.ksefEmail,h.ksefbank,h.ksefformapl,'' as gln from kontrahenci k left join kontr_opisy h on k.kod=h.kod where k.kod={kod}";
            b.FillLocal(ds, "kontrahenci", z);
            // The payer falls back first to the customer's kodpl and then to the customer itself.
            if (kp == 0)
            {
                kp = ds.Tables["kontrahenci"].Rows[0]["kodpl"].ObjToInt(0);
                if (kp == 0)
                {
                    kp = ds.Tables["kontrahenci"].Rows[0]["kod"].ObjToInt(0);
                }
            }


            // The payer row becomes Podmiot2, the buyer, with its NIP, name, address and payment
            // form.
            z = $"select k.*,h.ksefEmail,h.ksefbank,h.ksefformapl from kontrahenci k left join kontr_opisy h on k.kod=h.kod where k.kod={kp}";
            b.FillLocal(ds, "kontrahenciPla", z);
            // Without a payer NIP the buyer block cannot be built, so the document is rejected
            // here.
            if (ds.Tables["kontrahenciPla"].Rows[0]["nip"].ObjToStringTrim().Length == 0)
            {
                return $"Nip za krótki id:{id}";
            }

            // The bank is chosen by the customer's bankid, not the payer's. The extra spaces after
            // the id do not affect the query.
            z = $"select * from banki where id=" + (ds.Tables["kontrahenci"].Rows[0]["bankid"].ObjToInt(0)).ToSql() + "  ";
            b.FillLocal(ds, "banki", z);
            // Without a bank row, a placeholder with kod 0 means no factor is used, and the
            // company account from configuration is taken as is. The method returns early, so the
            // NIP length check below is skipped on this path.
            if (ds.Tables["banki"].Rows.Count == 0)
            {
                z = $"select k.*,h.ksefEmail,h.ksefbank,h.ksefformapl from kontrahenci k left join kontr_opisy h on k.kod=h.kod where k.kod={kp}";
                b.FillLocal(ds, "faktor", z);
                // The placeholder keeps banki["kod"] at 0, so the builder adds neither a factor
                // third party nor a factoring clause.
                b.FillLocal(ds, "banki", "select 0.0 as id,'' as konto,'' as klauzula, 0 as kod");
                konto = Ksef.d["konto"];
                return "OK";
            }
            // The bank's kod is a contractor code. Its kontrahenci row becomes the faktor, which
            // the builder adds as a third party with role 1 when the kod is not 0.
            z = $"select * from kontrahenci where kod=" + (ds.Tables["banki"].Rows[0]["kod"].ObjToInt(0)).ToSql() + "  ";
            b.FillLocal(ds, "faktor", z);
            // id_banki is passed on to liczKonto, which takes the bank data from
            // ds.Tables["banki"] instead.
            int id_banki = ds.Tables["banki"].Rows[0]["id"].ObjToInt(0);
            // Substring(0, 10) below needs at least 10 characters.
            if (ds.Tables["kontrahenci"].Rows[0]["nip"].ObjToString().Length < 10)
            {
                return $"Nip za krótki id:{id}";
            }

            // Only the first 10 characters of the NIP take part. For example, "1234567890-X"
            // contributes "1234567890".
            konto = liczKonto(id_banki, ds.Tables["kontrahenci"].Rows[0]["nip"].ObjToString().Substring(0, 10), banki);
            // After padding, konto has at least 30 characters even when liczKonto returned an
            // empty string. The builder trims it before writing NrRB.
            konto = konto.PadRight(30);
            // A bank with a fixed account and no prefix overrides the computed account.
            if (ds.Tables["banki"].Rows[0]["konto"].ObjToStringTrim().Length > 0 && ds.Tables["banki"].Rows[0]["kontprefix"].ObjToStringTrim().Length == 0)
            {
                konto = ds.Tables["banki"].Rows[0]["konto"].ObjToStringTrim();
            }
            return "OK";
        }


        /// <summary>
        /// Loads a remscan invoice ("F") from the faktury table and gathers the dokument rows
        /// linked to it. Their obroty rows are grouped into the invoice lines. Unlike
        /// PobierzFaktury, it always groups lines, fills the notes and delivery tables with empty
        /// data, and rejects a missing bank row.
        /// </summary>
        public string PobierzFakturyF(int id)
        {
            // datazrodla takes data_od only when it is after 2025-01-01, and data otherwise.
            string z = $"select d.*,k.gln,m.miasto,termin as datz,'' as dopis1,'' as dopis2,'' as dopis3, if(data_od>'2025-01-01',data_od,data) as datazrodla from faktury d left join magazyny m on d.filia=m.filia and '1'=m.magazyn left join kontrahenci k on m.kod=k.kod where d.id={id}";
            b.FillLocal(ds, "dokument", z);
            if (ds.Tables["dokument"].Rows.Count == 0)
            {
                return $"Brak dokumentu o id{id}";
            }
            z = $"select * from dokset where id=" + ds.Tables["dokument"].Rows[0]["iddokset"].ToString();
            b.FillLocal(ds, "dokset", z);
            if (ds.Tables["dokset"].Rows.Count == 0)
            {
                return $"Brak definicji dokumentu o id{id}";
            }
            // Same position-59 flag as in PobierzFaktury, read from the faktury row's definition.
            rodzajFaktury = ds.Tables["dokset"].Rows[0]["ttd"].ToString().PadRight(70, '0').Substring(59, 1);
            if (rodzajFaktury == "0")
            {
                return $"Dokument o id{id} nie jest zadeklarowany do wysyłki KSEF";
            }

            // Payments are matched by idf, the invoice id, rather than by a document id.
            z = $"select * from raport where idf={id} order by id desc";
            b.FillLocal(ds, "raport", z);
            if (ds.Tables["raport"].Rows.Count == 0)
            {
                // The fallback date is a string column here. The builder converts it with
                // ObjToDateTime before comparing.
                z = $"select '2000-01-01' as data ";
                b.FillLocal(ds, "raport", z);
            }

            if (rodzajFaktury == "2")
            {
                // status is kept in a local variable because it decides both the query below and
                // whether dokumentKp is loaded.
                string status = ds.Tables["dokument"].Rows[0]["status"].ToString();
                if (status == "}")
                {
                    z = $"select d.id,d.id2,d.idem,d.idem2,d.status,d.DOWOD,dokument,coalesce(f.id,-1) idksef ,ksefenumber,d.data,f.data dataf,d.kod " +
                                                             $" from dokument d left join ksef f on d.id=f.idd " +
                                                             $" where d.id =({ds.Tables["dokument"].Rows[0]["idem2"].ToString()}) order by id";
                }
                else
                {
                    // For this status, dokumentK holds every dokument row linked by idf. Its idem2
                    // values then point to the corrected originals.
                    z = $"select d.id,d.id2,d.idem,d.idem2,d.status,d.DOWOD,dokument,datazrodla,coalesce(f.id,-1) idksef ,ksefenumber,d.data,f.data dataf,d.kod " +
                        $" from dokument d left join ksef f on d.id=f.idd " +
                        $" where d.idf={ds.Tables["dokument"].Rows[0]["id"].ToString()} order by id";
                }
                b.FillLocal(ds, "dokumentK", z);
                if (ds.Tables["dokumentK"].Rows.Count == 0)
                {
                    // This inner check always passes when there are no rows, so an empty result
                    // always returns the error.
                    if (ds.Tables["dokumentK"].Rows.Count != 1 || ds.Tables["dokumentK"].Rows[0]["status"].ToString() != "{")
                    {
                        return $"Brak dokumentu pierwotnego do id{id}";
                    }

                }
                // For a correction with a status other than "}", the originals are the idem2
                // documents of every linked row. They are kept in dokumentKp, which
                // DaneFaKorygowanej reads for "F" documents.
                if (status != "}")
                {
                    // For example, two linked rows with idem2 12 and 15 give "12,15" for the IN
                    // list.
                    string idd = string.Join(',', ds.Tables["dokumentK"].AsEnumerable().Select(x => x["idem2"].ObjToStringTrim()));
                    z = $"select d.id,d.id2,d.idem,d.idem2,d.status,d.DOWOD,dokument,datazrodla,coalesce(f.id,-1) idksef ,ksefenumber,d.data,f.data dataf,kod" +
                        $" from dokument d left join ksef f on d.id=f.idd " +
                        $" where d.id in ({idd}) order by id";
                    b.FillLocal(ds, "dokumentKp", z);
                }
            }

            // A correction takes its documents from dokumentK, any other invoice those linked by idf
            // (dokumentF). DataSet table lookup ignores case when names are unique, so "dokumentk"
            // finds "dokumentK".
            if (ds.Tables["dokumentk"] == null) b.FillLocal(ds, "dokumentF", "select id from dokument where idf=?", id);
            // For example, linked dokument rows 5 and 7 give "5,7". The grouped obroty query below
            // then reads the lines of both documents.
            string idd2 = string.Join(",", (ds.Tables["dokumentk"] ?? ds.Tables["dokumentF"]).AsEnumerable().Select(x => x["id"]));

            // Only id is selected, so zamowie has no opis column. The builder's Terminal and
            // billing-period notes are therefore skipped for these invoices.
            z = $"select id from faktury where id={id}";
            b.FillLocal(ds, "zamowie", z);

            // id=-999 gives empty tables with the dokument columns, so later Rows.Count checks see
            // no linked documents.
            z = $"select * from dokument where  id=-999";
            b.FillLocal(ds, "dokumentds", z);
            b.FillLocal(ds, "zamowieds", z);

            // Empty notes mean that no "Z|", "U|", "Hot|" or key-value entries come from notes on
            // this path.
            z = $"select '' as dopis1,'' as dopis2,'' as dopis3";
            b.FillLocal(ds, "dokument_dopisy", z);


            // Loaded under the name dokvat so the builder reads invoice VAT totals the same way as
            // document totals.
            z = $"select * from fakvat where idf={id}";
            b.FillLocal(ds, "dokvat", z);

            // The same aggregate column list as the grouped remscan query, applied here regardless
            // of the ttd flag at position 24.
            string inf = $" o.idd,o.idem,o.poz opoz,o.ind_mat ,o.ind_typ ind_typ,SUM(o.przych) as przych,SUM(o.rozch) as rozch, sum(o.rozwart) as rozwart,SUM(o.rozwart1) as rozwart1,SUM(o.rozwarta) as rozwarta,SUM(o.rozwartb) as rozwartb, SUM(o.kaucja) as kaucja, o.upust as upust,o.vat as vat,o.lk as lk,korekta,tx1,tx2,tx3,tx4,cenaeur,o.idp oidp,SUM(warvat) as warvat  ";

            z = $"select {inf},nazw_mat,jm,l.seria,l.wytworca,l.warunki,l.kraj,l.dawka,l.termin_waznosci,s.pasek from obroty o " +
                                 $"left join sltowarow s on o.ind_mat=s.ind_mat " +
                                 $" left join slowlekow l on s.ind_mat=l.ind_mat" +
                                 $" where idd in ({idd2}) group by o.ind_typ,korekta";
            b.FillLocal(ds, "obroty", z);

            kod = ds.Tables["dokument"].Rows[0]["kod"].ObjToInt(0);
            z = $"select k.*,h.ksefEmail,h.ksefbank,h.ksefformapl from kontrahenci k left join kontr_opisy h on k.kod=h.kod where k.kod={kod}";
            b.FillLocal(ds, "kontrahenci", z);
            // Here the payer is always derived from the customer: kodpl when it is set, otherwise
            // the customer itself. The document is not consulted.
            int kp = ds.Tables["kontrahenci"].Rows[0]["kodpl"].ObjToInt(0);
            if (kp == 0)
            {
                kp = ds.Tables["kontrahenci"].Rows[0]["kod"].ObjToInt(0);
            }
            z = $"select k.*,h.ksefEmail,h.ksefbank,h.ksefformapl from kontrahenci k left join kontr_opisy h on k.kod=h.kod where k.kod={kp}";
            b.FillLocal(ds, "kontrahenciPla", z);
            if (ds.Tables["kontrahenciPla"].Rows[0]["nip"].ObjToStringTrim().Length == 0)
            {
                return $"Nip za krótki id:{id}";
            }

            z = $"select * from banki where id=" + (ds.Tables["kontrahenci"].Rows[0]["bankid"].ObjToInt(0)).ToSql() + "  ";
            b.FillLocal(ds, "banki", z);
            // A customer whose bankid matches no banki row stops the invoice, instead of falling
            // back to a placeholder as PobierzFaktury does.
            if (ds.Tables["banki"].Rows.Count == 0)
            {
                return $"Kontrahent ma zadeklarowany bank, którego nie ma w tabeli banki, id banku:{ds.Tables["kontrahenci"].Rows[0]["bankid"].ObjToInt(0)}";
            }
            z = $"select * from kontrahenci where kod=" + (ds.Tables["banki"].Rows[0]["kod"].ObjToInt(0)).ToSql() + "  ";
            b.FillLocal(ds, "faktor", z);
            int id_banki = ds.Tables["banki"].Rows[0]["id"].ObjToInt(0);
            if (ds.Tables["kontrahenci"].Rows[0]["nip"].ObjToString().Length < 10)
            {
                return $"Nip za krótki id:{id}";
            }

            konto = liczKonto(id_banki, ds.Tables["kontrahenci"].Rows[0]["nip"].ObjToString().Substring(0, 10), banki);
            konto = konto.PadRight(30);
            return "OK";
        }


        /// <summary>
        /// Reads the bank row from ds.Tables["banki"], not from the nrBanku or banki arguments, so
        /// PobierzFaktury or PobierzFakturyF must have filled that table first.
        /// </summary>
        internal string liczKonto(int nrBanku, string nip, SortedList<int, bankiStruct> banki)//wyznacza 2 cyfry kontrolne i sciklac z prefixem konta i nrtematem
        {
            // Only a kontprefix starting with "??" yields a computed account; the rest of the
            // prefix after those two characters is joined with the first 10 characters of the NIP.
            // Any other prefix returns an empty string.
            if (ds.Tables["banki"].Rows[0]["kontprefix"].ObjToString().PadRight(2).Substring(0, 2) == "??")
            {
                // For example, a prefix "??1020 " gives "1020". Joined with a 10-digit NIP this is
                // 14 digits, and bkonto returns 16 characters.
                return bkonto((ds.Tables["banki"].Rows[0]["kontprefix"].ObjToString().Substring(2).Trim()) + nip);
            }
            return "";
        }
        private string bkonto(string konto)
        {
            // The two check digits are placed in front of the prefix and NIP to form the full
            // account number.
            return sukon(konto) + konto;
        }
        /// <summary>
        /// Returns the two check digits for the given digits. The number is too long for a long, so
        /// the remainder mod 97 is built in two pieces.
        /// </summary>
        private string sukon(string konto)
        {
            // The account string is extended with "252100" before the mod-97 check; the result is
            // split into a 15-digit head and the rest so each part fits in a long.
            string s = konto + "252100";
            // Convert.ToInt64 throws if the prefix plus NIP holds non-digits; the caller's
            // try/catch turns that into error 998.
            long AB = Convert.ToInt64(s.Substring(0, 15));
            // The tail is everything after character 15. A tail of more than 19 digits always
            // overflows a long and throws, which happens when the input is longer than 28
            // characters.
            long CD = Convert.ToInt64(s.Substring(15));
            long RESZTA = (AB % 97);
            // 10^15 mod 97 is the weight that shifts the head's remainder past the 15-digit tail,
            // so (AB mod 97 × WAGA + CD mod 97) mod 97 equals the whole number mod 97.
            long WAGA = (long)(Math.Pow(10, 15) % 97);
            long RESZTA_2 = (CD % 97);
            // RESZTA_1 falls between 0 and 96, so the returned check digits range from "02" to
            // "98".
            long RESZTA_1 = (RESZTA * WAGA + RESZTA_2) % 97 % 97;
            // Check digits are 98 minus the remainder, left-padded to two digits, for example
            // remainder 95 gives "03".
            return (98 - RESZTA_1).ToString().PadLeft(2, '0');
        }






        /// <summary>
        /// Builds the invoice XML for one document. On success Error is 0, Faktura holds the XML
        /// and Data holds the issue date. ErrorCode 991 carries a loader message, 992 a negative
        /// quantity, and 998 an exception or serialization failure. 999 lists schema errors but
        /// still returns the XML. dokumentFaktura is compared in upper case, except in one
        /// correction test that checks lowercase "f".
        /// </summary>
        public async Task<FakturaXmlResponse> RobEFaktureXml(string program, string dokumentFaktura, int id, bool upd)
        {
            bool pmarzy = false;
            // Restaurant and hotel documents are always treated as margin-style, with gross values
            // on the lines; for remscan this depends on flag 45 of ttd.
            if (program == "wrest" || program == "ihotel") { pmarzy = true; }
            // The response starts as a success with an empty error list. Each failure path below
            // sets Error, ErrorCode and a message before returning.
            FakturaXmlResponse resp = new FakturaXmlResponse
            {
                Error = 0,
                ErrorCode = 0,
                Errors = new(),
                Faktura = ""
            };
            try
            {


                // When no loader matches the program and kind, for example program "remscan" with
                // kind "X", pobranie stays empty. It then fails the "OK" test as error 991 with an
                // empty message.
                string pobranie = "";
                if (program == "remscan" && dokumentFaktura.ToUpper() == "D")
                {
                    pobranie = PobierzFaktury(id, upd);
                }
                if (program == "remscan" && dokumentFaktura.ToUpper() == "F")
                {
                    pobranie = PobierzFakturyF(id);
                }
                if (program == "wrest")
                {
                    pobranie = PobierzFakturyWrest(id);
                }
                if (program == "ihotel")
                {
                    pobranie = PobierzFakturyIhotel(id);
                }


                // Any loader message other than "OK" is returned as error 991 before any XML is
                // built.
                if (pobranie != "OK")
                {
                    resp.Error = 1;
                    resp.ErrorCode = 991;
                    resp.Errors.Add(pobranie);
                    return resp;
                }

                DataRow? dokumentK = null;
                // Only corrections load dokumentK. Other invoices leave dokumentK null, and it is
                // only read through ?. afterwards.
                if (ds.Tables["dokumentk"] != null)
                {
                    dokumentK = ds.Tables["dokumentk"].Rows[0];
                }
                // Each Rows[0] below throws when its table is empty. Loaders also run inside this
                // try, so any such exception ends in the catch as error 998.
                DataRow dokument = ds.Tables["dokument"].Rows[0];

                DataRow dokvat = ds.Tables["dokvat"].Rows[0];
                DataRow dokument_dopisy = ds.Tables["dokument_dopisy"].Rows[0];
                DataRow kontrahenci = ds.Tables["kontrahenci"].Rows[0];
                DataRow kontrahenciPla = ds.Tables["kontrahenciPla"].Rows[0];
                DataRow? dokumentds = null;
                // zamowieds is always created by every loader, but it may be empty.
                if (ds.Tables["zamowieds"].Rows.Count > 0)
                {
                    dokumentds = ds.Tables["zamowieds"].Rows[0];
                }
                // FirstOrDefault may return null. The faktor row is read only when banki["kod"] is
                // not 0.
                DataRow faktor = ds.Tables["faktor"].AsEnumerable().FirstOrDefault();
                DataRow banki = ds.Tables["banki"].Rows[0];
                DataRow zamowie = ds.Tables["zamowie"].Rows[0];
                DataRow raport = ds.Tables["raport"].Rows[0];
                // Holds the newest payment date, or 2000-01-01 when there is no payment.
                DateTime datazaplaty = raport["data"].ObjToDateTime();
                // Flag 45 of ttd can only switch margin-style lines on for remscan. It never
                // switches them off for wrest or ihotel.
                if (program == "remscan" && ds.Tables["dokset"].Rows[0]["ttd"].ToString().PadRight(70, '0').Substring(45, 1) == "1")
                {
                    pmarzy = true;
                }

                Models.Faktura faktura = new();
                faktura.Naglowek = new TNaglowek();
                faktura.Naglowek.DataWytworzeniaFa = DateTime.Now;
                faktura.Naglowek.KodFormularza = new TNaglowekKodFormularza();
                // Variant 3 agrees with the FA(3) schema file that testxml validates against.
                faktura.Naglowek.WariantFormularza = 3;
                faktura.Naglowek.SystemInfo = "Oblavik InKsef2:" +Ksef.wersja;

                faktura.Podmiot1 = new FakturaPodmiot1();
                // The seller address is the Ksef.d street and city joined by a space and trimmed.
                // The country is fixed to Poland.
                faktura.Podmiot1.Adres = new TAdres() { KodKraju = TKodKraju.PL, AdresL1 = (Ksef.d["UlicaFirmy"] + " " + Ksef.d["MiastoFirmy"] + " ").Trim() };
                if (program == "remscan" && Ksef.d["GLN"].Trim().Length > 0)
                {
                    faktura.Podmiot1.Adres.GLN = Ksef.d["GLN"];
                }

                faktura.Podmiot1.PrefiksPodatnika = TKodyKrajowUE.PL;
                // The EORI is built from the company NIP with fixed padding.
                faktura.Podmiot1.NrEORI = "PL" + Ksef.d["NipFirmy"] + "00000";
                faktura.Podmiot1.DaneIdentyfikacyjne = new TPodmiot1();
                // Non-empty nazwa2 to nazwa6 parts are joined with spaces. Empty parts still leave
                // their separating spaces, and the result is not trimmed.
                faktura.Podmiot1.DaneIdentyfikacyjne.Nazwa = $"{Ksef.d["nazwa1"]} {(Ksef.d["nazwa2"].Length > 0 ? Ksef.d["nazwa2"] : "")} {(Ksef.d["nazwa3"].Length > 0 ? Ksef.d["nazwa3"] : "")} " +
                                                             $" {(Ksef.d["nazwa4"].Length > 0 ? Ksef.d["nazwa4"] : "")} " +
                                                             $" {(Ksef.d["nazwa5"].Length > 0 ? Ksef.d["nazwa5"] : "")} " +
                                                             $" {(Ksef.d["nazwa6"].Length > 0 ? Ksef.d["nazwa6"] : "")} ";

                faktura.Podmiot1.DaneIdentyfikacyjne.NIP = Ksef.d["NipFirmy"] ?? "";


                faktura.Podmiot2 = new FakturaPodmiot2();
                string podmiot2gln = "";
                if (program == "remscan")
                {
                    // A buyer GLN is written only for remscan, from the payer row. For other
                    // programs the GLN stays empty.
                    podmiot2gln = kontrahenciPla["gln"].ObjToStringTrim().Length == 0 ? "" : kontrahenciPla["gln"].ObjToStringTrim();
                }
                // The buyer address is street, city and postcode from the payer row, in that
                // order, trimmed only at the ends.
                faktura.Podmiot2.Adres = new TAdres { KodKraju = TKodKraju.PL, AdresL1 = $"{(kontrahenciPla["ulica"].ObjToStringTrim().Length > 0 ? kontrahenciPla["ulica"].ObjToStringTrim() : "")} {(kontrahenciPla["miasto"].ObjToStringTrim().Length > 0 ? kontrahenciPla["miasto"] : "")}  {(kontrahenciPla["kodpocz"].ObjToStringTrim().Length > 0 ? kontrahenciPla["kodpocz"] : "")}".Trim(), GLN = podmiot2gln };


                // Both flags start at Item2. Only third-party roles 7 and 8 below change JST.
                faktura.Podmiot2.JST = FakturaPodmiot2JST.Item2;
                faktura.Podmiot2.GV = FakturaPodmiot2GV.Item2;

                faktura.Podmiot2.DaneIdentyfikacyjne = new TPodmiot2();
                // A buyer NIP that starts with a digit is sent as a Polish NIP with spaces, dashes
                // and dots removed. Otherwise the first two letters are taken as an EU country
                // code.
                if (kontrahenciPla["nip"].ToString().PadRight(5).Substring(0, 1).IsNumeric())
                {
                    // For example, "123-456 78.90" is sent as "1234567890".
                    faktura.Podmiot2.DaneIdentyfikacyjne.Items = new object[] { kontrahenciPla["nip"].ToString().Replace(" ", "").Replace("-", "").Replace(".", "") };

                    faktura.Podmiot2.DaneIdentyfikacyjne.ItemsElementName = new ItemsChoiceType[] { ItemsChoiceType.NIP };
                }
                else
                {
                    string nip2 = kontrahenciPla["nip"].ToString().Replace(" ", "").Replace("-", "").Replace(".", "");
                    // For wrest and ihotel an empty payer NIP reaches this branch, because the
                    // space added by PadRight(5) is not numeric.
                    if (nip2.Length < 3)
                    {
                        // Fewer than 3 characters means no identifier, sent as the BrakID marker
                        // value 1. The element-name array is left at its default value.
                        faktura.Podmiot2.DaneIdentyfikacyjne.Items = new object[] { (sbyte)1 };
                        faktura.Podmiot2.DaneIdentyfikacyjne.ItemsElementName = new ItemsChoiceType[1];
                    }
                    else
                    {
                        // For example, "DE123456789" gives KodUE DE and NrVatUE "123456789".
                        string kodx2 = nip2.Substring(0, 2);
                        // Enum.Parse throws for a prefix that is not an EU code; the outer catch
                        // reports it as error 998.
                        var kodUE2 = (TKodyKrajowUE)System.Enum.Parse(typeof(TKodyKrajowUE), kodx2);
                        faktura.Podmiot2.DaneIdentyfikacyjne.Items = new object[] { kodUE2, nip2.Substring(2) };
                        faktura.Podmiot2.DaneIdentyfikacyjne.ItemsElementName = new ItemsChoiceType[] { ItemsChoiceType.KodUE, ItemsChoiceType.NrVatUE };
                    }
                }
                // The buyer name is the payer's kto, kto1 and kto2 parts, with the leading and
                // inner spaces kept.
                faktura.Podmiot2.DaneIdentyfikacyjne.Nazwa = $" {(kontrahenciPla["kto"].ObjToStringTrim().Length > 0 ? kontrahenciPla["kto"].ObjToStringTrim() : "")} {(kontrahenciPla["kto1"].ObjToStringTrim().Length > 0 ? kontrahenciPla["kto1"].ObjToStringTrim() : "")} " +
                                $" {(kontrahenciPla["kto2"].ObjToStringTrim().Length > 0 ? kontrahenciPla["kto2"].ObjToStringTrim() : "")} ";


                // idgln is the customer row's gln, and it is used as the GLN of every third party
                // added in the loop below.
                string idgln = "";
                if (program == "remscan")
                {
                    idgln = kontrahenci["gln"].ObjToStringTrim().Length == 0 ? "" : kontrahenci["gln"].ObjToStringTrim(); ;
                }

                List<FakturaPodmiot3> pod3 = new List<FakturaPodmiot3>();
                // Third parties are added when several customer rows exist, or when the payer
                // differs from the customer.
                if (ds.Tables["kontrahenci"].Rows.Count > 1 ||
                     (kontrahenci["kod"].ObjToInt(0) != kontrahenci["kodpl"].ObjToInt(0) && kontrahenci["kodpl"].ObjToInt(0) != 0))
                {
                    foreach (DataRow r in ds.Tables["kontrahenci"].Rows)
                    {

                        // typidwew 0 gives the BrakID marker, 1 a NIP and 2 an internal id, both
                        // taken from idwew. Any other value keeps BrakID with a null value.
                        int idwewType = r["typidwew"].ObjToInt(0);
                        ItemsChoiceType1 idwew = ItemsChoiceType1.BrakID;
                        object? idwew1 = null;
                        switch (idwewType)
                        {
                            case 0:
                                idwew = ItemsChoiceType1.BrakID;
                                idwew1 = (sbyte)1;
                                break;
                            case 1:
                                idwew = ItemsChoiceType1.NIP;
                                idwew1 = r["idwew"].ObjToStringTrim();
                                break;
                            case 2:
                                idwew = ItemsChoiceType1.IDWew;
                                idwew1 = r["idwew"].ObjToStringTrim();
                                break;
                        }

                        // rola values outside 1 to 11, including 0, keep the default Item2.
                        int rola = r["rola"].ObjToInt(0);
                        TRolaPodmiotu3 rolal = TRolaPodmiotu3.Item2;
                        switch (rola)
                        {
                            case 1:
                                rolal = TRolaPodmiotu3.Item1;
                                break;
                            case 2:
                                rolal = TRolaPodmiotu3.Item2;
                                break;
                            case 3:
                                rolal = TRolaPodmiotu3.Item3;
                                break;
                            case 4:
                                rolal = TRolaPodmiotu3.Item4;
                                break;
                            case 5:
                                rolal = TRolaPodmiotu3.Item5;
                                break;
                            case 6:
                                rolal = TRolaPodmiotu3.Item6;
                                break;
                            case 7:
                                rolal = TRolaPodmiotu3.Item7;
                                // Roles 7 and 8 switch the buyer's JST flag to Item1.
                                faktura.Podmiot2.JST = FakturaPodmiot2JST.Item1;
                                break;
                            case 8:
                                rolal = TRolaPodmiotu3.Item8;
                                faktura.Podmiot2.JST = FakturaPodmiot2JST.Item1;
                                break;
                            case 9:
                                rolal = TRolaPodmiotu3.Item9;
                                break;
                            case 10:
                                rolal = TRolaPodmiotu3.Item10;
                                break;
                            case 11:
                                rolal = TRolaPodmiotu3.Item11;
                                break;
                        }
                        var pod3b = new FakturaPodmiot3
                        {
                            Adres = new TAdres
                            {
                                GLN = idgln,
                                KodKraju = TKodKraju.PL,
                                AdresL1 = $"{r["ulica"].ObjToStringTrim()} {(r["kodpocz"].ObjToStringTrim().Length > 0 ? r["kodpocz"].ObjToStringTrim() : "")} {(r["miasto"].ObjToStringTrim().Length > 0 ? r["miasto"].ObjToStringTrim() : "")}".Trim()
                            },
                            Items = new object[] { rolal },

                            DaneIdentyfikacyjne = new TPodmiot3
                            {
                                Items = new object[] { idwew1 },
                                ItemsElementName = new ItemsChoiceType1[] { idwew },
                                Nazwa = $" {(r["kto"].ObjToStringTrim().Length > 0 ? r["kto"].ObjToStringTrim() : "")} {(r["kto1"].ObjToStringTrim().Length > 0 ? r["kto1"].ObjToStringTrim() : "")} " +
                                $" {(r["kto2"].ObjToStringTrim().Length > 0 ? r["kto2"].ObjToStringTrim() : "")} "
                            },
                        };
                        // A customer number is added only when ksefNrKlienta is non-empty.
                        if (r["ksefNrKlienta"].ObjToStringTrim().Length > 0)
                        {
                            pod3b.NrKlienta = r["ksefNrKlienta"].ObjToStringTrim();
                        }
                        // The contact email comes from the main customer row for every third
                        // party, not from the current row.
                        if (kontrahenci["ksefEmail"].ObjToStringTrim().Length > 0)
                        {
                            pod3b.DaneKontaktowe = new[] { new FakturaPodmiot3DaneKontaktowe() { Email = kontrahenci["ksefEmail"].ObjToStringTrim() } };
                        }

                        pod3.Add(pod3b);
                    }
                }


                // A bank row with a non-zero kod marks a factor. The factor is added as a third
                // party with role 1, except on corrections.
                if (banki["kod"].ObjToInt(0) != 0 && rodzajFaktury != "2")
                {
                    var pod3b = new FakturaPodmiot3();
                    pod3b.Adres = new TAdres();

                    pod3b.Adres.KodKraju = TKodKraju.PL;
                    pod3b.Adres.AdresL1 = $"{faktor["ulica"].ObjToStringTrim()} " +
                                $" {(faktor["kodpocz"].ObjToStringTrim().Length > 0 ? faktor["kodpocz"].ObjToStringTrim() : "")} {(faktor["miasto"].ObjToStringTrim().Length > 0 ? faktor["miasto"].ObjToStringTrim() : "")} {(faktor["ulica"].ObjToStringTrim().Length > 0 ? faktor["ulica"].ObjToStringTrim() : "")}" + "".Trim();
                    pod3b.Items = new object[] { TRolaPodmiotu3.Item1 };
                    pod3b.DaneIdentyfikacyjne = new TPodmiot3();
                    // Unlike the buyer NIP, the factor NIP is sent exactly as stored, with no
                    // separators removed.
                    pod3b.DaneIdentyfikacyjne.Items = new object[] { faktor["nip"].ToString() };
                    pod3b.DaneIdentyfikacyjne.ItemsElementName = new ItemsChoiceType1[] { ItemsChoiceType1.NIP };
                    pod3b.DaneIdentyfikacyjne.Nazwa = $" {(faktor["kto"].ObjToStringTrim().Length > 0 ? faktor["kto"].ObjToStringTrim() : "")} {(faktor["kto1"].ObjToStringTrim().Length > 0 ? faktor["kto1"].ObjToStringTrim() : "")} " +
                              $" {(faktor["kto2"].ObjToStringTrim().Length > 0 ? faktor["kto2"].ObjToStringTrim() : "")} ";
                    pod3.Add(pod3b);

                }
                // When no third party was added, this is an empty array.
                faktura.Podmiot3 = pod3.ToArray();




                faktura.Fa = new FakturaFA();
                // Every invoice is issued in PLN.
                faktura.Fa.KodWaluty = TKodWaluty.PLN;
                // The issue date is also returned to the caller as resp.Data.
                faktura.Fa.P_1 = dokument["data"].ObjToDateTime();
                resp.Data = faktura.Fa.P_1;
                // P_1M is the issue place: the warehouse city for remscan "D", or the filia_nazwa
                // entry for wrest and ihotel.
                faktura.Fa.P_1M = dokument["miasto"].ObjToStringTrim();
                faktura.Fa.P_2 = dokument["dokument"].ObjToStringTrim();


                if (ds.Tables["dokumentds"].Rows.Count > 0)
                {
                    // Each linked delivery contributes "dowod dowodnr". The F, wrest and ihotel
                    // loaders leave dokumentds empty, so only remscan "D" can fill WZ.
                    string[] dowod = ds.Tables["dokumentds"].AsEnumerable().Select(x => x["dowod"].ToString() + " " + x["dowodnr"].ToString()).ToArray();
                    faktura.Fa.WZ = dowod;
                }

                // The source date is sent only when it differs from the issue date, on kinds 1 and
                // 3, and when it is not the 2000-01-01 placeholder.
                if (dokument["data"].ObjToDateTime() != dokument["datazrodla"].ObjToDateTime())
                {
                    if (rodzajFaktury == "1" || rodzajFaktury == "3")
                    {
                        if (dokument["datazrodla"].ObjToDateTime() != new DateTime(2000, 1, 1))
                        {
                            faktura.Fa.Item = dokument["datazrodla"].ObjToDateTime();
                        }
                    }
                }

                // A VAT bracket is written only when its net value is non-zero; zero-rated and zw
                // totals carry no tax amount.
                if (dokvat["wara"].ObjToDecimal() != 0)
                {
                    faktura.Fa.P_13_1 = dokvat["wara"].ObjToDecimal();
                    faktura.Fa.P_14_1 = dokvat["vara"].ObjToDecimal();
                }

                if (dokvat["warb"].ObjToDecimal() != 0)
                {
                    faktura.Fa.P_13_2 = dokvat["warb"].ObjToDecimal();
                    faktura.Fa.P_14_2 = dokvat["varb"].ObjToDecimal();

                }
                if (dokvat["warc"].ObjToDecimal() != 0)
                {
                    faktura.Fa.P_13_3 = dokvat["warc"].ObjToDecimal();
                    faktura.Fa.P_14_3 = dokvat["varc"].ObjToDecimal();
                }
                if (dokvat["ward"].ObjToDecimal() != 0)
                {
                    faktura.Fa.P_13_4 = dokvat["ward"].ObjToDecimal();
                    faktura.Fa.P_14_4 = dokvat["vard"].ObjToDecimal();
                }

                if (dokvat["ware"].ObjToDecimal() != 0)
                {
                    faktura.Fa.P_13_5 = dokvat["ware"].ObjToDecimal();
                    faktura.Fa.P_14_5 = dokvat["vare"].ObjToDecimal();
                }

                if (dokvat["war0"].ObjToDecimal() != 0)
                {
                    faktura.Fa.P_13_6_1 = dokvat["war0"].ObjToDecimal();
                }
                if (dokvat["warz"].ObjToDecimal() != 0)
                {
                    faktura.Fa.P_13_7 = dokvat["warz"].ObjToDecimal();
                }
                // P_15 is the document's amount due, copied as stored. The depreciation adjustment
                // below only changes kwota.
                faktura.Fa.P_15 = dokument["dozaplaty"].ObjToDecimal();//Wartość_należności_ogółem


                faktura.Stopka = new FakturaStopka();
                List<FakturaStopkaRejestry> stopkarej = new List<FakturaStopkaRejestry>();
                FakturaStopkaRejestry rejestr1 = new FakturaStopkaRejestry();
                // One register entry is always written, holding the Ksef.d["BDO"] value.
                rejestr1.BDO = Ksef.d["BDO"];
                stopkarej.Add(rejestr1);
                faktura.Stopka.Rejestry = stopkarej.ToArray();

                if (dokumentds != null)//informacje o umowie
                {
                    // The number comes from the order of the linked delivery document.
                    if (dokumentds["numerobcy"].ToString().Trim().Count() > 0)
                    {
                        if (faktura.Fa.WarunkiTransakcji == null)
                        {
                            faktura.Fa.WarunkiTransakcji = new FakturaFAWarunkiTransakcji();
                        }
                        List<FakturaFAWarunkiTransakcjiZamowienia> fa = new List<FakturaFAWarunkiTransakcjiZamowienia> { new() { NrZamowienia = dokumentds["numerobcy"].ObjToStringTrim() } };
                        faktura.Fa.WarunkiTransakcji.Zamowienia = fa.ToArray();
                    }
                }


                if (dokument_dopisy["dopis1"].ObjToStringTrim().Length > 0)
                {
                    string dopis1 = dokument_dopisy["dopis1"].ObjToStringTrim();
                    // For example, dopis1 "Z|ZAM/12;U|UM/3" gives order "ZAM/12", and the "U|"
                    // part below gives contract "UM/3". An order found here replaces the one taken
                    // from numerobcy.
                    if (dopis1.Contains("Z|"))
                    {
                        string nr = dopis1.Substring(dopis1.IndexOf("Z|") + 2);
                        if (nr.IndexOf(";") == -1)
                        {
                            nr = nr.Substring(0);
                        }
                        else
                        {
                            nr = nr.Substring(0, nr.IndexOf(";"));
                        }

                        List<FakturaFAWarunkiTransakcjiZamowienia> fa = new List<FakturaFAWarunkiTransakcjiZamowienia> { new() { NrZamowienia = nr } };
                        if (faktura.Fa.WarunkiTransakcji == null)
                        {
                            faktura.Fa.WarunkiTransakcji = new FakturaFAWarunkiTransakcji();
                        }
                        faktura.Fa.WarunkiTransakcji.Zamowienia = fa.ToArray();
                    }
                    if (dopis1.Contains("U|"))
                    {

                        // The text runs from after "U|" to the next ';', or to the end when there
                        // is none.
                        string nr = dopis1.Substring(dopis1.IndexOf("U|") + 2);
                        if (nr.IndexOf(";") == -1)
                        {
                            nr = nr.Substring(0);
                        }
                        else
                        {
                            nr = nr.Substring(0, nr.IndexOf(";"));
                        }

                        List<FakturaFAWarunkiTransakcjiUmowy> fa = new List<FakturaFAWarunkiTransakcjiUmowy> { new() { NrUmowy = nr } };
                        if (faktura.Fa.WarunkiTransakcji == null)
                        {
                            faktura.Fa.WarunkiTransakcji = new FakturaFAWarunkiTransakcji();
                        }
                        faktura.Fa.WarunkiTransakcji.Umowy = fa.ToArray();

                    }
                }



                faktura.Fa.Adnotacje = new FakturaFAAdnotacje();
                // These annotation values are fixed for every invoice. The pmarzy flag does not
                // change the PMarzy annotation; it only affects how line prices are written.
                faktura.Fa.Adnotacje.P_16 = 2;
                faktura.Fa.Adnotacje.P_17 = 2;
                faktura.Fa.Adnotacje.P_18 = 2;//Czy wystąpiło odwrotne obciążenie
                faktura.Fa.Adnotacje.P_18A = 2;// Czy wystąpiła dostawa towarów i świadczenie usług, o których mowa w art. 135 ust. 1 pkt 1) ustawy 
                faktura.Fa.Adnotacje.Zwolnienie = new FakturaFAAdnotacjeZwolnienie();
                faktura.Fa.Adnotacje.Zwolnienie.Items = new object[1] { (sbyte)1 };
                faktura.Fa.Adnotacje.Zwolnienie.ItemsElementName = new ItemsChoiceType2[] { ItemsChoiceType2.P_19N };
                faktura.Fa.Adnotacje.NoweSrodkiTransportu = new FakturaFAAdnotacjeNoweSrodkiTransportu();
                faktura.Fa.Adnotacje.NoweSrodkiTransportu.ItemsElementName = new ItemsChoiceType4[1] { ItemsChoiceType4.P_22N };
                faktura.Fa.Adnotacje.NoweSrodkiTransportu.Items = new object[1] { (sbyte)1 };
                faktura.Fa.Adnotacje.P_23 = 2;//Czy wystąpiła dostawa towarów przez pośrednika w imieniu i na rachunek innej osoby? 
                faktura.Fa.Adnotacje.PMarzy = new FakturaFAAdnotacjePMarzy();
                faktura.Fa.Adnotacje.PMarzy.Items = new sbyte[] { 1 };
                faktura.Fa.Adnotacje.PMarzy.ItemsElementName = new ItemsChoiceType5[] { ItemsChoiceType5.P_PMarzyN };



                // Paid means the amount already paid covers the amount due. Corrections are never
                // treated as paid.
                bool czyzaplata = dokument["dozaplaty"].ObjToDecimal() <= dokument["zaplata"].ObjToDecimal();
                // A correction is never treated as paid, so it always gets a Rozliczenie block.
                if (czyzaplata && rodzajFaktury == "2")
                {
                    czyzaplata = !czyzaplata;
                }
                if (czyzaplata)
                {
                    // Outside hotel and restaurant documents, a payment on or after the issue date
                    // counts as paid only when the "zaplata" setting is "Tak".
                    if (datazaplaty.Date >= dokument["data"].ObjToDateTime().Date)
                    {
                        if (program != "ihotel" && program != "wrest" && Ksef.d["zaplata"] != "Tak") { czyzaplata = false; ; }
                    }
                }

                if (!czyzaplata)
                {
                    faktura.Fa.Rozliczenie = new FakturaFARozliczenie();
                    List<FakturaFARozliczenieObciazenia> obciazenia = new();
                    // A non-zero deposit is listed as a charge named "Kaucja".
                    if (dokument["kaucja"].ObjToDecimal() != 0)
                    {
                        obciazenia.Add(new() { Powod = "Kaucja", Kwota = dokument["kaucja"].ObjToDecimal() });
                    }
                    foreach (DataRow r in ds.Tables["obroty"].Rows)
                    {
                        if (r["vat"].ObjToStringTrim() == "F")//amortyzacja
                        {
                            // For example, a depreciation row named "Regał" with rozch 2 and
                            // rozwart 40 gives the charge "Regał ilosc:2" for 40.
                            obciazenia.Add(new() { Powod = r["nazw_mat"].ObjToStringTrim() + " ilosc:" + r["rozch"].ToString().Trim(), Kwota = r["rozwart"].ObjToDecimal() });
                            // Depreciation rows (vat "F") go to settlement charges and are taken
                            // out of the document amount; the line loop below skips them.
                            dokument["kwota"] = dokument["kwota"].ObjToDecimal() - r["rozwart"].ObjToDecimal();
                        }
                    }

                    if (obciazenia.Count > 0)
                    {
                        faktura.Fa.Rozliczenie.Obciazenia = obciazenia.ToArray();
                        // SumaObciazen is the sum of all charges listed, deposit included.
                        faktura.Fa.Rozliczenie.SumaObciazen = obciazenia.Sum(x => x.Kwota);
                    }
                    if (rodzajFaktury != "2")
                    {
                        faktura.Fa.Rozliczenie.ItemElementName = ItemChoiceType.DoZaplaty;
                        // DoZaplaty carries the amount due unchanged.
                        faktura.Fa.Rozliczenie.Item = dokument["dozaplaty"].ObjToDecimal();
                    }
                    else
                    {
                        faktura.Fa.Rozliczenie.ItemElementName = ItemChoiceType.DoRozliczenia;
                        // On corrections the amount due becomes an amount to settle, with its sign
                        // flipped, for example dozaplaty -50 gives 50.
                        faktura.Fa.Rozliczenie.Item = -1.0m * dokument["dozaplaty"].ObjToDecimal();
                    }
                }

                if (rodzajFaktury == "1")
                {
                    // Kind 1 is sent as a plain VAT invoice.
                    faktura.Fa.RodzajFaktury = TRodzajFaktury.VAT; //Jest to podstawowy rodzaj faktury, w przypadku, gdy nie wskazano żadnego innego rodzaju. 
                }

                if (rodzajFaktury == "4")//faktura rozliczeniowa
                {
                    faktura.Fa.RodzajFaktury = TRodzajFaktury.ROZ;
                    List<FakturaFAFakturaZaliczkowa> fakturaZaliczkowas = new() { };
                    // These defaults send the marker and the local advance-invoice number. The
                    // branch below replaces them with the KSeF number when NrKsefZN is not "1".
                    object[] items = new object[2] { (sbyte)1, NrFakturyZaliczkowej };
                    ItemsChoiceType7[] itemsna = new ItemsChoiceType7[2] { ItemsChoiceType7.NrKSeFZN, ItemsChoiceType7.NrFaZaliczkowej };
                    // NrKsefZN "1" means the advance invoice has no KSeF number, so the marker and
                    // the local invoice number are sent. Otherwise the advance invoice's KSeF
                    // number is sent.
                    if (NrKsefZN != "1")
                    {
                        items = new object[1] { NrFakturyZaliczkowej };
                        itemsna = new ItemsChoiceType7[1] { ItemsChoiceType7.NrKSeFFaZaliczkowej };
                    }
                    fakturaZaliczkowas.Add(new() { ItemsElementName = itemsna, Items = items });
                    faktura.Fa.FakturaZaliczkowa = fakturaZaliczkowas.ToArray();
                }

                if (rodzajFaktury == "2")//faktura korygujaca
                {
                    faktura.Fa.RodzajFaktury = TRodzajFaktury.KOR;
                    if (dokumentFaktura.ToUpper() == "F")
                    {
                        // For "F" invoices the reason for the correction is the powod column of
                        // the faktury row.
                        faktura.Fa.PrzyczynaKorekty = ds.Tables["dokument"].Rows[0]["powod"].ObjToStringTrim();
                        // The corrected period is written only when data_do is after the cutoff in
                        // this comparison, in the form "Od dd.MM.yyyy do dd.MM.yyyy".
                        if (ds.Tables["dokument"].Rows[0]["data_do"].ObjToDateTime() > "2001-01-01".ObjToDateTime())
                        {
                            faktura.Fa.OkresFaKorygowanej = "Od " + ds.Tables["dokument"].Rows[0]["data_od"].ObjToDateTime().ToString("dd.MM.yyyy") +
                                      " do " + ds.Tables["dokument"].Rows[0]["data_do"].ObjToDateTime().ToString("dd.MM.yyyy");
                        }
                        List<FakturaFADaneFaKorygowanej> lista = new();
                        // dokumentKp holds the originals reached through idem2. When that table is
                        // absent, the rows of dokumentk themselves are listed.
                        foreach (DataRow r in (ds.Tables["dokumentkp"] ?? ds.Tables["dokumentk"]).Rows)
                        {
                            // By default the marker is sent together with the original's KSeF
                            // number, trimmed.
                            object[] items = new object[2] { (sbyte)1, r["ksefenumber"].ToString().Trim() };
                            ItemsChoiceType6[] itemsna = new ItemsChoiceType6[2] { ItemsChoiceType6.NrKSeF, ItemsChoiceType6.NrKSeFFaKorygowanej };
                            // An original with no ksef row (idksef -1) is referenced by the
                            // NrKSeFN marker instead of its KSeF number.
                            if (r["idksef"].ObjToInt(0) == -1)
                            {
                                items = new object[1] { (sbyte)1 };
                                itemsna = new ItemsChoiceType6[1] { ItemsChoiceType6.NrKSeFN };
                            }
                            lista.Add(new()
                            {
                                DataWystFaKorygowanej = r["data"].ObjToDateTime(),
                                NrFaKorygowanej = r["dokument"].ObjToString().Trim(),

                                Items = items,
                                ItemsElementName = itemsna
                            });
                        }
                        faktura.Fa.DaneFaKorygowanej = lista.ToArray();
                    }
                    else
                    {

                        // For wrest and ihotel, dopis1 starts with "Hot|", so the reason includes
                        // that prefix.
                        string dopis1 = dokument_dopisy["dopis1"].ObjToStringTrim();
                        if (!dopis1.Puste())
                        {
                            faktura.Fa.PrzyczynaKorekty = dopis1;
                        }
                        List<FakturaFADaneFaKorygowanej> lista = new();
                        foreach (DataRow r in ds.Tables["dokumentk"].Rows)
                        {
                            // Only originals with status "<" or "{" are listed, or every row when
                            // the kind is the lowercase "f".
                            if (r["status"].ToString() == "<" || r["status"].ToString() == "{" || dokumentFaktura == "f")
                            {
                                object[] items = new object[2] { (sbyte)1, r["ksefenumber"].ToString().Trim() };
                                ItemsChoiceType6[] itemsna = new ItemsChoiceType6[2] { ItemsChoiceType6.NrKSeF, ItemsChoiceType6.NrKSeFFaKorygowanej };
                                if (r["idksef"].ObjToInt(0) == -1)
                                {
                                    items = new object[1] { (sbyte)1 };
                                    itemsna = new ItemsChoiceType6[1] { ItemsChoiceType6.NrKSeFN };
                                }
                                lista.Add(new()
                                {
                                    DataWystFaKorygowanej = r["data"].ObjToDateTime(),
                                    NrFaKorygowanej = r["dokument"].ObjToString().Trim().Replace(">", "").Replace("<", ""),

                                    Items = items,
                                    ItemsElementName = itemsna
                                });

                            }
                        }
                        faktura.Fa.DaneFaKorygowanej = lista.ToArray();
                    }
                }

                List<TKluczWartosc> dodatkowyopis = new();
                string opis = dokument_dopisy["dopis1"].ObjToStringTrim();
                // For example, "Hot|Pokój 12|x" gives the note "Pokój 12". An empty segment, as in
                // "Hot|", gives no note.
                if (opis.Contains("Hot|"))
                {
                    // Loaders prefix their notes with "Hot|"; only the text between the first and
                    // second '|' is used.
                    if (opis.Split('|')[1].Length > 0)
                    {
                        TKluczWartosc tKluczWartosc = new()
                        {
                            Klucz = "Opis",
                            Wartosc = opis.Split('|')[1].ObjToStringTrim()
                        };
                        dodatkowyopis.Add(tKluczWartosc);
                    }
                }

                string opis1 = dokument_dopisy["dopis2"].ObjToStringTrim();
                if (opis1.Contains("Hot|"))
                {
                    // dopis2 is handled like dopis1, so ihotel's second note can add a second
                    // "Opis" entry.
                    if (opis1.Split('|')[1].Length > 0)
                    {
                        TKluczWartosc tKluczWartosc = new()
                        {
                            Klucz = "Opis",
                            Wartosc = opis1.Split('|')[1].ObjToStringTrim()
                        };
                        dodatkowyopis.Add(tKluczWartosc);
                    }
                }

                if (Ksef.d["zaplata"] == "Tak")//dopisek szczegoly zaplaty
                {
                    // The 2000-01-01 placeholder means no payment rows, so no payment details are
                    // written.
                    if (ds.Tables["raport"].Rows[0]["data"].ObjToDateTime().ToString("yyyy.MM.dd") != "2000.01.01")
                    {
                        foreach (DataRow rr in ds.Tables["raport"].Rows)
                        {
                            TKluczWartosc? tKluczWartosc = null;
                            if (program == "remscan")
                            {
                                // For remscan, formapl "a" is reported as a non-cash payment and
                                // any other value as cash.
                                string zapł = rr["formapl"].ObjToStringTrim() == "a" ? "bezgotówkowa" : "gotówką";
                                tKluczWartosc = new()
                                {
                                    Klucz = "Szczegóły płatności",
                                    Wartosc = $"dnia:{rr["data"].ObjToStringTrim().Substring(0, 10)}, zapłata {zapł} dokument {rr["dokument"].ObjToStringTrim()} kwota:{rr["kwota"].ObjToStringTrim()}"
                                };
                            }
                            else
                            {
                                // For other programs, rodzaj "K" means card, "G" cash and anything
                                // else non-cash, and the document number comes from nr.
                                string zapł = rr["rodzaj"].ObjToStringTrim() == "K" ? "kartą" : rr["rodzaj"].ObjToStringTrim() == "G" ? "gotówką" : "bezgotówkowa";
                                tKluczWartosc = new()
                                {
                                    Klucz = "Szczegóły płatności",
                                    Wartosc = $"dnia:{rr["data"].ObjToStringTrim().Substring(0, 10)}, zapłata {zapł} dokument {rr["nr"].ObjToStringTrim()} kwota:{rr["kwota"].ObjToStringTrim()}"
                                };
                            }
                            dodatkowyopis.Add(tKluczWartosc);
                        }
                    }
                }

                int nrWiersza = 1; // numer wiersza faktury, liczony jak NrWierszaFa w FaWiersz
                // This first pass over obroty only adds batch and expiry entries. It counts lines
                // exactly like the line loop below, so each entry points to its own line.
                for (var i = 0; i < ds.Tables["obroty"].Rows.Count; i++)
                {
                    DataRow r = ds.Tables["obroty"].Rows[i];
                    var adnotx = nrWiersza.ToString();
                    // For example, rows normal, korekta 1, normal give the numbers 1, 2 and 2. The
                    // line loop likewise gives the before-correction row and the following row the
                    // same number 2.
                    if (r["vat"].ToString() != "F" && (!ds.Tables["obroty"].Columns.Contains("korekta") || r["korekta"].ObjToInt(0) != 1)) nrWiersza++;
                    // The wrest and ihotel queries select an empty seria together with a
                    // placeholder expiry year, so they never produce these entries.
                    if (r["seria"] != DBNull.Value)
                    {
                        DateTime terminwazn = r["termin_waznosci"].ObjToDateTime();
                        // Batch and expiry data are written only for expiry years after 2023, and
                        // never for "F" documents. NrWiersza is the line's NrWierszaFa:
                        // depreciation rows have no line, before-correction rows share the next.
                        if (terminwazn.Year > 2023 && dokumentFaktura.ToUpper() != "F")
                        {
                            TKluczWartosc tKluczWartosc = new()
                            {
                                Klucz = "NumerSeriiDataPrzydatnosciIlosc",
                                Wartosc = $"(10){r["seria"].ObjToStringTrim()}(17){r["termin_waznosci"].ObjToStringTrim()}(37){r["rozch"]}",
                                NrWiersza = adnotx
                            };
                            dodatkowyopis.Add(tKluczWartosc);
                        }
                    }
                }


                // dopis2 and dopis3 hold "key|value;key|value" pairs. Only text with at least one
                // ';' is split, and values are cut to 254 characters.
                string[] dopis2 = dokument_dopisy["dopis2"].ObjToStringTrim().PadRight(1).Split(';');//podzniel dopis2 na klucz wartość
                if (dopis2.Length > 1)
                {
                    foreach (string d2 in dopis2)
                    {
                        // For example, "Uwagi|tekst;Kod|5" gives two entries. A part without '|'
                        // is skipped.
                        string[] d2p = d2.PadRight(1).Split('|');
                        if (d2p.Length > 1)
                        {
                            TKluczWartosc tKluczWartosc = new()
                            {
                                Klucz = d2p[0],
                                Wartosc = d2p[1].ObjToStringTrim().PadRight(255).Substring(0, 254).Trim() ?? ""
                            };
                            dodatkowyopis.Add(tKluczWartosc);
                        }
                    }

                }

                string[] dopis3 = dokument_dopisy["dopis3"].ObjToStringTrim().PadRight(1).Split(';');//podzniel dopis3 na klucz wartość
                if (dopis3.Length > 1)
                {
                    foreach (string d2 in dopis3)
                    {
                        string[] d2p = d2.PadRight(1).Split('|');
                        if (d2p.Length > 1)
                        {
                            TKluczWartosc tKluczWartosc = new()
                            {
                                Klucz = d2p[0],
                                Wartosc = d2p[1].ObjToStringTrim().PadRight(255).Substring(0, 254).Trim() ?? ""
                            };
                            dodatkowyopis.Add(tKluczWartosc);
                        }
                    }

                }

                if (dodatkowyopis.Count > 0)
                {
                    // Assigned here so the notes gathered so far are kept even when no later entry
                    // follows.
                    faktura.Fa.DodatkowyOpis = dodatkowyopis.ToArray();
                }

                // The factoring clause is split into two entries of up to 255 characters each;
                // text past 510 characters is dropped.
                if (banki["kod"].ObjToInt(0) != 0 && rodzajFaktury != "2")//wygenerowanie klauzuli faktora do dodatkowychopisów
                {
                    TKluczWartosc tKluczWartosc = new()
                    {
                        Klucz = "Faktoring klauzula",
                        Wartosc = banki["klauzula"].ObjToStringTrim().PadRight(256).Substring(0, 255).Trim() ?? ""
                    };
                    dodatkowyopis.Add(tKluczWartosc);

                    if (banki["klauzula"].ObjToStringTrim().Length > 255)
                    {
                        tKluczWartosc = new()
                        {
                            Klucz = "Faktoring klauzula cd.",
                            Wartosc = banki["klauzula"].ObjToStringTrim().PadRight(600).Substring(255, 255).Trim() ?? ""
                        };
                        dodatkowyopis.Add(tKluczWartosc);
                    }
                }

                // The Terminal note needs an opis column, a non-empty opis and warehouse "2".
                if (zamowie.Table.Columns.Contains("opis") && zamowie["opis"].ObjToStringTrim().Length > 0 && dokument["magazyn"].ObjToString() == "2")
                {
                    TKluczWartosc tKluczWartosc = new()
                    {
                        Klucz = "Terminal",
                        Wartosc = zamowie["opis"].ObjToStringTrim() ?? ""
                    };
                    dodatkowyopis.Add(tKluczWartosc);

                }
                // This checks for the "opis" column but reads "opis2", which throws if only opis
                // exists.
                if (zamowie.Table.Columns.Contains("opis") && zamowie["opis2"].ObjToStringTrim().Length > 0 && dokument["magazyn"].ObjToString() == "2" && dokument["filia"].ObjToString() == "3")
                {
                    TKluczWartosc tKluczWartosc = new()
                    {
                        Klucz = "Okres rozliczeniowy",
                        Wartosc = zamowie["opis2"].ObjToStringTrim() ?? ""
                    };
                    dodatkowyopis.Add(tKluczWartosc);

                }

                if (rodzajFaktury == "2")
                {
                    TKluczWartosc tKluczWartosc = new()
                    {
                        Klucz = "Forma rozliczenia",
                        Wartosc = "Potrącenie z fakturą " + dokumentK?["dokument"].ObjToStringTrim()
                    };
                    dodatkowyopis.Add(tKluczWartosc);
                }


                // Assigned again because entries were added after the first assignment.
                if (dodatkowyopis.Count > 0)
                {
                    faktura.Fa.DodatkowyOpis = dodatkowyopis.ToArray();
                }

                // Payment data is written only for non-corrections with a non-zero amount due. A
                // factor's account replaces the seller's own account.
                if (rodzajFaktury != "2" && dokument["dozaplaty"].ObjToDecimal() != 0)
                {
                    faktura.Fa.Platnosc = new FakturaFAPlatnosc();
                    if (!czyzaplata)
                    {
                        // With a factor, only the factor's account and bank description from the
                        // banki row are written.
                        if (banki["kod"].ObjToInt(0) != 0)
                        {
                            faktura.Fa.Platnosc = new FakturaFAPlatnosc();
                            TRachunekBankowy rbfaktora = new() { NrRB = banki["konto"].ObjToStringTrim(), NazwaBanku = banki["opis"].ObjToStringTrim() };
                            List<TRachunekBankowy> rbfakt = new() { rbfaktora };
                            faktura.Fa.Platnosc.RachunekBankowyFaktora = rbfakt.ToArray();
                        }
                        // The seller's own account is written only without a factor. The bank name
                        // is added when a wrest or ihotel loader supplied one.
                        if (konto.Length > 0 && banki["kod"].ObjToInt(0) == 0 && rodzajFaktury != "2")
                        {
                            TRachunekBankowy bank = new() { NrRB = konto.Trim() };
                            if (nazwaBanku.Length > 0) { bank.NazwaBanku = nazwaBanku.Trim(); }
                            List<TRachunekBankowy> bankl = new() { bank };
                            faktura.Fa.Platnosc.RachunekBankowy = bankl.ToArray();
                        }
                        if (rodzajFaktury != "2")
                        {
                            // The due date is read from datz. The F, wrest and ihotel loaders
                            // alias this column from termin.
                            FakturaFAPlatnoscTerminPlatnosci termin = new FakturaFAPlatnoscTerminPlatnosci
                            { Termin = ds.Tables["dokument"].Rows[0]["datz"].ObjToDateTime(), TerminSpecified = true };
                            List<FakturaFAPlatnoscTerminPlatnosci> lista = new List<FakturaFAPlatnoscTerminPlatnosci>() { termin }; ;
                            faktura.Fa.Platnosc.TerminPlatnosci = lista.ToArray();
                        }
                    }
                    else
                    {
                        if (rodzajFaktury != "2")
                        {
                            // A paid invoice carries only the paid marker and the date of the
                            // newest payment row.
                            faktura.Fa.Platnosc = new()
                            {
                                ItemsElementName = [ItemsChoiceType8.Zaplacono, ItemsChoiceType8.DataZaplaty],
                                Items = [(sbyte)1, datazaplaty.Date]
                            };
                        }
                    }
                    if (kontrahenciPla["ksefformapl"].ObjToInt(0) == 1)//faktura płatna gotówką
                    {
                        // Only payers with ksefformapl 1 get a payment form. An fplat starting
                        // with "G" means cash, and anything else means bank transfer.
                        if (kontrahenciPla["fplat"].ObjToStringTrim().PadRight(6).Substring(0, 1) != "G")
                        {
                            faktura.Fa.Platnosc.Items1 = new object[] { TFormaPlatnosci.Item6 };//płatność przelewem
                        }
                        else
                        {
                            faktura.Fa.Platnosc.Items1 = new object[] { TFormaPlatnosci.Item1 };//płatność gotówką
                        }
                    }
                }

                List<FakturaFAFaWiersz> wiersz = new();
                int numerWiersza = 1;
                for (int i = 0; i < ds.Tables["obroty"].Rows.Count; i++)
                {
                    var r = ds.Tables["obroty"].Rows[i];

                    // Negative quantities are allowed only on corrections and settlement invoices.
                    if (rodzajFaktury != "2" && rodzajFaktury != "4" && r["rozch"].ObjToDecimal() < 0)
                    {
                        resp.Error = 1;
                        resp.ErrorCode = 992;
                        resp.Errors.Add($"Error: W dokumencie {id} jest ujemna ilość {r["rozch"].ObjToDecimal()} dla pozycji {r["nazw_mat"].ObjToStringTrim()}, a dokument nie jest korektą");
                        return resp;
                    }

                    if (r["vat"].ToString() != "F")//pomijamy wiersze z amortyzacją z faktury - idą do rozliczenia
                    {
                        // Corrections of "F" invoices carry only a numbered line with the product
                        // name, without quantities or values.
                        if (dokumentFaktura.ToUpper() == "F" && rodzajFaktury == "2")
                        {
                            wiersz.Add(new FakturaFAFaWiersz
                            {
                                NrWierszaFa = (numerWiersza++).ToString(),
                                P_7 = r["nazw_mat"].ObjToStringTrim()
                            });
                        }
                        else
                        {
                            string pasek = r["pasek"].ObjToStringTrim();
                            // Barcodes starting with "100000" are not sent as a GTIN.
                            if (pasek.Length > 5 && pasek.Substring(0, 6) == "100000")
                            {
                                pasek = "";
                            }

                            // Tables without a korekta column treat every row as an ordinary line.
                            int korekta = ds.Tables["obroty"].Columns.Contains("korekta") ? r["korekta"].ObjToInt(0) : 0;
                            if (pmarzy)
                            {
                                // Margin-style lines carry gross prices (P_9B, P_11A). For
                                // remscan, gross is net plus warvat. Prices are rounded to 2
                                // decimals, for example 100.00 / 3 gives 33.33.
                                decimal cenanetto = r["rozch"].ObjToDecimal() == 0 ? 0 : Math.Round(r["rozwart"].ObjToDecimal() / r["rozch"].ObjToDecimal(), 2);
                                // wartnetto and cenanetto are rounded to 2 decimal places before
                                // use.
                                decimal wartnetto = Math.Round(r["rozwart"].ObjToDecimal(), 2);
                                if (program == "remscan")
                                {
                                    cenanetto = r["rozch"].ObjToDecimal() == 0 ? 0 : Math.Round((r["rozwart"].ObjToDecimal() + r["warvat"].ObjToDecimal()) / r["rozch"].ObjToDecimal(), 2);
                                    wartnetto = Math.Round(r["rozwart"].ObjToDecimal() + r["warvat"].ObjToDecimal(), 2);
                                }
                                // korekta 1 rows are the before-correction state: values are
                                // negated and numerWiersza is not advanced, so the next row gets the same
                                // line number.
                                if (korekta == 1)//bez wartości narasatająco
                                {
                                    wiersz.Add(new()
                                    {
                                        NrWierszaFa = numerWiersza.ToString(),
                                        GTIN = pasek,
                                        P_7 = r["nazw_mat"].ObjToStringTrim(),
                                        Indeks = r["ind_typ"].ToString(),
                                        P_8A = r["jm"].ToString().Length == 0 ? "szt" : r["jm"].ObjToStringTrim(),
                                        P_8B = (r["rozch"].ObjToDecimal() * -1),
                                        P_8BSpecified = true,
                                        P_9B = cenanetto,
                                        P_9BSpecified = true,
                                        P_11A = (wartnetto * -1),
                                        P_11ASpecified = true,
                                        P_12 = LiczVat(r["vat"].ToString()),
                                        P_12Specified = true,
                                        StanPrzed = 1,
                                        StanPrzedSpecified = true
                                    });
                                }
                                else
                                {
                                    wiersz.Add(new()
                                    {
                                        NrWierszaFa = (numerWiersza++).ToString(),
                                        GTIN = pasek,
                                        P_7 = r["nazw_mat"].ObjToStringTrim(),
                                        Indeks = r["ind_typ"].ToString(),
                                        P_8A = r["jm"].ToString().Length == 0 ? "szt" : r["jm"].ObjToStringTrim(),
                                        P_8B = r["rozch"].ObjToDecimal(),
                                        P_8BSpecified = true,
                                        P_9B = cenanetto,
                                        P_9BSpecified = true,
                                        P_11A = wartnetto,
                                        P_11ASpecified = true,
                                        P_12 = LiczVat(r["vat"].ToString()),
                                        P_12Specified = true
                                    });
                                }
                            }
                            else
                            {

                                // Here the unit price stays positive while quantity, net value and
                                // VAT are negated. For example, rozch 2, rozwart 10 and warvat
                                // 2.30 give P_8B -2, P_9A 5.00, P_11 -10.00 and P_11Vat -2.30.
                                if (korekta == 1)//bez wartości narasatająco
                                {
                                    wiersz.Add(new()
                                    {
                                        NrWierszaFa = numerWiersza.ToString(),
                                        GTIN = pasek,
                                        P_7 = r["nazw_mat"].ObjToStringTrim(),
                                        Indeks = r["ind_typ"].ToString(),
                                        P_8A = r["jm"].ToString().Length == 0 ? "szt" : r["jm"].ObjToStringTrim(),
                                        P_8B = (r["rozch"].ObjToDecimal() * -1),
                                        P_8BSpecified = true,
                                        P_9A = r["rozch"].ObjToDecimal() == 0 ? 0 : Math.Round(r["rozwart"].ObjToDecimal() / r["rozch"].ObjToDecimal(), 2),
                                        P_9ASpecified = true,
                                        P_11 = Math.Round(r["rozwart"].ObjToDecimal() * -1, 2),
                                        P_11Specified = true,
                                        P_11Vat = Math.Round(r["warvat"].ObjToDecimal() * -1, 2),
                                        P_11VatSpecified = true,
                                        P_12 = LiczVat(r["vat"].ToString()),
                                        P_12Specified = true,
                                        StanPrzed = 1,
                                        StanPrzedSpecified = true
                                    });
                                }
                                else
                                {
                                    wiersz.Add(new()
                                    {

                                        NrWierszaFa = (numerWiersza++).ToString(),
                                        GTIN = pasek,
                                        P_7 = r["nazw_mat"].ObjToStringTrim(),
                                        Indeks = r["ind_typ"].ToString(),
                                        P_8A = r["jm"].ToString().Length == 0 ? "szt" : r["jm"].ObjToStringTrim(),
                                        P_8B = r["rozch"].ObjToDecimal(),
                                        P_8BSpecified = true,
                                        P_9A = r["rozch"].ObjToDecimal() == 0 ? 0 : Math.Round(r["rozwart"].ObjToDecimal() / r["rozch"].ObjToDecimal(), 2),
                                        P_9ASpecified = true,
                                        P_11 = Math.Round(r["rozwart"].ObjToDecimal(), 2),
                                        P_11Specified = true,
                                        P_11Vat = Math.Round(r["warvat"].ObjToDecimal(), 2),
                                        P_11VatSpecified = true,
                                        P_12 = LiczVat(r["vat"].ToString()),
                                        P_12Specified = true,
                                    });

                                }
                            }
                            // wiersz[^1] is the line just added. GTU codes are written only for
                            // remscan with Ksef.d["GTU"] set to "Tak" and a non-zero gtu.
                            if (program == "remscan" && Ksef.d["GTU"] == "Tak")
                            {
                                if (r["gtu"].ObjToInt() != 0)
                                {
                                    wiersz[^1].GTUSpecified = true;
                                    switch (r["gtu"].ObjToInt())
                                    {
                                        case 1:
                                            wiersz[^1].GTU = TGTU.GTU_01;
                                            break;
                                        case 2:
                                            wiersz[^1].GTU = TGTU.GTU_02;
                                            break;
                                        case 3:
                                            wiersz[^1].GTU = TGTU.GTU_03;
                                            break;
                                        case 4:
                                            wiersz[^1].GTU = TGTU.GTU_04;
                                            break;
                                        case 5:
                                            wiersz[^1].GTU = TGTU.GTU_05;
                                            break;
                                        case 6:
                                            wiersz[^1].GTU = TGTU.GTU_06;
                                            break;
                                        case 7:
                                            wiersz[^1].GTU = TGTU.GTU_07;
                                            break;
                                        case 8:
                                            wiersz[^1].GTU = TGTU.GTU_08;
                                            break;
                                        case 9:
                                            wiersz[^1].GTU = TGTU.GTU_09;
                                            break;
                                        case 10:
                                            wiersz[^1].GTU = TGTU.GTU_10;
                                            break;
                                        case 11:
                                            wiersz[^1].GTU = TGTU.GTU_11;
                                            break;
                                        case 12:
                                            wiersz[^1].GTU = TGTU.GTU_12;
                                            break;
                                        case 13:
                                            wiersz[^1].GTU = TGTU.GTU_13;
                                            break;
                                    }

                                }
                            }
                        }


                    }//poza amortyzacja

                }
                // The array also holds the before-correction lines, each with StanPrzed set.
                faktura.Fa.FaWiersz = wiersz.ToArray();



                string test = ToXML(faktura);
                // ToXML marks failures with a leading "!", so a real XML text never trips this
                // test.
                if (test.Length > 0 && test.Substring(0, 1) == "!")
                {
                    resp.ErrorCode = 998;
                    resp.Error = 1;
                    resp.Errors.Add("Error:" + test + ", Serializacja To XML");
                    return resp;
                }
                else
                {//przechwytyjemy pusty rok w failowe = do poprawy przez MF, wychodzi na 1.01.0001
                    // Removes empty default elements the serializer always writes; this only
                    // matches the "\r\n" line ending.
                    test = test.Replace("<P_22A>0001-01-01</P_22A>\r\n", "").Replace("<P_PMarzy_2>0</P_PMarzy_2>\r\n", "");

                    // Validation runs on the text after the two empty elements are removed.
                    var errs = testxml(test);
                    if (errs.Count > 0)
                    {
                        resp.ErrorCode = 999;
                        // Schema errors still return the XML, with Error set to the error count.
                        resp.Error = errs.Count;
                        resp.Errors.Add($"Error: błędów:{errs.Count}\r\n{string.Join("\r\n ", errs)}");
                        // Schema errors are also sent to the log before the XML is returned.
                        await Polaczenie.Syslog($"Error: błędów:{errs.Count}\r\n{string.Join("\r\n ", errs)}", false);

                    }
                    resp.Faktura = test;
                }

            }
            catch (Exception e)
            {
                resp.ErrorCode = 998;
                resp.Error = 1;
                // The message includes the stack trace, so the caller gets the exception's
                // location.
                resp.Errors.Add("Error:" + e.Message + ", " + e.StackTrace);
            }
            return resp;
        }


        /// <summary>
        /// Chooses how wrest lines are merged: "N" keeps them, "G" merges them as restaurant
        /// service lines per VAT rate, and "C" merges them as catering lines.
        /// </summary>
        string KsefGrupowanie(DataSet ds, string rodzajFaktury)
        {
            // The grouping code comes from the document. For a correction it is taken from the
            // original, so both use the same grouping.
            string group = ksefGrupKod(ds.Tables["dokument"]?.Rows.Count > 0 ? ds.Tables["dokument"].Rows[0] : null);


            // The original is looked up only when dokument has a ksefgrup column. For example, an
            // original with " c " yields "C".
            if (rodzajFaktury == "2" && ds.Tables.Contains("dokumentK") && ds.Tables["dokumentK"].Rows.Count > 0 && ds.Tables["dokument"].Columns.Contains("ksefgrup"))
            {
                string docId = ds.Tables["dokumentK"].Rows[0]["id"].ToString();
                // The original's grouping is read from the database by the first dokumentK id.
                b.FillLocal(ds, "dokumentKGrup", "select ksefgrup from dokument where id=" + docId);
                if (ds.Tables["dokumentKGrup"].Rows.Count > 0)
                {
                    group = ksefGrupKod(ds.Tables["dokumentKGrup"].Rows[0]);
                }
            }


            if (group == "N" ||
                group == "G" ||
                group == "C")
            {
                return group;
            }

            // Codes other than N, G or C fall back to the groupRest setting.
            return Ksef.d["groupRest"] == "Tak"
                ? "G"
                : "N";
        }

        /// <summary>
        /// Loads a wrest document. It computes VAT totals from gross amounts, can merge lines by
        /// VAT rate, and can turn the document into a settlement invoice. Customers come from
        /// slowodb, and the bank is always a placeholder. Return values follow PobierzFaktury: "OK"
        /// or a Polish error message.
        /// </summary>
        private string PobierzFakturyWrest(int id)
        {


            // The aliases give the columns the names the builder reads: datasp as datazrodla, sdow
            // as dokument, filia_nazwa as miasto, termin as datz and an empty status.
            string z = $"select *,datasp as datazrodla,sdow as dokument, {Ksef.d["filia_nazwa"].ToSql()} as miasto ,'' as dopis1,datasp as datazrodla,termin as datz,'' as status  from dokument where id={id}";
            b.FillLocal(ds, "dokument", z);
            if (ds.Tables["dokument"].Rows.Count == 0)
            {
                return $"Brak dokumentu o id{id}";
            }
            // The rate row must exist, and its tresc must have at least 27 characters for the
            // substrings below.
            z = "select * from startmag where pomeg=111111";
            b.FillLocal(ds, "startmag111111", z);

            // tresc holds six 2-digit VAT rates at offsets 0, 5, 10, 15, 20 and 25. They also go
            // into Ksef.d["A"] to ["F"], which LiczVat reads.
            string s = ds.Tables["startmag111111"].Rows[0]["tresc"].ToString();
            // For example, "23" gives 23 and "08" gives 8.
            decimal A = StringExtensions.ToDecimal(s.Substring(0, 2));
            decimal B = StringExtensions.ToDecimal(s.Substring(5, 2));
            decimal C = StringExtensions.ToDecimal(s.Substring(10, 2));
            decimal D = StringExtensions.ToDecimal(s.Substring(15, 2));
            decimal E = StringExtensions.ToDecimal(s.Substring(20, 2));
            decimal F = StringExtensions.ToDecimal(s.Substring(25, 2));

            // LiczVat then finds a line's rate through its vat letter. For example, vat "A" reads
            // the A rate written here.
            Ksef.d["A"] = A.ToString();
            Ksef.d["B"] = B.ToString();
            Ksef.d["C"] = C.ToString();
            Ksef.d["D"] = D.ToString();
            Ksef.d["E"] = E.ToString();
            Ksef.d["F"] = F.ToString();


            // Net = round(gross / (1 + rate/100), 2), and VAT = gross − net; for example 123.00 at
            // 23 gives 100.00 and 23.00.
            z = $"select id as idd," +
            $"Round((bra/(1+{(A / 100).ToSql()})),2) as wara,"+
            $"Round((brb/(1+{(B / 100).ToSql()})),2) as warb,"+
            $"Round((brc/(1+{(C / 100).ToSql()})),2)  as warc,"+
            $"Round((brd/(1+{(D / 100).ToSql()})),2) as ward,"+
            $"Round((bre/(1+{(E / 100).ToSql()})),2) as ware,"+
            $"Round((brf/(1+{(F / 100).ToSql()})),2) as warf,"+
            $"brz as warz,"+
            $"br0 as war0,"+
            $"bra-Round((bra/(1+{(A / 100).ToSql()})),2) as vara,"+
            $"brb-Round((brb/(1+{(B / 100).ToSql()})),2) as varb,"+
            $"brc-Round((brc/(1+{(C / 100).ToSql()})),2) as varc,"+
            $"brd-Round((brd/(1+{(D / 100).ToSql()})),2) as vard,"+
            $"bre-Round((bre/(1+{(E / 100).ToSql()})),2) as vare,"+
            $"brf-Round((brf/(1+{(F / 100).ToSql()})),2) as varf"+
            $" from dokument where id={id}";
            b.FillLocal(ds, "dokvat", z);


            // Restaurant documents take their definition from dokseth by typ. Its ksef column
            // gives the invoice kind directly.
            z = "select * from dokseth where id=" + ds.Tables["dokument"].Rows[0]["typ"].ToString();
            b.FillLocal(ds, "dokset", z);
            if (ds.Tables["dokset"].Rows.Count == 0)
            {
                return $"Brak definicji dokumentu o id{id}";
            }
            rodzajFaktury = ds.Tables["dokset"].Rows[0]["ksef"].ToString();
            if (rodzajFaktury == "0")
            {
                return $"Dokument o id{id} nie jest zadeklarowany do wysyłki KSEF";
            }

            z = $"select * from raport where dokument_id={id} order by id desc";
            b.FillLocal(ds, "raport", z);
            if (rodzajFaktury == "2")
            {
                // The original is found by its number, sdow equal to nrorig. The '<' status makes
                // the builder list it as a corrected invoice.
                z = $"select d.id,d.sdow as dokument,coalesce(f.id,-1) idksef ,ksefenumber,d.data,f.data dataf,dataorig as datazrodla,'<' as status "
                     + $" from dokument d left join ksef f on d.id=f.idd "
                     + $" where d.sdow=" + ds.Tables["dokument"].Rows[0]["nrorig"].ToString().ToSql();
                b.FillLocal(ds, "dokumentK", z);
                if (ds.Tables["dokumentK"].Rows.Count == 0)
                {
                    return $"Brak dokumentu pierwotnego do id{id}";
                }
            }
            // zamowie holds only the document id, so the order-based notes in the builder are
            // skipped.
            z = "select id from dokument where id=" + ds.Tables["dokument"].Rows[0]["id"].ToString();
            b.FillLocal(ds, "zamowie", z);

            z = $"select * from dokument where  id=-999";
            b.FillLocal(ds, "dokumentds", z);
            b.FillLocal(ds, "zamowieds", z);

            string dop1 = ds.Tables["dokument"].Rows[0]["dopisy1"].ObjToStringTrim();

            // The note is prefixed with "Hot|", so the builder turns it into an "Opis" entry.
            z = $"select {("Hot|" + dop1).ToSql()} as dopis1,'' as dopis2,'' as dopis3";
            b.FillLocal(ds, "dokument_dopisy", z);


            // Line value is price times quantity, and quantity is ilosc. The empty seria and
            // placeholder expiry keep batch entries off.
            z = $"select o.*,o.cena*ilosc as rozwart,ilosc as rozch ,usluga as nazw_mat,jm,vat," +
                $" '' as seria, '' as wytworca ,'' as warunki, '' as kraj, '' as dawka, '2000-01-01' as termin_waznosci, s.pasek"
                + $" from obroty o left join slpotraw s on o.ind_typ=s.ind_typ  where idd={id}";
            b.FillLocal(ds, "obroty", z);


            string ksefGrupowanie = KsefGrupowanie(ds, rodzajFaktury);
            if (ksefGrupowanie == "G" ||
                ksefGrupowanie == "C")
            {
                DataTable srcTable = ds.Tables["obroty"];

                // Przygotuj wynikowy DataTable
                DataTable resultTable = srcTable.Clone(); // kopiuje strukturę

                // Key and text columns are left out of summing.
                var hashList = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "vat", "nazw_mat", "ind_typ", "id", "idd" };

                // Kopiuj wiersze zaliczek bez zmian
                var rowsToCopy =
                    srcTable.AsEnumerable()
                    .Where(row => IsExceptedRow(row));

                // Advance-payment lines are copied unchanged, ahead of the merged lines.
                foreach (var row in rowsToCopy)
                {
                    resultTable.ImportRow(row);
                }

                // Grupuj pozostałe wiersze wg stawki VAT
                var groupedRows =
                    srcTable.AsEnumerable()
                    .Where(row => !IsExceptedRow(row))
                    .GroupBy(row => new
                    {
                        Vat = row["vat"]?.ToString().Trim(),

                    });

                foreach (var group in groupedRows)
                {
                    // Every merged row starts as a copy of the group's first row, and its name,
                    // index and numeric columns are then replaced.
                    DataRow newRow = resultTable.NewRow();

                    var first = group.First();

                    // Kopiuj wszystkie kolumny z pierwszego wiersza grupy
                    foreach (DataColumn col in srcTable.Columns)
                    {
                        newRow[col.ColumnName] = first[col.ColumnName];
                    }

                    string vatValue = group.Key.Vat;

                    newRow["vat"] = vatValue;
                    // Each group becomes one line per VAT rate, with quantity 1 and price equal to
                    // the summed value. Advance-payment lines stay separate.
                    newRow["nazw_mat"] =  ksefGrupowanie == "C"
                        ? "usługa cateringowa " + vatValue
                        : "usługa gastronomiczna " + vatValue;
                    // For example, vat "A" gives ind_typ "UGASA", or "UCATA" for catering.
                    newRow["ind_typ"] = (ksefGrupowanie == "C" ? "UCAT" : "UGAS") + vatValue;

                    // Suma pozostałych kolumn liczbowych
                    foreach (DataColumn col in srcTable.Columns)
                    {
                        // Only numeric columns are summed. For example, rozwart 10 and 15 give 25,
                        // and afterwards rozch becomes 1 and cena 25. Text columns keep the first
                        // row's value.
                        if (!hashList.Contains(col.ColumnName) && !col.AutoIncrement)
                        {
                            Type colType = col.DataType;

                            if (colType == typeof(decimal) || colType == typeof(double) || colType == typeof(float) ||
                                colType == typeof(int) || colType == typeof(long) || colType == typeof(short))
                            {
                                decimal sum = 0;

                                foreach (DataRow row in group)
                                {
                                    if (row[col] != DBNull.Value)
                                    {
                                        // Values go through their string form and
                                        // decimal.TryParse. Values that do not parse add nothing
                                        // to the sum.
                                        if (!string.IsNullOrWhiteSpace(row[col]?.ToString()) && decimal.TryParse(row[col].ToString(), out decimal dec))
                                            sum += dec;
                                    }
                                }

                                // Upewnij się, że typ jest zgodny
                                try
                                {
                                    // When the sum cannot be converted to the column type, the
                                    // first row's value is kept instead.
                                    newRow[col.ColumnName] = Convert.ChangeType(sum, colType);
                                }
                                catch
                                {
                                    newRow[col.ColumnName] = first[col]; // fallback
                                }
                            }
                        }
                    }
                    if (!IsExceptedRow(newRow))
                    {
                        newRow["rozch"] = 1;
                        newRow["cena"] = newRow["rozwart"];
                    }

                    resultTable.Rows.Add(newRow);
                }
                // Rows are copied back into the same table so later code keeps reading
                // ds.Tables["obroty"].
                srcTable.Clear();
                foreach (DataRow row in resultTable.Rows)
                {
                    srcTable.ImportRow(row);
                }


            }





            // The test uses ilosc, so after merging it sees the summed quantity of each group.
            foreach (DataRow r in ds.Tables["obroty"].Rows)
            {
                // A negative advance line on a document that is not a correction turns it into a
                // settlement invoice.
                if (r["ind_typ"].ObjToStringTrim().PadRight(6).Substring(0, 5).ToUpper() == "ZALIC" && r["ilosc"].ObjToDecimal() < 0 && rodzajFaktury != "2")
                {
                    rodzajFaktury = "4";
                }
            }


            if (rodzajFaktury == "4")//faktura rozliczeniowa - referencja do faktury zaliczkowej
            {
                // The advance invoice is the document whose id_zal points to this one.
                z = $"select d.id,d.sdow as dokument,coalesce(f.id,-1) idksef ,ksefenumber,d.data,f.data dataf ,d.data as datazrodla"
                    + $" from dokument d left join ksef f on d.id=f.idd "
                    + $" where d.id_zal={id}";
                b.FillLocal(ds, "dokumentZ", z);
                // A second fill with the same query returns the same rows.
                if (ds.Tables["dokumentZ"].Rows.Count == 0)
                {
                    b.FillLocal(ds, "dokumentZ", z);
                }

                if (ds.Tables["dokumentZ"].Rows.Count == 0)
                {
                    return $"Brak dokumentu pierwotnego do id{id}";
                }
                DataRow dokumentZ = ds.Tables["dokumentZ"].Rows[0];
                // Without a ksef row, the local number is sent with the NrKSeFZN marker. Otherwise
                // its KSeF number is sent.
                if (dokumentZ["idksef"].ObjToInt(0) == -1)
                {
                    NrFakturyZaliczkowej = dokumentZ["dokument"].ObjToStringTrim();
                    NrKsefZN = "1";
                }
                else
                {
                    NrFakturyZaliczkowej = dokumentZ["ksefenumber"].ObjToStringTrim();
                }

            }
            kod = ds.Tables["dokument"].Rows[0]["kod"].ObjToInt(0);
            // The blank columns give slowodb rows the column names the builder reads, and kodp
            // stands in for kodpl.
            z = $"select *,'' as kto2,'' as gln,kodp as kodpl ,'' as kodsieci1,'' as ksefEmail,0 as ksefbank,0 as ksefformapl,'' as ksefnrklienta,'' as ksefEmail from slowodb where kod={kod}";
  
                b.FillLocal(ds, "kontrahenci", z);
            // The faktor row is read only when banki["kod"] is not 0, which the placeholder below
            // never is.
            b.FillLocal(ds, "faktor", z);

            // The payer query is the customer query unless a separate payer kod exists. The faktor
            // table also uses the customer query.
            int kodplkod = ds.Tables["kontrahenci"].Rows[0]["kodpl"].ObjToInt(0);
            if (kodplkod != 0)
            {
                z = $"select *,'' as kto2,kod as kodpl ,'' as kodsieci1,'' as ksefEmail,0 as ksefbank,0 as ksefformapl,'' as ksefnrklienta,'' as ksefEmail  from slowodb where kod={kodplkod}";
            }


            b.FillLocal(ds, "kontrahenciPla", z);
            if (ds.Tables["kontrahenci"].Rows[0]["nip"].ObjToStringTrim().Length == 0)
            {
                // Setting typIdWew to 0 makes the customer appear as a third party with the BrakID
                // marker.
                ds.Tables["kontrahenci"].Rows[0]["typIdWew"] = 0;
            }
            // The placeholder bank has kod 0, so no factor and no factoring clause are written.
            b.FillLocal(ds, "banki", "select 0.0 as id,'' as konto,'' as klauzula, 0 as kod");
            if (Ksef.d["konto"].Length > 0)
            {
                // The account from Ksef.d["konto"] becomes the seller's bank account on the
                // invoice.
                ds.Tables["banki"].Rows[0]["konto"] = Ksef.d["konto"];
                konto = Ksef.d["konto"];
                nazwaBanku = Ksef.d["nazwaBanku"];
            }

            // Payments are read again here, with the same fallback row when there are none.
            z = $"select * from raport where dokument_id={id} order by id desc";
            b.FillLocal(ds, "raport", z);
            if (ds.Tables["raport"].Rows.Count == 0)
            {
                z = $"select '2000-01-01' as data ";
                b.FillLocal(ds, "raport", z);
            }

            return "OK";
        }

        /// <summary>
        /// Loads an ihotel document, much like PobierzFakturyWrest. Differences: deposit is fixed
        /// at 0, the amount due is kwota, both note columns are used, merging depends on
        /// Ksef.d["groupHot"], and customers are selected by id.
        /// </summary>
        private string PobierzFakturyIhotel(int id)
        {


            // kaucja is forced to 0 and dozaplaty comes from kwota, so hotel invoices never list a
            // deposit charge.
            string z = $"select *,datasp as datazrodla,sdow as dokument, {Ksef.d["filia_nazwa"].ToSql()} as miasto,0 as kaucja,kwota as dozaplaty,'' as dopis1, data as datazrodla,termin as datz from dokument where id={id}";
            b.FillLocal(ds, "dokument", z);
            if (ds.Tables["dokument"].Rows.Count == 0)
            {
                return $"Brak dokumentu o id{id}";
            }
            z = "select * from startmag where pomeg=111111";
            b.FillLocal(ds, "startmag111111", z);

            string s = ds.Tables["startmag111111"].Rows[0]["tresc"].ToString();
            decimal A = StringExtensions.ToDecimal(s.Substring(0, 2));
            decimal B = StringExtensions.ToDecimal(s.Substring(5, 2));
            decimal C = StringExtensions.ToDecimal(s.Substring(10, 2));
            decimal D = StringExtensions.ToDecimal(s.Substring(15, 2));
            decimal E = StringExtensions.ToDecimal(s.Substring(20, 2));
            decimal F = StringExtensions.ToDecimal(s.Substring(25, 2));

            Ksef.d["A"] = A.ToString();
            Ksef.d["B"] = B.ToString();
            Ksef.d["C"] = C.ToString();
            Ksef.d["D"] = D.ToString();
            Ksef.d["E"] = E.ToString();
            Ksef.d["F"] = F.ToString();


            z = $"select id as idd," +
            $"Round((bra/(1+{(A / 100).ToSql()})),2) as wara," +
            $"Round((brb/(1+{(B / 100).ToSql()})),2) as warb," +
            $"Round((brc/(1+{(C / 100).ToSql()})),2)  as warc," +
            $"Round((brd/(1+{(D / 100).ToSql()})),2) as ward," +
            $"Round((bre/(1+{(E / 100).ToSql()})),2) as ware," +
            $"Round((brf/(1+{(F / 100).ToSql()})),2) as warf," +
            $"brz as warz," +
            $"br0 as war0," +
            $"bra-Round((bra/(1+{(A / 100).ToSql()})),2) as vara," +
            $"brb-Round((brb/(1+{(B / 100).ToSql()})),2) as varb," +
            $"brc-Round((brc/(1+{(C / 100).ToSql()})),2) as varc," +
            $"brd-Round((brd/(1+{(D / 100).ToSql()})),2) as vard," +
            $"bre-Round((bre/(1+{(E / 100).ToSql()})),2) as vare," +
            $"brf-Round((brf/(1+{(F / 100).ToSql()})),2) as varf" +
            $" from dokument where id={id}";
            b.FillLocal(ds, "dokvat", z);


            // As for wrest, the definition comes from dokseth by typ, and its ksef column gives
            // the kind.
            z = "select * from dokseth where id=" + ds.Tables["dokument"].Rows[0]["typ"].ToString();
            b.FillLocal(ds, "dokset", z);
            if (ds.Tables["dokset"].Rows.Count == 0)
            {
                return $"Brak definicji dokumentu o id{id}";
            }
            rodzajFaktury = ds.Tables["dokset"].Rows[0]["ksef"].ToString();
            if (rodzajFaktury == "0")
            {
                return $"Dokument o id{id} nie jest zadeklarowany do wysyłki KSEF";
            }


            if (rodzajFaktury == "2")
            {
                // Both the original (idk) and the document itself are read. Sorting by d.id={id}
                // puts the original first, because the false value sorts before the true one.
                z = $"select d.id,d.sdow as dokument,coalesce(f.id,-1) idksef ,ksefenumber,d.data,f.data dataf ,d.data as datazrodla, if(d.id={id},'','<') as status " +
                                                        $" from dokument d left join ksef f on d.id=f.idd " +
                                                        $" where d.id={ds.Tables["dokument"].Rows[0]["idk"].ToString()} or d.id={id} order by d.id={id}";
                b.FillLocal(ds, "dokumentK", z);
                // The query includes both the original and the document itself, so fewer than 2
                // rows means the original is missing. The original comes first with status '<';
                // the document itself has no status, so it is not listed as corrected.
                if (ds.Tables["dokumentK"].Rows.Count < 2)
                {
                    return $"Brak dokumentu pierwotnego do id{id}";
                }
            }

            z = "select id from dokument where id=" + ds.Tables["dokument"].Rows[0]["id"].ToString();
            b.FillLocal(ds, "zamowie", z);

            z = $"select * from dokument where  id=-999";
            b.FillLocal(ds, "dokumentds", z);
            b.FillLocal(ds, "zamowieds", z);

            string dop1 = ds.Tables["dokument"].Rows[0]["dopisy1"].ObjToStringTrim();
            string dop2 = ds.Tables["dokument"].Rows[0]["dopisy2"].ObjToStringTrim();


            // Both notes get the "Hot|" prefix and so become separate "Opis" entries.
            z = $"select {("Hot|" + dop1).ToSql()} as dopis1,{("Hot|" + dop2).ToSql()} as dopis2,'' as dopis3";
            b.FillLocal(ds, "dokument_dopisy", z);


            // gastro marks restaurant lines. The grouping below keeps them apart from hotel lines.
            z = $"select o.*,o.cena*ilosc as rozwart,ilosc as rozch ,usluga as nazw_mat,jm,vat,gastro," +
                $"  '' as seria, '' as wytworca ,'' as warunki, '' as kraj, '' as dawka, '2000-01-01' as termin_waznosci,s.pasek  from obroty o left join slusl s on o.ind_typ=s.ind_typ  where idd={id}";
            b.FillLocal(ds, "obroty", z);

            // Here the settlement check runs before merging, on the original quantities.
            foreach (DataRow r in ds.Tables["obroty"].Rows)
            {
                if (r["ind_typ"].ObjToStringTrim().PadRight(6).Substring(0, 5).ToUpper() == "ZALIC" && r["ilosc"].ObjToDecimal() < 0 && rodzajFaktury != "2")
                {
                    rodzajFaktury = "4";
                }
            }
            if (Ksef.d["groupHot"] == "Tak")
            {
                // Pobierz źródłowy DataTable
                DataTable srcTable = ds.Tables["obroty"];

                // Przygotuj wynikowy DataTable
                DataTable resultTable = srcTable.Clone(); // kopiuje strukturę

                // Hotel grouping also splits on gastro and korekta, so hotel, restaurant and
                // correction lines stay apart.
                var hashList = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "gastro", "vat", "nazw_mat", "ind_typ", "id", "idd", "korekta" };

                // Kopiuj wiersze zaliczek bez zmian
                var rowsToCopy =
                    srcTable.AsEnumerable()
                    .Where(row => IsExceptedRowHot(row));

                foreach (var row in rowsToCopy)
                {
                    resultTable.ImportRow(row);
                }

                // Grupuj pozostałe wiersze wg rodzaju usługi, stawki VAT i korekty
                var groupedRows =
                    srcTable.AsEnumerable()
                    .Where(row => !IsExceptedRowHot(row))
                    .GroupBy(row => new
                    {
                        Gastro = row["gastro"]?.ToString().Trim().Length == 0 ? "0" : row["gastro"]?.ToString().Trim(),
                        Vat = row["vat"]?.ToString().Trim(),
                        Korekta = row["korekta"].ToString()
                    });

                foreach (var group in groupedRows)
                {
                    DataRow newRow = resultTable.NewRow();

                    var first = group.First();

                    // Kopiuj wszystkie kolumny z pierwszego wiersza grupy
                    foreach (DataColumn col in srcTable.Columns)
                    {
                        newRow[col.ColumnName] = first[col.ColumnName];
                    }
                    string gastro = group.Key.Gastro;
                    string vatValue = group.Key.Vat;
                    string korekta = group.Key.Korekta; ;
                    newRow["gastro"] = gastro;
                    newRow["vat"] = vatValue;
                    // The group key values are written back so every merged row keeps its rate,
                    // service type and correction state.
                    newRow["korekta"] = korekta;
                    // gastro values other than 0 or 1 keep the first row's name and index.
                    if (gastro == "0" || gastro.Puste())
                    {
                        newRow["nazw_mat"] = "usługa hotelowa " + vatValue;
                        newRow["ind_typ"] = "UHOT" + vatValue;
                    }
                    else if (gastro == "1")
                    {
                        newRow["nazw_mat"] = "usługa gastronomiczna " + vatValue;
                        newRow["ind_typ"] = "UGAS" + vatValue;
                    }

                    // Suma pozostałych kolumn liczbowych
                    foreach (DataColumn col in srcTable.Columns)
                    {
                        if (!hashList.Contains(col.ColumnName) && !col.AutoIncrement)
                        {
                            Type colType = col.DataType;

                            if (colType == typeof(decimal) || colType == typeof(double) || colType == typeof(float) ||
                                colType == typeof(int) || colType == typeof(long) || colType == typeof(short))
                            {
                                decimal sum = 0;
                                foreach (DataRow row in group)
                                {
                                    if (row[col] != DBNull.Value)
                                    {
                                        if (!string.IsNullOrWhiteSpace(row[col]?.ToString()) && decimal.TryParse(row[col].ToString(), out decimal dec))
                                        {
                                            sum += dec;
                                        }
                                    }
                                }

                                // Upewnij się, że typ jest zgodny
                                try
                                {
                                    // If the sum cannot be converted to the column type, the first
                                    // row's value is kept instead.
                                    newRow[col.ColumnName] = Convert.ChangeType(sum, colType);
                                }
                                catch
                                {
                                    newRow[col.ColumnName] = first[col]; // fallback
                                }
                            }
                        }
                    }
                    if (!IsExceptedRowHot(newRow))
                    {
                        newRow["rozch"] = 1;
                        newRow["cena"] = newRow["rozwart"];
                    }
                    resultTable.Rows.Add(newRow);
                }
                srcTable.Clear();
                foreach (DataRow row in resultTable.Rows)
                {
                    srcTable.ImportRow(row);
                }


            }
            // Same advance-invoice lookup as for wrest, through id_zal.
            if (rodzajFaktury == "4")//faktura rozliczeniowa - referencja do faktury zaliczkowej
            {
                z = $"select d.id,d.sdow as dokument,coalesce(f.id,-1) idksef ,ksefenumber,d.data,f.data dataf ,d.data as datazrodla"
                    + $" from dokument d left join ksef f on d.id=f.idd "
                    + $" where d.id_zal={id}";
                b.FillLocal(ds, "dokumentZ", z);
                if (ds.Tables["dokumentZ"].Rows.Count == 0)
                {
                    b.FillLocal(ds, "dokumentZ", z);
                }

                if (ds.Tables["dokumentZ"].Rows.Count == 0)
                {
                    return $"Brak dokumentu pierwotnego do id{id}";
                }
                DataRow dokumentZ = ds.Tables["dokumentZ"].Rows[0];
                if (dokumentZ["idksef"].ObjToInt(0) == -1)
                {
                    NrFakturyZaliczkowej = dokumentZ["dokument"].ObjToStringTrim();
                    NrKsefZN = "1";
                }
                else
                {
                    NrFakturyZaliczkowej = dokumentZ["ksefenumber"].ObjToStringTrim();
                }

            }
            kod = ds.Tables["dokument"].Rows[0]["kod"].ObjToInt(0);
            // Customers are matched by slowodb id, not kod. The bank name from Ksef.d is selected
            // as ksefbank.
            z = $"select *, '' as ksefNrKlienta, '' as ksefemail,'' as gln,  kodp as kodpl,CAST('' AS CHAR) AS kodsieci1, CAST('' AS CHAR) AS ksefEmail,{Ksef.d["nazwaBanku"].Trim().ToSql()} as ksefbank,0 as ksefformapl   from slowodb where id={kod}";
            b.FillLocal(ds, "kontrahenci", z);
            int kodplkod = ds.Tables["kontrahenci"].Rows[0]["kodpl"].ObjToInt(0);
            if (kodplkod != 0)
            {
                z = $"select *,'' as ksefNrKlienta, '' as ksefemail, '' as gln ,kodp as kodpl,CAST('' AS CHAR) AS kodsieci1, CAST('' AS CHAR) AS ksefEmail,{Ksef.d["nazwaBanku"].Trim().ToSql()} as ksefbank,0 as ksefformapl   from slowodb where id={kodplkod}";
            }

            b.FillLocal(ds, "kontrahenciPla", z);
            // A customer without a NIP gets typIdWew 0, which sends the BrakID marker.
            if (ds.Tables["kontrahenci"].Rows[0]["nip"].ObjToStringTrim().Length == 0)
            {
                ds.Tables["kontrahenci"].Rows[0]["typIdWew"] = 0;
            }
            b.FillLocal(ds, "faktor", z);

            // As for wrest, the bank is a placeholder with kod 0, and the account comes only from
            // Ksef.d["konto"].
            b.FillLocal(ds, "banki", "select 0.0 as id,'' as konto,'' as klauzula, 0 as kod");
            if (Ksef.d["konto"].Length > 0)
            {
                ds.Tables["banki"].Rows[0]["konto"] = Ksef.d["konto"];
                konto = Ksef.d["konto"];
                nazwaBanku = Ksef.d["nazwaBanku"];

            }

            z = $"select * from raport where dokument_id={id} order by id desc";
            b.FillLocal(ds, "raport", z);
            if (ds.Tables["raport"].Rows.Count == 0)
            {
                z = $"select '2000-01-01' as data ";
                b.FillLocal(ds, "raport", z);
            }

            return "OK";
        }


        /// <summary>
        /// Maps a line's vat code to a schema rate through the text stored under that code in
        /// Ksef.d. For example, vat "A" whose entry is "8" gives Item8. Both "0" and "0KR" give
        /// Item0KR.
        /// </summary>
        private TStawkaPodatku LiczVat(string vat)//który vat to % remscan zahardcodowane w tabeli vat w configu
        {
            TStawkaPodatku stawka = TStawkaPodatku.Item23;
            // vat is a key in the config map whose value is the rate text. Unknown rates fall back
            // to 23% and are logged.
            switch (Ksef.d[vat].Trim())
            {
                case "23":
                    stawka = TStawkaPodatku.Item23;
                    break;
                case "8":
                    stawka = TStawkaPodatku.Item8;
                    break;
                case "5":
                    stawka = TStawkaPodatku.Item5;
                    break;
                case "0":
                    stawka = TStawkaPodatku.Item0KR;
                    break;
                case "0KR":
                    stawka = TStawkaPodatku.Item0KR;
                    break;
                case "npI":
                    stawka = TStawkaPodatku.npI;
                    break;
                case "npII":
                    stawka = TStawkaPodatku.npII;
                    break;
                case "oo":
                    stawka = TStawkaPodatku.oo;
                    break;
                case "zw":
                    stawka = TStawkaPodatku.zw;
                    break;
                default:
                    Console.WriteLine("błędna stawka vat " + vat + ", " + Ksef.d[vat]);
                    break;
            }
            return stawka;
        }

        /// <summary>
        /// Serializes any object with XmlSerializer for its runtime type. On failure it returns a
        /// "!" message, preferring the inner exception's message, which usually names the element
        /// that failed.
        /// </summary>
        public string ToXML(object dd)
        {
            try
            {
                var xmlserializer = new XmlSerializer(dd.GetType());

                using (var w = new Utf8StringWriter())
                {
                    xmlserializer.Serialize(w, dd);
                    return w.ToString();
                }
            }
            catch (Exception ex)
            {
                // The leading "!" marks a failure; the caller checks for it.
                if (ex.InnerException != null)
                {
                    return "! błąd serializacji:" + ex.InnerException.Message;
                }
                return "! błąd serializacji:" + ex.Message;
            }
        }
        /// <summary>
        /// Returns the upper-cased, trimmed ksefgrup value. A null row or a missing column gives
        /// "". For example, " g " gives "G".
        /// </summary>
        static internal string ksefGrupKod(DataRow? r)
        {
            if (r == null || !r.Table.Columns.Contains("ksefgrup"))
            {
                return "";
            }
            return (r["ksefgrup"]?.ToString() ?? "").Trim().ToUpperInvariant();
        }


        /// <summary>
        /// For example, "zalic1" and " ZALICZKA" count as advance-payment lines, while "ZAL" is too
        /// short.
        /// </summary>
        static internal bool IsExceptedRow(DataRow row)
        {
            string v = row["ind_typ"]?.ToString().Trim() ?? "";
            // Advance-payment lines are recognised by an ind_typ starting with ZALIC, ignoring
            // case.
            return v.Length >= 5 && v.Substring(0, 5).ToUpper() == "ZALIC";
        }
        /// <summary>
        /// Applies the same ZALIC test for the hotel merging path.
        /// </summary>
        static internal bool IsExceptedRowHot(DataRow row)
        {
            string v = row["ind_typ"]?.ToString().Trim() ?? "";
            return v.Length >= 5 && v.Substring(0, 5).ToUpper() == "ZALIC";
        }


        /// <summary>
        /// Reverses ToXML for a Models.Faktura text. Malformed XML makes Deserialize throw to the
        /// caller.
        /// </summary>
        public static Models.Faktura? LoadFromXMLString(string xmlText)
        {
            using var stringReader = new StringReader(xmlText);


            var xmlserializer = new XmlSerializer(typeof(Models.Faktura));
            var result = xmlserializer.Deserialize(stringReader) as Models.Faktura;
            return result;
        }

        /// <summary>
        /// Validates the XML text against the schema files and returns every validation message. An
        /// empty list means the text passed.
        /// </summary>
        private static List<string> testxml(string teks)//test zgodnośi schema zapisana w folderze schema rozszerzenie xsd, wylacz jak na prodówkę
        {
            List<string> errors = new List<string>();
            XmlSchemaSet schema = new XmlSchemaSet();
            // Schema files are loaded from the working directory. A load failure is swallowed, so
            // validation then runs with a partial set.
            try
            {
                schema.Add("http://crd.gov.pl/wzor/2025/06/25/13775/", "schemat-FA(3)-v1-0E.xsd");
                schema.Add("http://crd.gov.pl/xml/schematy/dziedzinowe/mf/2022/01/05/eD/DefinicjeTypy/", "ElementarneTypyDanych_v10-0E.xsd");
                schema.Add("http://crd.gov.pl/xml/schematy/dziedzinowe/mf/2022/01/05/eD/DefinicjeTypy/", "KodyKrajow_v10-0E.xsd");
                schema.Add("http://crd.gov.pl/xml/schematy/dziedzinowe/mf/2022/01/05/eD/DefinicjeTypy/", "StrukturyDanych_v10-0E.xsd");
            }
            catch (Exception)
            {

            }


            // Malformed text makes XDocument.Load throw. In RobEFaktureXml that ends in the catch
            // as error 998.
            XDocument doc = XDocument.Load(XmlReader.Create(new StringReader(teks)));

            // Each message, warning or error, is appended to the list.
            doc.Validate(schema, (o, e) =>
            {
                errors.Add(e.Message);
            });
            return errors;
        }

        /// <summary>
        /// Validates the file xx.xml in the working directory against schemat.xsd while reading it
        /// to the end. Validation events go to booksSettingsValidationEventHandler.
        /// </summary>
        private static void testxml2(string teks)//alternatywa do wyżej lepsza ale nie chce dzialac pod linuksem
        {
            XmlReaderSettings settings = new XmlReaderSettings();

            // Set the type of validation.
            // (In this case, use an XSD.)
            settings.Schemas.Add("http://crd.gov.pl/wzor/2023/06/29/12648/", "schemat.xsd");
            settings.ValidationType = ValidationType.Schema;

            // Add the validation event handler.
            settings.ValidationEventHandler += new ValidationEventHandler(booksSettingsValidationEventHandler);

            XmlReader reader = XmlReader.Create("xx.xml", settings);

            // Parse the file.
            while (reader.Read()) ;

        }

        private static void booksSettingsValidationEventHandler(object sender, ValidationEventArgs e)
        {
            if (e.Severity == XmlSeverityType.Warning)
            {
            }
            else
            {
            }
        }



    }


}
