// Model faktury FA(3) (schemat 1-0E) dla XmlSerializer: tylko elementy używane przez EFaktura i ZapiszFaktureDoBazy
using System.Xml.Serialization;

namespace InKsef2.Models
{
    /// <summary>
    /// The serializer writes elements in field declaration order, so reordering fields in any of
    /// these classes changes the output sequence. The root takes the class name, and child elements
    /// are written in this namespace.
    /// </summary>
    [XmlRoot(Namespace = "http://crd.gov.pl/wzor/2025/06/25/13775/")]
    public class Faktura
    {
        public TNaglowek Naglowek;
        public FakturaPodmiot1 Podmiot1;
        public FakturaPodmiot2 Podmiot2;
        /// <summary>
        /// There is no wrapper element: each array entry becomes its own Podmiot3 element, and a
        /// null or empty array writes none.
        /// </summary>
        [XmlElement("Podmiot3")] public FakturaPodmiot3[] Podmiot3;
        public FakturaFA Fa;
        public FakturaStopka Stopka;
    }

    public class TNaglowek
    {
        public TNaglowekKodFormularza KodFormularza;
        /// <summary>
        /// Value-type fields with no Specified companion are always written, so an unset
        /// WariantFormularza gives 0.
        /// </summary>
        public byte WariantFormularza;
        /// <summary>
        /// This is written as xsd:dateTime, so the Kind decides the zone: a Utc value ends in Z, a
        /// Local one carries the machine offset and an Unspecified one has no zone.
        /// </summary>
        public DateTime DataWytworzeniaFa;
        public string SystemInfo;
    }

    public class TNaglowekKodFormularza
    {
        /// <summary>
        /// Thanks to these defaults, a new instance serializes with kodSystemowy FA (3),
        /// wersjaSchemy 1-0E and text FA without any setup.
        /// </summary>
        [XmlAttribute("kodSystemowy")] public string KodSystemowy = "FA (3)";
        [XmlAttribute("wersjaSchemy")] public string WersjaSchemy = "1-0E";
        [XmlText] public string Value = "FA";
    }

    public class TAdres
    {
        /// <summary>
        /// Enums are written by member name, and a non-nullable enum with no Specified member is
        /// always written. An Adres whose KodKraju was never set therefore serializes as AD, the
        /// first TKodKraju member.
        /// </summary>
        public TKodKraju KodKraju;
        public string AdresL1;
        public string AdresL2;
        public string GLN;
    }

    public class TPodmiot1
    {
        public string NIP;
        public string Nazwa;
    }

    public class TPodmiot2
    {
        /// <summary>
        /// XmlChoiceIdentifier pairs Items[i] with ItemsElementName[i], which names the element to
        /// write. Both arrays need the same length, and each object's type must match the type
        /// given for its name, or serialization fails. Example: Items { "1234567890" } with
        /// ItemsElementName { NIP } writes &lt;NIP&gt;1234567890&lt;/NIP&gt;, and Items { (sbyte)1
        /// } with { BrakID } writes &lt;BrakID&gt;1&lt;/BrakID&gt;.
        /// </summary>
        [XmlElement("BrakID", typeof(sbyte)), XmlElement("KodKraju", typeof(TKodKraju)), XmlElement("KodUE", typeof(TKodyKrajowUE)), XmlElement("NIP", typeof(string)), XmlElement("NrID", typeof(string)), XmlElement("NrVatUE", typeof(string)), XmlChoiceIdentifier("ItemsElementName")]
        public object[] Items;
        /// <summary>
        /// XmlIgnore keeps the selector out of the XML; it only decides the element names used for
        /// Items.
        /// </summary>
        [XmlIgnore] public ItemsChoiceType[] ItemsElementName;
        public string Nazwa;
    }

    /// <summary>
    /// Member names must equal the element names listed on TPodmiot2.Items, because the serializer
    /// matches them by name.
    /// </summary>
    public enum ItemsChoiceType { BrakID, KodKraju, KodUE, NIP, NrID, NrVatUE }

