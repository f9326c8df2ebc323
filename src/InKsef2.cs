/*
 * Loads company, VAT, connection and KSeF settings from ksef2.ini in the program's base directory
 * into Ksef.d, and writes any key that comes back as its default into the file. INI wraps the
 * Windows kernel32 profile functions. db keeps one database connection, either ODBC or MySQL as
 * chosen by the "odbc" entry. It reopens that connection whenever it is found not open, and
 * reports failures of fills and non-query statements as negative return codes instead of
 * exceptions. Because db reads Ksef.d["odbc"] in a field initializer, Config must have filled
 * Ksef.d before any db is created.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using MySql.Data.MySqlClient;
using QRCoder;

namespace InKsef2
{
    class Config
    {
        System.Data.DataSet ds = new System.Data.DataSet();

        /// <summary>
        /// Version text carried in the marker query sent after each connect and in the console
        /// error messages of db.
        /// </summary>
        public static string ver = "1.0.0";
        public static Dictionary<string, string> vatK = new Dictionary<string, string>();

        /// <summary>
        /// All loading happens in ZaladujDictionary, which adds straight into Ksef.d rather than
        /// into an instance field.
        /// </summary>
        public Config(Dictionary<string, string> d)
        {
            ZaladujDictionary();
        }

        private void ZaladujDictionary()
        {
            // If any Add throws, for example on a key already present from an earlier Config, the
            // empty catch ends loading at that point with no message and keeps the entries added
            // before it.
            try
            {
                // Every call rebuilds the same path: the directory of AppContext.BaseDirectory
                // plus "\ksef2.ini". The fourth argument is returned when the key is missing and
                // is then written into the file, so a first run leaves a filled template behind.
                // Most defaults are markers of the form "(ini)[Section]key=" that name where the
                // real value belongs.
                Ksef.d.Add("MiastoFirmy", INI.GetIniFileString(Path.GetDirectoryName(AppContext.BaseDirectory) + "\\ksef2.ini", "Firma", "MiastoFirmy", "Kielce"));
                Ksef.d.Add("UlicaFirmy", INI.GetIniFileString(Path.GetDirectoryName(AppContext.BaseDirectory) + "\\ksef2.ini", "Firma", "UlicaFirmy", "Kielce"));
                Ksef.d.Add("NipFirmy", INI.GetIniFileString(Path.GetDirectoryName(AppContext.BaseDirectory) + "\\ksef2.ini", "Firma", "NipFirmy", "1234567844"));


                Ksef.d.Add("nazwa1", INI.GetIniFileString(Path.GetDirectoryName(AppContext.BaseDirectory) + "\\ksef2.ini", "Firma", "nazwa1", "(ini)[Firma]nazwa1="));
                Ksef.d.Add("nazwa2", INI.GetIniFileString(Path.GetDirectoryName(AppContext.BaseDirectory) + "\\ksef2.ini", "Firma", "nazwa2", "(ini)[Firma]nazwa2="));
                Ksef.d.Add("nazwa3", INI.GetIniFileString(Path.GetDirectoryName(AppContext.BaseDirectory) + "\\ksef2.ini", "Firma", "nazwa3", "(ini)[Firma]nazwa3="));
                Ksef.d.Add("nazwa4", INI.GetIniFileString(Path.GetDirectoryName(AppContext.BaseDirectory) + "\\ksef2.ini", "Firma", "nazwa4", "(ini)[Firma]nazwa4="));
                Ksef.d.Add("konto", INI.GetIniFileString(Path.GetDirectoryName(AppContext.BaseDirectory) + "\\ksef2.ini", "Firma", "konto", "(ini)[Firma]konto="));
                Ksef.d.Add("nazwaBanku", INI.GetIniFileString(Path.GetDirectoryName(AppContext.BaseDirectory) + "\\ksef2.ini", "Firma", "nazwaBanku", "(ini)[Firma]nazwaBanku="));
                Ksef.d.Add("nazwa5", INI.GetIniFileString(Path.GetDirectoryName(AppContext.BaseDirectory) + "\\ksef2.ini", "Firma", "nazwa5", "(ini)[Firma]nazwa5= "));
                Ksef.d.Add("nazwa6", INI.GetIniFileString(Path.GetDirectoryName(AppContext.BaseDirectory) + "\\ksef2.ini", "Firma", "nazwa6", "(ini)[Firma]nazwa6="));
                Ksef.d.Add("BDO", INI.GetIniFileString(Path.GetDirectoryName(AppContext.BaseDirectory) + "\\ksef2.ini", "Firma", "BDO", "(ini)[Firma]BDO="));
                Ksef.d.Add("GTU", INI.GetIniFileString(Path.GetDirectoryName(AppContext.BaseDirectory) + "\\ksef2.ini", "Firma", "GTU", "(ini)[Firma]GTU="));

                // With no key present, GLN comes back as the same value as its default, so that
                // default is what gets written to the file.
                Ksef.d.Add("GLN", INI.GetIniFileString(Path.GetDirectoryName(AppContext.BaseDirectory) + "\\ksef2.ini", "Firma", "GLN", ""));

                Ksef.d.Add("filia_nazwa", INI.GetIniFileString(Path.GetDirectoryName(AppContext.BaseDirectory) + "\\ksef2.ini", "Root", "filia_nazwa", "(ini)[Root]filia_nazwa="));

                // The [Wezwania] defaults have text after the '=' of the marker, so the whole
                // marker including that text becomes the stored value.
                Ksef.d.Add("wezwTytul", INI.GetIniFileString(Path.GetDirectoryName(AppContext.BaseDirectory) + "\\ksef2.ini", "Wezwania", "Tytul", "(ini)[Wezwania]Tytul=Dział windykacji:"));
                Ksef.d.Add("wezwEmail", INI.GetIniFileString(Path.GetDirectoryName(AppContext.BaseDirectory) + "\\ksef2.ini", "Wezwania", "Email", "(ini)[Wezwania]Email=windykacja@firma.example"));
                Ksef.d.Add("wezwTelefon", INI.GetIniFileString(Path.GetDirectoryName(AppContext.BaseDirectory) + "\\ksef2.ini", "Wezwania", "Telefon", "(ini)[Wezwania]Telefon=600 000 000"));



                //stawki vat
                Ksef.d.Add("A", "23");
                // VAT rate codes map a letter to the rate text. The one-digit rates carry a
                // leading space, so every numeric rate is two characters wide like "23". Z maps to
                // "zw", and D, E and F map to a single space.
                Ksef.d.Add("B", " 8");
                Ksef.d.Add("C", " 5");
                Ksef.d.Add("D", " ");
                Ksef.d.Add("E", " ");
                Ksef.d.Add("F", " ");
                Ksef.d.Add("0", " 0");
                Ksef.d.Add("Z", "zw");
                // The PORT key falls back to its own marker, so an unedited file stores that whole
                // string under PORT rather than a bare number.
                Ksef.d.Add("PORT", INI.GetIniFileString(Path.GetDirectoryName(AppContext.BaseDirectory) + "\\ksef2.ini", "Root", "PORT", "(ini)[Root]PORT=10010"));

                // The URL default is itself a marker, so until ksef2.ini is edited ksefBaseUrl
                // holds the whole "(ini)[Root]ksefBaseUrl=..." string, not a bare URL.
                Ksef.d.Add("ksefBaseUrl", INI.GetIniFileString(Path.GetDirectoryName(AppContext.BaseDirectory) + "\\ksef2.ini", "Root", "ksefBaseUrl", "(ini)[Root]ksefBaseUrl=https://api.ksef.mf.gov.pl"));
                Ksef.d.Add("tokenKsef", INI.GetIniFileString(Path.GetDirectoryName(AppContext.BaseDirectory) + "\\ksef2.ini", "Root", "tokenKsef", "(ini)[Root]tokenKsef=wpisz tokenksef"));
                Ksef.d.Add("nip", INI.GetIniFileString(Path.GetDirectoryName(AppContext.BaseDirectory) + "\\ksef2.ini", "Root", "nip", "(ini)[Root]nip=0000000000"));
                Ksef.d.Add("ConnString", INI.GetIniFileString(Path.GetDirectoryName(AppContext.BaseDirectory) + "\\ksef2.ini", "Root", "ConnString", "(ini)[Root]ConnString="));
                // db compares this value with "Tak" exactly, so the unedited marker default does
                // not select ODBC.
                Ksef.d.Add("odbc", INI.GetIniFileString(Path.GetDirectoryName(AppContext.BaseDirectory) + "\\ksef2.ini", "Root", "odbc", "(ini)[Root]odbc=Tak"));
                Ksef.d.Add("zaplata", INI.GetIniFileString(Path.GetDirectoryName(AppContext.BaseDirectory) + "\\ksef2.ini", "Root", "zaplata", "(ini)[Root]zaplata=Tak"));
                Ksef.d.Add("autozakup", INI.GetIniFileString(Path.GetDirectoryName(AppContext.BaseDirectory) + "\\ksef2.ini", "Root", "autozakup", "(ini)[Root]autozakup=Tak"));

                Ksef.d.Add("groupHot", INI.GetIniFileString(Path.GetDirectoryName(AppContext.BaseDirectory) + "\\ksef2.ini", "Root", "groupHot", "(ini)[Root]groupHot=Tak"));
                Ksef.d.Add("groupRest", INI.GetIniFileString(Path.GetDirectoryName(AppContext.BaseDirectory) + "\\ksef2.ini", "Root", "groupRest", "(ini)[Root]groupRest=Tak"));
                // Unlike its neighbours, certyfikat defaults to the plain value "Nie", so a
                // missing key reads back as that value directly.
                Ksef.d.Add("certyfikat", INI.GetIniFileString(Path.GetDirectoryName(AppContext.BaseDirectory) + "\\ksef2.ini", "Root", "certyfikat", "Nie"));
                Ksef.d.Add("odciskPalca", INI.GetIniFileString(Path.GetDirectoryName(AppContext.BaseDirectory) + "\\ksef2.ini", "Root", "odciskPalca", "(ini)[Root]odciskPalca=wpisz odcisk palca certyfikatu uzyskanego z ksef"));

            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Static helpers over the Windows private-profile API, so they work only where kernel32.dll is
    /// available.
    /// </summary>
    public class INI
    {
        /// <summary>
        /// ANSI overload that copies the value into a caller-supplied StringBuilder;
        /// GetIniFileString uses it.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern uint GetPrivateProfileString(string lpAppName,
        string lpKeyName, string lpDefault, StringBuilder lpReturnedString, uint nSize, string lpFileName);

        /// <summary>
        /// Unicode overload taking a plain string buffer; GetIniFileKeys uses it to request the
        /// list of key names.
        /// </summary>
        [DllImport("KERNEL32.DLL", EntryPoint = "GetPrivateProfileStringW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern uint GetPrivateProfileString(string lpAppName,
           string lpKeyName, string lpDefault, string lpReturnString, uint nSize, string lpFilename);

        [DllImport("kernel32.dll")]
        private static extern int WritePrivateProfileString(string lpAppName,
string lpKeyName, string lpString, string lpFilename);

        /// <summary>
        /// The read is limited to a 1024-character buffer, and nSize counts the terminating null.
        /// When the result equals defaultValue, the value is written back. For example, a missing
        /// [Root] PORT returns "(ini)[Root]PORT=10010" and also stores PORT with that text. A key
        /// that already holds exactly its default is rewritten with the same text.
        /// </summary>
        public static string GetIniFileString(string iniFile, string category, string key, string defaultValue)
        {
            StringBuilder temp = new StringBuilder(1024);
            GetPrivateProfileString(category, key, defaultValue, temp, 1024, iniFile);
            if (temp.ToString() == defaultValue) SetIniFileString(iniFile, category, key, defaultValue);
            return temp.ToString();
        }

        public static bool SetIniFileString(string iniFile, string category, string key, string svalue)
        {
            // Returns true when WritePrivateProfileString reports success with a non-zero result.
            return WritePrivateProfileString(category, key, svalue, iniFile) > 0;

        }

        /// <summary>
        /// Passing a null key name asks the API for every key name in the section. The names come
        /// back separated by '\0', and Split turns them into the returned array.
        /// </summary>
        public static string[] GetIniFileKeys(string iniFile, string category)
        {
            string returnText = new String(' ', 1024);
            GetPrivateProfileString(category, null, "", returnText, 1024, iniFile);
            returnText = returnText.Trim();
            return returnText.Split('\0');
        }

    }


    /// <summary>
    /// One instance holds one connection for one backend. The odbc flag decides which pair of
    /// connection and command fields is used in every method.
    /// </summary>
    class db : IDisposable
    {
        /// <summary>
        /// Kept so that OpenConnection can build a fresh connection after the old one has dropped.
        /// </summary>
        private string sqlConnString;

        /// <summary>
        /// Only one of the two connection/command pairs is ever filled, according to the odbc flag.
        /// </summary>
        public MySqlConnection localSqlConnection;
        public MySqlCommand localSqlCommand;
        public OdbcConnection localOdbcConnection;
        public OdbcCommand localOdbcCommand;

        private bool _disposed;
        /// <summary>
        /// Evaluated before the constructor body runs, so the backend is fixed before the first
        /// OpenConnection. Only the exact text "Tak" selects ODBC. The marker default
        /// "(ini)[Root]odbc=Tak" therefore selects MySQL.
        /// </summary>
        public bool odbc = Ksef.d["odbc"] == "Tak";

        /// <summary>
        /// Connects at once. If the open fails, the error is printed and the command field for the
        /// chosen backend stays unset.
        /// </summary>
        public db(string ConnString)
        {
            sqlConnString = ConnString;
            OpenConnection();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the connection reached through the command of the chosen backend is closed and
        /// disposed; the command object itself is not disposed. A command never made (the
        /// connection failed to open) leaves nothing to close.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls do nothing after the first.
            if (_disposed) return;

            if (disposing)
            {
                if (odbc)
                {
                    if (localOdbcCommand?.Connection != null)
                    {
                        if (localOdbcCommand.Connection.State != System.Data.ConnectionState.Closed)
                        {
                            localOdbcCommand.Connection.Close();
                        }
                        localOdbcCommand.Connection.Dispose();
                    }
                }
                else
                {
                    if (localSqlCommand?.Connection != null)
                    {
                        if (localSqlCommand.Connection.State != System.Data.ConnectionState.Closed)
                        {
                            localSqlCommand.Connection.Close();
                        }
                        localSqlCommand.Connection.Dispose();
                    }
                }
            }
            _disposed = true;
        }

        // P O B I E R A N I E   D A N Y C H . (SQL)................................................

        public int FillLocal(System.Data.DataSet s, string tabela, string pytanie, params object[] wartosci)
        {
            // Fills table tabela of s from the query and returns Fill's row count, or -1 on
            // failure. The OdbcException catch comes first, so the reconnect branch only sees
            // other exception types. An OdbcException is logged and returns the initial -1 with no
            // retry.
            if (odbc)
            {
                int wynik = -1;
                // OpenConnection replaces both the connection and the command, so the adapter
                // below is built only after any reopen and uses the current connection.
                if (localOdbcCommand.Connection.State != System.Data.ConnectionState.Open) OpenConnection();
                using (OdbcDataAdapter da = new OdbcDataAdapter(pytanie, localOdbcConnection))
                {
                    // Each value fills the next positional "?" of the query.
                    foreach (object w in wartosci) da.SelectCommand.Parameters.AddWithValue("?", w);
                    // Removing an existing table of the same name makes the result replace the
                    // earlier data instead of merging rows into it.
                    if (s.Tables.Contains(tabela)) s.Tables.Remove(tabela);
                    try
                    {
                        wynik = da.Fill(s, tabela);
                    }
                    catch (OdbcException odbc)
                    {
                        Console.WriteLine("błąd: 10910, " + pytanie + "   " + odbc.Message);
                    }
                    catch (Exception ex)
                    {
                        // These two messages are treated as a dropped connection: the query is
                        // retried once on the reopened connection, and a second failure returns -1.
                        if (ex.Message == "Połączenie zostało wyłączone." || ex.Message == "Fatal error encountered during command execution")
                        {
                            Console.WriteLine("błąd reconect: 10912, " + pytanie + "   " + ex.Message);
                            // The adapter's select command is still bound to the connection that
                            // failed, so it must be pointed at the connection OpenConnection just
                            // created before the single retry.
                            try { OpenConnection(); da.SelectCommand.Connection = localOdbcConnection; wynik = da.Fill(s, tabela);  }
                            catch(Exception e)
                            {
                                Console.WriteLine("błąd: 10911, " + pytanie + "   " + e.Message);
                                wynik = -1;
                            }
                        }
                        else
                        {
                            Console.WriteLine("błąd: 10910, " + pytanie + "   " + ex.Message);
                            wynik = -1;
                        }

                    }
                    return wynik;
                }
            }
            else
            {
                // Same steps as the ODBC branch, using the MySQL connection, command and adapter.
                int wynik = -1;
                if (localSqlCommand.Connection.State != System.Data.ConnectionState.Open) OpenConnection();
                using (MySqlDataAdapter da = new MySqlDataAdapter(pytanie, localSqlConnection))
                {
                    foreach (object w in wartosci) da.SelectCommand.Parameters.AddWithValue("?", w);
                    if (s.Tables.Contains(tabela)) s.Tables.Remove(tabela);
                    try
                    {
                        wynik = da.Fill(s, tabela);
                    }
                    catch (MySqlException odbc)
                    {
                        // A MySqlException is logged with code 10910 and gets no retry; wynik
                        // keeps its initial -1.
                        Console.WriteLine("błąd: 10910, " + pytanie + "   " + odbc.Message);
                    }
                    catch (Exception ex)
                    {
                        if (ex.Message == "Połączenie zostało wyłączone." || ex.Message == "Fatal error encountered during command execution")
                        {
                            Console.WriteLine("błąd reconect: 10912, " + pytanie + "   " + ex.Message);
                            try { OpenConnection(); da.SelectCommand.Connection = localSqlConnection; wynik = da.Fill(s, tabela); }
                            catch (Exception e) { 
                                Console.WriteLine("błąd: 10911, " + pytanie + "   " + e.Message);
                                wynik = -1;
                            }
                        }
                        else
                        {
                            Console.WriteLine("błąd: 10910, " + pytanie + "   " + ex.Message);
                            wynik = -1;
                        }
                    }
                    return wynik;
                }
            }
        }

        // S P R A W D Z A N I E   P O L A C Z E N I A .............................................

        internal int OpenConnection()
        {
            // Returns 0 when the connection was already open or has just been opened, and -1 when
            // opening failed.
            if (odbc)
            {
                if (localOdbcConnection == null || localOdbcConnection.State != System.Data.ConnectionState.Open)
                {
                    try
                    {
                        // The old connection and command are disposed before replacement, so no
                        // field keeps pointing at a connection that is no longer used.
                        if (localOdbcConnection != null) localOdbcConnection.Dispose();
                        if (localOdbcCommand != null) localOdbcCommand.Dispose();
                        localOdbcConnection = new OdbcConnection(sqlConnString);
                        localOdbcConnection.Open();
                        localOdbcCommand = new OdbcCommand("", localOdbcConnection);
                        // Sends a select carrying the program version, with an "-odbc" suffix on
                        // this backend; its result is ignored. The connection is open by this
                        // point, so WriteLocalNQ does not call back into OpenConnection.
                        this.WriteLocalNQ("select 'wInKsef2 w." + Config.ver + " -odbc'; ");

                    }
                    catch (System.Exception msg)
                    {
                        // The message and the version are format arguments, so braces in them are
                        // printed as they are.
                        Console.WriteLine("błąd: 12901, {0} {1}", msg.Message, "wer:" + Config.ver);
                        return -1;
                    }
                }
                return 0;
            }
            else { 
            if (this.localSqlConnection == null || this.localSqlConnection.State != System.Data.ConnectionState.Open)
            {
                try
                {
                    if (localSqlConnection != null) localSqlConnection.Dispose();
                    if (localSqlCommand != null) localSqlCommand.Dispose();
                    localSqlConnection = new MySqlConnection(this.sqlConnString);
                    localSqlConnection.Open();
                    localSqlCommand = new MySqlCommand("", localSqlConnection);
                        // Same marker select as on ODBC, without the suffix.
                        this.WriteLocalNQ("select 'wInKsef2 w." + Config.ver + "'; ");


                    }
                catch (System.Exception msg)
                {
                    Console.WriteLine("błąd: 12901, {0} {1}", msg.Message, "wer:" + Config.ver);
                    return -1;
                }
            }

            return 0;
            }
        }
        // I N S E R T   S Q L
        public int WriteLocalNQ(string zapytanie)
        {
            // Returns the affected row count, -3 for an error whose message starts with
            // "Duplicate", or -2 for any other error. Duplicate errors return without being
            // logged.
            int rowsAffected;
            if (odbc)
            {
                // After a reopen, the command field holds a new object; it is read again below, so
                // the statement runs on the new connection.
                if (this.localOdbcCommand.Connection.State != System.Data.ConnectionState.Open)
                {
                    this.OpenConnection();
                }
        
                rowsAffected = -1;
                this.localOdbcCommand.CommandText = zapytanie;
                try
                {
                    rowsAffected = this.localOdbcCommand.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    // PadRight(11) keeps Substring(0, 9) from throwing on short messages. For
                    // example, "Timeout" becomes "Timeout    ", its first nine characters are
                    // "Timeout  ", and it falls through to -2.
                    if (ex.Message.PadRight(11).Substring(0, 9) == "Duplicate")
                    {
                            return -3;
                    }
                    Console.WriteLine("błąd: 12900, {0}   {1} {2}", zapytanie, ex.Message, "wer:" + Config.ver);
                    rowsAffected = -2;
                }

                return rowsAffected;
            }
            else { 
                if (this.localSqlCommand.Connection.State != System.Data.ConnectionState.Open)
                {
                    this.OpenConnection();
                }
                int num = -1;
                this.localSqlCommand.CommandText = zapytanie;
                try
                {
                    num = this.localSqlCommand.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    if (ex.Message.PadRight(11).Substring(0, 9) == "Duplicate")
                    {
                        return -3;
                    }
                    Console.WriteLine("błąd: 12900, {0}   {1} {2}", zapytanie, ex.Message, "wer:" + Config.ver);
                    num = -2;
                }
                return num;
            }
        }

        /// <summary>
        /// Unlike the other overload, success returns 0 instead of the row count. When
        /// last_insert_id is set, success returns the id read after the statement.
        /// </summary>
        public int WriteLocalNQ(string zapytanie, bool last_insert_id, bool quiet)
        {
            int num;
            if (odbc)
            {


                if (this.localOdbcCommand.Connection.State != System.Data.ConnectionState.Open) this.OpenConnection();
                num = -1;
                this.localOdbcCommand.CommandText = zapytanie;
                try
                {
                    this.localOdbcCommand.ExecuteNonQuery();
                    num = 0;
                }
                catch (Exception exception1)
                {
                    // A failure returns -1 at once, so last_insert_id is never read after a failed
                    // statement; without quiet the error is logged first.
                    if (!quiet) Console.WriteLine("Błąd!!! 10920:{0},{1} {2}", exception1.Message, zapytanie, "wer:" + Config.ver);
                    return -1;
                }

                if (last_insert_id)
                {
                    // Reuses the same command, so LAST_INSERT_ID() is read in the same MySQL
                    // session that ran the insert. This step is outside the try, so an exception
                    // here, including an OverflowException from Convert.ToInt32 for ids above
                    // int.MaxValue, reaches the caller.
                    this.localOdbcCommand.CommandText = "select last_insert_id()";
                    num = Convert.ToInt32(this.localOdbcCommand.ExecuteScalar());
                }
                return num;
            }
            else { 
            if (this.localSqlCommand.Connection.State != System.Data.ConnectionState.Open) this.OpenConnection();
            num = -1;
            this.localSqlCommand.CommandText = zapytanie;
            try
            {
                this.localSqlCommand.ExecuteNonQuery();
                num = 0;
            }
            catch (Exception exception1)
            {
                if (!quiet) Console.WriteLine("Błąd!!! 10920:{0},{1} {2}", exception1.Message, zapytanie, "wer:" + Config.ver);
                return -1;
            }

            if (last_insert_id)
            {
                this.localSqlCommand.CommandText = "select last_insert_id()";
                num = Convert.ToInt32(this.localSqlCommand.ExecuteScalar());
            }
            return num;
            }
        }


        /// <summary>
        /// Takes the text between the first "&lt;P_1&gt;" and the last "&lt;/P_1&gt;". The +5 skips
        /// the opening tag itself: a tag found at index 10 gives start 15. That text is then
        /// converted by ObjToDateTime.
        /// </summary>
        public System.DateTime DataP_1(string fakturaXmlDoWyslania)
        {
            var start = fakturaXmlDoWyslania.IndexOf("<P_1>")+5 ;
            var end = fakturaXmlDoWyslania.LastIndexOf("</P_1>");
            return fakturaXmlDoWyslania.Substring(start, (end - start)).ObjToDateTime();
        }

        /// <summary>
        /// Only the length of number is checked, so any four characters pass. For example, nip
        /// "1111111111" with number "0001" gives check digit 3 and the result "1111111111-00013".
        /// </summary>
        public static string GenerateInternalId(string nip, string number)
        {
            if (number.Length != 4)
                throw new ArgumentException("Numer musi składać się z 4 cyfr.");

            // The check digit is computed over nip and number written together, without the dash
            // that appears in the result.
            string body = number;

            // Wyliczanie cyfry kontrolnej (US modulo 10)
            int controlDigit = CalculateControlDigit(nip + body);

            // Format: {nip}-{body}{controlDigit}
            return $"{nip}-{body}{controlDigit}";
        }

        /// <summary>
        /// Counting from the left, digits at even positions get weight 1 and digits at odd
        /// positions get weight 3. The digit is sum mod 10 itself, not its complement to 10. For
        /// "11111111110001", the ten ones give 5×1 + 5×3 = 20, the final 1 at odd position 13 adds
        /// 3, and 23 mod 10 gives 3.
        /// </summary>
        private static int CalculateControlDigit(string input)
        {
            int sum = 0;
            for (int i = 0; i < input.Length; i++)
            {
                int weight = (i % 2 == 0) ? 1 : 3;
                sum += (input[i] - '0') * weight;
            }
            return sum % 10;
        }


    }


}
