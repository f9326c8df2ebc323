/*
 * Runs a console TCP server that works with the KSeF service: Main reads configuration, stops
 * unless the configured NIP matches both the company NIP and a slice of the KSeF token, downloads
 * the KSeF public-key certificates through Start, optionally starts a five-minute timer, and then
 * passes every accepted connection to Polaczenie. The same class is also the KSeF client.
 * Authentication goes challenge, then RSA-OAEP encryption of token and timestamp, submission,
 * status polling and redemption for access tokens, with the Challenge field and the submission
 * reply carrying data between steps. Sessions are opened with an AES-256 key and IV from
 * GetEncryptionData, whose key is RSA-encrypted, so Start must have filled the static certificate
 * strings before either path runs. The remaining helpers hand-encode DER public keys, hash
 * content, send generic HTTP requests and build XMLDSig and XAdES signatures.
 */
using InKsef2.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using XmlElement = System.Xml.XmlElement;
using XmlNodeList = System.Xml.XmlNodeList;

namespace InKsef2
{

    /// <summary>
    /// Holds both the program entry point and the KSeF client; static fields carry configuration
    /// and the downloaded certificates across instances, while Challenge and _materials belong to
    /// one instance.
    /// </summary>
    class Ksef
    {
        /// <summary>
        /// Configuration values keyed by name, passed to the Config constructor and then read by
        /// Main for keys such as tokenKsef, ksefBaseUrl, PORT, nip and NipFirmy; reading a key that
        /// is not present throws KeyNotFoundException.
        /// </summary>
        public static Dictionary<string, string> d = new Dictionary<string, string>();
        public static string? tokenKsef;
        /// <summary>
        /// Most calls append paths by plain concatenation (ksefBaseUrl + "/v2/..."), so a trailing
        /// slash here gives a double slash; SubmitKsefTokenAuthRequestAsync and GetAccessTokenAsync
        /// instead set it as BaseAddress and resolve a rooted path against it, which replaces any
        /// path part of this URL.
        /// </summary>
        public static string? ksefBaseUrl;
        public static AuthenticationOperationStatusResponse accessToken = null;

        /// <summary>
        /// Counts connections whose Polaczenie constructor threw; the post-increment prints the
        /// value before raising it, so the first failure is shown as 0.
        /// </summary>
        public static int polaczenie = 0;
        public static string wersja = "0.0.81";

        /// <summary>
        /// Default listening port, replaced in Main by the PORT configuration entry before the
        /// listener is created.
        /// </summary>
        public static int PORT = 10010;
        // Timer automatycznego zakupu; pole trzyma go przy życiu, by GC go nie zebrał.
        static System.Threading.Timer timerZakupu;
        /// <summary>
        /// Filled by getauthtoken from the challenge response and read by LoginTokenKsef for both
        /// the challenge text and its timestamp, so the two must run in that order on the same
        /// instance.
        /// </summary>
        AuthorisationChallengeResponse Challenge;

        /// <summary>
        /// Set once in Main from configuration and reused as the context identifier in both the
        /// challenge request and the token request.
        /// </summary>
        internal static string nip { get; set; }

        const string DefaultFormCodeValue = "FA";
        const string DefaultSchemaVersion = "1-0E";
        /// <summary>
        /// Default for OpenOnlineSessionAsync; through the three mapping methods it yields system
        /// code "FA (3)", schema version "1-0E" and value "FA".
        /// </summary>
        public const SystemCode DefaultSystemCode = SystemCode.FA3;
        const int ProcessingStatusCode = 150;
        const int DefaultSleepTimeMs = 1000;  // miliseconds, to match project defaults
        const int DefaultMaxAttempts = 60;   // number of checks, to match project defaults
        const int PageOffset = 0;           // shared offset for all Invoices/query calls
        const int PageSize = 100;           // shared page size for all Invoices/query calls
        const int DateRangeDays = 30;
        const int MaxRetries = 60;

        const string EcdsaSha256AlgorithmUrl = "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256";
        const string XadesNsUrl = "http://uri.etsi.org/01903/v1.3.2#";
        const string SignedPropertiesType = "http://uri.etsi.org/01903#SignedProperties";

        private readonly HttpClient httpClient;

        private CertificateMaterials? _materials;
        /// <summary>
        /// Added to the current UTC time in Sign, so the recorded XAdES signing time is one minute
        /// before the actual signing; signing at 12:00:30 records 11:59:30.
        /// </summary>
        private static readonly TimeSpan CertificateTimeBuffer = TimeSpan.FromMinutes(-1);

        /// <summary>
        /// Startup order matters: configuration first, then two NIP checks that wait for Enter and
        /// return on a mismatch, then Start to download certificates, then the optional timer, and
        /// only then the endless accept loop.
        /// </summary>
        static async Task Main(string[] args)
        {
            // Registers the code-page encodings so that legacy single-byte encodings can be
            // requested by name or number; without it .NET Core offers only a small built-in set.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Console.WriteLine("==============================================================");
            Console.WriteLine("InKsef2 " + wersja);
            Console.WriteLine("Program path: " + Path.GetDirectoryName(AppContext.BaseDirectory));
            Config c = new Config(d);
            tokenKsef = d["tokenKsef"];
            ksefBaseUrl = d["ksefBaseUrl"];
            PORT = d["PORT"].ToInt0();

            // Binds on every interface. The finally block stops the listener on the early returns
            // after a failed check and when an exception leaves the try; the accept loop itself
            // has no exit.
            TcpListener listener = new TcpListener(IPAddress.Any, PORT);
            try
            {
                listener.Start();

                Console.WriteLine("********   Stacja:1  *********");
                Console.WriteLine(DateTime.Now.ToString());
                Console.WriteLine("SendFakt");
                Console.WriteLine("bdo:" + d["BDO"]);
                Console.WriteLine("gtu:" + d["GTU"]);

                nip = d["nip"];

                // Both values come from the same dictionary; a mismatch ends the program before
                // any network call is made.
                if (nip != d["NipFirmy"])
                {
                    Console.WriteLine("Błędny nip lub nip firmy w pliku ini: " + nip + " " + d["NipFirmy"]);
                    Console.ReadLine();
                    return;
                }
                Console.WriteLine("Nip:" + nip);
                Console.WriteLine("Automatyczny zakup:" + d["autozakup"]);

                Console.WriteLine("Token:" + tokenKsef.Split('|').ElementAtOrDefault(1));
                // Compares nip with ten characters of the second '|' segment of the token,
                // starting at index 4: for a segment "abc-1234567890" the slice is "1234567890".
                // PadRight(50) keeps Substring from throwing on a short or missing segment; a
                // missing one becomes ten spaces and fails the check.
                if (nip != (tokenKsef.Split('|').ElementAtOrDefault(1) ?? "").PadRight(50).Substring(4, 10))
                {
                    Console.WriteLine("Błędny nip lub token");
                    Console.ReadLine();
                    return;
                }


                Console.WriteLine("Base URL:" + ksefBaseUrl);
                Console.WriteLine($"Port:{PORT}");
                Console.WriteLine("Odbc:" + d["odbc"]);
                Console.WriteLine("Zapłata:" + d["zaplata"]);
                Console.WriteLine("Groupowanie Hotel:" + d["groupHot"]);
                Console.WriteLine("Groupowanie Rest:" + d["groupRest"]);
                Console.WriteLine("Certyfikat:" + d["certyfikat"]);

                // Start must complete before any encryption method runs, because it fills the
                // static PublicKey and SymmetricKeyEncryptionPem1; it is waited on synchronously,
                // so a failed certificate download ends in the outer catch and no connection is
                // ever accepted.
                Ksef k = new Ksef();
                k.Start().GetAwaiter().GetResult();

                // Only the exact text "Tak" enables the timer; any other value, including a
                // different letter case, leaves it off.
                if (d["autozakup"] == "Tak")
                {
                    // A due time of zero makes the first run immediate, then it repeats every five
                    // minutes; each run only constructs a new Lokalne, and any exception from that
                    // constructor is printed instead of escaping the timer callback.
                    timerZakupu = new System.Threading.Timer(
                        async _ =>
                        {
                            try
                            {
                                Lokalne l = new Lokalne();
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"[{DateTime.Now}] Błąd podczas pobierania dokumentów: {ex.Message}");
                            }
                        },
                        null,
                        TimeSpan.Zero,
                        TimeSpan.FromMinutes(5)); // co 5 minut
                }
                Console.WriteLine("Oczekiwanie na połączenie");
                while (true)
                {
                    // Blocks until a client connects; each client is handed to a new Polaczenie on
                    // this same thread, so the next connection is accepted only after that
                    // constructor returns.
                    TcpClient client = listener.AcceptTcpClient();
                    Console.WriteLine("====================== Nowe połaczenie=========================");
                    Console.WriteLine(DateTime.Now.ToString());
                    try
                    {
                        new Polaczenie(client);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine((polaczenie++) + "|" + e.Message);
                    }

                }
            }
            catch (Exception e)
            {
                Console.WriteLine(DateTime.Now.ToString() + e);
                Console.ReadLine();
                return;
            }
            finally
            {
                listener.Stop();
            }
        }

        /// <summary>
        /// Keeps the first entry of the downloaded list as the token-encryption certificate and the
        /// second as the symmetric-key certificate, so it relies on the list order; fewer than two
        /// entries throws ArgumentOutOfRangeException and a null list throws
        /// NullReferenceException.
        /// </summary>
        public async Task Start()
        {
            var certList = await GetCert();
            PublicKey = certList[0].Certificate;
            SymmetricKeyEncryptionPem1 = certList[1].Certificate;
        }

