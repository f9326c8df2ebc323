/*
 * Talks to the KSeF v2 REST API for one numbered connection. It authenticates either by encrypting
 * the KSeF token with the service's RSA key or by signing the challenge XML with a certificate
 * from the user's store. The resulting access token is cached in the shared Ksef.accessToken.
 * Sending opens an online session with a fresh AES-256 key wrapped by RSA-OAEP, posts each invoice
 * encrypted with that key, polls the session and each invoice until a final status, and records
 * the KSeF number, verification link and QR code in the ksef table. Downloading either queries
 * invoice metadata and fetches each XML, or decrypts and unzips an export package. Each purchase
 * invoice is then written to dokksef, dokksefVat and obrotyksef in one transaction, and the paski
 * barcode dictionary must be loaded before that step runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
namespace InKsef2
{
    /// <summary>
    /// Per-connection worker. The connection number prefixes every log line; the database helper,
    /// barcode dictionary, last challenge and offline flag live here. Every network call builds its
    /// own HttpClient, so no HTTP state is shared between calls.
    /// </summary>
    class KsefCode2
    {
        /// <summary>
        /// Database helper built from the shared connection string. FillLocal loads a query into a
        /// named DataSet table. WriteLocalNQ runs a statement and returns a number; callers treat
        /// -3 as a duplicate and any other negative value as an error. With the extra arguments
        /// used in ZapiszFaktureDoBazy, its result serves as the new row's id.
        /// </summary>
        db b = new db(Ksef.d["ConnString"]);
        /// <summary>
        /// Only the reference number of the export-start reply is read; it becomes the last path
        /// segment of the export status URL.
        /// </summary>
        public class OperationResponse
        {
            public string ReferenceNumber { get; set; }
        }

        /// <summary>
        /// Maps a trimmed barcode to "ind_typ&lt;TAB&gt;nazw_mat". WczytajPaski fills it, and
        /// ZapiszFaktureDoBazy splits the value on the tab for each invoice line with a GTIN, so it
        /// has to be filled before any invoice is stored.
        /// </summary>
        public Dictionary<string, string> paski;
        /// <summary>
        /// Last challenge returned by InitAuthChallenge. Its Challenge string goes into the token
        /// request or signed XML, and its Timestamp goes into the encrypted token text.
        /// </summary>
        private Ksef.AuthorisationChallengeResponse Challenge;
        private int polacn;
        /// <summary>
        /// Log prefix built in the constructor; for example, connection 3 gives "3| " in front of
        /// messages.
        /// </summary>
        string polac = "";
        /// <summary>
        /// Copied into OfflineMode of every invoice request. WyslijFaktureOffLine sets it to true
        /// and nothing sets it back, so later sends through the same instance are also flagged
        /// offline.
        /// </summary>
        bool offline = false;
        /// <summary>
        /// Only records the connection number. No network or database work happens until a method
        /// is called.
        /// </summary>
        public KsefCode2(int polaczenie)
        {
            polac = $"{polaczenie}| ";
            polacn = polaczenie;
        }
        //--------------------------------------  pobranie faktur w przedziale dni: offsety od - do 

        public async Task<InKsef2.Models.PagedInvoice> PobierzFaktury(int subject, int FromOffsetDays = -10, int ToOffsetDays = 1)
        {
            // Export flow. It authenticates, makes a new AES key and IV, and asks KSeF to prepare
            // an export of Subject2 invoices filtered by invoicing date. It then polls the job,
            // downloads and decrypts every package part into one in-memory ZIP, and stores each
            // XML entry. The offsets are days from now in UTC; the defaults -10 and 1 span ten
            // days back to one day ahead. The result carries either the server's error status or
            // code 200 with the count of newly stored invoices.
            var iloscFaktur = 0;
            InKsef2.Models.PagedInvoice pagedInvoice = new InKsef2.Models.PagedInvoice();
            pagedInvoice.Status = new StatusInfo { Description = "", Details = null, Code = 0 };
            // Subject2 is the same subject type the purchase path of PobierzFakture uses.
            // Invoicing selects the invoice date, not the storage date.
            var query = new InKsef2.Models.InvoiceQueryFilters
            {
                DateRange = new InKsef2.Models.DateRange
                {
                    From = DateTime.UtcNow.AddDays(FromOffsetDays),
                    To = DateTime.UtcNow.AddDays(ToOffsetDays),
                    DateType = InKsef2.Models.DateType.Invoicing
                },

                SubjectType = InKsef2.Models.InvoiceSubjectType.Subject2
            };

            var accessToken = "";

            // Returns the cached token while it has more than two minutes left; otherwise it runs
            // a full authentication.
            var d = await GetAuthToken();
            accessToken = d.AccessToken.Token;
            // The export is encrypted with this key. KSeF receives it RSA-wrapped in
            // EncryptionInfo, while CipherKey and CipherIv stay in memory to decrypt the parts
            // below.
            Ksef.EncryptionData encryptionData = GetEncryptionData();
            var p = new InKsef2.Models.InvoiceExportRequest { 
                Encryption = encryptionData.EncryptionInfo,
                Filters = query
            };
            using (var client = new HttpClient())
            using (var httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, Ksef.ksefBaseUrl + "/v2/invoices/exports"))
            {
                // Case-insensitive property matching for replies, and enums written as names, so
                // DateType and SubjectType go out as text rather than numbers.
                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                };
                options.Converters.Add(new JsonStringEnumConverter());
                var payload = JsonSerializer.Serialize(p, options);
                httpRequestMessage.Content = new StringContent(payload, Encoding.UTF8, "application/json");
                httpRequestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                httpRequestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                // ResponseHeadersRead returns once the headers arrive; the whole body is then read
                // as a string for both the error and the success path.
                var response = await client.SendAsync(httpRequestMessage, HttpCompletionOption.ResponseHeadersRead);
                var json = await response.Content.ReadAsStringAsync();
                // Only a 400 reply returns early here. Its description is the first detail of the
                // first exception entry in the error body.
                if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
                {
                    Models.ApiErrorResponse errorResponse = JsonSerializer.Deserialize<InKsef2.Models.ApiErrorResponse>(json, options);
                    pagedInvoice.Status.Code = (int)response.StatusCode;
                    pagedInvoice.Status.Description = errorResponse.Exception.ExceptionDetailList.FirstOrDefault().Details.FirstOrDefault();
                    return pagedInvoice;
                }
                // The reference number names the export job that the status requests below poll.
                var operationResponse = JsonSerializer.Deserialize<OperationResponse>(json, options);
                using (var clientG = new HttpClient())
                using (var httpRequestMessageG = new HttpRequestMessage(HttpMethod.Get, Ksef.ksefBaseUrl + "/v2/invoices/exports/" + operationResponse.ReferenceNumber))
                {
                    httpRequestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    httpRequestMessageG.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

                    // First status read of the export. The loop below repeats this request while
                    // the job is still running.
                    response = await clientG.SendAsync(httpRequestMessageG, HttpCompletionOption.ResponseHeadersRead);
                    Models.HttpResponseMessageExtensions.HasBody(response, httpRequestMessage.Method);
                    using (var responseStream = await response.Content.ReadAsStreamAsync(CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false))
                    using (var reader = new StreamReader(responseStream, System.Text.Encoding.UTF8))
                    {
                        var responseText = await reader.ReadToEndAsync();
                        var status = JsonSerializer.Deserialize<Models.InvoiceExportStatusResponse>(responseText, options);
                        // The clock for the two-minute polling limit starts after the first status
                        // was read.
                        var start = DateTime.UtcNow;
                        // Polls once a second, for at most two minutes, while the status code
                        // stays 100.
                        while (status.Status?.Code == 100 && DateTime.UtcNow - start < TimeSpan.FromMinutes(2)) // eksport w trakcie przygotowania
                        {
                            await Task.Delay(1000);
                            // A sent HttpRequestMessage cannot be sent again by HttpClient. Each
                            // retry therefore builds a new message and copies the URI and the
                            // Authorization header.
                            using var ponownie = new HttpRequestMessage(HttpMethod.Get, httpRequestMessageG.RequestUri);
                            ponownie.Headers.Authorization = httpRequestMessageG.Headers.Authorization;
                            status = JsonSerializer.Deserialize<Models.InvoiceExportStatusResponse>(await (await clientG.SendAsync(ponownie)).Content.ReadAsStringAsync(), options);
                        }
                        // When no package is present after polling, the server's status replaces
                        // the empty one and nothing is downloaded.
                        if (status.Package == null) // eksport nieudany albo wciąż w trakcie
                        {
                            pagedInvoice.Status = status.Status;
                            return pagedInvoice;
                        }

                        // Parts are ordered by OrdinalNumber. The first one is fetched here, and
                        // the rest are appended to the same buffer further down, so the byte order
                        // of the ZIP is kept.
                        ICollection<Models.InvoiceExportPackagePart> parts = status.Package.Parts;
                        Models.InvoiceExportPackagePart part =  parts.OrderBy(x => x.OrdinalNumber).FirstOrDefault();
                        // Part URLs are fetched with a plain GET; clientG carries no default
                        // Authorization header.
                        var httpResponseMessage = await clientG.GetAsync(part.Url);
                        var stream = await httpResponseMessage.Content.ReadAsStreamAsync();

                        try
                        {
                            // AES-CBC with PKCS7 and the same key and IV that were sent in the
                            // export request.
                            using var aes = Aes.Create();
                            aes.Key = encryptionData.CipherKey;
                            aes.IV = encryptionData.CipherIv;
                            aes.Mode = CipherMode.CBC;
                            aes.Padding = PaddingMode.PKCS7;

                            // The file name is the part name minus its last four characters, so a
                            // name ending in ".aes" loses that suffix. The file is created in the
                            // current directory.
                            using var sourceStream = new FileStream(part.PartName.Substring(0, part.PartName.Length - 4), FileMode.Create);

                            using var cryptoStream = new CryptoStream(stream, aes.CreateDecryptor(), CryptoStreamMode.Read);
                            using var ms = new MemoryStream();

                            // CopyTo runs the decryptor to the end of the first part, which strips
                            // that part's padding.
                            cryptoStream.CopyTo(ms);
                            // kolejne części paczki, odszyfrowane po kolei, dopełniają ten sam plik ZIP
                            foreach (var nastepna in parts.OrderBy(x => x.OrdinalNumber).Skip(1))
                            {
                                // Each later part gets a fresh decryptor from the same key and IV.
                                // Each part is decrypted as a separate CBC stream with its own
                                // padding, and the plain bytes are concatenated in order.
                                using var czesc = new CryptoStream(await clientG.GetStreamAsync(nastepna.Url), aes.CreateDecryptor(), CryptoStreamMode.Read);
                                czesc.CopyTo(ms);
                            }

                            var dss = new DataSet();
                            // The barcode dictionary is loaded once, before any entry is stored,
                            // because ZapiszFaktureDoBazy maps each line's GTIN through paski.
                            WczytajPaski(dss);


                            // Rewinds the buffer; after the copies the position is at the end, and
                            // ZipArchive reads from the current position.
                            ms.Position = 0;
                            using (var archive = new System.IO.Compression.ZipArchive( ms, System.IO.Compression.ZipArchiveMode.Read))
                            {
                                foreach (var entry in archive.Entries)
                                {
                                    // Entries whose name starts with "_" are skipped; every other
                                    // entry is treated as invoice XML.
                                    var s = entry.FullName.Substring(0, 1);
                                    if (s!="_")
                                    {
                                        // Path.Combine with an empty first part returns the entry
                                        // name as it is. Each XML is therefore also extracted into
                                        // the current directory, and a file that already exists is
                                        // left unchanged.
                                        var destinationPath = Path.Combine("", entry.FullName);

                                        if (!File.Exists(destinationPath))
                                        {
                                            entry.ExtractToFile(destinationPath);
                                        }

                                        using (var entryStream = entry.Open())
                                        using (var readerZip = new StreamReader(entryStream, System.Text.Encoding.UTF8))
                                        {
                                            var responseText2 = readerZip.ReadToEnd();
                                            var invoice = new InKsef2.Models.InvoiceSummary();
                                            // The KSeF number is the entry name up to its first
                                            // dot; for example, "N.xml" gives "N".
                                            invoice.KsefNumber = entry.FullName.Split('.')[0];
                                            var c = await ZapiszFaktureDoBazy(responseText2, invoice);
                                            // ZapiszFaktureDoBazy returns an empty string when the
                                            // invoice is already in dokksef or storing failed, so
                                            // only newly written invoices are counted.
                                            iloscFaktur += c.Length>0?1:0;
                                        }
                                    }
                                }
                            }
                        }
                        finally
                        {
                            // Disposes the downloaded first-part stream whether decryption and
                            // storing finish or throw.
                            if (stream is not null)
                            {
                                await stream.DisposeAsync();
                            }
                        }
                        // Success reports code 200; for example, three new invoices give the
                        // description "Wczytano:3 faktur".
                        pagedInvoice.Status.Code = 200;
                        pagedInvoice.Status.Description = $"Wczytano:{iloscFaktur} faktur";
                        return pagedInvoice;
                    }
                }
            }
        }

        /// <summary>
        /// Barcodes come from sltowarow plus aliases from paski_aliasy, where alias rows get
        /// "------" as their name. Rows are grouped by trimmed barcode and the smallest ind_typ is
        /// taken. The dictionary key is the trimmed barcode, and the value joins the trimmed
        /// ind_typ and name with a tab.
        /// </summary>
        void WczytajPaski(DataSet dss)
        {
            var sqlt = "SELECT    MIN(ind_typ) AS ind_typ,   pasek ,coalesce(nazw_mat,'') nazw_mat FROM ( SELECT ind_typ, pasek,nazw_mat FROM sltowarow    UNION ALL   SELECT ind_typ, pasek,'------' as nazw_mat FROM paski_aliasy) x GROUP BY trim(pasek);";

            b.FillLocal(dss, "paski", sqlt);
            paski = new Dictionary<string, string>();
            paski = dss.Tables["paski"].AsEnumerable().ToDictionary(row => row.Field<string>("pasek").Trim(), row => row.Field<string>("ind_typ").Trim()+"\t"+ row.Field<string>("nazw_mat").Trim());
        }

        /// <summary>
        /// Reads response content.
        /// </summary>
        /// <param name="resp">Response message.</param>
        /// <param name="ct">Cancellation token.</param>
        /// <returns>Response content.</returns>
        private static async Task<string?> ReadContentAsync(HttpResponseMessage resp, CancellationToken ct)
        {
            // A missing response or missing content yields null instead of throwing, so callers
            // can pass any reply.
            if (resp?.Content == null)
                return null;

            // To Task -> ustawiamy ConfigureAwait(false), bo nie potrzebujemy kontekstu synchronizacji
            return await resp.Content
                             .ReadAsStringAsync(ct)
                             .ConfigureAwait(false);
        }

        /// <summary>
        /// Sends invoices in an online session.
        /// </summary>
        /// <param name="program">Program.</param>
        /// <param name="dokumentFaktura">"d" for document, otherwise invoice.</param>
        /// <param name="idems">Comma separated ids.</param>
        public async Task<List<InKsef2.Models.SessionInvoice>> WyslijFakture(string program, string dokumentFaktura, string idems  ="0" )
        {
            // "d" keys the ksef table by idd; any other value keys it by idf. All ids are sent in
            // one online session. The list gets an entry for each generation failure, each
            // invoice's final or error status, and each failed database write. If no invoice
            // reaches the status step, the list stays empty.
            var iddf = dokumentFaktura == "d" ? "idd" : "idf";
            int id = 0;
            var openSessionResponseReferenceNumber = "";
            string accessToken = "";
            string fakturaXmlDoWyslania = "";
            var data = DateTime.Now;
            
            DataSet ds = new DataSet();
            List<InKsef2.Models.SessionInvoice> sessionInvoiceList = new List<InKsef2.Models.SessionInvoice>();

            //sessionInvoice status
            // 100	Oczekuje na otwarcie sesji
            // 105	Otwieranie sesji
            // 150	Sesja w aktywna
            // 200	Sesja zamknięta pomyślnie
            // 415	Sesja zamknięta, przetwarzanie dokumentów uwierzytelniających
            // 405	Sesja zamknięta, nie przesłano żadnej faktury
            // 410	Sesja anulowana
            // 430	Bład otwarcia sesji interaktywnej
            // 435	Bład zamknięcia sesji interaktywnej
                 
            InKsef2.Models.SessionInvoice sessionInvoice = new InKsef2.Models.SessionInvoice { Status = new StatusInfo { Description = "", Details = new List<string> { "Początek, brak faktur do wysłania?" }, Code = 0 }};

            try
            {
                // The token, the encryption key and the session are created once and shared by
                // every invoice in the loop.
                var d = await GetAuthToken();
                accessToken = d.AccessToken.Token;
                // Opening the session hands KSeF the RSA-wrapped key, so every invoice in this
                // session has to be encrypted with exactly this key and IV.
                Ksef.EncryptionData encryptionData = GetEncryptionData();

                Ksef.OpenOnlineSessionResponse openSessionResponse = await OpenOnlineSessionAsync(encryptionData, accessToken);
                var b1 = openSessionResponse.ReferenceNumber.Length;
                // Kept in a variable declared outside the try block so that the finally block can
                // close the session on every exit path.
                openSessionResponseReferenceNumber = openSessionResponse.ReferenceNumber;
                await Polaczenie.Syslog(polac + "Session refNumber: " + openSessionResponse.ReferenceNumber,false);
#pragma warning disable 168

                List<Ksef.SendInvoiceResponse> sendInvoiceResponseList = new List<Ksef.SendInvoiceResponse>();
                var xmlFaktur = new Dictionary<int, string>(); // treść wysłanej faktury wg id
                // Ids are parsed from the comma-separated text; for example, "12,15" sends 12 and
                // then 15, and the default "0" sends id 0.
                var ids = idems.Split(',').Select(x => x.ToInt()).ToArray();
                // A 1-based position in the id list. The first invoice is special: RobEFaktureXml
                // receives true for it, and a send error on it ends the whole call.
                int ii = 0;
                foreach (int item in ids)
                {
                    id = item;
                    ii++;
                    // Looks up a previously stored row. A missing row, or one whose error column
                    // is not "0", means the XML is generated again. A row with error "0" resends
                    // its stored XML instead.
                    var sql = $"select * from ksef where {iddf}={id}";
                    b.FillLocal(ds, "ksef", sql);
                    if (ds.Tables["ksef"].Rows.Count == 0 || ds.Tables["ksef"].Rows[0]["error"].ObjToStringTrim() != "0")
                    {
                        var ef = new EFaktura();

                        // A generation error is added to the list and logged, and the loop goes on
                        // to the next id without sending anything for this one.
                        InKsef2.Models.FakturaXmlResponse  fakturaXmlResponse =  await ef.RobEFaktureXml(program, dokumentFaktura, id,  ii==1);
                        if (fakturaXmlResponse.Error > 0)
                        {
                            sessionInvoiceList.Add(new InKsef2.Models.SessionInvoice { Status = new StatusInfo { Code = fakturaXmlResponse.ErrorCode, Description = string.Join(',',fakturaXmlResponse.Errors), Details = fakturaXmlResponse.Errors } });
                            await Polaczenie.Syslog($"{polac}Invoice refNumber: błąd {fakturaXmlResponse.ErrorCode}: {string.Join(',', fakturaXmlResponse.Errors)}", true);
                            continue;
                        }
                        fakturaXmlDoWyslania = fakturaXmlResponse.Faktura;
                        data = fakturaXmlResponse.Data;
                    }
                    else
                    {
                        DataRow dr = ds.Tables["ksef"].Rows[0];
                        // A row without error but with empty XML stops the whole batch. The list
                        // collected so far is returned, and the finally block still closes the
                        // session.
                        if (dr["ksef"].ToString().Puste())// brak faktury
                        {
                            await Polaczenie.Syslog(polac + "Brak nr KSEF a nie było błędu przy wysyłce, wpisz do pola error cokolwiek ", true);
                            return sessionInvoiceList;
                        }
                        else
                        {
                            fakturaXmlDoWyslania = dr["ksef"].ToString();
                        }
                    }
                    // The XML is sent as its UTF-8 bytes, and the hash and size in the request are
                    // computed from exactly these bytes.
                    using (MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(fakturaXmlDoWyslania)))
                    {
                        var bs = memoryStream.ToArray();

                        var sendInvoiceResponse = await SendEncryptedInvoiceXMLAsync(id, openSessionResponse.ReferenceNumber, encryptionData, bs, Ksef.nip, accessToken, fakturaXmlDoWyslania);
                        // Any status code other than 200 counts as a send failure. A reply with no
                        // Status object at all is treated as success.
                        if (sendInvoiceResponse.Status != null && sendInvoiceResponse.Status.Code != 200)
                        {
                            var detStr = "";
                            if (sendInvoiceResponse.Status.Details.Count>0)
                                detStr = string.Join(',', sendInvoiceResponse.Status.Details);

                            await Polaczenie.Syslog($"{polac}Invoice refNumber: błąd {sendInvoiceResponse.Status.Code}: {sendInvoiceResponse.Status.Description}, {detStr}", true);

                            // A failure on the first invoice returns at once with only that
                            // status. Failures on later invoices are logged, and the loop
                            // continues.
                            if (ii == 1)
                            {
                                sessionInvoice = new InKsef2.Models.SessionInvoice();
                                sessionInvoice.Status = sendInvoiceResponse.Status;
                                sessionInvoiceList.Add(sessionInvoice);
                                return sessionInvoiceList;
                            }
                        }
                        else
                        {
                            // The id tags the reply so that the status pass can find its XML in
                            // xmlFaktur and its row in the ksef table.
                            sendInvoiceResponse.id = id;
                            sendInvoiceResponseList.Add(sendInvoiceResponse );
                            xmlFaktur[id] = fakturaXmlDoWyslania;
                            
                            // Records the send right away, with the link, hash, references and QR
                            // code but without a KSeF number. An existing row for this id is not
                            // touched here.
                            ZapiszFaktureDoKsef(fakturaXmlDoWyslania, id,  sendInvoiceResponse,  openSessionResponse, data, iddf);
                            await Polaczenie.Syslog(polac + "Invoice refNumber: " + sendInvoiceResponse.ReferenceNumber);
                        }


                    }
                    
                }
                // Second pass, run after every invoice has been posted: wait until the session has
                // processed them, then read each invoice's final status.
                foreach (Ksef.SendInvoiceResponse sendInvoiceResponse in sendInvoiceResponseList)
                {
                    fakturaXmlDoWyslania = xmlFaktur[sendInvoiceResponse.id];
                    // Waits until failed plus successful equals the session's invoice count, for
                    // at most one minute. It is called again for each invoice, and once the counts
                    // match it returns after a single request.
                    var statusAfterSend = await GetSessionStatusUntilInvoiceCountAvailableAsync(openSessionResponse.ReferenceNumber, accessToken, sendInvoiceResponseList.Count);
                    await Polaczenie.Syslog(polac + "------------------------------------------");
                    await Polaczenie.Syslog($"{polac}****statusAfterSend******({sendInvoiceResponse.id}): {statusAfterSend.Status.Description}");
                    // Without a reference number or hash the invoice status cannot be queried, so
                    // code 996 is recorded with both values.
                    if (sendInvoiceResponse.ReferenceNumber == null || sendInvoiceResponse.InvoiceHash == null)
                    {
                        sessionInvoice = new InKsef2.Models.SessionInvoice { Status = new StatusInfo { Code = 996, Description = "Error:sendInvoiceResponse.ReferenceNumber=" + sendInvoiceResponse.ReferenceNumber + "\r\n" +
                            "sendInvoiceResponse.InvoiceHash=" + sendInvoiceResponse.InvoiceHash } };

                        sessionInvoiceList.Add(sessionInvoice);
                    }
                    else
                    {
                        // Polls this invoice until IsFinalStatus accepts its code, or until two
                        // minutes pass, which throws and ends in the 997 handler.
                        sessionInvoice = await GetOnlineSessionInvoiceStatusAsync(openSessionResponse.ReferenceNumber,  sendInvoiceResponse.ReferenceNumber,  accessToken);
                        sessionInvoiceList.Add(sessionInvoice);
                        if (sessionInvoice.Status.Code == 200)
                        {
                            // The hash arrives as standard Base64, while the link needs the
                            // URL-safe form, so it is decoded to bytes and re-encoded. The link is
                            // the base URL, the NIP, the date derived from the XML by DataP_1 as
                            // dd-MM-yyyy, and the hash.
                            var InvoiceHash = StringExtensions.EncodeBase64UrlToString(Convert.FromBase64String(sessionInvoice.InvoiceHash ));
                            DateTime data2 = b.DataP_1(fakturaXmlDoWyslania);
                            var link = $"{Ksef.ksefBaseUrl}/client-app/invoice/{Ksef.nip}/{data2.ToString("dd-MM-yyyy")}/{InvoiceHash}";
                            var qrcode =  GenerujQrCodeFaktury64(Ksef.nip, sessionInvoice.InvoiceHash , data2, 300);
                            // Marks the row as done with the KSeF number, link, Base64 PNG QR
                            // code, references and error "0". Because of error "0", a later call
                            // for this id resends the stored XML instead of regenerating it.
                            var sqls = $"update ksef set KsefeNumber={sessionInvoice.KsefNumber.ToSql0()}, data={DateTime.Now.ToSql()}, ksefrefno={link.ToSql0()}, ksefx={qrcode.ToSql()}, refno={sessionInvoice.ReferenceNumber.ToSql0()}, ElementReferenceNumber={sessionInvoice.InvoiceHash.ToSql0()}, SessionReferenceNumber={openSessionResponse.ReferenceNumber.ToSql0()}, error='0' " +
                                $" where {iddf}={sendInvoiceResponse.id}";
                            int cxs = b.WriteLocalNQ(sqls);
                            // A -3 result is accepted. Any other negative result adds a 998 entry
                            // that carries the failing SQL text.
                            if (cxs < 0 && cxs != -3)  //duplikat
                            {
                                sessionInvoice = new InKsef2.Models.SessionInvoice { Status = new StatusInfo { Code = 998, Description = $"Error:kod:{cxs}\r\n" +
                                    $"-1 otwarcie bazy, -2 błąd zapytania -3 duplikat {sqls}" } };
                                sessionInvoiceList.Add(sessionInvoice);
                            }
                        }
                        var sessionReferenceNumber = openSessionResponse.ReferenceNumber;
                        // Code 440 marks a duplicate of an invoice sent before. When KSeF names
                        // the original session, the original KSeF number and session reference
                        // replace the current ones, so the row points at the first submission.
                        if (sessionInvoice.Status.Code == 440)
                        {
                            if (!(sessionInvoice.Status.Extensions.OriginalSessionReferenceNumber ?? "").Puste())
                            {
                                sessionInvoice.KsefNumber = sessionInvoice.Status.Extensions.OriginalKsefNumber;
                                sessionReferenceNumber = sessionInvoice.Status.Extensions.OriginalSessionReferenceNumber;
                            }
                            var InvoiceHash = StringExtensions.EncodeBase64UrlToString(Convert.FromBase64String(sessionInvoice.InvoiceHash));
                            DateTime data2 = b.DataP_1(fakturaXmlDoWyslania);
                            var link = $"{Ksef.ksefBaseUrl}/client-app/invoice/{Ksef.nip}/{data2.ToString("dd-MM-yyyy")}/{InvoiceHash}";
                            var qrcode = GenerujQrCodeFaktury64(Ksef.nip, sessionInvoice.InvoiceHash, data2, 300);
                            string ssqls = "";
                            // A fresh read of this id. With no row yet, an insert is prepared;
                            // with an existing row, the update built below replaces that insert.
                            var sql = $"select * from ksef where {iddf}={sendInvoiceResponse.id}";
                            b.FillLocal(ds, "ksefjest", sql);
                            if (ds.Tables["ksefjest"].Rows.Count == 0)
                            {
                                try
                                {
                                    ssqls = $"insert ksef ({iddf},data,KsefeNumber,ksefrefno,ksef,ElementReferenceNumber,refno,SessionReferenceNumber,ksefx ) values (" +
                                        $"{sendInvoiceResponse.id.ToSql()},{DateTime.Now.ToSql()},{ sessionInvoice.KsefNumber.ToSql0()}," +
                                        $"{link.ToSql0()},{fakturaXmlDoWyslania.ToSql0()},{sessionInvoice.InvoiceHash.ToSql0()},{sessionInvoice.ReferenceNumber.ToSql0()}," +
                                        $"{ sessionReferenceNumber.ToSql0()}, {qrcode.ToSql0()})";
                                }
                                catch (Exception e1 )  { }
                            }
                            sql = $"select * from ksef where {iddf}={sendInvoiceResponse.id}";
                            b.FillLocal(ds, "ksef", sql);
                            if (ds.Tables["ksef"].Rows.Count > 0)
                            {
                                DataRow rr = ds.Tables["ksef"].Rows[0];
                                // A hash already stored in the row takes precedence. The link and
                                // QR code are rebuilt from that hash and from the date in the
                                // stored XML.
                                if (!rr["ElementReferenceNumber"].ObjToString().Puste())
                                {
                                    sessionInvoice.InvoiceHash = rr["ElementReferenceNumber"].ObjToString();
                                    InvoiceHash = StringExtensions.EncodeBase64UrlToString(Convert.FromBase64String(sessionInvoice.InvoiceHash));
                                    data2 = b.DataP_1(rr["ksef"].ObjToString());
                                    link = $"{Ksef.ksefBaseUrl}/client-app/invoice/{Ksef.nip}/{data2.ToString("dd-MM-yyyy")}/{InvoiceHash}";
                                    qrcode = GenerujQrCodeFaktury64(Ksef.nip, sessionInvoice.InvoiceHash, data2, 300);
                                }
                                    // The update fills only empty columns from the duplicate
                                    // reply. It always refreshes the link and QR code, and it
                                    // resets data to now when the stored date is more than a month
                                    // old.
                                    ssqls = $"update ksef set errors='uzupełniono duplikatem faktury'" +
                                $"{ (rr["data"].ObjToDateTime() < DateTime.Now.AddMonths(-1) ? ",data="+DateTime.Now.ToSql():"")}" +
                                $"{ (rr["KsefeNumber"].ObjToString().Puste() ? ",KsefeNumber="+ sessionInvoice.KsefNumber.ToSql0() : "")}" +
                                ",ksefrefno=" + link.ToSql0() +
                                $"{(rr["ksef"].ObjToString().Puste() ? ",ksef=" + fakturaXmlDoWyslania.ToSql0() : "")}" +
                                $"{(rr["ElementReferenceNumber"].ObjToString().Puste() ? ",ElementReferenceNumber=" +sessionInvoice.InvoiceHash.ToSql0() : "")}" +
                                $"{(rr["refno"].ObjToString().Puste() ? ",refno=" +sessionInvoice.ReferenceNumber.ToSql0() : "")}" +
                                 $"{(rr["SessionReferenceNumber"].ObjToString().Puste() ? ",SessionReferenceNumber="+sessionReferenceNumber.ToSql0() : "")}" +
                                 ",ksefx=" + qrcode.ToSql0() +
                                    $" where {iddf}={sendInvoiceResponse.id}";
                            }

                            // Both the insert and the update contain commas, so this runs whenever
                            // one of them was built. ssqls stays empty only if building the insert
                            // threw.
                            if (ssqls.IndexOf(',') > 0)
                            {
                                int cx = b.WriteLocalNQ(ssqls);
                                if (cx < 0 && cx != -3)  //duplikat
                                {
                                    sessionInvoice = new InKsef2.Models.SessionInvoice
                                    {
                                        Status = new StatusInfo
                                        {
                                            Code = 998,
                                            Description = $"Error:kod:{cx}\r\n-1 otwarcie bazy, -2 błąd zapytania -3 duplikat {ssqls}"
                                        }
                                    };
                                    sessionInvoiceList.Add(sessionInvoice);
                                }
                            }
                        }
                        // Code 450 stores the error code and the description with its details in
                        // the row. Since error is then not "0", the next call for this id
                        // regenerates its XML.
                        if (sessionInvoice.Status.Code == 450)
                        {
                            var err1 = sessionInvoice.Status.Description+": " + String.Join(", ", sessionInvoice.Status.Details);
                            var sql1 = $"update ksef set error={sessionInvoice.Status.Code}," +
                                $" errors={err1.ToSql()} " +
                                $" where  {iddf} ={sendInvoiceResponse.id}";
                            b.WriteLocalNQ( sql1);
                        }
                        await Polaczenie.Syslog($"{polac}sessionInvoice: {sessionInvoice.Status.Description}, KSeF nr:{sessionInvoice.KsefNumber}");
                    }
                }

                
#pragma warning restore 168

                // Closes the session after the status pass; the finally block sends a close
                // request again on every exit.
                await CloseOnlineSessionAsync(openSessionResponse.ReferenceNumber, accessToken);
                await Polaczenie.Syslog(polac + "Zamknięcie sesji: " + openSessionResponse.ReferenceNumber);
                // The summary log uses only sessionInvoice, which holds the last status set in the
                // loop, not a total for the batch.
                if (sessionInvoice.Status.Code == 200)
                {
                    await Polaczenie.Syslog(polac + "Faktura przesłana numer KSeF: " + sessionInvoice.KsefNumber);
                }
                else
                {
                    await Polaczenie.Syslog(polac + polac + "Błąd przesłania faktury do KSeF:");
                    await Polaczenie.Syslog($"{polac}Kod błędu:{sessionInvoice.Status.Code}");
                    await Polaczenie.Syslog(polac + "Kod opis:" + sessionInvoice.Status.Description);
                    foreach (string item in sessionInvoice.Status.Details?.ToArray() ?? [] )
                    {
                        await Polaczenie.Syslog(polac + "*** " + item);
                    }

                }
            }
            catch (Exception ex)
            {
                // Any exception ends the batch with code 997 and the exception message as the
                // description.
                sessionInvoice = new InKsef2.Models.SessionInvoice { Status = new StatusInfo { Code = 997, Description = ex.Message } };
                sessionInvoiceList.Add(sessionInvoice);

            }
            finally
            {
                // Runs on every exit from the try block, including the early returns inside the
                // loop.
                await CloseOnlineSessionAsync(openSessionResponseReferenceNumber, accessToken);
            }

            return sessionInvoiceList;
        }

        /// <summary>
        /// Sends one document id, keyed by idd, in offline mode and returns the last list entry.
        /// Last throws InvalidOperationException when the list is empty, for example when the
        /// stored row has no XML.
        /// </summary>
        public async Task<InKsef2.Models.SessionInvoice> WyslijFaktureOffLine(string program, int id)
        {
            offline = true;
            var lista = await WyslijFakture(program, "d", id.ToString());
            return lista.Last();
        }

        /// <summary>
        /// Closes online session.
        /// </summary>
        /// <param name="sessionReferenceNumber">Session reference number.</param>
        /// <param name="accessToken">Access token.</param>
        private async Task CloseOnlineSessionAsync(string sessionReferenceNumber, string accessToken)
        {
            // The reference is URL-escaped. The reply body is opened and then discarded, and its
            // status code is not examined.
            var url = Ksef.ksefBaseUrl + "/v2/sessions/online/" + Uri.EscapeDataString(sessionReferenceNumber) + "/close";

            using (var httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, url))
            {
                httpRequestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                using (var detailsClient = new HttpClient())
                using (var responseStream = await (await detailsClient.SendAsync(httpRequestMessage, HttpCompletionOption.ResponseHeadersRead)).Content.ReadAsStreamAsync().ConfigureAwait(continueOnCapturedContext: false))
                {
                }
            }
        }

        /// <summary>
        /// Gets the online session invoice status in the KSeF system.
        /// </summary>
        private async Task<InKsef2.Models.SessionInvoice> GetOnlineSessionInvoiceStatusAsync(string sessionReferenceNumber,  string invoiceReferenceNumber,string accessToken,TimeSpan? pollingInterval = null, TimeSpan? timeout = null            )
        {
            // Defaults: poll every two seconds and throw TimeoutException after two minutes.
            pollingInterval ??= TimeSpan.FromSeconds(2);
            timeout ??= TimeSpan.FromMinutes(2);
            using var client = new HttpClient();

            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken); 
            var url = $"{Ksef.ksefBaseUrl}/v2/sessions/{sessionReferenceNumber}/invoices/{invoiceReferenceNumber}";

            await Polaczenie.Syslog(polac + "Sprawdzanie statusu faktury pod adresem: " + url);

            var start = DateTime.UtcNow;
            await Task.Delay(100);

            await Polaczenie.Syslog(polac + "Rozpoczęto oczekiwanie na finalny status faktury id");
            while (true)
            {
                // --- TIMEOUT ---
                if (DateTime.UtcNow - start > timeout)
                    throw new TimeoutException("Timeout while waiting for final KSeF invoice status.");

                // --- POBRANIE STATUSU ---
                var response = await client.GetAsync(url);
                var json = await response.Content.ReadAsStringAsync();
                await Polaczenie.Syslog($"{polac}Odebrano odpowiedź: {response.StatusCode} ");

                // A non-success HTTP reply is returned at once as a status carrying that HTTP code
                // and the raw body. IsFinalStatus is never consulted for it.
                if (!response.IsSuccessStatusCode)
                {
                    return new InKsef2.Models.SessionInvoice { Status = new StatusInfo { Code = (int)response.StatusCode, Description = json ,Details  = new List<string> { "Błąd wysyłki" } } };
                }

                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                };
                options.Converters.Add(new JsonStringEnumConverter());
                // The reply is deserialized on every pass; only its Status code decides whether
                // polling stops.
                var status = JsonSerializer.Deserialize<InKsef2.Models.SessionInvoice>(json, options);

                // A reply without Status throws inside this block. The empty catch swallows it,
                // and the loop polls again after the interval.
                try
                {
                    await Polaczenie.Syslog($"{polac}status.Status.Code: {status.Status.Code}  {status.Status.Description}");

                    if (IsFinalStatus(status.Status.Code))
                        return status;
                }
                catch (Exception ex) { }
                // --- Odczekiwanie 2 sek. ---
                await Task.Delay(pollingInterval.Value);
            }
        }

        /// <summary>
        /// True ends polling. Code 150 and any code not listed, such as 100, keep polling until the
        /// timeout.
        /// </summary>
        private static bool IsFinalStatus(int code) =>
            code switch
            {
                150 => false,
                200 => true,   // KSeF zaakceptował fakturę
                440 => true,   //faktura byłą już wysłana  Duplikat faktury
                414 => true,   //sesja anulowana
                410 => true,   //Faktura zakończona, wymagane dokumenty uwierzytelniające
                430 => true,   //sesja anulowana
                435 => true,   //sesja anulowana
                450 => true,   //błąd walidacji faktury xml
                500 => true,   //Niepoprawny format faktury
                550 => true,   //Faktura odrzucona Zmiana danych podatnika
                _ => false
            };

        /// <summary>
        /// Gets session status until invoice count available.
        /// </summary>
        /// <param name="sessionReferenceNumber">Session reference number.</param>
        /// <param name="accessToken">Access token.</param>
        /// <param name="invoiceCount">Invoice count to wait for.</param>
        /// <returns>Session status response.</returns>
        private async Task<Ksef.SessionStatusResponse> GetSessionStatusUntilInvoiceCountAvailableAsync(string sessionReferenceNumber, string accessToken, int invoiceCount)
        {
            // Returns as soon as failed plus successful equals InvoiceCount, with missing counts
            // read as 0. After one minute without a match it returns the last reply it got.
            // Thread.Sleep blocks the calling thread for each one-second pause.
            TimeSpan timeout = TimeSpan.FromMinutes(1);
            DateTime startTime = DateTime.UtcNow;
            Ksef.SessionStatusResponse? statusResponse = null;

            while (true)
            {
                if (DateTime.UtcNow - startTime > timeout)
                    return statusResponse;
                statusResponse = await GetSessionStatusAsync(sessionReferenceNumber, accessToken);
                if (statusResponse.FailedInvoiceCount.ObjToInt() + statusResponse.SuccessfulInvoiceCount.ObjToInt() == statusResponse.InvoiceCount)
                {
                    break;
                }
                await Polaczenie.Syslog($"{polac}:{DateTime.UtcNow - startTime} - sAS: " +
                    $"{statusResponse.FailedInvoiceCount.ObjToInt()},{statusResponse.SuccessfulInvoiceCount.ObjToInt()},{statusResponse.InvoiceCount}",false);
                Thread.Sleep(1_000);
            }

            return statusResponse;
        }

        /// <summary>
        /// Gets session status.
        /// </summary>
        /// <param name="sessionReferenceNumber">Session reference number.</param>
        /// <param name="accessToken">Access token.</param>
        /// <returns>Session status response.</returns>
        private async Task<Ksef.SessionStatusResponse> GetSessionStatusAsync(string sessionReferenceNumber, string accessToken)
        {
            // The reply is deserialized straight from the stream, whatever its HTTP status code.
            var url = Ksef.ksefBaseUrl + "/v2/sessions/" + sessionReferenceNumber;

            using (var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, url))
            {
                httpRequestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

                using (var httpClient = new HttpClient())
                using (var httpResponseMessage = await httpClient.SendAsync(httpRequestMessage, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(continueOnCapturedContext: false))
                using (var responseStream = await httpResponseMessage.Content.ReadAsStreamAsync().ConfigureAwait(continueOnCapturedContext: false))
                {
                    var options = new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    };
                    options.Converters.Add(new JsonStringEnumConverter());
                    return JsonSerializer.Deserialize<Ksef.SessionStatusResponse>(responseStream, options);
                }
            }
        }

        /// <summary>
        /// Writes the first ksef row right after a successful send, keyed by idd or idf. If a row
        /// for this id already exists, nothing is written here, and the status pass updates that
        /// row later.
        /// </summary>
        private  void ZapiszFaktureDoKsef(string fakturaXmlDoWyslania, int id,  Ksef.SendInvoiceResponse sendInvoiceResponse, Ksef.OpenOnlineSessionResponse openSessionResponse,DateTime  data, string iddf)
        {
            // The link and QR code use the hash of the plain XML, re-encoded as Base64url, and the
            // date DataP_1 derives from the XML.
            var InvoiceHash = StringExtensions.EncodeBase64UrlToString(Convert.FromBase64String(sendInvoiceResponse.InvoiceHash));
            DateTime data2 = b.DataP_1(fakturaXmlDoWyslania);
            var link = $"{Ksef.ksefBaseUrl}/client-app/invoice/{Ksef.nip}/{data2.ToString("dd-MM-yyyy")}/{InvoiceHash}";
            var qrcode = GenerujQrCodeFaktury64(Ksef.nip, sendInvoiceResponse.InvoiceHash, data2, 300);
            DataSet ds = new DataSet();
            b.FillLocal(ds, "ksefjest", $"select * from ksef where {iddf}={sendInvoiceResponse.id}");
            if (ds.Tables["ksefjest"].Rows.Count == 0)
            {
                var ssqls = $"insert ksef ({iddf},data,ksefrefno,ksef,ElementReferenceNumber,refno,SessionReferenceNumber,ksefx ) values (" +
                                        $"{id.ToSql()},{DateTime.Now.ToSql()}," +
                                        $"{link.ToSql0()},{fakturaXmlDoWyslania.ToSql0()},{sendInvoiceResponse.InvoiceHash.ToSql0()},{sendInvoiceResponse.ReferenceNumber.ToSql0()}," +
                                        $"{openSessionResponse.ReferenceNumber.ToSql0()}, {qrcode.ToSql()})";
                b.WriteLocalNQ(ssqls);
            }
        }

        /// <summary>
        /// Encrypts the plain bytes with the session key, then hashes and measures both the plain
        /// and the encrypted bytes. KSeF receives all four values plus the Base64 ciphertext.
        /// </summary>
        private async Task<Ksef.SendInvoiceResponse> SendEncryptedInvoiceXMLAsync(int id, string sessionReferenceNumber, Ksef.EncryptionData encryptionData, byte[] invoice, string nip, string accessToken, string fakturaXmlDoWyslania)
        {

            var encryptedInvoice = EncryptBytesWithAES256(invoice, encryptionData.CipherKey, encryptionData.CipherIv);
            Ksef.FileMetadata invoiceMetadata = GetMetaData(invoice);
            Ksef.FileMetadata encryptedInvoiceMetadata = GetMetaData(encryptedInvoice);



            var sendInvoiceRequest = new Ksef.SendInvoiceRequest
            {
                InvoiceHash = invoiceMetadata.HashSHA,
                InvoiceSize = invoiceMetadata.FileSize,
                EncryptedInvoiceHash = encryptedInvoiceMetadata.HashSHA,
                EncryptedInvoiceSize = encryptedInvoiceMetadata.FileSize,
                EncryptedInvoiceContent = Convert.ToBase64String(encryptedInvoice),
                OfflineMode = offline
            };

            // Wywołanie /sessions/online z invoicePayload
            var sendInvoiceResponse = await SendOnlineSessionInvoiceAsync(sendInvoiceRequest, sessionReferenceNumber, accessToken);

            // The plain-XML SHA-256 in Base64 is written onto the reply, because the link and QR
            // code are built from it later.
            sendInvoiceResponse.InvoiceHash = invoiceMetadata.HashSHA;
            return sendInvoiceResponse;

        }

        /// <summary>
        /// Sends online session invoice.
        /// </summary>
        /// <param name="sendOnlineInvoiceRequest">Send invoice request.</param>
        /// <param name="sessionReferenceNumber">Session reference number.</param>
        /// <param name="accessToken">Access token.</param>
        /// <returns>Send invoice response.</returns>
        private async Task<Ksef.SendInvoiceResponse> SendOnlineSessionInvoiceAsync(Ksef.SendInvoiceRequest sendOnlineInvoiceRequest, string sessionReferenceNumber, string accessToken)
        {
            // Serialized with default options, so property names go out as declared in the request
            // class.
            var payload = JsonSerializer.Serialize(sendOnlineInvoiceRequest);
            using (var client = new HttpClient())
            {
                var httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, Ksef.ksefBaseUrl + "/v2/sessions/online/" + Uri.EscapeDataString(sessionReferenceNumber) + "/invoices");
                httpRequestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                httpRequestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                httpRequestMessage.Content = new StringContent(payload, Encoding.UTF8, "application/json");

                var response = await client.SendAsync(httpRequestMessage, HttpCompletionOption.ResponseHeadersRead);
                // The reply is read and deserialized regardless of its HTTP status; a failure
                // shows up in the Status the caller checks.
                var json = await response.Content.ReadAsStringAsync();

                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                };
                options.Converters.Add(new JsonStringEnumConverter());
                var sendInvoiceResponse = JsonSerializer.Deserialize<Ksef.SendInvoiceResponse>(json, options);

                return sendInvoiceResponse;
            }
        }

        /// <summary>
        /// Returns the SHA-256 of the bytes in standard Base64 and the byte length. For example, an
        /// empty array gives length 0 and the hash of empty input.
        /// </summary>
        public Ksef.FileMetadata GetMetaData(byte[] file)
        {
            string sha256 = "";
            using (SHA256 algorithm = SHA256.Create())
                sha256 = Convert.ToBase64String(algorithm.ComputeHash(file));

            var fileSize = file.Length;

            return new Ksef.FileMetadata
            {
                FileSize = fileSize,
                HashSHA = sha256,
            };
        }


        /// <summary>
        /// AES-256-CBC with PKCS7. The output is the input rounded up to the next multiple of 16.
        /// For example, 100 bytes give 112, and 32 bytes give 48, because PKCS7 always adds at
        /// least one byte of padding.
        /// </summary>
        public byte[] EncryptBytesWithAES256(byte[] content, byte[] key, byte[] iv)
        {
            using var aes = CreateConfiguredAes(key, iv);
            using var transform = aes.CreateEncryptor();

            using var binaryContent = BinaryData.FromBytes(content).ToStream();
            using var outputStream = new MemoryStream();
            using var cryptoStream = new CryptoStream(outputStream, transform, CryptoStreamMode.Write);

            binaryContent.CopyTo(cryptoStream);
            // FlushFinalBlock writes the padded last block; without it the last block would be
            // missing from outputStream.
            cryptoStream.FlushFinalBlock();

            // Rewinds the buffer so that BinaryData reads the whole ciphertext from its start.
            outputStream.Position = 0;
            return BinaryData.FromStream(outputStream).ToArray();
        }

        /// <summary>
        /// Creates configured AES object.
        /// </summary>
        /// <param name="key">AES 256 key.</param>
        /// <param name="iv">Initialization vector.</param>
        /// <returns>Configured AES object.</returns>
        private static Aes CreateConfiguredAes(byte[] key, byte[] iv)
        {
            // CBC, PKCS7 and a 128-bit block. The IV has to be 16 bytes to match the block size,
            // and the key sets the final key size.
            var aes = Aes.Create();
            aes.KeySize = 256;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.BlockSize = 128;
            aes.Key = key;
            aes.IV = iv;
            return aes;
        }

        /// <summary>
        /// Sends only the wrapped key and the IV, together with the form code, schema version and
        /// value that Ksef derives from systemCode (default Ksef.DefaultSystemCode).
        /// </summary>
        public async Task<Ksef.OpenOnlineSessionResponse> OpenOnlineSessionAsync(Ksef.EncryptionData encryptionData, string accessToken, InKsef2.Models.SystemCode systemCode = Ksef.DefaultSystemCode)
        {
           
            var request = new Ksef.OpenOnlineSessionRequest
            {
                Encryption = new InKsef2.Models.EncryptionInfo
                {
                    EncryptedSymmetricKey = encryptionData.EncryptionInfo.EncryptedSymmetricKey,
                    InitializationVector = encryptionData.EncryptionInfo.InitializationVector
                },
                FormCode = new InKsef2.Models.FormCode
                {
                    SchemaVersion = Ksef.GetSchemaVersion(systemCode),
                    SystemCode = Ksef.GetSystemCode(systemCode),
                    Value = Ksef.GetValue(systemCode)
                } 
            };

            return await SendOpenOnlineSessionAsync(request, accessToken);
        }

        private async Task<Ksef.OpenOnlineSessionResponse> SendOpenOnlineSessionAsync(Ksef.OpenOnlineSessionRequest request, string accessToken)
        {
            var payload = JsonSerializer.Serialize(request);
            using (var client = new HttpClient())
            {
                var httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, Ksef.ksefBaseUrl + "/v2/sessions/online");
                httpRequestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                httpRequestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

                httpRequestMessage.Content = new StringContent(payload, Encoding.UTF8, "application/json");

                // The HTTP status is not examined; the body is deserialized as it comes.
                var response = await client.SendAsync(httpRequestMessage);
          
                var json = await response.Content.ReadAsStringAsync();

                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                };
                options.Converters.Add(new JsonStringEnumConverter());
                var openSessionResponse = JsonSerializer.Deserialize<Ksef.OpenOnlineSessionResponse>(json, options);

                return openSessionResponse;
            }
        }

        /// <summary>
        /// Each call makes a new random 32-byte key and 16-byte IV. Only the key wrapped with
        /// RSA-OAEP-SHA256 and the IV, both in Base64, are meant for KSeF. Callers keep the
        /// returned object to encrypt or decrypt with the same key later.
        /// </summary>
        public Ksef.EncryptionData GetEncryptionData()
        {
            var cipherKey = GenerateRandom256BitsKey();
            var cipherIv = GenerateRandom16BytesIv();

            var encryptedCipherKey = EncryptWithRSAUsingPublicKey(cipherKey, RSAEncryptionPadding.OaepSHA256);


            var encryptionInfo = new InKsef2.Models.EncryptionInfo
            {
                EncryptedSymmetricKey = Convert.ToBase64String(encryptedCipherKey),
                InitializationVector = Convert.ToBase64String(cipherIv)
            };

            return new Ksef.EncryptionData
            {
                CipherKey = cipherKey,
                CipherIv = cipherIv,
                EncryptionInfo = encryptionInfo
            };
        }

        /// <summary>
        /// Wraps Ksef.SymmetricKeyEncryptionPem1 in certificate markers, extracts its RSA public
        /// key and encrypts with the given padding. OAEP caps the input at the key size minus the
        /// padding overhead, which a 32-byte key easily fits.
        /// </summary>
        public byte[] EncryptWithRSAUsingPublicKey(byte[] content, RSAEncryptionPadding padding)
        {
            var rsa = RSA.Create();
            var cert = "-----BEGIN CERTIFICATE-----" + Ksef.SymmetricKeyEncryptionPem1 + "-----END CERTIFICATE-----";
            var pem = GetRSAPublicPem(cert);
            rsa.ImportFromPem(pem);

            return rsa.Encrypt(content, padding);
        }


        /// <summary>
        /// Fills the key from the system cryptographic random number generator.
        /// </summary>
        private byte[] GenerateRandom256BitsKey()
        {
            var key = new byte[32];
            var rng = RandomNumberGenerator.Create();
            rng.GetBytes(key);
            return key;
        }
        /// <summary>
        /// The IV comes from the same generator and is 16 bytes, one AES block.
        /// </summary>
        private byte[] GenerateRandom16BytesIv()
        {
            var key = new byte[16];
            var rng = RandomNumberGenerator.Create();
            rng.GetBytes(key);
            return key;
        }
        internal async Task<Ksef.AuthenticationOperationStatusResponse> GetAuthToken()
        {
            // The setting "certyfikat" equal to "Tak" switches to certificate signing. That path
            // keeps its own copy of the cache check.
            if (Ksef.d["certyfikat"] == "Tak")
                return await GetAuthTokenCert();

            // Reuses the cached token while it has more than two minutes left before ValidUntil,
            // compared with local DateTime.Now.
            if (Ksef.accessToken != null)
                if (Ksef.accessToken.AccessToken.ValidUntil.AddMinutes(-2) > DateTime.Now)
                {
                    return Ksef.accessToken;
                }
            Ksef.AuthenticationOperationStatusResponse? accessTokenResponse = null;
            try
            {
                var challengeJson = await InitAuthChallenge();
                // An empty challenge text (InitAuthChallenge failed) makes JsonSerializer throw
                // JsonException, which the outer catch logs and rethrows.
                Challenge = JsonSerializer.Deserialize<Ksef.AuthorisationChallengeResponse>(challengeJson);

                var cancellationToken = new CancellationToken();



                // The text encrypted is the KSeF token, a bar, and the challenge time in Unix
                // milliseconds; for example, token T at 1234 ms gives "T|1234".
                long timestamp = Challenge.Timestamp.ToUnixTimeMilliseconds();
                var challengetext = $"{Ksef.tokenKsef}|{timestamp}";
                var bytes = System.Text.Encoding.UTF8.GetBytes(challengetext);


                // RSA-OAEP-SHA256 with the key taken from Ksef.PublicKey, sent as Base64.
                String encryptedBytesBase64 = Convert.ToBase64String(EncryptKsefTokenWithRSAUsingPublicKey(bytes));


                var requestToken = new Ksef.AuthenticationKsefTokenRequest
                {
                    Challenge = Challenge.Challenge,
                    ContextIdentifier =  new AuthenticationTokenContextIdentifier
                    {
                        Type = AuthenticationTokenContextIdentifierType.Nip,
                        Value = Ksef.nip
                    },
                    EncryptedToken = encryptedBytesBase64,
                    AuthorizationPolicy = null
                };
                // The order is required: the submit step returns a temporary authentication token,
                // its status is polled with that token until success, and only then is it redeemed
                // for the access token.
                var submissionResponse = await SubmitKsefTokenAuthRequestAsync(requestToken);
                await WaitForAuthCompletionAsync(submissionResponse, cancellationToken);
                accessTokenResponse = await GetAccessTokenAsync(submissionResponse.AuthenticationToken.Token);


                await Polaczenie.Syslog(polac + "Nip:" + Ksef.nip);
                await Polaczenie.Syslog(polac + "KsefToken: ***");
                await Polaczenie.Syslog(polac + "AccessToken: ***");
                try
                {
                    // Decodes the JWT payload only to log the permissions. The middle segment is
                    // padded to a multiple of four; for example, length 10 gets two "="
                    // characters. The "per" claim is a JSON string that itself holds a list.
                    var payloadBase64 = accessTokenResponse.AccessToken.Token.Split('.')[1];

                    var payloadBase64Padded =  payloadBase64.PadRight(payloadBase64.Length + (4 - payloadBase64.Length % 4) % 4, '=');


                    var payloadJson = System.Text.Encoding.UTF8.GetString(
                        Convert.FromBase64String(payloadBase64Padded));

                    using var doc = System.Text.Json.JsonDocument.Parse(payloadJson);
                    var root = doc.RootElement;
                    var per = root.GetProperty("per");
                    var uprawnienia = JsonSerializer.Deserialize<List<string>>(per.GetString());
                    await Polaczenie.Syslog(polac + "Uprawnienia: " + string.Join(',', uprawnienia));
                }
                catch {
                    await Polaczenie.Syslog(polac + "Błędny token");
                }
            }
            catch (Exception ex)
            {
                await Polaczenie.Syslog(polac + "Błąd uwierzytelniania tokenem: " + ex.Message);
                throw;
            }

            // Stores the token in the shared Ksef.accessToken, so every instance reuses it until
            // it is near expiry.
            Ksef.accessToken = accessTokenResponse;
            return accessTokenResponse;
        }

        /// <summary>
        /// Gets access token.
        /// </summary>
        /// <param name="token">Token.</param>
        /// <returns>Authentication operation status response.</returns>
        private async Task<Ksef.AuthenticationOperationStatusResponse> GetAccessTokenAsync(string token)
        {
            // Redeems with a POST with an empty body and the authentication token as the bearer.
            // EnsureSuccessStatusCode throws HttpRequestException on any failure status.
            using var client = new HttpClient();

            client.BaseAddress = new Uri(Ksef.ksefBaseUrl);
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

           

            var response = await client.PostAsync("/v2/auth/token/redeem", null);
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync();
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };
            options.Converters.Add(new JsonStringEnumConverter());
            var accessTokenParsed = JsonSerializer.Deserialize<Ksef.AuthenticationOperationStatusResponse>(json, options);

            return  accessTokenParsed;
        }

        /// <summary>
        /// Waits for auth completion.
        /// </summary>
        /// <param name="authOperationInfo">Authentication operation info.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <param name="timeout">Timeout.</param>
        private async Task  WaitForAuthCompletionAsync(Ksef.SignatureResponse authOperationInfo,  CancellationToken cancellationToken, TimeSpan? timeout = null)
        {
            // Domyślny limit to 2 minuty, aby nie blokować wysyłki w nieskończoność
            var effectiveTimeout = timeout ?? TimeSpan.FromMinutes(2);
            // Polls once a second. A code from 400 to 499 throws InvalidOperationException at
            // once, and AuthenticationSuccess returns. Any other code keeps polling until the
            // timeout (two minutes by default) or cancellation, which ends in a TimeoutException
            // carrying the last status.
            var startTime = DateTime.UtcNow;

            AuthStatus authStatus;

            do
            {
                
                // The status is read with the temporary authentication token, not with an access
                // token.
                authStatus = await GetAuthStatusAsync(authOperationInfo.ReferenceNumber, authOperationInfo.AuthenticationToken.Token);

                // Obsługa błędów terminalnych (np. odmowa, błędny certyfikat itp.)
                if ( authStatus.Status.Code >= 400 && authStatus.Status.Code < 500 )
                {
                    var reason = authStatus.Status.Details?.Count > 0 ? string.Join(", ", authStatus.Status.Details) : "brak szczegółów";
                    throw new InvalidOperationException($"Błąd autoryzacji KSeF. " +
                        $"Status: {authStatus.Status.Code}, " +
                        $"Opis: {authStatus.Status.Description}, " +
                        $"Szczegóły: {reason}");
                }

                // Sprawdzenie czy uzyskano token KSeF
                if (authStatus.Status.Code == Ksef.AuthenticationStatusCodeResponse.AuthenticationSuccess)
                {
                    return ; // Zwracamy Task.CompletedTask, konsumujący wie że poszło dobrze
                }

                // Jeśli wciąż czeka, odczekaj 1s przed kolejnym zapytaniem
                if (!cancellationToken.IsCancellationRequested)
                {
                    await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                }
            }
            while (authStatus.Status.Code != Ksef.AuthenticationStatusCodeResponse.AuthenticationSuccess && !cancellationToken.IsCancellationRequested && (DateTime.UtcNow - startTime) < effectiveTimeout);

            // Obsługa przekroczenia czasu oczekiwania
            if (authStatus.Status.Code != Ksef.AuthenticationStatusCodeResponse.AuthenticationSuccess)
            {
                var reason = authStatus.Status.Details != null && authStatus.Status.Details.Count > 0 ? string.Join(", ", authStatus.Status.Details) : "brak szczegółów";
                throw new TimeoutException($"Timeout uwierzytelniania: Brak tokena po {effectiveTimeout.TotalSeconds}s. " +
                    $"Status:" +
                    $" {authStatus.Status.Code}, " +
                    $"Opis: {authStatus.Status.Description}, " +
                    $"Szczegóły: {reason}");
            }
        }

        /// <summary>
        /// Sprawdza status sesji uwierzytelniania w KSeF.
        /// </summary>
        /// <param name="referenceNumber">Numer referencyjny sesji (z inicjacji auth).</param>
        /// <param name="token">Token autoryzacyjny wygenerowany w KSeF.</param>
        private async Task<AuthStatus?> GetAuthStatusAsync(string referenceNumber, string token)
        {
            // Logs the HTTP status and the raw body, then deserializes the body whatever its
            // status code.
            using var client = new HttpClient();

            var url = Ksef.ksefBaseUrl + "/v2/auth/" + referenceNumber;

            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            var response = await client.SendAsync(request);
            var content = await response.Content.ReadAsStringAsync();

            await Polaczenie.Syslog(polac + $"Status: {(int)response.StatusCode} {response.ReasonPhrase}");
            await Polaczenie.Syslog("Response:");
            await Polaczenie.Syslog(content);
            
            JsonSerializerOptions _serializerOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            _serializerOptions.Converters.Add(new JsonStringEnumConverter());
            var statusResponse = JsonSerializer.Deserialize<AuthStatus>(content, _serializerOptions);

            return statusResponse;
        }
        /// <summary>
        /// Submits KSeF token authorization request asynchronously.
        /// </summary>
        public async Task<Ksef.SignatureResponse?> SubmitKsefTokenAuthRequestAsync(Ksef.AuthenticationKsefTokenRequest  requestToken)
        {
            // Posts the challenge, the NIP context and the encrypted token. The body is
            // deserialized regardless of the HTTP status.
            using (var client = new HttpClient())
            {
                client.BaseAddress = new Uri(Ksef.ksefBaseUrl);
                using var request = new HttpRequestMessage(HttpMethod.Post, "/v2/auth/ksef-token");
                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                };
                options.Converters.Add(new JsonStringEnumConverter());
                var payload = JsonSerializer.Serialize(requestToken, options);

                request.Content = new StringContent(payload, Encoding.UTF8, "application/json");

                try
                {
                    using HttpResponseMessage response = await client.SendAsync(request);

                    string responseText = await response.Content.ReadAsStringAsync();

                    return JsonSerializer.Deserialize<Ksef.SignatureResponse>(responseText, options);
                }
                catch (Exception) { throw; }
            }
        }

        /// <summary>
        /// Returns the raw challenge JSON, or an empty string after logging a non-success reply;
        /// the callers then fail while deserializing that empty text.
        /// </summary>
        public async Task<string> InitAuthChallenge()
        {
            using (var client = new HttpClient())
            {
                string url = Ksef.ksefBaseUrl + "/v2/auth/challenge";
                var cp = new AuthorisationChallengeRequest<Ksef.ContextIdentifier>(new Ksef.ContextIdentifier("onip", Ksef.nip));
                var json = JsonSerializer.Serialize(cp);
                StringContent content = new StringContent(json, Encoding.UTF8, "application/json");
                client.DefaultRequestHeaders.Add("Accept", "application/json");
                HttpResponseMessage response = await client.PostAsync(url, content);

                // Only a success status returns the body; otherwise the error body is logged
                // together with the status code.
                if (response.IsSuccessStatusCode)
                {
                    string responseText = await response.Content.ReadAsStringAsync();

                    await Polaczenie.Syslog("Challenge uzyskany:");
                    await Polaczenie.Syslog(responseText);
                    return responseText;
                }
                else
                {
                    var d = await response.Content.ReadAsStringAsync(); 
                    await Polaczenie.Syslog($"{polac}Błąd przy pobieraniu challenge: {response.StatusCode} - {d}");
                    return string.Empty;
                }

            }
        }

        /// <summary>
        /// Endodes token with public RSA key (https://github.com/CIRFMF/ksef-client-csharp/blob/main/KSeF.Client.Core/Core/Core.cs#L175)
        /// </summary>
        /// <param name="content">Authorization token with timestamp from ksef.</param>
        /// <returns>Byte array in base64 representation.</returns>
        public byte[] EncryptKsefTokenWithRSAUsingPublicKey(byte[] content)
        {
            // Unlike EncryptWithRSAUsingPublicKey, this puts newlines between the PEM markers and
            // Ksef.PublicKey. The padding is always OAEP-SHA256.
            RSA rsa = RSA.Create();

            string cert = "-----BEGIN CERTIFICATE-----\n" + Ksef.PublicKey + "\n-----END CERTIFICATE-----";
            string pem = GetRSAPublicPem(cert);
            rsa.ImportFromPem(pem);
            return rsa.Encrypt(content, RSAEncryptionPadding.OaepSHA256);
        }

        /// <summary>
        /// Gets RSA public pem export string.
        /// </summary>
        /// <param name="certificatePem">Certificate pem file content.</param>
        /// <returns>RSA public key.</returns>
        /// <exception cref="Exception">Exception.</exception>
        private string GetRSAPublicPem(string certificatePem)
        {
            // Reads the PEM certificate and re-exports only its RSA public key as
            // SubjectPublicKeyInfo PEM, the form RSA.ImportFromPem takes. A certificate without an
            // RSA key throws.
            using var x509 = X509Certificate2.CreateFromPem(certificatePem);
            var rsa = x509.GetRSAPublicKey();
            if (rsa != null)
            {
                return ExportPublicKeyToPem(rsa);
            }
            else
            {
                throw new Exception("Nie znaleziono klucza RSA.");
            
            }
        }

        /// <summary>
        /// Exports public key to pem format.
        /// </summary>
        /// <param name="rsa">RSA object.</param>
        /// <returns>Public key in pem format.</returns>
        private string ExportPublicKeyToPem(RSA rsa)
        {
            // SubjectPublicKeyInfo written under the "PUBLIC KEY" label, which ImportFromPem
            // recognizes.
            var publicKeyBytes = rsa.ExportSubjectPublicKeyInfo();

            return new string(PemEncoding.Write("PUBLIC KEY", publicKeyBytes));
        }

        /// <summary>
        /// Builds the same link stored in ksefrefno: the standard Base64 hash re-encoded by
        /// EncodeBase64UrlToString, and the date as dd-MM-yyyy. That link is then encoded as a PNG
        /// QR code.
        /// </summary>
        public byte[] GenerujQrCodeFaktury(string nip, string InvoiceHash, DateTime data,   int targetSizeInPx = 300)
        {
            var InvoiceHash2 = StringExtensions.EncodeBase64UrlToString(Convert.FromBase64String(InvoiceHash));
            var link = $"{Ksef.ksefBaseUrl}/client-app/invoice/{nip}/{data.ToString("dd-MM-yyyy")}/{InvoiceHash2}";
            return GenerateQrCode(link ,targetSizeInPx );
        }

        /// <summary>
        /// Base64 of the PNG bytes, the form written into the ksefx column.
        /// </summary>
        public string GenerujQrCodeFaktury64(string nip, string InvoiceHash, DateTime data, int targetSizeInPx = 300)
        {
            return Convert.ToBase64String( GenerujQrCodeFaktury(nip, InvoiceHash, data, targetSizeInPx));
        }

        /// <param name="targetSizeInPx">
        /// Docelowy rozmiar obrazka kodu QR w pikselach.
        /// </param>
        public byte[] GenerateQrCode(string payloadUrl, int targetSizeInPx = 300)
        {
            // Chooses pixels per module so the image comes near the target size. For example, a
            // 33-module matrix at 300 px gives round(9.09) = 9, so the image is 297 px; the value
            // never drops below 1.
            using var qrGenerator = new QRCoder.QRCodeGenerator();
            using var qrData = qrGenerator.CreateQrCode(payloadUrl, QRCoder.QRCodeGenerator.ECCLevel.Default);

            // azjustuj pixelsPerModule do wymaganego rozmiaru - size = modulesCount * pixelsPerModule
            int modulesCount = qrData.ModuleMatrix.Count; // ile "klocków" w szerokości/wysokości
            int pixelsPerModule = (int)Math.Max(1, Math.Round((double)targetSizeInPx / modulesCount));
            
            using var png = new QRCoder.PngByteQRCode(qrData);
            return png.GetGraphic(pixelsPerModule, true);

        }

        /// <summary>
        /// Uses a fixed 20 px per module and writes the PNG to a fixed local path before returning
        /// the bytes.
        /// </summary>
        public byte[] GenerateQrCodep(string payloadUrl, int pixelsPerModule = 20)
        {
            using var qrGenerator = new QRCoder.QRCodeGenerator();
            using var qrData = qrGenerator.CreateQrCode(payloadUrl, QRCoder.QRCodeGenerator.ECCLevel.Default);
            using var png = new QRCoder.PngByteQRCode(qrData);
            var x = png.GetGraphic(pixelsPerModule,true);
            File.WriteAllBytes("d:\\smieci\\a.png", x);
            return x;
        }


       

        //-------------------------------------------- utworzono moduł
        //pobranie pojedyńczej wersji JSON
        /// <summary>
        /// UWAGA  we wzorach faktur na pasku kodkreskowym link:  https://ksef.mf.gov.pl/client-app/invoice/
        /// powinno być             https://qr.ksef.mf.gov.pl/invoice/....
        /// </summary>
        internal async Task<InKsef2.Models.PagedInvoice> PobierzFakture(int  typFaktury)
        {
            // A typFaktury other than 0 collects every metadata page (page size 10, last 30 days)
            // and returns metadata only, with 1 selecting Subject1 and anything else Subject2.
            // With 0, it takes the first page of 250 purchase entries and downloads and stores
            // each one not yet in dokksef.
            DataSet ds = new DataSet();
            if (typFaktury != 0)
            {
                InKsef2.Models.PagedInvoice pagedInvoice;
                var pageOffset = 0;
                var wszystkie = new List<InKsef2.Models.InvoiceSummary>();
                while (true)
                {
                    // pageOffset counts pages, not rows: 0, 1, 2 and so on until HasMore is false.
                    pagedInvoice = await PobierzMetadaneFaktur(typFaktury, pageOffset, 10, 30);
                    wszystkie.AddRange(pagedInvoice.Invoices);
                    if (!pagedInvoice.HasMore)
                    {
                        break;
                    }
                    pageOffset++;
                }
                pagedInvoice.Invoices = wszystkie;
                // A missing server status becomes 200 with the number of collected entries.
                if (pagedInvoice.Status == null)
                    pagedInvoice.Status = new StatusInfo { Code = 200, Description = $"Znaleziono {pagedInvoice.Invoices.Count} faktur" };
                return pagedInvoice;
            }
            // Normalne wczytanie zakup

            var pagedInvoices = await PobierzMetadaneFaktur( typFaktury, 0, 250, 30); // tylko pierwsza strona o 250 faktur wszystkich z 30 dni  Subject2
            // A metadata query that returned a non-200 status is passed back unchanged.
            if (pagedInvoices.Status != null && pagedInvoices.Status.Code != 200)
                return pagedInvoices;

            // Code 2002 marks a query that succeeded without a status object from the server.
            if (pagedInvoices.Status == null)
                pagedInvoices.Status = new StatusInfo  { Code = 2002, Description = $"Zanleziono {pagedInvoices.Invoices.Count} faktur", Details=new string[] { ""} }  ;
            if (pagedInvoices.Invoices.Count == 0)
            {

                return pagedInvoices;
            }

            await Polaczenie.Syslog($"{polac} Mozliwe do pobrania: {pagedInvoices.Invoices.Count}");
            //najtańszy sposób sprawdzenia czy mamy poza dokksef czy już je wczytaliśmy
            var v1 = string.Join(",", pagedInvoices.Invoices.Select(x => x.KsefNumber.ToSql()));
            b.FillLocal(ds, "ksefcnt", "select count(*) as cnt from dokksef where ksef in (" + v1 + ")");
            var invoicesCount = pagedInvoices.Invoices.Count-  ds.Tables["ksefcnt"].Rows[0][0].ObjToInt();
            
            await Polaczenie.Syslog($"{polac} Już pobrano: {ds.Tables["ksefcnt"].Rows[0][0].ObjToInt()}");
            await Polaczenie.Syslog($"{polac} Do pobrania: {invoicesCount}");           
            
            // dla każdej faktury z listy po wczytaniu z ksef pobierz treść xml
            WczytajPaski(ds);
            var ii = 1; // licznik pobranych
            foreach (var invoice in pagedInvoices.Invoices)
            {
                var sql = "select * from dokksef where ksef=" + invoice.KsefNumber.ToSql();
                b.FillLocal(ds, "ksef", sql);
                // Invoices already in dokksef are skipped before any download.
                if (ds.Tables["ksef"].Rows.Count > 0) continue; //czy mamy już w DOKKSEF
                {
                    var invoiceXml = "";
                    var t = 1;
                    // Retries only on an empty result, with 100 ms between tries. HTTP errors come
                    // back as non-empty JSON text, so they end the retries at once.
                    while (t < 9)   //8 prób jeśli 429
                    {
                        invoiceXml = await PobierzFaktureKsef(invoice.KsefNumber);
                        if (!invoiceXml.Puste())
                            break;
                        else
                            t++;

                        await Task.Delay(100);
                    }
                    if (invoiceXml.Substring(2,6) == "status")
                    {

                       var pagedInvoiceb = JsonSerializer.Deserialize<InKsef2.Models.PagedInvoice>(invoiceXml);
                        return pagedInvoiceb;
                    }
                    else
                    {  
                        // Stores header, VAT and lines; ZapiszFaktureDoBazy checks dokksef again
                        // before writing.
                        await ZapiszFaktureDoBazy(invoiceXml, invoice);
                        await Polaczenie.Syslog($"{polac} Pobrano:{ii++}");
                    }
                    
                }
            }
            // ii starts at 1 and grows with each stored invoice, so a value of 1 means nothing new
            // was stored, and code 2001 reports that.
            if (ii == 1)
                pagedInvoices.Status = new StatusInfo { Code = 2001, Description = $"Nie było nowych faktur", Details = new string[] { "Faktury już wczytane" } };

            return pagedInvoices;
        }
        /// <summary>
        /// Returns the KSeF number when rows were written. It returns an empty string when the
        /// number is already in dokksef, or when any step threw, in which case it sends rollback
        /// and logs the error.
        /// </summary>
        internal async Task<string> ZapiszFaktureDoBazy(string fakturaXml, InKsef2.Models.InvoiceSummary invoice)
        {
            try
            {

                DataSet ds = new DataSet();
                var sql = "select * from dokksef where ksef=" + invoice.KsefNumber.ToSql();
                b.FillLocal(ds, "ksef", sql);
                if (ds.Tables["ksef"].Rows.Count > 0)
                {
                    await Polaczenie.Syslog($"{polac} Już jest faktura zakupu nr: {invoice.KsefNumber}");
                    return "";
                }
                else
                {
                    await Polaczenie.Syslog($"{polac} Zapisuję fakturę zakupu nr: {invoice.KsefNumber}");

                }
                // XmlSerializer maps the XML onto the Faktura model; XML that does not fit the
                // model throws and ends in the catch below.
                InKsef2.Models.Faktura fa;
                using (StringReader reader = new StringReader(fakturaXml))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(InKsef2.Models.Faktura));
                    // Przekazujemy reader do Deserialize
                    fa = serializer.Deserialize(reader) as InKsef2.Models.Faktura;
                }

                // The seller NIP (Podmiot1) is looked up in kontrahenci; without a match, kod
                // stays 0.
                DataRow xefP = await XefPodmiot1(fa, "NIP");
                int idKntr = 0;

                if (xefP!= null)
                {
                    idKntr = xefP["kod"].ObjToInt();
                }

                // Net total of the rate fields: P_13_1 to P_13_5, P_13_6_1 and P_13_7. For
                // example, 100 and 23.5 give 123.5, stored as kwotan, while kwota takes the gross
                // P_15.
                var q = fa.Fa.P_13_1.ObjToDecimal() + fa.Fa.P_13_2.ObjToDecimal() + fa.Fa.P_13_3.ObjToDecimal() + fa.Fa.P_13_4.ObjToDecimal() + fa.Fa.P_13_5.ObjToDecimal() +
                    fa.Fa.P_13_6_1.ObjToDecimal() + fa.Fa.P_13_7.ObjToDecimal(); ;

                // The WZ numbers are joined with commas into dowod; with none, dowod is an empty
                // string.
                var wzd = fa.Fa.WZ == null ? "" : string.Join(',', fa.Fa.WZ);
                // begin and commit wrap the header, VAT and line inserts, so a failure leaves no
                // partial invoice; the catch sends rollback.
                b.WriteLocalNQ("begin");

                // z kwotą netto z pozycji faktury
                sql = " insert dokksef (ksef,kod,data,dokument,dowod,datazrodla,kwota,kwotan,nazwa,nip,xml) values (" +
                    invoice.KsefNumber.ToSql() + "," + idKntr.ToSql() + "," + fa.Fa.P_1.ToSql() + "," + fa.Fa.P_2.ToSql() + "," +
                    wzd.ToSql() + "," + fa.Naglowek.DataWytworzeniaFa.ObjToDateTime().ToSql() + "," +
                    fa.Fa.P_15.ObjToDecimal().ToSql() + "," + q.ToSql() + "," +
                    fa.Podmiot1.DaneIdentyfikacyjne.Nazwa.ToSql() + "," + fa.Podmiot1.DaneIdentyfikacyjne.NIP.ToSql() + "," + fakturaXml.ToSql() + ")";
                // The id returned here links the VAT row and every line row to this header through
                // idd.
                int id0 = b.WriteLocalNQ(sql, true, false);
           
                // One VAT row per invoice: the net (P_13_x) and tax (P_14_x) pair for each rate,
                // then the P_13_6_1, P_13_7 and P_13_10 amounts.
                sql = $"insert dokksefVat (idd,wara,vara,warb,varb,warc,varc,ward,vard,ware,vare,warz,war0,waro)values" +
                    $"({id0},{fa.Fa.P_13_1.ObjToDecimal().ToSql()},{fa.Fa.P_14_1.ObjToDecimal().ToSql()},{fa.Fa.P_13_2.ObjToDecimal().ToSql()},{fa.Fa.P_14_2.ObjToDecimal().ToSql()}," +
                    $"{fa.Fa.P_13_3.ObjToDecimal().ToSql()},{fa.Fa.P_14_3.ObjToDecimal().ToSql()},{fa.Fa.P_13_4.ObjToDecimal().ToSql()},{fa.Fa.P_14_4.ObjToDecimal().ToSql()}," +
                    $"{fa.Fa.P_13_5.ObjToDecimal().ToSql()},{fa.Fa.P_14_5.ObjToDecimal().ToSql()},{fa.Fa.P_13_6_1.ObjToDecimal().ToSql()},{fa.Fa.P_13_7.ObjToDecimal().ToSql()},{fa.Fa.P_13_10.ObjToDecimal().ToSql()})";
                
                b.WriteLocalNQ(sql);
                for (int j = 0; j < fa.Fa.FaWiersz.Count(); j++)
                {
                    InKsef2.Models.FakturaFAFaWiersz rr = fa.Fa.FaWiersz[j];
                    var n = rr.GTIN;
                    var t = "------";
                    var m = "------";

                    if (n != null)
                    {
                        // A known GTIN supplies ind_typ and name, and an alias's "------" name
                        // falls back to the line's P_7 text. An unknown or missing GTIN leaves
                        // "------" in both columns.
                        if (paski.ContainsKey(n))
                        {
                            t = paski[n].Split("\t")[0];
                            m = paski[n].Split("\t")[1];
                            m = m == "------" ? rr.P_7 : m;
                            
                        }
                    }
                    var d = rr.P_12.ToString();
                    // jm and przych repeat P_8A and P_8B; P_12 is stored as its text form.
                    sql = $"insert obrotyksef (idd,NrWierszaFa,UU_ID, P_7,GTIN,P_8A,P_8B,P_9A,P_9B,P_11,P_11A,P_11vat,P_12,ind_typ,nazw_mat,jm,przych) values" +
                        $"({id0.ToSql()},{  rr.NrWierszaFa.ToSql0()},{rr.UU_ID.ToSql0()},{  rr.P_7.ToSql0()},{  rr.GTIN.ToSql0()},{  rr.P_8A.ToSql0()},{  rr.P_8B.ObjToDecimal().ToSql()},{  rr.P_9A.ObjToDecimal().ToSql()},{  rr.P_9B.ObjToDecimal().ToSql()},{  rr.P_11.ObjToDecimal().ToSql()},{  rr.P_11A.ObjToDecimal().ToSql()},{  rr.P_11Vat.ObjToDecimal().ToSql()},{  d.ToSql0()},{  t.ToSql0()},{  m.ToSql0()},{  rr.P_8A.ToSql0()},{  rr.P_8B.ObjToDecimal().ToSql()})";
                    b.WriteLocalNQ(sql);
                }

                b.WriteLocalNQ("commit");
            }
            catch (Exception e)
            {
                b.WriteLocalNQ("rollback");
                var el = e.Message;
                if (e.InnerException != null)
                    el = el + "; " + e.InnerException.Message;
                await  Polaczenie.Syslog($"{polac} Błąd pobierania faktury zakupu nr: {invoice.KsefNumber} {el}");
                // Clearing the number makes the method return an empty string, and it also changes
                // the caller's InvoiceSummary object.
                invoice.KsefNumber = "";
            }
            return invoice.KsefNumber;
        }

        private async Task<DataRow> XefPodmiot1(InKsef2.Models.Faktura fa, string danaIdentyfikacyjna)
        {
            DataSet ds = new DataSet();
            DataRow dr = null;
            // Always matches on the Podmiot1 NIP and returns the first kontrahenci row, or null
            // when none match.
            b.FillLocal(ds, "kontrahenci", "select * from kontrahenci where nip=" + fa.Podmiot1.DaneIdentyfikacyjne.NIP.ToSql());
            if (ds.Tables["kontrahenci"].Rows.Count > 0)
            {
                dr = ds.Tables["kontrahenci"].Rows[0];
            }

            return dr;
        }
        // Funkcja zwraca xml faktury po podaniu numeru ksef z pkt pobierz  PobierzMetadaneFaktur wg dokumentu specyfikacji ksef 2.0
        private async Task<string> PobierzFaktureKsef(string ksefNumber = "")
        {
            if (ksefNumber.Puste())
                ksefNumber = "0000000000-20250101-000000000000-00";
            // Uses the cached token when it is still valid, so a long download loop does not
            // authenticate for each invoice.
            Ksef.AuthenticationOperationStatusResponse accessToken = await GetAuthToken();
            // Ścieżka z parametrem numeru KSeF
            var url = Ksef.ksefBaseUrl + $@"/v2/invoices/ksef/{ksefNumber}";
            using (var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, url))
            {
                httpRequestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken.AccessToken.Token);

                using var client = new HttpClient();
                using var response = await client.SendAsync(httpRequestMessage, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(continueOnCapturedContext: false);
                Models.HttpResponseMessageExtensions.HasBody(response, httpRequestMessage.Method);

                // An HTTP error is returned as a small JSON text with Code and Description, for
                // example 429 with its reason phrase, instead of throwing, so callers inspect the
                // text.
                if (!response.IsSuccessStatusCode)
                {
                    var reasonPhrase = response.ReasonPhrase;

                    return "{\"Status\":{\"Code\":" + (int)response.StatusCode + "," + $"\"Description\":\"{reasonPhrase}\"" + "}}";
                }

                var mediaType = response.Content?.Headers?.ContentType?.MediaType;
                // A reply without a content type yields null instead of text.
                if (mediaType == null) return null; // Zwracamy null jeśli nie ma contentu
                
                using var responseStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(continueOnCapturedContext: false);
                using (var reader = new StreamReader(responseStream, Encoding.UTF8))
                {
                    var content = await reader.ReadToEndAsync().ConfigureAwait(continueOnCapturedContext: false);
                    return content;
                }
            }
        }
        /// <summary>
        /// Zakupowe lub sprzedażowe w przedziale + phase.
        /// Używa jawnych przedziałów DateRange.From/To (UTC) i metadanych (JSON).
        /// Dokumentacja: 3.5 Wyszukiwanie faktur (POST /invoices/query/metadata)
        /// </summary>
        private async Task<InKsef2.Models.PagedInvoice> PobierzMetadaneFaktur(int typFaktury,int PageOffset,int PageSize,int DateRangeDays)
        {

            // Filters by the permanent-storage date, from DateRangeDays days ago until now in UTC.
            // typFaktury 1 gives Subject1, and anything else gives Subject2.
            var token = await GetAuthToken();



            var query = new InKsef2.Models.InvoiceQueryFilters
            {
                SubjectType = (typFaktury == 1 ? Models.InvoiceSubjectType.Subject1 : Models.InvoiceSubjectType.Subject2),
                DateRange = new InKsef2.Models.DateRange
                {
                    From = DateTime.UtcNow.AddDays(-DateRangeDays),
                    To = DateTime.UtcNow,
                    DateType = InKsef2.Models.DateType.PermanentStorage
                }
            };




            return await QueryInvoiceMetadataAsync(query, token.AccessToken.Token, PageOffset, PageSize);
        }

        public async Task<InKsef2.Models.PagedInvoice> QueryInvoiceMetadataAsync(
    InKsef2.Models.InvoiceQueryFilters requestPayload,
    string accessToken,
    int? pageOffset = default,
    int? pageSize = default,
    Ksef.SortOrder sortOrder = Ksef.SortOrder.Asc,
    CancellationToken cancellationToken = default)
        {
            // The enum name goes into the query string, for example "sortOrder=Asc", and
            // AppendPagination then adds the offset and size.
            var pathAndQuery = new StringBuilder($"/v2/invoices/query/metadata?sortOrder={sortOrder}");
            InKsef2.Models.PaginationHelper.AppendPagination(pageOffset, pageSize, pathAndQuery);

            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            options.Converters.Add(new JsonStringEnumConverter());
            var payload = JsonSerializer.Serialize(requestPayload, options);

            using var client = new HttpClient();

            var request = new HttpRequestMessage(HttpMethod.Post, $"{Ksef.ksefBaseUrl}{pathAndQuery}");
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            request.Content = new StringContent(payload, Encoding.UTF8, "application/json");

            // No status check: an error body is deserialized into PagedInvoice, and callers read
            // its Status.
            var response = await client.SendAsync(request);
            var json = await response.Content.ReadAsStringAsync();
            

            var result = JsonSerializer.Deserialize<InKsef2.Models.PagedInvoice>(json, options);
           


            return result;
        }

        /// <summary>
        /// Gets the authorization .
        /// </summary>
        /// <returns>Acess token.</returns>
        public async Task<Ksef.AuthenticationOperationStatusResponse?> GetAuthTokenCert()
        {
            // Registers the ECDSA-SHA256 signature description under its XML-DSig URI so XML
            // signing can resolve ECDSA keys. After the same cache check as GetAuthToken, it signs
            // the challenge XML as XAdES with the certificate whose thumbprint is in the
            // "odciskPalca" setting, then submits, polls, redeems and caches the token.
            CryptoConfig.AddAlgorithm(
    typeof(EcdsaSignatureDescription),
    "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256");
            if (Ksef.accessToken != null)
                if (Ksef.accessToken.AccessToken.ValidUntil.AddMinutes(-2) > DateTime.Now)
                {
                    return Ksef.accessToken;
                }
            Ksef.AuthenticationOperationStatusResponse? accessTokenResponse = null;
            try
            {
                
                var challengeJson = await InitAuthChallenge();
                Challenge = JsonSerializer.Deserialize<Ksef.AuthorisationChallengeResponse>(challengeJson);

                var cancellationToken = new CancellationToken();

                // The signed request carries the challenge and NIP; the challenge timestamp is not
                // written into the XML.
                string unsignedXml = PrepareInitSignedXml(Ksef.nip, Challenge.Challenge, Challenge.Timestamp);
              
                using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadOnly);
                    var odciskPalca = Ksef.d["odciskPalca"];
                    var fc = store.Certificates.Find(X509FindType.FindByThumbprint, odciskPalca, false);
                    // cert stays null when no certificate in the current user's store matches the
                    // thumbprint. At the latest, cert.Subject then throws, and the outer catch
                    // logs and rethrows it.
                    X509Certificate2? cert = null;
                    if (fc.Count > 0)
                    {
                        cert = store.Certificates.Find(X509FindType.FindByThumbprint, odciskPalca, false)[0];
                    }

                    Signer signer = new Signer();

                    string signedXml = signer.SignXades(unsignedXml, cert);
                    await Polaczenie.Syslog(polac + "Certyfikat:" + cert.Subject);
                    await Polaczenie.Syslog($"{polac}Certyfikat ważny: {cert.NotBefore} - {cert.NotAfter}");
                    // Re-serializes the signed XML as UTF-8 without a BOM and with whitespace
                    // preserved, so the signed content keeps its exact text.
                    var parser = new XmlDocument();
                    parser.PreserveWhitespace = true;
                    parser.LoadXml(signedXml);
                    var encoding = new UTF8Encoding(false);
                    byte[] signedXmlBytes = null;
                    using (var ms = new MemoryStream())
                    {
                        using var writer = XmlWriter.Create(ms, new XmlWriterSettings {
                            Encoding = encoding,
                            OmitXmlDeclaration = false });
                        parser.Save(writer);
                        signedXmlBytes = ms.ToArray();
                    }

                    // The byte-array overload throws InvalidOperationException with the body on
                    // any non-success status.
                    Ksef.SignatureResponse submissionResponse = await SubmitInitSignedAuthRequestAsync(signedXmlBytes);

                    await WaitForAuthCompletionAsync(submissionResponse, cancellationToken);
                    accessTokenResponse = await GetAccessTokenAsync(submissionResponse.AuthenticationToken.Token);
                    
                   await Polaczenie.Syslog(polac + "Nip:"+ Ksef.nip);  ;
                    await Polaczenie.Syslog(polac + "Cert Serial:" + cert.SerialNumber);

                    await Polaczenie.Syslog(polac + "AccessToken: ***");
                    // sygnatura
                    try
                    {
                        var payloadBase64 = accessTokenResponse.AccessToken.Token.Split('.')[1];

                        var payloadBase64Padded = payloadBase64.PadRight(payloadBase64.Length + (4 - payloadBase64.Length % 4) % 4, '=');


                        var payloadJson = System.Text.Encoding.UTF8.GetString(
                            Convert.FromBase64String(payloadBase64Padded));

                        using var doc = System.Text.Json.JsonDocument.Parse(payloadJson);
                        var root = doc.RootElement;
                        var per = root.GetProperty("per");
                        var uprawnienia = JsonSerializer.Deserialize<List<string>>(per.GetString());
                        await Polaczenie.Syslog(polac + "Uprawnienia: " + string.Join(',', uprawnienia));
                    }
                    catch
                    {
                       await Polaczenie.Syslog(polac + "Błąd podczas parsowania uprawnień z tokena.");
                    }
                }
            }
            catch (Exception ex)
            {
              await Polaczenie.Syslog( polac + $"Błąd uwierzytelniania certyfikatem: "+ ex.Message);
                throw;
            }

            Ksef.accessToken = accessTokenResponse;
            return accessTokenResponse;
        }
        /// <summary>
        /// Same flow as GetAuthTokenCert, but it signs with Ksef.Sign using a thumbprint written in
        /// the code. It saves the XmlDocument with default settings and caches the result in the
        /// same shared token.
        /// </summary>
        public async Task<Ksef.AuthenticationOperationStatusResponse> GetAuthTokenCert2()
        {
            CryptoConfig.AddAlgorithm(
    typeof(EcdsaSignatureDescription),
    "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256");
            if (Ksef.accessToken != null)
                if (Ksef.accessToken.AccessToken.ValidUntil.AddMinutes(-2) > DateTime.Now)
                {
                    return Ksef.accessToken;
                }
            Ksef.AuthenticationOperationStatusResponse? accessTokenResponse = null;
            try
            {

                var challengeJson = await InitAuthChallenge();
                Challenge = JsonSerializer.Deserialize<Ksef.AuthorisationChallengeResponse>(challengeJson);

                var cancellationToken = new CancellationToken();

                string unsignedXml = PrepareInitSignedXml(Ksef.nip, Challenge.Challenge, Challenge.Timestamp);

                using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadOnly);
                    var odciskPalca = "a0547b31469f16a7750a597b0037fb512cc3a22d";
                    var fc = store.Certificates.Find(X509FindType.FindByThumbprint, odciskPalca, false);
                    X509Certificate2? cert = null;
                    if (fc.Count > 0)
                    {
                        cert = store.Certificates.Find(X509FindType.FindByThumbprint, odciskPalca, false)[0];
                    }

                    var doc = new XmlDocument { PreserveWhitespace = true };
                    doc.LoadXml(unsignedXml);

                    Ksef.Sign(doc, cert);

                    using var ms = new MemoryStream();
                    
                    doc.Save(ms);
                    
                    var signedXmlBytes = ms.ToArray();

                    Ksef.SignatureResponse submissionResponse = await SubmitInitSignedAuthRequestAsync(signedXmlBytes);

                    await WaitForAuthCompletionAsync(submissionResponse, cancellationToken);
                    accessTokenResponse = await GetAccessTokenAsync(submissionResponse.AuthenticationToken.Token);

                    await Polaczenie.Syslog(polac + "Nip:" + Ksef.nip); ;
                    await Polaczenie.Syslog(polac + "Cert Serial:" + cert.SerialNumber);

                    await Polaczenie.Syslog(polac + "AccessToken: ***");
                    // sygnatura
                    try
                    {
                        var payloadBase64 = accessTokenResponse.AccessToken.Token.Split('.')[1];

                        var payloadBase64Padded = payloadBase64.PadRight(payloadBase64.Length + (4 - payloadBase64.Length % 4) % 4, '=');


                        var payloadJson = System.Text.Encoding.UTF8.GetString(
                            Convert.FromBase64String(payloadBase64Padded));

                        using var doc2 = System.Text.Json.JsonDocument.Parse(payloadJson);
                        var root = doc2.RootElement;
                        var per = root.GetProperty("per");
                        var uprawnienia = JsonSerializer.Deserialize<List<string>>(per.GetString());
                        await Polaczenie.Syslog(polac + "Uprawnienia: " + string.Join(',', uprawnienia));
                    }
                    catch
                    {
                        await Polaczenie.Syslog(polac + "Błąd podczas parsowania uprawnień z tokena.");
                    }
                }
            }
            catch (Exception ex)
            {
                await Polaczenie.Syslog(polac + $"Błąd uwierzytelniania certyfikatem: " + ex.Message);
                throw;
            }

            Ksef.accessToken = accessTokenResponse;
            return accessTokenResponse;
        }

        //Preparation of content containing nip number for request authentication by certificate
        private string PrepareInitSignedXml(string nipNumber, string challenge, DateTimeOffset timestamp)
        {
            // Builds an AuthTokenRequest with the challenge, the NIP as context and
            // certificateSubject as the subject identifier type; the values are inserted as plain
            // text.
            return ($"<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
            $"<AuthTokenRequest xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://ksef.mf.gov.pl/auth/token/2.0\">" +
            $"<Challenge>{challenge}</Challenge>" +
            $"<ContextIdentifier>" +
            $"<Nip>{nipNumber}</Nip>" +
            $"</ContextIdentifier>" +
            $"<SubjectIdentifierType>certificateSubject</SubjectIdentifierType>" +
            $"</AuthTokenRequest>");

        }
        private string PrepareInitSignedXmlFp(string nipNumber, string challenge, DateTimeOffset timestamp)
        {
            // Same request as PrepareInitSignedXml, but with certificateFingerprint as the subject
            // identifier type.
            return ($"<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
            $"<AuthTokenRequest xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://ksef.mf.gov.pl/auth/token/2.0\">" +
            $"<Challenge>{challenge}</Challenge>" +
            $"<ContextIdentifier>" +
            $"<Nip>{nipNumber}</Nip>" +
            $"</ContextIdentifier>" +
            $"<SubjectIdentifierType>certificateFingerprint</SubjectIdentifierType>" +
            $"</AuthTokenRequest>");

        }          //Preparation of content containing pesel number for request authentication by certificate
        private string PrepareInitSignedXmlPesel(string peselNumber, string challenge, DateTimeOffset timestamp)
        {
            // Same request with a PESEL context instead of a NIP.
            return ($"<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                    $"<AuthTokenRequest xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://ksef.mf.gov.pl/auth/token/2.0\">" +
                    $"<Challenge>{challenge}</Challenge>" +
                    $"<ContextIdentifier>" +
                    $"<Pesel>{peselNumber}</Pesel>" +
                    $"</ContextIdentifier>" +
                    $"<SubjectIdentifierType>certificateSubject</SubjectIdentifierType>" +
                    $"</AuthTokenRequest>");

        }


        /// <summary>
        /// Posts the signed XML bytes as application/xml with verifyCertificateChain=false. Any
        /// non-success status throws with the reply body, and success is deserialized with default,
        /// case-sensitive options.
        /// </summary>
        private async Task<Ksef.SignatureResponse> SubmitInitSignedAuthRequestAsync(byte[] signedXmlBytes)
        {

            using var _httpClient = new HttpClient();

            var url = Ksef.ksefBaseUrl
                    + "/v2/auth/xades-signature?verifyCertificateChain=false";
            using var request = new HttpRequestMessage(HttpMethod.Post, url);

            request.Content = new ByteArrayContent(signedXmlBytes);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/xml");


            using var response = await _httpClient.SendAsync(request);

            var jsonResponse = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                // Obsłuż błąd (np. wyświetl szczegóły zwróconego JSON-a)
                throw new InvalidOperationException($"Błąd API KSeF ({response.StatusCode}): {jsonResponse}");
            }


            return JsonSerializer.Deserialize<Ksef.SignatureResponse>(jsonResponse);
        }

        /// <summary>
        /// Submits init signed authorization request asynchronously.
        /// </summary>
        /// <param name="xml">Signed xml request.</param>
        /// <returns>Signature response.</returns>
        /// <exception cref="KsefApiException">ksef exception.</exception>
        private async Task<Ksef.SignatureResponse> SubmitInitSignedAuthRequestAsync(string xml)
        {
            // Only 202 Accepted counts as success. Every other code, 200 included, throws
            // KsefApiException carrying the status code and body.
            using var _httpClient = new HttpClient();
            var url = $"{Ksef.ksefBaseUrl}/v2/auth/xades-signature?verifyCertificateChain={false.ToString().ToLower()}";
            using var request = new HttpRequestMessage(HttpMethod.Post, url);

            var payload = new UTF8Encoding(false);
            request.Content = new StringContent(xml, payload, "application/xml");

            using var response = await _httpClient.SendAsync(request);

            var content = await response.Content.ReadAsStringAsync();

            if (response.StatusCode == System.Net.HttpStatusCode.Accepted )
            {
                JsonSerializerOptions _serializerOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                return JsonSerializer.Deserialize<Ksef.SignatureResponse>(content, _serializerOptions);
            }
            else
            {
                throw new KsefApiException((int)response.StatusCode, content);
            }

            
        }

        /// <summary>
        /// Signs xml with the RSA private key of the certificate (enveloped signature).
        /// </summary>
        /// <param name="xmlContent">Xml to sign.</param>
        /// <param name="cert">Certificate with private key.</param>
        /// <returns>Signed xml bytes.</returns>
        private byte[] SignXml(string xmlContent, X509Certificate2 cert)
        {
            // Creates an enveloped XML-DSig signature. It signs the whole document (empty URI)
            // with RSA-SHA256, applies the enveloped-signature and C14N transforms, uses a SHA-256
            // digest and puts the certificate in KeyInfo. The Signature element is appended to the
            // root, so the certificate must carry an RSA private key.
            if (!cert.HasPrivateKey)
            {
                throw new InvalidOperationException("Wybrany certyfikat nie posiada klucza prywatnego.");
            }

            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(xmlContent);

            var xmlSigner = new SignedXml(doc)
            {
                SigningKey = cert.GetRSAPrivateKey()
            };
            xmlSigner.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";

            var reference = new Reference { Uri = "" };
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            reference.AddTransform(new XmlDsigC14NTransform());
            reference.DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256";
            xmlSigner.AddReference(reference);

            var keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(cert));
            xmlSigner.KeyInfo = keyInfo;

            xmlSigner.ComputeSignature();
            var signatureElement = xmlSigner.GetXml();
            doc.DocumentElement.AppendChild(doc.ImportNode(signatureElement, true));

            using (var ms = new MemoryStream())
            {
                doc.Save(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// JSON shape of an authentication start reply. The defaults keep both properties non-null
        /// when the fields are missing.
        /// </summary>
        public class AuthenticationInitResponse
        {
            [JsonPropertyName("referenceNumber")]
            public string ReferenceNumber { get; set; } = string.Empty;

            [JsonPropertyName("authenticationToken")]
            public AuthenticationTokenInfo AuthenticationToken { get; set; } = new AuthenticationTokenInfo();
        }

        /// <summary>
        /// Token text and expiry as named in JSON; Token defaults to an empty string rather than
        /// null.
        /// </summary>
        public class AuthenticationTokenInfo
        {
            [JsonPropertyName("token")]
            public string Token { get; set; } = string.Empty;

            [JsonPropertyName("validUntil")]
            public DateTime ValidUntil { get; set; }
        }

        /// <summary>
        /// Represents a KSeF API-specific exception that includes the HTTP status code and the raw string response.
        /// </summary>
        public class KsefApiException : Exception
        {
            /// <summary>
            /// The HTTP status code returned by the API.
            /// </summary>
            public int StatusCode { get; }

            /// <summary>
            /// The raw response body returned by the server.
            /// </summary>
            public string RawResponseBody { get; }

            /// <summary>
            /// Initializes a new instance of the <see cref="KsefApiException"/> class.
            /// </summary>
            /// <param name="statusCode">The HTTP status code.</param>
            /// <param name="responseBody">The raw response body.</param>
            public KsefApiException(int statusCode, string responseBody)
                : base($"KSeF API Error (HTTP {statusCode}): {responseBody}")
            {
                StatusCode = statusCode;
                RawResponseBody = responseBody;
            }
        }
    }
}