    public class TPodmiot3
    {
        /// <summary>
        /// Uses the same choice pattern as TPodmiot2 with IDWew added. It needs its own selector
        /// enum, ItemsChoiceType1, because the set of names differs.
        /// </summary>
        [XmlElement("BrakID", typeof(sbyte)), XmlElement("IDWew", typeof(string)), XmlElement("KodKraju", typeof(TKodKraju)), XmlElement("KodUE", typeof(TKodyKrajowUE)), XmlElement("NIP", typeof(string)), XmlElement("NrID", typeof(string)), XmlElement("NrVatUE", typeof(string)), XmlChoiceIdentifier("ItemsElementName")]
        public object[] Items;
        [XmlIgnore] public ItemsChoiceType1[] ItemsElementName;
        public string Nazwa;
    }

    public enum ItemsChoiceType1 { BrakID, IDWew, KodKraju, KodUE, NIP, NrID, NrVatUE }

    public class FakturaPodmiot1
    {
        /// <summary>
        /// This is always written, and left unset it serializes as AT, the first TKodyKrajowUE
        /// member.
        /// </summary>
        public TKodyKrajowUE PrefiksPodatnika;
        public string NrEORI;
        public TPodmiot1 DaneIdentyfikacyjne;
        public TAdres Adres;
    }

    public class FakturaPodmiot2
    {
        public TPodmiot2 DaneIdentyfikacyjne;
        public TAdres Adres;
        /// <summary>
        /// JST and GV are non-nullable, so both are always written, as 1 when unset.
        /// </summary>
        public FakturaPodmiot2JST JST;
        public FakturaPodmiot2GV GV;
    }

    /// <summary>
    /// XmlEnum maps Item1 to the text 1 and Item2 to 2, and reading any other text for this element
    /// fails.
    /// </summary>
    public enum FakturaPodmiot2JST { [XmlEnum("1")] Item1, [XmlEnum("2")] Item2 }

    public enum FakturaPodmiot2GV { [XmlEnum("1")] Item1, [XmlEnum("2")] Item2 }

    public class FakturaPodmiot3
    {
        public TPodmiot3 DaneIdentyfikacyjne;
        public TAdres Adres;
        [XmlElement("DaneKontaktowe")] public FakturaPodmiot3DaneKontaktowe[] DaneKontaktowe;
        /// <summary>
        /// No selector is needed here because the three types differ: a string in Items becomes
        /// OpisRoli, a TRolaPodmiotu3 becomes Rola and an sbyte becomes RolaInna.
        /// </summary>
        [XmlElement("OpisRoli", typeof(string)), XmlElement("Rola", typeof(TRolaPodmiotu3)), XmlElement("RolaInna", typeof(sbyte))]
        public object[] Items;
        public string NrKlienta;
    }

    public class FakturaPodmiot3DaneKontaktowe
    {
        public string Email;
        public string Telefon;
    }

    public enum TRolaPodmiotu3
    {
        /// <summary>
        /// Item1 to Item11 are written as the numbers 1 to 11.
        /// </summary>
        [XmlEnum("1")] Item1, [XmlEnum("2")] Item2, [XmlEnum("3")] Item3, [XmlEnum("4")] Item4, [XmlEnum("5")] Item5, [XmlEnum("6")] Item6,
        [XmlEnum("7")] Item7, [XmlEnum("8")] Item8, [XmlEnum("9")] Item9, [XmlEnum("10")] Item10, [XmlEnum("11")] Item11
    }

