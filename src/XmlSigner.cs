/*
 * Adds an enveloped XML signature made with the certificate's RSA private key. A single reference
 * covers the whole document apart from the signature itself. The certificate goes into KeyInfo,
 * and the Signature element is appended to the root before the text is returned.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
namespace InKsef2;
public static class XmlSigner
{
    public static string Sign(string xml, X509Certificate2 certificate)
    {
        if (certificate == null) throw new ArgumentNullException(nameof(certificate));

        XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml(xml);

        // GetRSAPrivateKey yields null when the certificate has no RSA private key, which leaves
        // SigningKey null for ComputeSignature.
        SignedXml signedXml = new SignedXml(doc)
        {
            SigningKey = certificate.GetRSAPrivateKey()
        };

        Reference reference = new Reference
        {
            Uri = ""
        };

        XmlDsigEnvelopedSignatureTransform env = new XmlDsigEnvelopedSignatureTransform();
        reference.AddTransform(env);

        signedXml.AddReference(reference);

        KeyInfo keyInfo = new KeyInfo();
        keyInfo.AddClause(new KeyInfoX509Data(certificate));
        signedXml.KeyInfo = keyInfo;

        signedXml.ComputeSignature();

        XmlElement xmlSignature = signedXml.GetXml();
        doc.DocumentElement!.AppendChild(doc.ImportNode(xmlSignature, true));

        return doc.OuterXml;
    }
}