        /// <summary>
        /// Maps the enum to the system code text of the session form code, e.g. PEFKOR gives
        /// "PEF_KOR (3)"; values not listed fall back to the enum name.
        /// </summary>
        public static string GetSystemCode(SystemCode code)
        {
            switch (code)
            {
                case SystemCode.FA2:
                    return "FA (2)";
                case SystemCode.FA3:
                    return "FA (3)";
                case SystemCode.PEF:
                    return "PEF (3)";
                case SystemCode.PEFKOR:
                    return "PEF_KOR (3)";
                default:
                    return code.ToString();
            }
        }

        /// <summary>
        /// Schema version paired with GetSystemCode: both FA variants share DefaultSchemaVersion
        /// and both PEF variants use "2-1"; values not listed return the enum name.
        /// </summary>
        public static string GetSchemaVersion(SystemCode code)
        {
            switch (code)
            {
                case SystemCode.FA2:
                    return DefaultSchemaVersion;
                case SystemCode.FA3:
                    return DefaultSchemaVersion;
                case SystemCode.PEF:
                    return "2-1";
                case SystemCode.PEFKOR:
                    return "2-1";
                default:
                    return code.ToString();
            }
        }

        /// <summary>
        /// Form code value: the FA variants give "FA" and the PEF variants "PEF", so this value
        /// alone does not tell FA2 from FA3.
        /// </summary>
        public static string GetValue(SystemCode code)
        {
            switch (code)
            {
                case SystemCode.FA2:
                    return DefaultFormCodeValue;
                case SystemCode.FA3:
                    return DefaultFormCodeValue;
                case SystemCode.PEF:
                    return "PEF";
                case SystemCode.PEFKOR:
                    return "PEF";
                default:
                    return code.ToString();
            }
        }
        /// <summary>
        /// Copies only the Base64 key and IV from encryptionData into the request; the raw
        /// CipherKey and CipherIv stay with the caller for encrypting content with
        /// EncryptBytesWithAES256. All three form-code fields come from the same systemCode, so
        /// they always describe one schema.
        /// </summary>
        public async Task<OpenOnlineSessionResponse> OpenOnlineSessionAsync(EncryptionData encryptionData, string accessToken, SystemCode systemCode = DefaultSystemCode)
        {
            OpenOnlineSessionRequest request = new OpenOnlineSessionRequest()
            {
                Encryption = new EncryptionInfo()
                {
                     EncryptedSymmetricKey = encryptionData.EncryptionInfo.EncryptedSymmetricKey,
                     InitializationVector = encryptionData.EncryptionInfo.InitializationVector
                },
                FormCode = new FormCode()
                {
                    SchemaVersion = GetSchemaVersion(systemCode), 
                    SystemCode = GetSystemCode(systemCode), 
                    Value = GetValue(systemCode)
                }
            };
            return await SendOpenOnlineSessionAsync(request , accessToken);
        }
        /// <summary>
        /// Posts the request to /v2/sessions/online with the access token as Bearer. The HTTP
        /// status is not checked: an error body that is JSON yields an object with default fields,
        /// and one that is not JSON throws JsonException.
        /// </summary>
        async Task<OpenOnlineSessionResponse> SendOpenOnlineSessionAsync(OpenOnlineSessionRequest request ,string accessToken)
        {
            // Serialized with default options, so the JSON property names are the C# names as
            // declared (FormCode, Encryption), unlike the case-insensitive options used to read
            // the reply.
            string toserial = JsonSerializer.Serialize(request);
            using var client = new HttpClient();

            var requestMessage = new HttpRequestMessage(
                HttpMethod.Post,
                ksefBaseUrl + "/v2/sessions/online"
            );

            requestMessage.Headers.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json")
            );

            requestMessage.Headers.Authorization =
                new AuthenticationHeaderValue("Bearer", accessToken);

            requestMessage.Content =
                new StringContent(toserial,
                                  Encoding.UTF8,
                                  "application/json");

            var response =
                await client.SendAsync(requestMessage);

            var responseJson =
                await response.Content.ReadAsStringAsync();

            // Case-insensitive matching lets camelCase names in the reply such as referenceNumber
            // fill the PascalCase properties, and the converter reads enum values sent as names.
            var optionsjson = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

            optionsjson.Converters.Add(
                new JsonStringEnumConverter());