    public class FakturaFA
    {
        public TKodWaluty KodWaluty;
        /// <summary>
        /// DataType date writes only the yyyy-MM-dd part and drops any time of day.
        /// </summary>
        [XmlElement(DataType = "date")] public DateTime P_1;
        public string P_1M;
        public string P_2;
        [XmlElement("WZ")] public string[] WZ;
        /// <summary>
        /// The field is named Item but written as P_6, and ItemSpecified below leaves it out while
        /// it is null.
        /// </summary>
        [XmlElement("P_6", DataType = "date")] public DateTime? Item;
        public decimal? P_13_1;
        public decimal? P_14_1;
        public decimal? P_13_2;
        public decimal? P_14_2;
        public decimal? P_13_3;
        public decimal? P_14_3;
        public decimal? P_13_4;
        public decimal? P_14_4;
        public decimal? P_13_5;
        public decimal? P_14_5;
        public decimal? P_13_6_1;
        public decimal? P_13_7;
        public decimal? P_13_10;
        /// <summary>
        /// P_15 is non-nullable, so it is always present, as 0 when unset.
        /// </summary>
        public decimal P_15;
        public FakturaFAAdnotacje Adnotacje;
        /// <summary>
        /// The value is written by member name, and an unset one serializes as VAT, the first
        /// member.
        /// </summary>
        public TRodzajFaktury RodzajFaktury;
        public string PrzyczynaKorekty;
        [XmlElement("DaneFaKorygowanej")] public FakturaFADaneFaKorygowanej[] DaneFaKorygowanej;
        public string OkresFaKorygowanej;
        [XmlElement("DodatkowyOpis")] public TKluczWartosc[] DodatkowyOpis;
        [XmlElement("FakturaZaliczkowa")] public FakturaFAFakturaZaliczkowa[] FakturaZaliczkowa;
        [XmlElement("FaWiersz")] public FakturaFAFaWiersz[] FaWiersz;
        public FakturaFARozliczenie Rozliczenie;
        public FakturaFAPlatnosc Platnosc;
        public FakturaFAWarunkiTransakcji WarunkiTransakcji;
        /// <summary>
        /// The serializer honours a public XxxSpecified member, and false omits the element.
        /// Without these, a null nullable decimal or date would be written as an empty element
        /// marked xsi:nil. They are computed from the values, so callers only set or clear the
        /// values themselves.
        /// </summary>
        public bool ItemSpecified => Item != null;
        public bool P_13_1Specified => P_13_1 != null;
        public bool P_14_1Specified => P_14_1 != null;
        public bool P_13_2Specified => P_13_2 != null;
        public bool P_14_2Specified => P_14_2 != null;
        public bool P_13_3Specified => P_13_3 != null;
        public bool P_14_3Specified => P_14_3 != null;
        public bool P_13_4Specified => P_13_4 != null;
        public bool P_14_4Specified => P_14_4 != null;
        public bool P_13_5Specified => P_13_5 != null;
        public bool P_14_5Specified => P_14_5 != null;
        public bool P_13_6_1Specified => P_13_6_1 != null;
        public bool P_13_7Specified => P_13_7 != null;
        public bool P_13_10Specified => P_13_10 != null;
    }

    public class FakturaFAAdnotacje
    {
        /// <summary>
        /// These sbyte flags have no Specified member and are always written, as 0 if unset.
        /// </summary>
        public sbyte P_16;
        public sbyte P_17;
        public sbyte P_18;
        public sbyte P_18A;
        public FakturaFAAdnotacjeZwolnienie Zwolnienie;
        public FakturaFAAdnotacjeNoweSrodkiTransportu NoweSrodkiTransportu;
        public sbyte P_23;
        public FakturaFAAdnotacjePMarzy PMarzy;
    }

    public class FakturaFAAdnotacjeZwolnienie
    {
        /// <summary>
        /// P_19 and P_19N carry sbyte values and P_19A to P_19C carry strings. ItemsElementName
        /// must hold the matching name at the same index.
        /// </summary>
        [XmlElement("P_19", typeof(sbyte)), XmlElement("P_19A", typeof(string)), XmlElement("P_19B", typeof(string)), XmlElement("P_19C", typeof(string)), XmlElement("P_19N", typeof(sbyte)), XmlChoiceIdentifier("ItemsElementName")]
        public object[] Items;
        [XmlIgnore] public ItemsChoiceType2[] ItemsElementName;
    }

    public enum ItemsChoiceType2 { P_19, P_19A, P_19B, P_19C, P_19N }

    public class FakturaFAAdnotacjeNoweSrodkiTransportu
    {
        [XmlElement("P_22", typeof(sbyte)), XmlElement("P_42_5", typeof(sbyte)), XmlElement("P_22N", typeof(sbyte)), XmlChoiceIdentifier("ItemsElementName")]
        public object[] Items;
        [XmlIgnore] public ItemsChoiceType4[] ItemsElementName;
    }

    public enum ItemsChoiceType4 { P_22, P_42_5, P_22N }

    public class FakturaFAAdnotacjePMarzy
    {
        /// <summary>
        /// All six options share the sbyte type, so only ItemsElementName can tell them apart,
        /// since the value type alone could not.
        /// </summary>
        [XmlElement("P_PMarzy"), XmlElement("P_PMarzy_2"), XmlElement("P_PMarzy_3_1"), XmlElement("P_PMarzy_3_2"), XmlElement("P_PMarzy_3_3"), XmlElement("P_PMarzyN"), XmlChoiceIdentifier("ItemsElementName")]
        public sbyte[] Items;
        [XmlIgnore] public ItemsChoiceType5[] ItemsElementName;
    }

