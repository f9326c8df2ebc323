/*
 * Declares the data shapes used with the KSeF JSON API: enums, session and invoice records, query
 * filters, export requests and packages, and error bodies. It also holds a small holder for an
 * invoice XML result. Two helpers serve the HTTP client: HasBody decides whether a response should
 * be read, and AppendPagination adds paging parameters to a query string that has already been
 * started.
 */
using System.Net;
using System.Text;
using System.Text.Json.Serialization;

namespace InKsef2.Models
{
    public enum SystemCode { FA2, FA3, PEF, PEFKOR }

    public enum InvoicingMode { Online, Offline }

    public enum DateType { Issue, Invoicing, PermanentStorage }

    public enum InvoiceSubjectType { Subject1, Subject2, Subject3, SubjectAuthorized }

    public class EncryptionInfo
    {
        public string EncryptedSymmetricKey { get; set; }
        public string InitializationVector { get; set; }
    }

    public class FormCode
    {
        public string SystemCode { get; set; }
        public string SchemaVersion { get; set; }
        public string Value { get; set; }
    }

    public class SessionInvoice
    {
        public int OrdinalNumber { get; set; }
        public string InvoiceNumber { get; set; }
        public string KsefNumber { get; set; }
        public string ReferenceNumber { get; set; }
        public string InvoiceHash { get; set; }
        public string InvoiceFileName { get; set; }
        public DateTimeOffset? AcquisitionDate { get; set; }
        public DateTimeOffset InvoicingDate { get; set; }
        public DateTimeOffset? PermanentStorageDate { get; set; }
        public Uri UpoDownloadUrl { get; set; }
        public StatusInfo Status { get; set; }
        public InvoicingMode InvoicingMode { get; set; }
        public DateTimeOffset? UpoDownloadUrlExpirationDate { get; set; }
    }

    public class PagedInvoice
    {
        public StatusInfo Status { get; set; }
        public bool HasMore { get; set; }
        /// <summary>
        /// The list starts empty, so a response without an invoices key still gives an empty list,
        /// though an explicit JSON null replaces it with null.
        /// </summary>
        public List<InvoiceSummary> Invoices { get; set; } = new List<InvoiceSummary>();
    }

    public class InvoiceSummary
    {
        public string KsefNumber { get; set; }
        public string InvoiceNumber { get; set; }
        /// <summary>
        /// This is a DateTime rather than a DateTimeOffset, so a date-only value, which the stub
        /// sends as yyyy-MM-dd, reads as midnight with no offset.
        /// </summary>
        public DateTime IssueDate { get; set; }
        public DateTimeOffset InvoicingDate { get; set; }
        public InvoiceParty Seller { get; set; }
        public InvoiceBuyer Buyer { get; set; }
        public decimal NetAmount { get; set; }
        public decimal VatAmount { get; set; }
        public decimal GrossAmount { get; set; }
        public string Currency { get; set; }
    }

    public class InvoiceParty
    {
        public string Nip { get; set; }
        public string Name { get; set; }
    }

    public class InvoiceBuyer
    {
        public InvoiceBuyerIdentifier Identifier { get; set; }
        public string Name { get; set; }
    }

    public class InvoiceBuyerIdentifier
    {
        public string Type { get; set; }
        public string Value { get; set; }
    }

    public class InvoiceQueryFilters
    {
        public InvoiceSubjectType SubjectType { get; set; }
        public DateRange DateRange { get; set; }
    }

    public class DateRange
    {
        /// <summary>
        /// These are plain DateTime values, which System.Text.Json writes with Z for Utc, the
        /// machine offset for Local and no offset for Unspecified, so the Kind decides which
        /// instant the server sees. To is not nullable, so a range always carries an upper bound.
        /// </summary>
        public DateTime From { get; set; }
        public DateTime To { get; set; }
        public DateType DateType { get; set; }
    }

    public class InvoiceExportRequest
    {
        public EncryptionInfo Encryption { get; set; }
        public InvoiceQueryFilters Filters { get; set; }
    }

    public class InvoiceExportStatusResponse
    {
        public StatusInfo Status { get; set; }
        public InvoiceExportPackage Package { get; set; }
    }

    public class InvoiceExportPackage
    {
        public ICollection<InvoiceExportPackagePart> Parts { get; set; }
    }

    public class InvoiceExportPackagePart
    {
        public int OrdinalNumber { get; set; }
        public string PartName { get; set; }
        public string Method { get; set; }
        public string Url { get; set; }
        public long PartSize { get; set; }
        public string PartHash { get; set; }
        public long EncryptedPartSize { get; set; }
        public string EncryptedPartHash { get; set; }
        public DateTimeOffset ExpirationDate { get; set; }
    }

    public class ApiErrorResponse
    {
        /// <summary>
        /// The explicit names fix these keys to their lower-camel spelling whatever naming policy
        /// the serializer options use.
        /// </summary>
        [JsonPropertyName("exception")]
        public ApiException Exception { get; set; }
    }

    public class ApiException
    {
        [JsonPropertyName("serviceCode")]
        public string ServiceCode { get; set; }

        [JsonPropertyName("exceptionDetailList")]
        public List<ApiExceptionDetail> ExceptionDetailList { get; set; }
    }

    public class ApiExceptionDetail
    {
        [JsonPropertyName("exceptionCode")]
        public int ExceptionCode { get; set; }

        [JsonPropertyName("exceptionDescription")]
        public string ExceptionDescription { get; set; }

        [JsonPropertyName("details")]
        public List<string> Details { get; set; }
    }

    public class FakturaXmlResponse
    {
        public int Error { get; set; }
        public int ErrorCode { get; set; }
        /// <summary>
        /// The list is initialised so callers can add errors without a null check.
        /// </summary>
        public List<string> Errors { get; set; } = new List<string>();
        public string Faktura { get; set; }
        public DateTime Data { get; set; }
    }

    public static class HttpResponseMessageExtensions
    {
        public static bool HasBody(this HttpResponseMessage response, HttpMethod method)
        {
            // No body is expected for HEAD, 204 or 304, whatever the headers say.
            if (method == HttpMethod.Head || response.StatusCode == HttpStatusCode.NoContent || response.StatusCode == HttpStatusCode.NotModified)
                return false;
            // A missing Content means no body, and only a length of exactly 0 rules a body out. A
            // null length, as with chunked responses, counts as having a body.
            return response.Content != null && response.Content.Headers.ContentLength != 0;
        }
    }

    public static class PaginationHelper
    {
        public static void AppendPagination(int? pageOffset, int? pageSize, StringBuilder pathAndQuery)
        {
            // Each parameter is always prefixed with &, so the builder must already hold a query
            // begun with ?, and a null value adds nothing. Example: offset 2 and size 50 append
            // &pageOffset=2&pageSize=50.
            if (pageOffset.HasValue) pathAndQuery.Append("&pageOffset=").Append(pageOffset.Value);
            if (pageSize.HasValue) pathAndQuery.Append("&pageSize=").Append(pageSize.Value);
        }
    }
}
