/*
 * Supplies the shapes and tools for authentication: a generic context-identifier request,
 * certificate info, enums, a SignedXml subclass and a fluent builder for self-signed signing
 * certificates. SignedXmlFixed can resolve a reference Id inside its own Object elements, but only
 * for objects added through AddDataObject, because that call is what records them for the later
 * search. The builder gathers subject attributes across its With calls in one shared name builder.
 * Build then appends the country, creates an RSA or ECDSA key and signs the certificate with that
 * key.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace InKsef2
{
    public class AuthorisationChallengeRequest<T>
    {
        public T contextIdentifier { get; set; }

        public AuthorisationChallengeRequest(T contextIdentifier)
        {
            this.contextIdentifier = contextIdentifier;
        }
    }

    public class PemCertificateInfo
    {
        public string Certificate { get; set; }
        public DateTimeOffset ValidFrom { get; set; }
        public DateTimeOffset ValidTo { get; set; }
        public ICollection<string> Usage { get; set; }
    }

    public enum AuthenticationTokenContextIdentifierType { Nip, InternalId, NipVatUe }

    public enum AuthenticationTokenSubjectIdentifierTypeEnum { certificateSubject, certificateFingerprint }

    public enum AuthenticationMethodEnum { Token, TrustedProfile, InternalCertificate, QualifiedSignature, QualifiedSeal, PersonalSignature, PeppolSignature }

    public class SignedXmlFixed : SignedXml
    {
        private readonly List<DataObject> obiekty = new List<DataObject>();

        public SignedXmlFixed(XmlDocument document) : base(document) { }

        public void AddDataObject(DataObject dataObject)
        {
            obiekty.Add(dataObject);
            // The object is recorded here because base GetIdElement searches only the document,
            // and an Id inside an Object that is not yet part of the document would otherwise not
            // be found.
            AddObject(dataObject);
        }

        public override XmlElement GetIdElement(XmlDocument document, string idValue)
        {
            var element = base.GetIdElement(document, idValue);
            if (element != null) return element;
            foreach (var obiekt in obiekty)
                foreach (XmlNode wezel in obiekt.Data)
                    if (wezel.SelectSingleNode($"//*[@Id='{idValue}']") is XmlElement znaleziony) return znaleziony;
            // Null when neither the document nor any added object holds the Id, as the base method
            // does.
            return null;
        }
    }

    internal class SelfSignedCertificateForSignatureBuilder
    {
        /// <summary>
        /// One name builder is shared by all With calls, so attributes are encoded in the order the
        /// calls are made.
        /// </summary>
        private readonly X500DistinguishedNameBuilder nazwa = new X500DistinguishedNameBuilder();
        private Ksef.EncryptionMethodEnum typ = Ksef.EncryptionMethodEnum.Rsa;

        public static SelfSignedCertificateForSignatureBuilder Create() => new SelfSignedCertificateForSignatureBuilder();

        public SelfSignedCertificateForSignatureBuilder WithGivenName(string givenName)
        {
            nazwa.Add("2.5.4.42", givenName);
            return this;
        }

        public SelfSignedCertificateForSignatureBuilder WithSurname(string surname)
        {
            nazwa.Add("2.5.4.4", surname);
            return this;
        }

        public SelfSignedCertificateForSignatureBuilder WithSerialNumber(string serialNumber)
        {
            // The serial number is encoded as a PrintableString, while the other attributes use
            // the builder's default string type.
            nazwa.Add("2.5.4.5", serialNumber, UniversalTagNumber.PrintableString);
            return this;
        }

        public SelfSignedCertificateForSignatureBuilder WithCommonName(string commonName)
        {
            nazwa.AddCommonName(commonName);
            return this;
        }

        public SelfSignedCertificateForSignatureBuilder AndEncryptionType(Ksef.EncryptionMethodEnum encryptionType)
        {
            typ = encryptionType;
            return this;
        }

        public X509Certificate2 Build()
        {
            // The country is appended on every call, so calling Build twice on one builder gives a
            // name with two PL attributes.
            nazwa.AddCountryOrRegion("PL");
            // Any type other than ECDsa, including the default Rsa, gives an RSA 2048 key with
            // PKCS#1 v1.5 padding, and both branches use SHA-256.
            CertificateRequest zadanie = typ == Ksef.EncryptionMethodEnum.ECDsa
                ? new CertificateRequest(nazwa.Build(), ECDsa.Create(ECCurve.NamedCurves.nistP256), HashAlgorithmName.SHA256)
                : new CertificateRequest(nazwa.Build(), RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Validity starts five minutes in the past, so a verifier whose clock is slightly
            // behind still accepts the certificate. It then lasts one year.
            return zadanie.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(1));
        }
    }
}