            return JsonSerializer.Deserialize<OpenOnlineSessionResponse>(
                responseJson,
                optionsjson);
        }

        /// <summary>
        /// Shape of a session status reply; the counts and ValidUntil are nullable, so fields
        /// absent from the JSON stay null rather than becoming zero.
        /// </summary>
        public class SessionStatusResponse
        {
            public StatusInfo Status { get; set; }
            public UpoResponse Upo { get; set; }

            public int? InvoiceCount { get; set; }
            public int? SuccessfulInvoiceCount { get; set; }
            public int? FailedInvoiceCount { get; set; }
            public DateTimeOffset? ValidUntil { get; set; }
        }

        public class UpoResponse
        {
            /// <summary>
            /// Each page carries its own reference number, download address and expiry time.
            /// </summary>
            public ICollection<UpoPageResponse> Pages { get; set; }
        }

        public class UpoPageResponse
        {
            public string ReferenceNumber { get; set; }
            public Uri DownloadUrl { get; set; }
            public DateTimeOffset DownloadUrlExpirationDate { get; set; }
        }

        /// <summary>
        /// Reply to opening an online session: its reference number and the time until which it is
        /// valid.
        /// </summary>
        public class OpenOnlineSessionResponse
        {
            public string ReferenceNumber { get; set; }
            public DateTimeOffset ValidUntil { get; set; }
        }

        /// <summary>
        /// Entry point of a staged builder: each interface exposes only the next step, so the
        /// compiler enforces FormCode, then Encryption, then Build.
        /// </summary>
        public static class OpenOnlineSessionRequestBuilder
        {
            public static IOpenOnlineSessionRequestBuilder Create()
            {
                return OpenOnlineSessionRequestBuilderImpl.Create();
            }
        }

        public interface IOpenOnlineSessionRequestBuilder
        {
            /// <summary>
            /// Ustawia FormCode – wymagane.
            /// </summary>
            IOpenOnlineSessionRequestBuilderWithFormCode WithFormCode(
                string systemCode,
                string schemaVersion,
                string value);
        }

        public interface IOpenOnlineSessionRequestBuilderWithFormCode
        {
            /// <summary>
            /// Ustawia Encryption – wymagane.
            /// </summary>
            IOpenOnlineSessionRequestBuilderWithEncryption WithEncryption(
                string encryptedSymmetricKey,
                string initializationVector);
        }

        public interface IOpenOnlineSessionRequestBuilderWithEncryption
        {
            /// <summary>
            /// Buduje finalny obiekt OpenOnlineSessionRequest.
            /// </summary>
            OpenOnlineSessionRequest Build();
        }

        public class OpenOnlineSessionRequest
        {
            public FormCode FormCode { get; set; }

            public EncryptionInfo Encryption { get; set; }
        }

        /// <summary>
        /// One object implements all three stages and returns itself from each step, so the same
        /// instance carries its state from WithFormCode through to Build.
        /// </summary>
        internal class OpenOnlineSessionRequestBuilderImpl :
            IOpenOnlineSessionRequestBuilder,
            IOpenOnlineSessionRequestBuilderWithFormCode,
            IOpenOnlineSessionRequestBuilderWithEncryption
        {
            private FormCode _formCode;
            /// <summary>
            /// Created up front and filled in place by WithEncryption; Build hands out this same
            /// instance, so two Build calls on one builder return requests that share one
            /// EncryptionInfo.
            /// </summary>
            private EncryptionInfo _encryption = new EncryptionInfo();

            private OpenOnlineSessionRequestBuilderImpl() { }

            public static IOpenOnlineSessionRequestBuilder Create()
            {
                return new OpenOnlineSessionRequestBuilderImpl();
            }

            /// <summary>
            /// Rejects null, empty or whitespace-only values with ArgumentException before storing
            /// anything, so a failed call leaves the builder as it was.
            /// </summary>
            public IOpenOnlineSessionRequestBuilderWithFormCode WithFormCode(
                string systemCode,
                string schemaVersion,
                string value)
            {
                if (string.IsNullOrWhiteSpace(systemCode) ||
                    string.IsNullOrWhiteSpace(schemaVersion) ||
                    string.IsNullOrWhiteSpace(value))
                {
                    throw new ArgumentException(
                        "Parametry FormCode nie mogą być puste ani null.");
                }

                _formCode = new FormCode
                {
                    SystemCode = systemCode,
                    SchemaVersion = schemaVersion,
                    Value = value
                };

                return this;
            }

            public IOpenOnlineSessionRequestBuilderWithEncryption WithEncryption(
                string encryptedSymmetricKey,
                string initializationVector)
            {
                if (string.IsNullOrWhiteSpace(encryptedSymmetricKey) ||
                    string.IsNullOrWhiteSpace(initializationVector))
                {
                    throw new ArgumentException(
                        "Parametry szyfrowania nie mogą być puste ani null.");
                }

                _encryption.EncryptedSymmetricKey = encryptedSymmetricKey;
                _encryption.InitializationVector = initializationVector;

                return this;
            }

            /// <summary>
            /// Through the stage interfaces both parts are already validated when this runs; the
            /// checks throw InvalidOperationException if Build is reached another way with FormCode
            /// unset or a blank key or IV.
            /// </summary>
            public OpenOnlineSessionRequest Build()
            {
                if (_formCode == null)
                    throw new InvalidOperationException("FormCode jest wymagany.");

                if (string.IsNullOrWhiteSpace(_encryption.EncryptedSymmetricKey) ||
                    string.IsNullOrWhiteSpace(_encryption.InitializationVector))
                {
                    throw new InvalidOperationException(
                        "Konfiguracja szyfrowania jest niekompletna.");
                }

                return new OpenOnlineSessionRequest
                {
                    FormCode = _formCode,
                    Encryption = _encryption
                };
            }
        }



        /// <summary>
        /// Status with a numeric code, a description and optional detail lines; Responsex wraps it
        /// under the property name StatusInfox.
        /// </summary>
        public class StatusInfox
        {
            public int Code { get; set; }
            public string Description { get; set; }
            public ICollection<string> Details { get; set; }
        }

        public class Responsex
        {
            public StatusInfox StatusInfox { get; set; }
        }

        /// <summary>
        /// Describes one invoice for sending: hash and size of the plain invoice and of its
        /// encrypted form, plus the encrypted content; the Base64 SHA-256 and byte-length pair from
        /// GetMetaData has the same form as these hash and size fields.
        /// </summary>
        public class SendInvoiceRequest
        {
            public string InvoiceHash { get; set; }

            public long InvoiceSize { get; set; }

            public string EncryptedInvoiceHash { get; set; }

            public long EncryptedInvoiceSize { get; set; }

            public string EncryptedInvoiceContent { get; set; }

            /// <summary>
            /// Gets or sets a value indicating whether the request is for offline mode.
            /// </summary>
            /// <remarks>Default false.</remarks>
            public bool OfflineMode { get; set; }

            public string? HashOfCorrectedInvoice { get; set; }
        }

        /// <summary>
        /// Result of both GetMetaData overloads: the Base64 text of the SHA-256 digest and the
        /// length in bytes.
        /// </summary>
        public class FileMetadata
        {
            public string HashSHA { get; set; }

            public long FileSize { get; set; }
        }

        /// <summary>
        /// The status property is bound to the JSON name "status" explicitly; the other properties
        /// rely on the options of whichever deserializer reads the reply.
        /// </summary>
        public class SendInvoiceResponse
        {
            public int id { get; set; }
            public string ReferenceNumber { get; set; }

            public string InvoiceHash { get; set; }
            [JsonPropertyName("status")]
            public StatusInfo Status { get; set; }
        }

        /// <summary>
        /// Key type choice passed to GetPersonalCertificate, where Rsa is the default.
        /// </summary>
        public enum EncryptionMethodEnum
        {
            ECDsa,
            Rsa
        }

        /// <summary>
        /// Body of the ksef-token authentication call: the challenge text, the NIP context and the
        /// RSA-encrypted token in Base64; LoginTokenKsef leaves AuthorizationPolicy null.
        /// </summary>
        public class AuthenticationKsefTokenRequest
        {
            public string Challenge { get; set; }
            public AuthenticationTokenContextIdentifier ContextIdentifier { get; set; }
            public string EncryptedToken { get; set; }
            public AuthenticationTokenAuthorizationPolicy? AuthorizationPolicy { get; set; }
        }


        /// <summary>
        /// Keeps the raw AES key and IV for local encryption next to their transport form in
        /// EncryptionInfo, where the key is RSA-encrypted and both are Base64.
        /// </summary>
        public class EncryptionData
        {
            public byte[] CipherKey { get; set; }

            public byte[] CipherIv { get; set; }

            public EncryptionInfo EncryptionInfo { get; set; }
        }
        /// <summary>
        /// Reply of the redeem call: an access token and a refresh token, each with its own expiry.
        /// </summary>
        public class AuthenticationOperationStatusResponse
        {
            public TokenInfo AccessToken { get; set; }
            public TokenInfo RefreshToken { get; set; }
        }

        public class TokenInfo
        {
            public string Token { get; set; }
            public DateTime ValidUntil { get; set; }
        }

        /// <summary>
        /// Reply of the ksef-token submission; its reference number and temporary authentication
        /// token drive both the status polling and the redeem call.
        /// </summary>
        public class SignatureResponse
        {
            [System.Text.Json.Serialization.JsonPropertyName("referenceNumber")]
            public string ReferenceNumber { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("authenticationToken")]
            public KsefCode2.AuthenticationTokenInfo AuthenticationToken { get; set; }
        }

        /// <summary>
        /// Status codes compared with auth status replies; several names share one value (450,
        /// 460), so a code identifies a group of causes rather than one. WaitForAuthCompletionAsync
        /// only compares against AuthenticationSuccess and the 400–499 range.
        /// </summary>
        public static class AuthenticationStatusCodeResponse
        {
            public const int AuthenticationInProgress = 100;
            public const int AuthenticationSuccess = 200;
            public const int BadRequest = 400;
            public const int Unauthorized = 401;
            public const int AuthenticationFailedNoPermissions = 415;
            public const int AuthenticationRevoked = 425;
            public const int InvalidToken = 450;
            public const int InvalidTokenTime = 450;
            public const int RevokedToken = 450;
            public const int InactiveToken = 450;
            public const int InvalidCertificate = 460;
            public const int CertificateChainError = 460;
            public const int UntrustedCertificateChain = 460;
            public const int RevokedCertificate = 460;
            public const int InvalidCertFormat = 460;
            public const int DeceasedUserAuthAttempt = 470;
            public const int UnknownError = 500;
            public const int OperationCancelled = 550;
        }

        /// <summary>
        /// Builds a PEM public key from raw DER pieces: the RSA modulus and exponent become a
        /// SEQUENCE of two INTEGERs, that is wrapped in a BIT STRING, and the fixed algorithm bytes
        /// followed by the BIT STRING form the outer SEQUENCE.
        /// </summary>
        public static class PublicKeyExporter
        {
            public static string ExportPublicKeyToPem(X509Certificate2 cert)
            {
                // GetRSAPublicKey returns null for a certificate without an RSA key, which makes
                // the next line throw NullReferenceException.
                var rsa = cert.GetRSAPublicKey();

                var pubParams = rsa.ExportParameters(false);

                // Zbuduj SubjectPublicKeyInfo
                var algorithmOid = new byte[]
                {
            0x30, 0x0D,
            0x06, 0x09,
            0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D,
            0x01, 0x01, 0x01,
            0x05, 0x00
                };

                // The inner key is encoded before it is wrapped because each layer's length prefix
                // depends on the full size of what it contains.
                byte[] rsaPublicKey = BuildRsaPublicKey(pubParams);
                byte[] bitString = BuildBitString(rsaPublicKey);

                var full = EncodeSequence(algorithmOid, bitString);

                // InsertLineBreaks breaks the Base64 every 76 characters with CRLF, while the
                // header and footer lines are joined with a bare LF.
                string base64 = Convert.ToBase64String(full, Base64FormattingOptions.InsertLineBreaks);

                return "-----BEGIN PUBLIC KEY-----\n"
                       + base64
                       + "\n-----END PUBLIC KEY-----";
            }
        }
        // -------------------- pozostałe helpery --------------------
        private static byte[] BuildRsaPublicKey(RSAParameters p)
        {
            // Encodes modulus then exponent, each as an INTEGER with its own length prefix; for
            // example exponent bytes 01 00 01 become 02 03 01 00 01.
            byte[] modulus = p.Modulus;
            byte[] exponent = p.Exponent;

            byte[] seqMod = EncodeInteger(modulus);
            byte[] seqExp = EncodeInteger(exponent);

            return EncodeSequence(seqMod, seqExp);
        }

        /// <summary>
        /// Concatenates already-encoded elements under one SEQUENCE tag whose length is the sum of
        /// their sizes; elements of 10 and 5 bytes give 30 0F followed by the 15 bytes.
        /// </summary>
        private static byte[] EncodeSequence(params byte[][] values)
        {
            int total = 0;
            foreach (var v in values) total += v.Length;

            byte[] lengthBytes = EncodeLength(total);

            byte[] result = new byte[1 + lengthBytes.Length + total];
            int offset = 0;

            result[offset++] = 0x30; // SEQUENCE
            Buffer.BlockCopy(lengthBytes, 0, result, offset, lengthBytes.Length);
            offset += lengthBytes.Length;

            foreach (var v in values)
            {
                Buffer.BlockCopy(v, 0, result, offset, v.Length);
                offset += v.Length;
            }

            return result;
        }

        /// <summary>
        /// Writes tag 0x02, a DER length and the big-endian value; value must hold at least one
        /// byte because value[0] is read. A 256-byte modulus starting with 0xC1 gets a leading
        /// zero, becomes 257 bytes and is prefixed with 02 82 01 01.
        /// </summary>
        private static byte[] EncodeInteger(byte[] value)
        {
            // DER wymaga, żeby liczby dodatnie nie miały najwyższego bitu w pierwszym bajcie
            if ((value[0] & 0x80) != 0)
            {
                // The copy starts at index 1, so tmp[0] stays zero and becomes the sign byte.
                byte[] tmp = new byte[value.Length + 1];
                Buffer.BlockCopy(value, 0, tmp, 1, value.Length);
                value = tmp;
            }

            byte[] lengthBytes = EncodeLength(value.Length);

            byte[] result = new byte[1 + lengthBytes.Length + value.Length];
            int offset = 0;

            result[offset++] = 0x02; // INTEGER
            Buffer.BlockCopy(lengthBytes, 0, result, offset, lengthBytes.Length);
            offset += lengthBytes.Length;

            Buffer.BlockCopy(value, 0, result, offset, value.Length);

            return result;
        }

        /// <summary>
        /// Lengths below 128 use the one-byte short form; longer ones use 0x80 plus the number of
        /// following bytes, then the length big-endian: 127 gives 7F, 128 gives 81 80, 270 gives 82
        /// 01 0E.
        /// </summary>
        private static byte[] EncodeLength(int length)
        {
            if (length < 128)
                return new byte[] { (byte)length };

            byte octets = 0;
            int temp = length;
            // Counts the bytes the length needs by shifting eight bits at a time; 270 shifts to 1
            // and then 0, so it needs two.
            while (temp > 0)
            {
                temp >>= 8;
                octets++;
            }

            byte[] result = new byte[1 + octets];
            result[0] = (byte)(0x80 | octets);

            // Fills from the last byte backwards, so the lowest byte of the length ends up last,
            // giving big-endian order.
            for (int i = octets; i > 0; i--)
            {
                result[i] = (byte)(length & 0xFF);
                length >>= 8;
            }

            return result;
        }

        /// <summary>
        /// The length counts one extra byte for the unused-bits prefix written before the data; 270
        /// data bytes give length 271, encoded 82 01 0F.
        /// </summary>
        private static byte[] BuildBitString(byte[] data)
        {
            byte[] lengthBytes = EncodeLength(data.Length + 1);
            byte[] result = new byte[1 + lengthBytes.Length + 1 + data.Length];

            int offset = 0;
            result[offset++] = 0x03; // BIT STRING
            Buffer.BlockCopy(lengthBytes, 0, result, offset, lengthBytes.Length);
            offset += lengthBytes.Length;

            result[offset++] = 0x00; // bez padding

            Buffer.BlockCopy(data, 0, result, offset, data.Length);

            return result;
        }

        /// <summary>
        /// AES in CBC mode with PKCS7 padding rounds the input up to the next full 16-byte block
        /// and always adds at least one byte: 100 bytes give 112, 32 bytes give 48.
        /// </summary>
        public byte[] EncryptBytesWithAES256(byte[] content, byte[] key, byte[] iv)
        {
            using var aes = CreateConfiguredAes(key, iv);
            using var encryptor = aes.CreateEncryptor();

            using Stream baseStream = BinaryData.FromBytes(content).ToStream();
            using var memoryStream = new MemoryStream();
            using var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write);

            baseStream.CopyTo(cryptoStream);
            // FlushFinalBlock writes the padded last block; without it the output would lack that
            // block and could not be decrypted.
            cryptoStream.FlushFinalBlock();

            // Rewinds before reading back, since writing left the position at the end of the
            // stream.
            memoryStream.Position = 0;
            return BinaryData.FromStream(memoryStream).ToArray();
        }
        /// <summary>
        /// The IV must be 16 bytes to match the 128-bit block size, or assigning it throws
        /// CryptographicException; GetEncryptionData supplies a 32-byte key and a 16-byte IV.
        /// </summary>
        private static Aes CreateConfiguredAes(byte[] key, byte[] iv)
        {
            Aes aesEncryption = Aes.Create();
            aesEncryption.KeySize = 256;
            aesEncryption.Mode = CipherMode.CBC;
            aesEncryption.Padding = PaddingMode.PKCS7;
            aesEncryption.BlockSize = 128;

            aesEncryption.Key = key;
            aesEncryption.IV = iv;

            return aesEncryption;
        }

        /// <summary>
        /// Hashes the whole array in one call; an empty array gives size 0 and the SHA-256 of empty
        /// input.
        /// </summary>
        public FileMetadata GetMetaData(byte[] file)
        {
            string hashInBase64 = "";
            int fileSize;
            // 1. Obliczenie hasha SHA256 i zakodowanie w Base64
            using (var sha256 = SHA256.Create())
            {
                byte[] hashBytes = sha256.ComputeHash(file);
                hashInBase64 = Convert.ToBase64String(hashBytes);
            }

            // 2. Pobranie rozmiaru pliku
            fileSize = file.Length;

            // 3. Zwrócenie obiektu FileMetadata
            return new FileMetadata
            {
                FileSize = fileSize,
                HashSHA = hashInBase64
            };
        }
        /// <summary>
        /// Feeds the data to SHA-256 in 80 KB chunks so a large file is never held in memory at
        /// once. A seekable stream is hashed from position 0, its size is Length and its position
        /// is restored afterwards; a non-seekable one is hashed from its current position and its
        /// size is the count of bytes read.
        /// </summary>
        public FileMetadata GetMetaData(Stream fileStream)
        {
            ArgumentNullException.ThrowIfNull(fileStream);
            long originalPosition = 0;
            bool hasSeekablePosition = false;
            if (fileStream.CanSeek)
            {
                originalPosition = fileStream.Position;
                fileStream.Position = 0;
                hasSeekablePosition = true;
            }
            long fileSize = fileStream.CanSeek
                ? fileStream.Length
                : 0;
            using SHA256 sha256 = SHA256.Create();
            byte[] buffer = new byte[81920]; // 80 KB bufor

            int bytesRead;
            while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) > 0)
            {
                sha256.TransformBlock(buffer, 0, bytesRead, null, 0);

                if (!fileStream.CanSeek)
                {
                    fileSize += bytesRead;
                }
            }

            // Completes the hash after the last chunk; sha256.Hash holds the digest only after
            // this call.
            sha256.TransformFinalBlock([], 0, 0);
            string hashInBase64 = Convert.ToBase64String(sha256.Hash);
            // Only a seekable stream had its position moved, so only that one is put back.
            if (hasSeekablePosition)
            {
                fileStream.Position = originalPosition;
            }
            return new FileMetadata
            {
                FileSize = fileSize,
                HashSHA = hashInBase64
            };
        }
        /// <summary>
        /// Any failure in challenge, login or redeem is printed and thrown on to the caller. Only
        /// lengths are printed, so token values never reach the console here.
        /// </summary>
        internal async Task<AuthenticationOperationStatusResponse>getauthtoken()
        {
            // Runs the steps in order: fetch the challenge, store it in Challenge, then log in
            // with LoginTokenKsef. An empty string from a failed challenge request makes the
            // deserializer throw JsonException, which the catch below reports.
            AuthenticationOperationStatusResponse accessTokenResponse = null;
            try
            {
                var challengeJson = await InitAuthChallenge();
                // Default options are used, so the JsonPropertyName attributes on
                // AuthorisationChallengeResponse are what map the lowercase names timestamp and
                // challenge.
                Challenge = System.Text.Json.JsonSerializer.Deserialize<AuthorisationChallengeResponse>(challengeJson);
                accessTokenResponse =  await LoginTokenKsef();
                Console.WriteLine("Nip:" + nip);
                Console.WriteLine("KsefToken: (długość " + (tokenKsef?.Length ?? 0) + ")");
                Console.WriteLine("AccessToken: (długość " + (accessTokenResponse.AccessToken.Token?.Length ?? 0) + ")");
            }catch(Exception ex)
            {
                Console.WriteLine("Błąd uwierzytelniania tokenem: " + ex.Message);
                throw;
            }
            return accessTokenResponse;
        }

        /// <summary>
        /// Builds the plaintext "&lt;token&gt;|&lt;ms&gt;", so a challenge timestamp of 1234 ms
        /// gives "&lt;token&gt;|1234", encrypts it with the token-encryption certificate, submits
        /// it, waits for the server to finish, and redeems the temporary token for access tokens.
        /// </summary>
        private async Task<AuthenticationOperationStatusResponse> LoginTokenKsef()
        {
            // A freshly created CancellationToken is never cancelled, so the wait below ends only
            // on success, a 4xx status or its timeout.
            CancellationToken cancellationToken;
            cancellationToken = new CancellationToken();
            
            // The time comes from the challenge reply rather than the local clock, tying the
            // encrypted token to that challenge.
            long timestampMs = Challenge.Timestamp.ToUnixTimeMilliseconds();

            // Składamy token|timestamp
            string tokenWithTs = $"{tokenKsef}|{timestampMs}";

            // Kodujemy UTF-8
            byte[] tokenBytes = Encoding.UTF8.GetBytes(tokenWithTs);

            // Szyfrowanie tokena kluczem publicznym
            byte[] encryptedKsefToken = EncryptKsefTokenWithRSAUsingPublicKey(tokenBytes);

            // Zamieniamy na Base64 do wysłania w body
            string encryptedTokenBase64 = Convert.ToBase64String(encryptedKsefToken);
            AuthenticationKsefTokenRequest requestToken = new AuthenticationKsefTokenRequest()
            {
                Challenge = Challenge.Challenge,
                ContextIdentifier = new AuthenticationTokenContextIdentifier
                {
                    Type = AuthenticationTokenContextIdentifierType.Nip,
                    Value = nip
                },
                EncryptedToken = encryptedTokenBase64,
                AuthorizationPolicy = null
            };
            // Returns the reference number and temporary token used by both following calls; a
            // null reply makes the next line throw NullReferenceException.
            SignatureResponse submissionResponse = await SubmitKsefTokenAuthRequestAsync(requestToken);

            await WaitForAuthCompletionAsync(
               submissionResponse,
               cancellationToken);

            // Redeem authenticates with the temporary token from the submission reply, not with
            // tokenKsef.
            return await GetAccessTokenAsync(submissionResponse.AuthenticationToken.Token);
        }
        /// <summary>
        /// Polls about once a second for up to two minutes by default. A code from 400 to 499
        /// throws InvalidOperationException at once, 200 returns, and anything else, such as 100 or
        /// 500, keeps polling until time runs out and then throws TimeoutException with the last
        /// status. With two minutes and one-second pauses there are at most about 120 polls, fewer
        /// when requests are slow.
        /// </summary>
        private async Task WaitForAuthCompletionAsync(SignatureResponse authOperationInfo, CancellationToken cancellationToken, TimeSpan? timeout = default)
        {
            TimeSpan effectiveTimeout = timeout ?? TimeSpan.FromMinutes(2);
            DateTime startTime = DateTime.UtcNow;
            AuthStatus authStatus;

            do
            {
                authStatus = await GetAuthStatusAsync(authOperationInfo.ReferenceNumber, authOperationInfo.AuthenticationToken.Token);

                // Checked before success so an authorization failure is reported immediately
                // instead of after the full timeout.
                if (authStatus.Status.Code >= 400 && authStatus.Status.Code < 500)
                {
                    string details = authStatus.Status.Details != null && authStatus.Status.Details.Count > 0
                        ? string.Join(", ", authStatus.Status.Details)
                        : "brak szczegółów";

                    throw new InvalidOperationException(
                        $"Błąd autoryzacji KSeF. " +
                        $"Status: {authStatus.Status.Code}, " +
                        $"Opis: {authStatus.Status.Description}, " +
                        $"Szczegóły: {details}");
                }

                if (authStatus.Status.Code == AuthenticationStatusCodeResponse.AuthenticationSuccess)
                {
                    return; // ← sukces, wychodzimy
                }

                if (!cancellationToken.IsCancellationRequested)
                    await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);

            } while (authStatus.Status.Code != AuthenticationStatusCodeResponse.AuthenticationSuccess &&
                     !cancellationToken.IsCancellationRequested &&
                     (DateTime.UtcNow - startTime) < effectiveTimeout);

            // Timeout — nie dostaliśmy tokena w wymaganym czasie

            if (authStatus.Status.Code != AuthenticationStatusCodeResponse.AuthenticationSuccess)
            {
                string details = authStatus.Status.Details != null && authStatus.Status.Details.Count > 0
                    ? string.Join(", ", authStatus.Status.Details)
                    : "brak szczegółów";

                // Reached only when the deadline passes or the token is cancelled, since success
                // returns from inside the loop; the message carries the last status seen.
                throw new TimeoutException(
                    $"Timeout uwierzytelniania: Brak tokena po {effectiveTimeout.TotalSeconds}s. " +
                    $"Status: {authStatus.Status.Code}, " +
                    $"Opis: {authStatus.Status.Description}, " +
                    $"Szczegóły: {details}");
            }
        }


        /// <summary>
        /// Posts the token request to /v2/auth/ksef-token resolved against BaseAddress; because the
        /// path is rooted, it replaces any path in ksefBaseUrl instead of extending it. The HTTP
        /// status is not checked before the body is deserialized.
        /// </summary>
        public async Task<SignatureResponse?> SubmitKsefTokenAuthRequestAsync(
                                AuthenticationKsefTokenRequest requestToken)
        {
            using var client = new HttpClient();
            client.BaseAddress = new Uri(ksefBaseUrl);
            using var request = new HttpRequestMessage(
                 HttpMethod.Post,
                 "/v2/auth/ksef-token"
             );

            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };
            options.Converters.Add(new JsonStringEnumConverter());


            // Serializacja żądania do JSON
            string toserial = JsonSerializer.Serialize(requestToken , options);

            request.Content = new StringContent(toserial, Encoding.UTF8, "application/json");
            try
            {
                HttpResponseMessage response = await client.SendAsync(request);

                var responseJson = await response.Content.ReadAsStringAsync();
                // Network or JSON failures are thrown on to the caller.
                return JsonSerializer.Deserialize<SignatureResponse>(responseJson, options);
            }catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Needs Start to have set PublicKey to the Base64 body of a certificate, which is wrapped
        /// in PEM markers before its RSA public key is extracted. With a 2048-bit key, OAEP with
        /// SHA-256 accepts at most 190 bytes (256 − 2×32 − 2), so the token plus timestamp must fit
        /// within that.
        /// </summary>
        public byte[] EncryptKsefTokenWithRSAUsingPublicKey(byte[] content)
        {
            RSA rsa = RSA.Create();
            var cert = "-----BEGIN CERTIFICATE-----\n" + PublicKey + "\n-----END CERTIFICATE-----";
            var pem = GetRSAPublicPem(cert);
            rsa.ImportFromPem(pem.AsSpan());

            return rsa.Encrypt(content, RSAEncryptionPadding.OaepSHA256);
        }
        /// <summary>
        /// Each call draws a fresh 32-byte AES key and 16-byte IV; only the key is RSA-encrypted,
        /// with the symmetric-key certificate, while the IV is sent as plain Base64. The result
        /// feeds OpenOnlineSessionAsync and, for content, EncryptBytesWithAES256.
        /// </summary>
        public EncryptionData GetEncryptionData()
        {
            var cipherKey = GenerateRandom256BitsKey();
            var cipherIv = GenerateRandom16BytesIv();

            var encryptedSymmetricKey = EncryptWithRSAUsingPublicKey(cipherKey, RSAEncryptionPadding.OaepSHA256);

            var encryptionInfo = new EncryptionInfo
            {
                EncryptedSymmetricKey = Convert.ToBase64String(encryptedSymmetricKey),
                InitializationVector = Convert.ToBase64String(cipherIv)
            };

            return new EncryptionData
            {
                CipherKey = cipherKey,
                CipherIv = cipherIv,
                EncryptionInfo = encryptionInfo
            };
        }
        /// <summary>
        /// Reads the reply as a stream as soon as the headers arrive; the status code is not
        /// checked, so an error body that is not a JSON array throws JsonException here.
        /// </summary>
        private async Task<List<PemCertificateInfo>?> GetCert()
        {
            string endpointUrl = ksefBaseUrl + "/v2/security/public-key-certificates";
            using var request = new HttpRequestMessage(
           HttpMethod.Get,
           endpointUrl);
            using var httpClient = new HttpClient();
            using var response = await httpClient
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead)
                .ConfigureAwait(false);

            using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

            options.Converters.Add(new JsonStringEnumConverter());

            return JsonSerializer.Deserialize<List<PemCertificateInfo>>(stream, options);
        }
        /// <summary>
        /// Loads a certificate from a file path, makes a fresh AES-256 key, encrypts it with the
        /// certificate's RSA key using OAEP with SHA-256 and returns only the Base64 ciphertext;
        /// the AES key itself is not kept.
        /// </summary>
        public static string GenerateSymmetricKeyEncryptionPem(string certPath)
        {
            // 1. Pobierz klucz publiczny RSA z certyfikatu
            X509Certificate2 cert = new X509Certificate2(certPath);
            using var rsa = cert.GetRSAPublicKey();

            // 2. Wygeneruj nowy klucz symetryczny AES-256
            using var aes = Aes.Create();
            aes.KeySize = 256;   // 256-bit
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.GenerateKey();
            aes.GenerateIV();

            // 3. Zaszyfruj klucz AES za pomocą RSA-OAEP SHA-256
            var encrypted = rsa.Encrypt(aes.Key, RSAEncryptionPadding.OaepSHA256);

            // 4. Zakoduj w Base64 i zwróć jako string
            string encryptedBase64 = Convert.ToBase64String(encrypted);

            return encryptedBase64;
        }


        /// <summary>
        /// Throws the InvalidOperationException from NotReady while _materials is null, because
        /// SymmetricKeyCertificate is read first.
        /// </summary>
        public string SymmetricKeyEncryptionPem
        {
            get { return ToPem(SymmetricKeyCertificate); }
        }

        public X509Certificate2 SymmetricKeyCertificate
        {
            get { return (_materials ?? throw NotReady()).SymmetricKeyCert; }
        }

        /// <summary>
        /// Creates the exception without throwing it, so callers write "throw NotReady()" as in the
        /// "?? throw" of SymmetricKeyCertificate.
        /// </summary>
        static InvalidOperationException NotReady()
            => new("Materiały kryptograficzne nie są jeszcze zainicjalizowane. " +
                    "Wywołaj WarmupAsync() na starcie aplikacji lub ForceRefreshAsync().");


        /// <summary>
        /// Base64 certificate bodies without PEM markers, set by Start from the downloaded list;
        /// the encryption methods add the markers themselves.
        /// </summary>
        public static string PublicKey { get; set; }
        public static string SymmetricKeyEncryptionPem1 { get; private set; }
        /// <summary>
        /// Wraps SymmetricKeyEncryptionPem1 in certificate markers, extracts its RSA public key and
        /// encrypts content with the padding chosen by the caller; GetEncryptionData passes OAEP
        /// with SHA-256.
        /// </summary>
        public byte[] EncryptWithRSAUsingPublicKey(byte[] content, RSAEncryptionPadding padding)
        {
            RSA rsa = RSA.Create();
            GenerateSymmetricKeyEncryptionPem("cer.cer");

            var cert = "-----BEGIN CERTIFICATE-----" + SymmetricKeyEncryptionPem1 + "-----END CERTIFICATE-----";
            var pem = GetRSAPublicPem(cert);
            rsa.ImportFromPem(pem.AsSpan());

            return rsa.Encrypt(content, padding);
        }
        /// <summary>
        /// Parses a PEM certificate and returns its RSA public key as PEM; a certificate with
        /// another key type throws. The call below binds to the instance ExportPublicKeyToPem(RSA),
        /// not the PublicKeyExporter version that takes a certificate.
        /// </summary>
        private string GetRSAPublicPem(string certificatePem)
        {
            var cert = X509Certificate2.CreateFromPem(certificatePem.AsSpan());
            var rsaPublicKey = cert.GetRSAPublicKey();

            if (rsaPublicKey == null)
            {
                throw new Exception("Nie znaleziono klucza RSA.");
            }

            return ExportPublicKeyToPem(rsaPublicKey);
        }


        /// <summary>
        /// Bundles the two KSeF certificates with their expiry and refresh times;
        /// SymmetricKeyCertificate reads SymmetricKeyCert from it.
        /// </summary>
        private sealed record CertificateMaterials(X509Certificate2 SymmetricKeyCert,
                                                    X509Certificate2 KsefTokenCert,
                                                    DateTimeOffset ExpiresAt,
                                                    DateTimeOffset RefreshAt);
        /// <summary>
        /// Exports only the public DER form of the certificate, never a private key, and wraps it
        /// as PEM.
        /// </summary>
        private string ToPem(X509Certificate2 certificate)
        {
            var base64 = Convert.ToBase64String(certificate.Export(X509ContentType.Cert), Base64FormattingOptions.InsertLineBreaks);

            return $"-----BEGIN CERTIFICATE-----\n{base64}\n-----END CERTIFICATE-----";
        }
        /// <summary>
        /// The runtime produces the SubjectPublicKeyInfo DER here, and PemEncoding adds the PUBLIC
        /// KEY labels and 64-character lines.
        /// </summary>
        private string ExportPublicKeyToPem(RSA rsa)
        {
            // 1. Wyciągnij publiczny klucz w formacie SubjectPublicKeyInfo
            byte[] publicKeyBytes = rsa.ExportSubjectPublicKeyInfo();

            // 2. Zapisz w PEM
            return new string(PemEncoding.Write("PUBLIC KEY", publicKeyBytes));
        }

        /// <summary>
        /// Fills the buffer with cryptographic random bytes; 32 bytes matches the AES-256 key size
        /// set in CreateConfiguredAes.
        /// </summary>
        private byte[] GenerateRandom256BitsKey()
        {
            var key = new byte[32];
            RandomNumberGenerator.Create().GetBytes(key);
            return key;
        }
        private byte[] GenerateRandom16BytesIv()
        {
            var iv = new byte[16];
            RandomNumberGenerator.Create().GetBytes(iv);
            return iv;
        }
        /// <summary>
        /// Posts an empty body to the redeem endpoint with the temporary token as Bearer.
        /// EnsureSuccessStatusCode throws HttpRequestException on any non-2xx reply, so only a
        /// success body is deserialized; an unset ksefBaseUrl becomes an empty string, which makes
        /// the Uri constructor throw.
        /// </summary>
        private async Task<AuthenticationOperationStatusResponse> GetAccessTokenAsync(string token)
        {
            using var client = new HttpClient();
            client.BaseAddress = new Uri(ksefBaseUrl ?? "");
            client.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", token);

            // Sugerujemy serwerowi, że chcemy odpowiedź w JSON
            client.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json"));

            // Wywołujemy POST na endpoint redeem. Zwykle nie wysyłamy ciała (body).
            var response = await client.PostAsync("/v2/auth/token/redeem", null);
            response.EnsureSuccessStatusCode();

            // Wczytujemy JSON z body i deserializujemy do AuthenticationOperationStatusResponse
            var responseJson = await response.Content.ReadAsStringAsync();
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };
            options.Converters.Add(new JsonStringEnumConverter());

            var result = JsonSerializer.Deserialize<AuthenticationOperationStatusResponse>(
                                            responseJson,
                                            options
                                                    );

            return result;
        }
        /// <summary>
        /// Fetches the status of one authentication operation by its reference number and prints
        /// the HTTP status and the full body before deserializing; the HTTP status is not checked,
        /// so the caller decides from Status.Code inside the body.
        /// </summary>
        private async Task<AuthStatus> GetAuthStatusAsync(string referenceNumber , string token)
        {
            using var client = new HttpClient();
            string endpointUrl = ksefBaseUrl+ "/v2/auth/" + referenceNumber;
            // Tworzymy żądanie GET z wymaganym nagłówkiem Authorization
            var requestMessage = new HttpRequestMessage(HttpMethod.Get, endpointUrl);
            requestMessage.Headers.Authorization =
                new AuthenticationHeaderValue("Bearer", token);

            // Nagłówek Accept: application/json
            requestMessage.Headers.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json"));

            // Wysyłamy żądanie
            HttpResponseMessage response = await client.SendAsync(requestMessage);

            // Dodatkowo wyświetlmy status kodu i pełne body:
            string responseBody = await response.Content.ReadAsStringAsync();
            Console.WriteLine($"Status: {(int)response.StatusCode} {response.ReasonPhrase}");
            Console.WriteLine("Response:");
            Console.WriteLine(responseBody);

            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };
            options.Converters.Add(new JsonStringEnumConverter());
            // Deserializujemy JSON do obiektu AuthStatus
            return JsonSerializer.Deserialize<AuthStatus>(responseBody, options);
        }
        /// <summary>
        /// Registers EcdsaSignatureDescription under the ECDSA-SHA256 URL, the same URL Sign sets
        /// for ECDSA keys, then loads the request template and signs it with a certificate from the
        /// current user's personal store.
        /// </summary>
        private static async Task<String> GetAuthTokenCert()
        {
            CryptoConfig.AddAlgorithm(typeof(EcdsaSignatureDescription),
                                       EcdsaSha256AlgorithmUrl);

            const string xmlTemplate = @"<?xml version=""1.0"" encoding=""UTF-8""?>
<InitSignedRequest xmlns=""http://ksef.mf.gov.pl/schema/1.0/0/2021/10/01/InitSignedRequest"">
    <Context>
        <Challenge>challenge</Challenge>
        <Identifier type=""onip"">
            <Identifier>nipNumber</Identifier>
        </Identifier>
        <DocumentType>
            <Service>KSeF</Service>
            <Timestamp>formattedTimestamp</Timestamp>
        </DocumentType>
    </Context>
</InitSignedRequest>";

            // Whitespace is preserved so the document keeps the template's layout exactly, and
            // that layout is what gets signed.
            var xml = new XmlDocument { PreserveWhitespace = true };
            xml.LoadXml(xmlTemplate);

            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);

            const string certificateThumbprint = "a0547b31469f16a7750a597b0037fb512cc3a22d";
            // With validOnly false, an expired certificate or one whose chain does not validate is
            // still returned. If nothing matches, certificate stays null and Sign throws
            // ArgumentNullException.
            var certs = store.Certificates.Find(
                X509FindType.FindByThumbprint,
                certificateThumbprint,
                validOnly: false);

            X509Certificate2 certificate = null;
            if (certs.Count > 0)
            {
                certificate = certs[0];
            }
            Sign(xml, certificate);
            return "";
        }

        /// <summary>
        /// Produces an enveloped XAdES-style signature: one reference to the whole document, a
        /// second to SignedProperties inside a data object, KeyInfo with the certificate, and the
        /// Signature element appended as the root's last child. The Signature Id is the Target of
        /// QualifyingProperties and the SignedProperties Id is the target of the second reference,
        /// so the two id strings below must match what those builders write.
        /// </summary>
        public static XmlDocument Sign(XmlDocument xmlDocument, X509Certificate2 certificate)
        {
            ArgumentNullException.ThrowIfNull(xmlDocument);
            ArgumentNullException.ThrowIfNull(certificate);

            if (xmlDocument.DocumentElement == null)
                throw new ArgumentException("Dokument XML nie ma elementu głównego", nameof(xmlDocument));

            if (!certificate.HasPrivateKey)
                throw new InvalidOperationException("Certyfikat nie zawiera klucza prywatnego");

            // Pobierz ewentualny RSA / ECDSA:
            RSA? rsaKey = certificate.GetRSAPrivateKey();
            ECDsa? ecdsaKey = certificate.GetECDsaPrivateKey();
            if (rsaKey == null && ecdsaKey == null)
                throw new InvalidOperationException("Nie można wyodrębnić klucza prywatnego");
            string signatureId = "Signature";
            string signedPropertiesId = "SignedProperties";
            // Inicjalizacja podpisu
            var signedXml = new SignedXmlFixed(xmlDocument);

            // Wstaw odpowiedni klucz do signing key (RSA jeśli nie null, w przeciwnym razie ECDsa):
            if (rsaKey != null)
            {
                signedXml.SigningKey = rsaKey;
            }
            else if (ecdsaKey != null)
            {
                signedXml.SigningKey = ecdsaKey;
                // This is the URL that GetAuthTokenCert registers with CryptoConfig.
                signedXml.SignedInfo.SignatureMethod = EcdsaSha256AlgorithmUrl;
            }


            // KeyInfo – certyfikat
            signedXml.Signature.Id = signatureId;
            AddKeyInfo(signedXml, certificate);

            AddRootReference(signedXml);


            AddSignedPropertiesReference(signedXml, signedPropertiesId);

            // The properties are built before ComputeSignature because the SignedProperties
            // reference is digested during that call; the signing time is backdated by
            // CertificateTimeBuffer.
            XmlNodeList qualifiedProps = BuildQualifyingProperties(
                    signatureId,
                    signedPropertiesId,
               certificate,
               DateTimeOffset.UtcNow.Add(CertificateTimeBuffer));

            var dataObject = new DataObject
            {
                Data = qualifiedProps
            };
            // Must be added before ComputeSignature, since the "#SignedProperties" reference
            // points into this object.
            signedXml.AddDataObject(dataObject);

            // Ustawienie CanonicalizationMethod (Exclusive C14N)
            signedXml.SignedInfo.CanonicalizationMethod = "http://www.w3.org/2001/10/xml-exc-c14n#";

            // Wykonanie ComputeSignature()
            signedXml.ComputeSignature();

            // Pobranie gotowego <Signature> i dołączenie go do elementu głównego
            XmlElement xmlSigElem = signedXml.GetXml();
            // Appended after signing; the enveloped transform on the root reference removes this
            // element before digesting, so adding it does not change the signed content.
            xmlDocument.DocumentElement.AppendChild(
                xmlDocument.ImportNode(xmlSigElem, true)
            );

            return xmlDocument;
        }

        /// <summary>
        /// Builds the same properties using the round-trip "O" time format, which keeps fractional
        /// seconds and the offset, and without preserved whitespace; it returns all child nodes of
        /// the document rather than only the root element.
        /// </summary>
        private static XmlNodeList BuildQualifyingProperties_old(
            string signatureId,
            string signedPropertiesId,
            X509Certificate2 signingCertificate,
            DateTimeOffset signingTime
            )
        {
            // 1) Policz SHA-256 certyfikatu → Base64
            // 2) Wyciągnij wystawcę i numer seryjny (dziesiętnie)
            string rawHashBase64 = Convert.ToBase64String(
                signingCertificate.GetCertHash(HashAlgorithmName.SHA256));

            // Issuer & Serial Number:
            string certIssuer = signingCertificate.Issuer;  // w formie: "CN=<name>,O=<organization>,C=xx"
            // GetSerialNumber yields little-endian bytes, the order BigInteger expects, so bytes
            // 01 02 give 513.
            string certSerialDecimal = new BigInteger(
                signingCertificate.GetSerialNumber())
                .ToString();

            var doc = new XmlDocument();
            doc.LoadXml($@"<xades:QualifyingProperties Target=""#{signatureId}"" xmlns:xades=""{XadesNsUrl}"" xmlns=""http://www.w3.org/2000/09/xmldsig#"">
  <xades:SignedProperties Id=""{signedPropertiesId}"">
    <xades:SignedSignatureProperties>
      <xades:SigningTime>{signingTime:O}</xades:SigningTime>
      <xades:SigningCertificate>
        <xades:Cert>
          <xades:CertDigest>
            <DigestMethod Algorithm=""http://www.w3.org/2001/04/xmlenc#sha256"" />
            <DigestValue>{rawHashBase64}</DigestValue>
          </xades:CertDigest>
          <xades:IssuerSerial>
            <X509IssuerName>{System.Security.SecurityElement.Escape(certIssuer)}</X509IssuerName>
            <X509SerialNumber>{certSerialDecimal}</X509SerialNumber>
          </xades:IssuerSerial>
        </xades:Cert>
      </xades:SigningCertificate>
    </xades:SignedSignatureProperties>
  </xades:SignedProperties>
</xades:QualifyingProperties>");

            return doc.ChildNodes;
        }
        /// <summary>
        /// Produces the QualifyingProperties element with the signing time, the certificate's
        /// SHA-256 digest in Base64, and its issuer and decimal serial number. ToUniversalTime runs
        /// before formatting so the literal Z at the end is correct.
        /// </summary>
        private static XmlNodeList BuildQualifyingProperties(
            string signatureId,
            string signedPropertiesId,
            X509Certificate2 signingCertificate,
            DateTimeOffset signingTime)
        {
            // 1) Thumbprint
            string rawHashBase64 = Convert.ToBase64String(
                signingCertificate.GetCertHash(HashAlgorithmName.SHA256));

            // 2) Issuer + Serial
            string certIssuer = signingCertificate.Issuer;
            string certSerialDecimal = new BigInteger(
                signingCertificate.GetSerialNumber()
            ).ToString();

            // 3) Format czasu bez milisekund i z końcowym Z
            string cleanSigningTime =
                signingTime.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");

            // 4) Budujemy XML
            var doc = new XmlDocument
            {
                PreserveWhitespace = true
            };
            // With whitespace preserved, the CRLFs and indentation stay as text nodes inside
            // SignedProperties and are part of what its reference digests. The issuer is escaped
            // because a name can contain characters such as & or quotes that would otherwise break
            // LoadXml.
            doc.LoadXml(
            $"<xades:QualifyingProperties Target=\"#{signatureId}\" xmlns:xades=\"{XadesNsUrl}\" xmlns=\"http://www.w3.org/2000/09/xmldsig#\">\r\n" +
              $"  <xades:SignedProperties Id=\"{signedPropertiesId}\">\r\n" +
                $"    <xades:SignedSignatureProperties>\r\n" +
                  $"      <xades:SigningTime>{cleanSigningTime}</xades:SigningTime>\r\n" +
                  $"      <xades:SigningCertificate>\r\n" +
                    $"        <xades:Cert>\r\n" +
                      $"          <xades:CertDigest>\r\n" +
                        $"            <DigestMethod Algorithm=\"http://www.w3.org/2001/04/xmlenc#sha256\" />\r\n" +
                        $"            <DigestValue>{rawHashBase64}</DigestValue>\r\n" +
                      $"          </xades:CertDigest>\r\n" +
                      $"          <xades:IssuerSerial>\r\n" +
                        $"            <X509IssuerName>{System.Security.SecurityElement.Escape(certIssuer)}</X509IssuerName>\r\n" +
                        $"            <X509SerialNumber>{certSerialDecimal}</X509SerialNumber>\r\n" +
                      $"          </xades:IssuerSerial>\r\n" +
                    $"        </xades:Cert>\r\n" +
                  $"      </xades:SigningCertificate>\r\n" +
                $"    </xades:SignedSignatureProperties>\r\n" +
              $"  </xades:SignedProperties>\r\n" +
            $"</xades:QualifyingProperties>"
            );

            // 5) Zwracamy dokładnie element <QualifyingProperties>
            return doc.DocumentElement.SelectNodes(".");
        }

        /// <summary>
        /// Embeds the signing certificate in KeyInfo so a verifier can take the key from the
        /// signature itself.
        /// </summary>
        private static void AddKeyInfo(SignedXml signedXml, X509Certificate2 certificate)
        {
            signedXml.KeyInfo = new KeyInfo();
            signedXml.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
        }
        /// <summary>
        /// An empty URI references the whole document; the enveloped transform removes the
        /// Signature element, and exclusive canonicalization is then applied before digesting.
        /// </summary>
        private static void AddRootReference(SignedXml signedXml)
        {
            var refRoot = new Reference(string.Empty);
            refRoot.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            refRoot.AddTransform(new XmlDsigExcC14NTransform());
            signedXml.AddReference(refRoot);
        }
        /// <summary>
        /// References SignedProperties by Id with the XAdES type URL and a SHA-256 digest; listing
        /// "xades" as an inclusive prefix makes exclusive canonicalization emit that namespace
        /// declaration in the digested form.
        /// </summary>
        private static void AddSignedPropertiesReference(SignedXml signedXml,string id)
        {
            var refProp = new Reference("#" + id)
            {
                Type = SignedPropertiesType,
                DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256"
            };

            // Exclusive c14n + inclusive namespaces "xades"
            var transform = new XmlDsigExcC14NTransform();
            transform.InclusiveNamespacesPrefixList = "xades";
            refProp.AddTransform(transform);

            signedXml.AddReference(refProp);
        }
        /// <summary>
        /// Builds a request and passes it to SendCoreAsync with the instance httpClient. A body is
        /// attached only for non-GET methods and only when it differs from default(TRequest), so a
        /// value-type body of 0 is never sent. When IsDefaultType is true for contentType the body
        /// is JSON-serialized; otherwise a string is sent as is and any other object through
        /// ToString.
        /// </summary>
        public async Task<TResponse> SendAsync<TResponse, TRequest>(
     HttpMethod method,
     string url,
     TRequest? requestBody = default,
     string? bearerToken = null,
     string contentType = "application/json",
     CancellationToken cancellationToken = default,
     Dictionary<string, string>? additionalHeaders = null)
        {
            using var httpRequest = new HttpRequestMessage(method, url);

            // Body (dla wszystkich metod poza GET)
            if (!EqualityComparer<TRequest>.Default.Equals(
                    requestBody,
                    default) &&
                method != HttpMethod.Get)
            {
                string? body = contentType.IsDefaultType()
                    ? JsonSerializer.Serialize(requestBody)
                    : requestBody switch
                    {
                        string s => s,
                        null => null,
                        _ => requestBody.ToString()
                    };

                if (body != null)
                {
                    httpRequest.Content = new StringContent(
                        body,
                        Encoding.UTF8,
                        contentType);
                }
            }

            // Authorization
            if (!string.IsNullOrWhiteSpace(bearerToken))
            {
                httpRequest.Headers.Authorization =
                    new AuthenticationHeaderValue("Bearer", bearerToken);
            }

            // Dodatkowe nagłówki
            if (additionalHeaders != null)
            {
                foreach (var header in additionalHeaders)
                {
                    // TryAddWithoutValidation skips format checks, and its boolean result is
                    // ignored, so a header this collection refuses is dropped silently.
                    httpRequest.Headers.TryAddWithoutValidation(
                        header.Key,
                        header.Value);
                }
            }
            return await SendCoreAsync<TResponse>(httpClient, httpRequest, cancellationToken)
                            .ConfigureAwait(false);
        }

        /// <summary>
        /// On success, no body or a T of object gives default, a T of string gives the raw text,
        /// and anything else is deserialized. On failure HandleInvalidStatusCode logs the status
        /// and default is returned, so callers see null or a default value instead of an exception.
        /// </summary>
        private static async Task<T> SendCoreAsync<T>(HttpClient httpClient,HttpRequestMessage httpRequest, CancellationToken cancellationToken)
        {
            using HttpResponseMessage response = await httpClient.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, cancellationToken
            ).ConfigureAwait(false);

            bool hasBody = response.HasBody(httpRequest.Method);

            if (response.IsSuccessStatusCode)
            {
                if (!hasBody)
                    return default;

                if (typeof(T) == typeof(object))
                    return default;

                if (typeof(T) == typeof(string))
                {
                    var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                    return (T)(object)(content ?? string.Empty);
                }

                // No options are passed here, so matching is case-sensitive and the JSON names
                // must equal the C# property names exactly, unlike the case-insensitive reads
                // elsewhere in this class.
                return await JsonSerializer.DeserializeAsync<T>(
                   await response.Content.ReadAsStreamAsync());
            }

            await HandleInvalidStatusCode(response, cancellationToken)
                .ConfigureAwait(false);

            Console.WriteLine(
                $"HTTP {(int)response.StatusCode}: {response.ReasonPhrase}",
                response.StatusCode);

            return default;
        }
        /// <summary>
        /// Writes to the console only and never throws for the status itself. A 429 first has its
        /// Retry-After value and error details extracted, and every status then goes through the
        /// general body parsing below.
        /// </summary>
        private static async Task HandleInvalidStatusCode(HttpResponseMessage response,CancellationToken cancellationToken)
        {

            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                Console.WriteLine("Not found", response.StatusCode);
            }

            // Obsługa rate limit - 429
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                string? message = null;
                string? retryAfterHeader = null;
                // Retry-After may carry seconds or an HTTP date: seconds become text such as "30",
                // a date is formatted by "R" in RFC 1123 form, and a header that parsed into
                // neither is read raw.
                if (response.Headers.RetryAfter?.Delta is not null)
                {
                    retryAfterHeader = response.Headers.RetryAfter.Delta.Value.TotalSeconds.ToString();
                }
                else if (response.Headers.RetryAfter?.Date is not null)
                {
                    retryAfterHeader = response.Headers.RetryAfter.Date.Value.ToString("R");
                }
                else if (response.Headers.Contains("Retry-After"))
                {
                    retryAfterHeader = response.Headers.GetValues("Retry-After").FirstOrDefault();
                }

                

                // Spróbuj odczytać JSON z treści
                try
                {
                    if (response.Content is not null)
                    {
                        var content = await response.Content.ReadAsStringAsync(cancellationToken);

                        if (!string.IsNullOrEmpty(content))
                        {
                            ApiErrorResponse? error =
                                JsonSerializer.Deserialize<ApiErrorResponse>(content);

                            if (error?.Exception?.ExceptionDetailList?.Any() == true)
                            {
                                // Each detail becomes "code: description - d1; d2" and the details
                                // are joined with " | "; a null Details list leaves the tail after
                                // the dash empty.
                                string details = string.Join(" | ", error.Exception.ExceptionDetailList.Select(detail =>{
                                                                        return $"{detail.ExceptionCode}: {detail.ExceptionDescription} - {string.Join("; ", detail.Details ?? new List<string>())}";
                                                                    }));

                                message = details;
                            }
                            Console.WriteLine("throw KsefRateLimitException.FromRetryAfterHeader(message, retryAfterHeader, error?.Exception?.ServiceCode, error);");
                        }
                    }
                }
                catch (JsonException)
                {
                }
                Console.WriteLine("         throw KsefRateLimitException.FromRetryAfterHeader(message, retryAfterHeader)");
            }

            try
            {
                // Runs for every error status, 404 and 429 included. An empty body prints the
                // status line, then fails to deserialize and lands in the JsonException handler,
                // so two lines are printed; a body that is not JSON goes straight to that handler.
                if (response.Content is not null)
                {
                    var content = await response.Content.ReadAsStringAsync(cancellationToken);

                    if (string.IsNullOrEmpty(content))
                    {
                        Console.WriteLine(
                         $"HTTP {(int)response.StatusCode}: {response.ReasonPhrase}",
                         response.StatusCode);

                    }

                    ApiErrorResponse? error =
                        JsonSerializer.Deserialize<ApiErrorResponse>(content);
                    string? details = string.Empty;
                    if (error?.Exception?.ExceptionDetailList?.Any() == true)
                    {
                        details = string.Join(" | ", error.Exception.ExceptionDetailList.Select(detail =>
                        {
                            return $"{detail.ExceptionCode}: {detail.ExceptionDescription} - {string.Join("; ", detail.Details ?? new List<string>())}";
                        }));
                    }
                    string? message = details;
                    Console.WriteLine(message, response.StatusCode, error?.Exception?.ServiceCode, error);
                }
            }
            catch (JsonException ex)
            {
                Console.WriteLine(  $"HTTP {(int)response.StatusCode}: {response.ReasonPhrase}, " +
                        $"AdditionalInfo: {ex.Message}",
                         response.StatusCode);
            }
        }
        

        /// <summary>
        /// A plainer enveloped XMLDSig: only an RSA private key is used, one reference covers the
        /// whole document with the enveloped transform and default canonicalization, and no XAdES
        /// properties are added. If the certificate has no RSA private key, SigningKey is null and
        /// ComputeSignature throws.
        /// </summary>
        public static string Sign(string xml, X509Certificate2 certificate)
        {
            if (certificate == null)
            {
                throw new ArgumentNullException(nameof(certificate));
            }

            // Whitespace is preserved so the returned text keeps the same layout that was
            // digested.
            var document = new XmlDocument { PreserveWhitespace = true };

            document.LoadXml(xml);

            var signedXml = new SignedXml(document)
            {
                SigningKey = certificate.GetRSAPrivateKey()
            };

            var reference = new Reference
            {
                Uri = ""
            };
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());

            signedXml.AddReference(reference);

            var keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(certificate));
            signedXml.KeyInfo = keyInfo;

            signedXml.ComputeSignature();

            var xmlDigitalSignature = signedXml.GetXml();

            document.DocumentElement.AppendChild(document.ImportNode(xmlDigitalSignature, true));


            return document.OuterXml;
        }
        public enum SortOrder
        {
            Asc,
            Desc
        }

        /// <summary>
        /// Forwards to SelfSignedCertificateForSignatureBuilder; the serial number is the prefix
        /// and number joined by a hyphen, so "AB" and "123" give "AB-123", and RSA is the default
        /// key type.
        /// </summary>
        public static X509Certificate2 GetPersonalCertificate(
            string givenName,
            string surname,
            string serialNumberPrefix,
            string serialNumber,
            string commonName,
            EncryptionMethodEnum encryptionType = EncryptionMethodEnum.Rsa)
        {
            return SelfSignedCertificateForSignatureBuilder
                .Create()
                .WithGivenName(givenName)
                .WithSurname(surname)
                .WithSerialNumber(serialNumberPrefix + "-" + serialNumber)
                .WithCommonName(commonName)
                .AndEncryptionType(encryptionType)
                .Build();
        }
        /// <summary>
        /// Posts the NIP as context to /v2/auth/challenge and returns the raw JSON body on success.
        /// On failure it prints the status and body and returns an empty string instead of
        /// throwing, which the deserializer in getauthtoken then rejects.
        /// </summary>
        public async Task<string> InitAuthChallenge()
        {
            using HttpClient client = new HttpClient();

            string endpointUrl = ksefBaseUrl + "/v2/auth/challenge";
            var challengeRequest = new ContextIdentifier("onip", nip);
            // The anonymous wrapper supplies the outer name contextIdentifier, and the lowercase
            // ContextIdentifier properties supply type and identifier, since no naming policy is
            // set: the body is {"contextIdentifier":{"type":"onip","identifier":"<nip>"}}.
            var jsonContent = new StringContent(JsonSerializer.Serialize(new { contextIdentifier = challengeRequest }), Encoding.UTF8, "application/json");
            client.DefaultRequestHeaders.Add("Accept", "application/json");

            // Wyślij zapytanie do API
            HttpResponseMessage response = await client.PostAsync(endpointUrl, jsonContent);

            if (response.IsSuccessStatusCode)
            {
                var responseContent = await response.Content.ReadAsStringAsync();
                Console.WriteLine("Challenge uzyskany:");
                Console.WriteLine(responseContent);
                return responseContent;
            }
            else
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                Console.WriteLine($"Błąd przy pobieraniu challenge: {response.StatusCode} - {errorContent}");
                return string.Empty;
            }
        }

        /// <summary>
        /// Loads a certificate from a file path, then prints and returns its RSA public key in the
        /// hand-built PEM form from PublicKeyExporter.
        /// </summary>
        public static string ShowPublicKey(string cer)
        {
            var certificate = new X509Certificate2(cer); // ścieżka do certyfikatu
            string pemPublicKey = PublicKeyExporter.ExportPublicKeyToPem(certificate);
            Console.WriteLine(pemPublicKey);
            return pemPublicKey;
        }
        public class ContextIdentifier
        {
            public string type { get; set; }
            public string identifier { get; set; }
            public ContextIdentifier(string type, string identifier)
            {
                this.type = type;
                this.identifier = identifier;
            }
        }

        /// <summary>
        /// The public parameterless constructor lets JsonSerializer create the object and set its
        /// properties; the internal one rejects a null challenge with ArgumentNullException.
        /// LoginTokenKsef reads both Timestamp and Challenge.
        /// </summary>
        public class AuthorisationChallengeResponse
        {
            public AuthorisationChallengeResponse() { }

            internal AuthorisationChallengeResponse(
                DateTimeOffset timestamp,
                string challenge)
            {
                if (challenge == null)
                {
                    throw new ArgumentNullException(nameof(challenge));
                }

                Timestamp = timestamp;
                Challenge = challenge;
            }

            [System.Text.Json.Serialization.JsonPropertyName("timestamp")]
            public System.DateTimeOffset Timestamp { get; set; }
            
            [System.Text.Json.Serialization.JsonPropertyName("challenge")]
            public string Challenge { get; set; }
        }
    }
}