    public enum ItemsChoiceType5 { P_PMarzy, P_PMarzy_2, P_PMarzy_3_1, P_PMarzy_3_2, P_PMarzy_3_3, P_PMarzyN }

    public class FakturaFADaneFaKorygowanej
    {
        [XmlElement(DataType = "date")] public DateTime DataWystFaKorygowanej;
        public string NrFaKorygowanej;
        /// <summary>
        /// NrKSeF and NrKSeFN take sbyte and NrKSeFFaKorygowanej takes a string, each named through
        /// ItemsElementName at the same index.
        /// </summary>
        [XmlElement("NrKSeF", typeof(sbyte)), XmlElement("NrKSeFFaKorygowanej", typeof(string)), XmlElement("NrKSeFN", typeof(sbyte)), XmlChoiceIdentifier("ItemsElementName")]
        public object[] Items;
        [XmlIgnore] public ItemsChoiceType6[] ItemsElementName;
    }

    public enum ItemsChoiceType6 { NrKSeF, NrKSeFFaKorygowanej, NrKSeFN }

    public class TKluczWartosc
    {
        public string NrWiersza;
        public string Klucz;
        public string Wartosc;
    }

    public class FakturaFAFakturaZaliczkowa
    {
        /// <summary>
        /// NrFaZaliczkowej and NrKSeFFaZaliczkowej are both strings, so the selector is required to
        /// tell them apart.
        /// </summary>
        [XmlElement("NrFaZaliczkowej", typeof(string)), XmlElement("NrKSeFFaZaliczkowej", typeof(string)), XmlElement("NrKSeFZN", typeof(sbyte)), XmlChoiceIdentifier("ItemsElementName")]
        public object[] Items;
        [XmlIgnore] public ItemsChoiceType7[] ItemsElementName;
    }

    public enum ItemsChoiceType7 { NrFaZaliczkowej, NrKSeFFaZaliczkowej, NrKSeFZN }

    public class FakturaFAFaWiersz
    {
        public string NrWierszaFa;
        public string UU_ID;
        public string P_7;
        public string Indeks;
        public string GTIN;
        public string P_8A;
        /// <summary>
        /// Unlike FakturaFA, these value fields are paired with settable Specified flags that start
        /// false. Assigning P_11 = 100m writes nothing until P_11Specified is also set to true.
        /// </summary>
        public decimal P_8B;
        public decimal P_9A;
        public decimal P_9B;
        public decimal P_11;
        public decimal P_11A;
        public decimal P_11Vat;
        public TStawkaPodatku P_12;
        public TGTU GTU;
        public sbyte StanPrzed;
        /// <summary>
        /// XmlIgnore keeps the flags out of the XML, while the serializer still reads them to
        /// decide whether to write each matching element.
        /// </summary>
        [XmlIgnore] public bool P_8BSpecified, P_9ASpecified, P_9BSpecified, P_11Specified, P_11ASpecified, P_11VatSpecified, P_12Specified, GTUSpecified, StanPrzedSpecified;
    }

    public class FakturaFARozliczenie
    {
        [XmlElement("Obciazenia")] public FakturaFARozliczenieObciazenia[] Obciazenia;
        public decimal? SumaObciazen;
        /// <summary>
        /// Here a single decimal has a single selector, not arrays. ItemElementName chooses whether
        /// Item is written as DoRozliczenia or DoZaplaty and defaults to DoRozliczenia, the first
        /// member. Item is always written, as 0 if unset.
        /// </summary>
        [XmlElement("DoRozliczenia", typeof(decimal)), XmlElement("DoZaplaty", typeof(decimal)), XmlChoiceIdentifier("ItemElementName")]
        public decimal Item;
        [XmlIgnore] public ItemChoiceType ItemElementName;
        public bool SumaObciazenSpecified => SumaObciazen != null;
    }

    public class FakturaFARozliczenieObciazenia
    {
        public decimal Kwota;
        public string Powod;
    }

    public enum ItemChoiceType { DoRozliczenia, DoZaplaty }

