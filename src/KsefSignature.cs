/*
 * Adds ECDSA with SHA-256 to the XML signature classes. The description supplies a SHA-256 digest
 * and pairs an ECDsa key with a formatter that signs a precomputed hash or a deformatter that
 * verifies one. SignedXml asks the description for these objects and then hands the finished hash
 * to the formatter or deformatter.
 */
using System;
using System.Security.Cryptography;

namespace InKsef2
{
    /// <summary>
    /// Rozszerzenie bazowy XmlSignature obsługujący algorytm podpisu ECDsa-sha256
    /// </summary>
    public class EcdsaSignatureDescription : SignatureDescription
    {   
        public EcdsaSignatureDescription()
        {            
            // These are given as assembly-qualified type names, but CreateDigest, CreateFormatter
            // and CreateDeformatter below are overridden and build their objects directly.
            KeyAlgorithm = typeof(ECDsa).AssemblyQualifiedName;
            DigestAlgorithm = "SHA256";
            FormatterAlgorithm = typeof(EcdsaSignatureFormatter).AssemblyQualifiedName;
            DeformatterAlgorithm = typeof(EcdsaSignatureDeformatter).AssemblyQualifiedName;
        }

        public override HashAlgorithm CreateDigest()
        {
            return SHA256.Create();
        }

        public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key)
        {
            // Any key other than ECDsa, such as an RSA key, is rejected here with
            // ArgumentException rather than producing a formatter that cannot sign.
            if (key is ECDsa ecdsa)
                return new EcdsaSignatureFormatter(ecdsa);

            throw new ArgumentException("Klucz musi być typu ECDsa", nameof(key));
        }

        public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key)
        {
            if (key is ECDsa ecdsa)
                return new EcdsaSignatureDeformatter(ecdsa);

            throw new ArgumentException("Klucz musi być typu ECDsa", nameof(key));
        }
    }
    /// <summary>
    /// Formatowanie macierzy szyfrującej klucza podpisu
    /// </summary>
    public class EcdsaSignatureFormatter : AsymmetricSignatureFormatter
    {
        private ECDsa? _ecdsa;
        public EcdsaSignatureFormatter(ECDsa? key)
        {
            _ecdsa = key;
        }
        public override void SetKey(AsymmetricAlgorithm key)
        {
            // A key of any other type fails this cast with InvalidCastException.
            _ecdsa = (ECDsa)key;
        }
        /// <summary>
        /// The formatter signs whatever hash it is given, so the hash name is not needed.
        /// </summary>
        public override void SetHashAlgorithm(string strName) { /* nie używa } */ }
        /// <summary>
        /// For a P-256 key the result is 64 bytes, with r and s each left-padded to 32 bytes.
        /// </summary>
        public override byte[] CreateSignature(byte[] rgbHash)
        {

            // This fails when the constructor got null and SetKey was never called.
            if (_ecdsa == null)
                throw new CryptographicUnexpectedOperationException("Brak klucza do podpisu.");

            // XML-DSig zapisuje podpis ECDSA jako r||s (IEEE P1363), nie jako sekwencję DER
            return _ecdsa.SignHash(rgbHash, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
    }
    /// <summary>
    /// Deformatowanie macierzy szyfrującej klucza weryfikacji podpisu
    /// </summary>
    public class EcdsaSignatureDeformatter : AsymmetricSignatureDeformatter
    {
        private ECDsa? _ecdsa;
        public EcdsaSignatureDeformatter(ECDsa? key)
        {
            _ecdsa = key;
        }
        public override void SetKey(AsymmetricAlgorithm key)
        {
            _ecdsa = (ECDsa)key;
        }
        public override void SetHashAlgorithm(string strName) { /* nie używa } */ }
        public override bool VerifySignature(byte[] rgbHash, byte[] rgbSignature)
        {

            if (_ecdsa == null) 
                throw new CryptographicUnexpectedOperationException("Brak klucza do weryfikacji.");

            // The signature must use the same r||s layout that the formatter produces, so a
            // DER-encoded signature will not verify here.
            return _ecdsa.VerifyHash(rgbHash, rgbSignature, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
    }
}
