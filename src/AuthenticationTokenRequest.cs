using System.Text.Json.Serialization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace InKsef2;

/// <summary>
/// Properties without an XmlElement attribute become child elements named after the property, in
/// this namespace and in declaration order, so reordering the properties changes the document.
/// </summary>
[XmlRoot("AuthTokenRequest", Namespace = "http://ksef.mf.gov.pl/auth/token/2.0")]
public class AuthenticationTokenRequest
{
    /// <summary>
    /// Numer wygenerowanego wyzwania
    /// </summary>
    public string? Challenge { get; set; }

    /// <summary>
    /// Identyfikator podmiotu, w którego imieniu będą wykonywane operacje
    /// </summary>
    public AuthenticationTokenContextIdentifier? ContextIdentifier { get; set; }

    /// <summary>
    /// Rodzaj identyfikatora podmiotu uprawnionego w KSeF 2.0
    /// </summary>
    public required AuthenticationTokenSubjectIdentifierTypeEnum SubjectIdentifierType { get; set; }

    /// <summary>
    /// Polityka autoryzacji
    /// </summary>
    public AuthenticationTokenAuthorizationPolicy AuthorizationPolicy { get; set; }
}



/// <summary>
/// Describes the context to be indetified
/// </summary>
public class AuthenticationTokenContextIdentifier : IXmlSerializable
{
    /// <summary>
    /// The enum member name is written as the element name, so every member name must be a valid
    /// XML name that the receiving schema accepts.
    /// </summary>
    public AuthenticationTokenContextIdentifierType Type { get; set; }
    public string? Value { get; set; }

    /// <summary>
    /// IXmlSerializable implementations return null here; no schema is provided.
    /// </summary>
    public XmlSchema? GetSchema() => null;

    /// <summary>
    /// The type is only ever written; deserializing a request that contains it throws
    /// NotSupportedException.
    /// </summary>
    public void ReadXml(XmlReader reader)
    {
        throw new NotSupportedException();
    }

    public void WriteXml(XmlWriter writer)
    {
        // XmlSerializer has already opened the ContextIdentifier element; this adds one child
        // named after Type, e.g. a member Foo with Value "v" yields
        // <ContextIdentifier><Foo>v</Foo></ContextIdentifier>.
        writer.WriteStartElement(Type.ToString());
        // A null Value still writes the element, just empty, instead of omitting it.
        if (Value != null)
        {
            writer.WriteString(Value);
        }
        writer.WriteEndElement();
    }
}

public class AuthenticationTokenAuthorizationPolicy
{
    /// <summary>
    /// Initialized so that AllowedIps is non-null on a fresh policy and always serializes.
    /// </summary>
    public AuthenticationTokenAllowedIps AllowedIps { get; set; } = new AuthenticationTokenAllowedIps();
}

public class AuthenticationTokenAllowedIps
{
    /// <summary>
    /// XmlElement on a list flattens it: each entry is a repeated sibling element with no wrapper,
    /// and an empty list writes nothing.
    /// </summary>
    [XmlElement("Ip4Address")]
    public List<string> Ip4Addresses { get; set; } = new List<string>();

    [XmlElement("Ip4Range")]
    public List<string> Ip4Ranges { get; set; } = new List<string>();

    [XmlElement("Ip4Mask")]
    public List<string> Ip4Masks { get; set; } = new List<string>();
}

/// <summary>
/// Auth Status
/// </summary>
public class AuthStatus
{
    /// <summary>
    /// Data i czas rozpoczęcia procesu uwierzytelnienia
    /// </summary>
    [JsonPropertyName("startDate")]
    public DateTime StartDate { get; set; }

    /// <summary>
    /// Metoda uwierzytelnienia
    /// </summary>
    [JsonPropertyName("authenticationMethod")]
    public AuthenticationMethodEnum AuthenticationMethod { get; set; }

    /// <summary>
    /// status inicjalizacji sesji
    /// </summary>
    [JsonPropertyName("status")]
    public StatusInfo Status { get; set; }

    /// <summary>
    /// Flaga determinująca czy refresh token został odświeżony
    /// (flaga jest wystawiana dla metod uwierzytelnienia przeprowadzonych przy użyciu tokenów krótkoterminowych)
    /// </summary>
    [JsonPropertyName("isTokenRedeemed")]
    public bool IsTokenRedeemed { get; set; }
}

/// <summary>
/// Status Info
/// </summary>
public class StatusInfo
{
    /// <summary>
    /// Kod statusu
    /// </summary>
    [JsonPropertyName("code")]
    public int Code { get; set; }

    /// <summary>
    /// Opis statusu
    /// </summary>
    [JsonPropertyName("description")]
    public string Description { get; set; }

    /// <summary>
    /// Opcjonalna lista wyjaśnień
    /// </summary>
    [JsonPropertyName("details")]
    public ICollection<string>? Details { get; set; }

    /// <summary>
    /// Wyjątek
    /// </summary>
    [JsonPropertyName("extensions")]
    public Extension? Extensions { get; set; }
}

public class Extension
{
    /// <summary>
    /// numer referencyjny sesji w ramach której wysłano jeszcze nie oceniony przez KSeF status
    /// lub w ramach której wysłano oryginał “zdublowanej” faktury
    /// </summary>
    [JsonPropertyName("originalSessionReferenceNumber")]
    public string? OriginalSessionReferenceNumber { get; set; }

    /// <summary>
    /// numer faktury z KSeF wystawiony dla oryginału “zdublowanej” faktury.
    /// </summary>
    [JsonPropertyName("originalKsefNumber")]
    public string? OriginalKsefNumber { get; set; }
}

public static class AuthenticationTokenRequestSerializer
{
    /// <summary>
    /// When writing to a TextWriter, XmlWriter takes the declaration's encoding attribute from the
    /// writer's Encoding, so settings.Encoding does not set it.
    /// </summary>
    public static string SerializeToXmlString(this AuthenticationTokenRequest request)
    {
        XmlSerializer serializer = new XmlSerializer(
          typeof(AuthenticationTokenRequest));

        XmlWriterSettings settings = new XmlWriterSettings
        {
            Indent = true,
            OmitXmlDeclaration = false,
            Encoding = System.Text.Encoding.UTF8
        };

        using Utf8StringWriter stringWriter = new Utf8StringWriter();
        // The XmlWriter must be disposed before ToString so that its buffered output reaches the
        // string writer.
        using (XmlWriter xmlWriter = XmlWriter.Create(stringWriter, settings))
        {
            serializer.Serialize(xmlWriter, request);
        }

        return stringWriter.ToString();
    }
}