    public class FakturaFAPlatnosc
    {
        /// <summary>
        /// DataZaplaty is written as a date without time and Zaplacono as an sbyte, and the
        /// selector at each index must match the value's type.
        /// </summary>
        [XmlElement("DataZaplaty", typeof(DateTime), DataType = "date"), XmlElement("Zaplacono", typeof(sbyte)), XmlChoiceIdentifier("ItemsElementName")]
        public object[] Items;
        [XmlIgnore] public ItemsChoiceType8[] ItemsElementName;
        [XmlElement("TerminPlatnosci")] public FakturaFAPlatnoscTerminPlatnosci[] TerminPlatnosci;
        /// <summary>
        /// Items1 has no selector: a TFormaPlatnosci becomes FormaPlatnosci, a string becomes
        /// OpisPlatnosci and an sbyte becomes PlatnoscInna.
        /// </summary>
        [XmlElement("FormaPlatnosci", typeof(TFormaPlatnosci)), XmlElement("OpisPlatnosci", typeof(string)), XmlElement("PlatnoscInna", typeof(sbyte))]
        public object[] Items1;
        [XmlElement("RachunekBankowy")] public TRachunekBankowy[] RachunekBankowy;
        [XmlElement("RachunekBankowyFaktora")] public TRachunekBankowy[] RachunekBankowyFaktora;
    }

    public enum ItemsChoiceType8 { DataZaplaty, Zaplacono }

    public class FakturaFAPlatnoscTerminPlatnosci
    {
        [XmlElement(DataType = "date")] public DateTime Termin;
        /// <summary>
        /// This settable flag starts false, and until it is set Termin is omitted and the
        /// TerminPlatnosci element is written empty.
        /// </summary>
        [XmlIgnore] public bool TerminSpecified;
    }

    public class TRachunekBankowy
    {
        public string NrRB;
        public string NazwaBanku;
    }

    public class FakturaFAWarunkiTransakcji
    {
        [XmlElement("Umowy")] public FakturaFAWarunkiTransakcjiUmowy[] Umowy;
        [XmlElement("Zamowienia")] public FakturaFAWarunkiTransakcjiZamowienia[] Zamowienia;
    }

    public class FakturaFAWarunkiTransakcjiUmowy
    {
        public string NrUmowy;
    }

    public class FakturaFAWarunkiTransakcjiZamowienia
    {
        public string NrZamowienia;
    }

    public class FakturaStopka
    {
        [XmlElement("Rejestry")] public FakturaStopkaRejestry[] Rejestry;
    }

    public class FakturaStopkaRejestry
    {
        public string BDO;
    }

    /// <summary>
    /// Names are written exactly as they stand, so KOR_ZAL appears in the XML as KOR_ZAL.
    /// </summary>
    public enum TRodzajFaktury { VAT, KOR, ZAL, ROZ, UPR, KOR_ZAL, KOR_ROZ }

    public enum TStawkaPodatku
    {
        /// <summary>
        /// XmlEnum supplies the text where the code is not a valid identifier, so Item23 writes 23
        /// and Item0KR writes 0 KR. zw and oo have no attribute and are written as their own names.
        /// </summary>
        [XmlEnum("23")] Item23, [XmlEnum("22")] Item22, [XmlEnum("8")] Item8, [XmlEnum("7")] Item7, [XmlEnum("5")] Item5, [XmlEnum("4")] Item4, [XmlEnum("3")] Item3,
        [XmlEnum("0 KR")] Item0KR, [XmlEnum("0 WDT")] Item0WDT, [XmlEnum("0 EX")] Item0EX, zw, oo, [XmlEnum("np I")] npI, [XmlEnum("np II")] npII
    }

    public enum TFormaPlatnosci
    {
        [XmlEnum("1")] Item1, [XmlEnum("2")] Item2, [XmlEnum("3")] Item3, [XmlEnum("4")] Item4, [XmlEnum("5")] Item5, [XmlEnum("6")] Item6, [XmlEnum("7")] Item7
    }

    public enum TGTU { GTU_01, GTU_02, GTU_03, GTU_04, GTU_05, GTU_06, GTU_07, GTU_08, GTU_09, GTU_10, GTU_11, GTU_12, GTU_13 }

