/*
 * Produces enveloped XAdES signatures. SignK signs with the certificate's RSA or ECDSA private key
 * and adds two references: one to the whole document and one to a SignedProperties block holding
 * the signing time and the certificate's digest, issuer and serial. It then appends the Signature
 * element to the root. SignXades wraps SignK for XML text. The DER and hex helpers convert ECDSA
 * signatures and serial numbers into the forms that XML signatures carry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using InKsef2.Models;

namespace InKsef2;

public class PrefixedSignedXml : SignedXml
{
    public PrefixedSignedXml(XmlDocument document) : base(document) { }
    public PrefixedSignedXml(XmlElement element) : base(element) { }

    /// <summary>
    /// This method hides the base GetXml rather than overriding it, so the "ds" prefix is applied
    /// only when the call is made through a PrefixedSignedXml reference.
    /// </summary>
    public new XmlElement GetXml()
    {
        XmlElement xml = base.GetXml();
        SetPrefix("ds", xml);
        return xml;
    }

    // Rekurencyjna metoda do ustawiania prefixu tylko dla nodes w przestrzeni nazw XmlDsigNamespaceUrl
    private void SetPrefix(string prefix, XmlNode node)
    {
        // Nodes outside the signature namespace, such as XAdES elements, keep their own prefix.
        // Attributes are never visited, because ChildNodes excludes them.
        if (node.NamespaceURI == XmlDsigNamespaceUrl)
        {
            node.Prefix = prefix;
        }
        foreach (XmlNode child in node.ChildNodes)
        {
            SetPrefix(prefix, child);
        }
    }
}
internal class Signer
{
    // algorytmy podpisu
    const string EcdsaSha256AlgorithmUrl = "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256";

    // nazewnictwo sekcji XAdES
    private const string XadesNsUrl = "http://uri.etsi.org/01903/v1.3.2#";
    private const string SignedPropertiesType = "http://uri.etsi.org/01903#SignedProperties";
    
    // przesunięcie czasu podpisu (-1 minuta)
    private static readonly TimeSpan CertificateTimeBuffer = TimeSpan.FromMinutes(-1);

    public string SignXades(string xml, X509Certificate2 certificate)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(xml, nameof(xml));
        ArgumentNullException.ThrowIfNull(certificate, nameof(certificate));

        // przekazanie tekstu Xml do dokumentu Xml
        XmlDocument xmlDocument = new XmlDocument { PreserveWhitespace = true };
        // PreserveWhitespace keeps the whitespace of the given text in the content that gets
        // digested.
        xmlDocument.LoadXml(xml);

        SignK(xmlDocument, certificate);
        
        return xmlDocument.OuterXml;
    }
    public XmlDocument SignK(
        XmlDocument xmlDocument,
        X509Certificate2 certificate)
    {
        ArgumentNullException.ThrowIfNull(xmlDocument, nameof(xmlDocument));
        ArgumentNullException.ThrowIfNull(certificate, nameof(certificate));

        if (xmlDocument.DocumentElement == null)
            throw new ArgumentException("Dokument XML nie ma elementu głównego", nameof(xmlDocument));

        if (!certificate.HasPrivateKey)
            throw new InvalidOperationException("Certyfikat nie zawiera klucza prywatnego");

        // Ustalenie typu klucza (RSA lub ECDSA)
        var rsaKey = certificate.GetRSAPrivateKey();
        var ecdsaKey = certificate.GetECDsaPrivateKey();

        if (rsaKey == null && ecdsaKey == null)
            throw new InvalidOperationException("Nie można wyodrębnić klucza prywatnego");

        // jednolity wariant
        var signatureId = "Signature";
        // The Target of QualifyingProperties must be "#" plus signatureId, and the second
        // reference must be "#" plus signedPropertiesId. Change either id only together with what
        // points to it.
        var signedPropertiesId =   "SignedProperties" ;

        // Utworzenie obiektu XadesSignedXml
        SignedXmlFixed signedXml = new SignedXmlFixed(xmlDocument);

        // RSA is tested first. The signature method below uses the same rsaKey != null test, so
        // the key and the method always agree.
        if (rsaKey != null)
        {
            signedXml.SigningKey = rsaKey;
        }
        else if (ecdsaKey != null)
        {
            signedXml.SigningKey = ecdsaKey;
        }
        // Ustawienie ID podpisu
        signedXml.Signature.Id = signatureId;
        // Dodanie informacji o kluczu
        AddKeyInfo(signedXml, certificate);
        // Dodanie referencji do całego dokumentu
        AddRootReference(signedXml);
        // Referencja do SignedProperties (kolejnosc musi byc 
        // zgodna z requestem)
        AddSignedPropertiesReference(signedXml, signedPropertiesId);
        // Budowanie i dodanie właściwości XAdES

        var qualifyingPropertiesNodes = BuildQualifyingProperties(
             signatureId,
            signedPropertiesId,
            certificate,
            DateTimeOffset.UtcNow.Add(CertificateTimeBuffer)
        );
        // The QualifyingProperties element goes into a ds:Object inside the signature. That is
        // where the "#SignedProperties" reference finds its target when the digests are computed.
        var dataObject = new DataObject
        {
            Data = qualifyingPropertiesNodes
        };
        signedXml.AddDataObject(dataObject);

		// Ustawienie algorytmów (metoda podpisu zgodna z typem klucza)
		signedXml.Signature.SignedInfo.SignatureMethod = rsaKey != null ? SignedXml.XmlDsigRSASHA256Url : EcdsaSha256AlgorithmUrl;
		// SignedInfo is canonicalized with exclusive C14N, the same algorithm both references
		// apply as their last transform.
		signedXml.Signature.SignedInfo.CanonicalizationMethod = "http://www.w3.org/2001/10/xml-exc-c14n#";



		// Obliczenie podpisu
		signedXml.ComputeSignature();
        // Pobranie podpisu XML; wartość podpisu ECDSA jest już w formacie P1363 (EcdsaSignatureFormatter)
        var xmlDigitalSignature = signedXml.GetXml();

		// Appending the signature as the last child of the root gives the enveloped form. The
		// enveloped-signature transform on the root reference removes this element again when its
		// digest is computed.
		xmlDocument.DocumentElement!.AppendChild(xmlDocument.ImportNode(xmlDigitalSignature, true));
		return xmlDocument;
    }
    private XmlNodeList BuildQualifyingProperties(
        string signatureId,
        string signedPropertiesId,
        X509Certificate2 signingCertificate,
        DateTimeOffset signingTime)
    {
        // Obliczenie identyfikacji certyfikatu
        string certDigest = Convert.ToBase64String(signingCertificate.GetCertHash(HashAlgorithmName.SHA256));
        string issuerName = signingCertificate.Issuer;
        // GetSerialNumber returns the bytes least significant first, which is the order the
        // BigInteger constructor reads. For example, bytes 0x39, 0x30 give 0x3039, written as
        // 12345.
        string serialNumber = new BigInteger(signingCertificate.GetSerialNumber()).ToString();


        XmlDocument output = new();
        // The issuer is escaped so that characters like & or < in the name stay valid XML. The
        // signing time uses the "O" format, which includes its UTC offset.
        output.LoadXml($@"<xades:QualifyingProperties Target=""#{signatureId}"" xmlns:xades=""{XadesNsUrl}"" xmlns:ds=""{SignedXml.XmlDsigNamespaceUrl}"">
  <xades:SignedProperties Id=""{signedPropertiesId}"">
    <xades:SignedSignatureProperties>
      <xades:SigningTime>{signingTime:O}</xades:SigningTime>
      <xades:SigningCertificate>
        <xades:Cert>
          <xades:CertDigest>
            <ds:DigestMethod Algorithm=""{SignedXml.XmlDsigSHA256Url}"" />
            <ds:DigestValue>{certDigest}</ds:DigestValue>
          </xades:CertDigest>
          <xades:IssuerSerial>
            <ds:X509IssuerName>{System.Security.SecurityElement.Escape(issuerName)}</ds:X509IssuerName>
            <ds:X509SerialNumber>{serialNumber}</ds:X509SerialNumber>
          </xades:IssuerSerial>
        </xades:Cert>
      </xades:SigningCertificate>
    </xades:SignedSignatureProperties>
  </xades:SignedProperties>
</xades:QualifyingProperties>");
        
        // The loaded document has a single child, the QualifyingProperties element.
        return output.ChildNodes;
    }

    // odpowiedzialne za przypisanie certyfikatu podpisu cyfrowego do dokumentu
    private void AddKeyInfo(SignedXml signedXml, X509Certificate2 certificate)
    {   
        signedXml.KeyInfo = new KeyInfo();
        signedXml.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
    }

    // Dodanie referencji do całego dokumentu
    private void AddRootReference(SignedXml signedXml)
    {
        // An empty URI selects the whole document that contains the signature.
        Reference reference = new Reference(string.Empty);
        reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        reference.AddTransform(new XmlDsigExcC14NTransform());
        reference.DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256";
           
        signedXml.AddReference(reference);
    }

    // Referencja do SignedProperties (kluczowa dla XAdES)
    private void AddSignedPropertiesReference(SignedXml signedXml, string id)
    {
        // The Type URI marks the target as XAdES SignedProperties. No enveloped transform is
        // needed, because the target element does not contain the signature.
        Reference reference = new Reference($"#{id}")
        {
            Type = SignedPropertiesType
        };

        reference.AddTransform(new XmlDsigExcC14NTransform());
        signedXml.AddReference(reference);
    }


    private string? TryGetSerialNumberDecimal(X509Certificate2 cert)
    {
        // Any exception, such as one from a non-hex character, returns the hex serial unchanged.
        try
        {
            // SerialNumber w .NET jest zwracany jako hex, np. "1234ABCD"
            string hex = cert.SerialNumber?.Trim() ?? string.Empty;

            if (string.IsNullOrEmpty(hex))
                return hex;

            // Konwersja hex → BigInteger → decimal string
            byte[] bytes = HexStringToBytes(hex);
            BigInteger bigInt = 0;

            // Bytes are folded most significant first. For example, hex "01A2" gives 1 * 256 + 162
            // = 418.
            foreach (byte b in bytes)
            {
                bigInt = (bigInt << 8) | b;
            }

            return bigInt.ToString();
        }
        catch
        {
            // fallback – zwróć oryginał
            return cert.SerialNumber;
        }
    }

    // Konwersja HEX → bytes
    private byte[] HexStringToBytes(string hex)
    {
        hex = hex.Replace(" ", "");
        // Odd-length input gets a leading zero so the pairs stay aligned. For example, "ABC"
        // becomes "0ABC" and yields 0x0A, 0xBC.
        if (hex.Length % 2 != 0)
            hex = "0" + hex;

        byte[] bytes = new byte[hex.Length / 2];

        for (int i = 0; i < bytes.Length; i++)
            bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);

        return bytes;
    }

	/// <summary>
	/// Reads a DER SEQUENCE of two INTEGERs, r then s, and returns them as r||s, with each part
	/// taking coordinateSize bytes.
	/// </summary>
	private static byte[] EcdsaDerToP1363(byte[] derSignature, int coordinateSize)
	{
		int position = 0;

		// Czytanie sekwencji bezpiecznie
		if (derSignature[position++] != 0x30)
			throw new CryptographicException("Nieprawidłowy podpis ECDSA DER.");

		int sequenceLength = ReadDerLength(derSignature, ref position);
		// Nie sprawdzaj czy sequenceLength == total bytes, to nie musi być dokładne

		// Czytanie r
		if (derSignature[position++] != 0x02)
			throw new CryptographicException("Brak wartości r.");

		int rLength = ReadDerLength(derSignature, ref position);
		var rSpan = derSignature.AsSpan(position, rLength);
		var rBytes = rSpan.ToArray();
		position += rLength;

		// Czytanie s
		if (derSignature[position++] != 0x02)
			throw new CryptographicException("Brak wartości s.");

		int sLength = ReadDerLength(derSignature, ref position);
		var sSpan = derSignature.AsSpan(position, sLength);
		var sBytes = sSpan.ToArray();

		// Usuń ewentualne padding bytes (0x00 na początku gdy bit znaku)
		if (rBytes.Length > coordinateSize)
		{
			// DER prefixes a 0x00 byte when the value's top bit is set. With coordinateSize 32, a
			// 33-byte r starting with 0x00 is cut to 32 bytes, and any other overlong value is
			// rejected.
			if (rBytes.Length == coordinateSize + 1 && rBytes[0] == 0)
				rBytes = rBytes[1..];
			else
				throw new CryptographicException("Nieprawidłowa długość r.");
		}

		if (sBytes.Length > coordinateSize)
		{
			if (sBytes.Length == coordinateSize + 1 && sBytes[0] == 0)
				sBytes = sBytes[1..];
			else
				throw new CryptographicException("Nieprawidłowa długość s.");
		}

		// P1363 = r || s (padded from left)
		var p1363 = new byte[coordinateSize * 2];
		// Shorter values are right-aligned with zero padding. A 31-byte r starts at offset 1, and
		// s always ends at the last byte of the buffer.
		Buffer.BlockCopy(rBytes, 0, p1363, coordinateSize - rBytes.Length, rBytes.Length);
		Buffer.BlockCopy(sBytes, 0, p1363, coordinateSize * 2 - sBytes.Length, sBytes.Length);

		return p1363;
	}

	/// <summary>
	/// If the first byte is below 0x80, it is the length itself. Otherwise its low seven bits count
	/// the length bytes that follow, so 0x81 0xC8 gives 200. In both cases pos ends after the
	/// length.
	/// </summary>
	private static int ReadDerLength(byte[] data, ref int pos)
	{
		int lengthOctet = data[pos++];
		if ((lengthOctet & 0x80) == 0)
			return lengthOctet;

		int lengthBytes = lengthOctet & 0x7F;
		// A count of zero (the byte 0x80) is rejected, and so is any count above four.
		if (lengthBytes == 0 || lengthBytes > 4)
			throw new CryptographicException("Nieprawidłowa długość DER.");

		lengthOctet = 0;
		for (int i = 0; i < lengthBytes; i++)
		{
			lengthOctet = (lengthOctet << 8) | data[pos++];
		}
		return lengthOctet;
	}

	// Lista węzłów zawierająca dokładnie jeden węzeł
	private class SingleNodeXmlNodeList : XmlNodeList
	{
		private readonly XmlNode _node;

		/// <summary>
		/// A null node is rejected, so the list always holds exactly one node.
		/// </summary>
		public SingleNodeXmlNodeList(XmlNode node)
		{
			_node = node ?? throw new ArgumentNullException(nameof(node));
		}

		public override int Count => 1;

		public override IEnumerator GetEnumerator()
		{
			yield return _node;
		}

		/// <summary>
		/// Any index other than 0 returns null instead of throwing.
		/// </summary>
		public override XmlNode? Item(int index)
		{
			if (index != 0)
				return null;

			return _node;
		}
	}

}