    public enum TKodyKrajowUE { AT, BE, BG, CY, CZ, DK, EE, FI, FR, DE, EL, HR, HU, IE, IT, LV, LT, LU, MT, NL, PL, PT, RO, SK, SI, ES, SE, XI }

    public enum TKodKraju
    {
        AD, AE, AF, AG, AI, AL, AM, AN, AO, AQ, AR, AS, AT, AU, AW, AX, AZ, BA, BB, BD, BE, BF, BG, BH, BI, BJ, BL, BM, BN, BO, BQ, BR, BS, BT, BV, BW, BY,
        BZ, CA, CC, CD, CF, CG, CH, CI, CK, CL, CM, CN, CO, CR, CU, CV, CW, CX, CY, CZ, DE, DJ, DK, DM, DO, DZ, EC, EE, EG, EH, ER, ES, ET, FI, FJ, FK, FM,
        FO, FR, GA, GB, GD, GE, GF, GG, GH, GI, GL, GM, GN, GP, GQ, GR, GS, GT, GU, GW, GY, HK, HM, HN, HR, HT, HU, ID, IE, IL, IM, IN, IO, IQ, IR, IS, IT,
        JE, JM, JO, JP, KE, KG, KH, KI, KM, KN, KP, KR, KW, KY, KZ, LA, LB, LC, LI, LK, LR, LS, LT, LU, LV, LY, MA, MC, MD, ME, MF, MG, MH, MK, ML, MM, MN,
        MO, MP, MQ, MR, MS, MT, MU, MV, MW, MX, MY, MZ, NA, NC, NE, NF, NG, NI, NL, NO, NP, NR, NU, NZ, OM, PA, PE, PF, PG, PH, PK, PL, PM, PN, PR, PS, PT,
        PW, PY, QA, RE, RO, RS, RU, RW, SA, SB, SC, SD, SE, SG, SH, SI, SJ, SK, SL, SM, SN, SO, SR, SS, ST, SV, SX, SY, SZ, TC, TD, TF, TG, TH, TJ, TK, TL,
        TM, TN, TO, TR, TT, TV, TW, TZ, UA, UG, UM, US, UY, UZ, VA, VC, VE, VG, VI, VN, VU, WF, WS, XC, XI, XK, XL, XU, YE, YT, ZA, ZM, ZW
    }

    /// <summary>
    /// Member names are the codes written to the XML, so an unset KodWaluty serializes as AED, the
    /// first member.
    /// </summary>
    public enum TKodWaluty
    {
        AED, AFN, ALL, AMD, ANG, AOA, ARS, AUD, AWG, AZN, BAM, BBD, BDT, BGN, BHD, BIF, BMD, BND, BOB, BOV, BRL, BSD, BTN, BWP, BYN, BZD, CAD, CDF, CHE,
        CHF, CHW, CLF, CLP, CNY, COP, COU, CRC, CUC, CUP, CVE, CZK, DJF, DKK, DOP, DZD, EGP, ERN, ETB, EUR, FJD, FKP, GBP, GEL, GGP, GHS, GIP, GMD, GNF,
        GTQ, GYD, HKD, HNL, HRK, HTG, HUF, IDR, ILS, IMP, INR, IQD, IRR, ISK, JEP, JMD, JOD, JPY, KES, KGS, KHR, KMF, KPW, KRW, KWD, KYD, KZT, LAK, LBP,
        LKR, LRD, LSL, LYD, MAD, MDL, MGA, MKD, MMK, MNT, MOP, MRU, MUR, MVR, MWK, MXN, MXV, MYR, MZN, NAD, NGN, NIO, NOK, NPR, NZD, OMR, PAB, PEN, PGK,
        PHP, PKR, PLN, PYG, QAR, RON, RSD, RUB, RWF, SAR, SBD, SCR, SDG, SEK, SGD, SHP, SLE, SLL, SOS, SRD, SSP, STN, SVC, SYP, SZL, THB, TJS, TMT, TND,
        TOP, TRY, TTD, TWD, TZS, UAH, UGX, USD, USN, UYI, UYU, UYW, UZS, VED, VES, VND, VUV, WST, XAF, XAG, XAU, XBA, XBB, XBC, XBD, XCD, XCG, XDR, XOF,
        XPD, XPF, XPT, XSU, XUA, XXX, YER, ZAR, ZMW, ZWL, ZWG
    }
}
