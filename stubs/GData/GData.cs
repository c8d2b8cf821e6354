// Stand-in for the Google Data library, for the members the project calls. Every call goes to
// GoogleDocsServer (GoogleDocsServer.cs), which keeps the account in a local folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using Google.GData.Client;
using Google.Documents;
using Google.GData.AccessControl;
using Google.GData.Documents;
using Google.GData.Extensions;

namespace Google.GData.Client
{
    public class GDataCredentials
    {
        public GDataCredentials(string username, string password) { Username = username; Password = password; }
        public string Username { get; private set; }
        public string Password { get; private set; }
    }

    /// <summary>
    /// The calls on one account's documents; each one signs in first.
    /// </summary>
    public class Service
    {
        public GDataCredentials Credentials { get; protected set; }

        public string QueryClientLoginToken() { return GoogleDocsServer.SignIn(Credentials); }

        /// <summary>
        /// Creates a folder: in the root for the feed's base address, else in the folder the
        /// address names.
        /// </summary>
        public TEntry Insert<TEntry>(Uri feedUri, TEntry entry) where TEntry : AtomEntry
        {
            QueryClientLoginToken();
            string parent = feedUri.AbsoluteUri.TrimEnd('/') == DocumentsListQuery.documentsBaseUri ? null : GoogleDocsServer.IdIn(feedUri, 1);
            DocumentEntry created = GoogleDocsServer.CreateFolder(parent, ((DocumentEntry)(AtomEntry)entry).Title.Text);
            return (TEntry)(AtomEntry)created;
        }

        /// <summary>
        /// An item's address gives its entry; any other address the account's metadata.
        /// </summary>
        public AtomEntry Get(string uri)
        {
            QueryClientLoginToken();
            if (uri.StartsWith(DocumentsListQuery.documentsBaseUri) || uri.StartsWith(DocumentsListQuery.documentsAclUri))
                return GoogleDocsServer.Entry(GoogleDocsServer.IdIn(new Uri(uri), 0));
            AtomEntry metadata = new AtomEntry();
            XmlElement feature = new XmlDocument().CreateElement(GoogleDocsServer.Feature);
            feature.InnerText = GoogleDocsServer.FeatureName;
            metadata.ExtensionElements.Add(new XmlExtension(feature));
            return metadata;
        }

        /// <summary>
        /// Renames the item to the entry's title.
        /// </summary>
        public AtomEntry Update(AtomEntry entry)
        {
            QueryClientLoginToken();
            DocumentEntry document = (DocumentEntry)entry;
            GoogleDocsServer.Rename(document.ResourceId, document.Title.Text);
            return GoogleDocsServer.Entry(document.ResourceId);
        }

        public void Delete(Uri uri, string etag)
        {
            QueryClientLoginToken();
            GoogleDocsServer.Delete(GoogleDocsServer.IdIn(uri, 0));
        }

        /// <summary>
        /// Applies the feed's access entries to the item the batch address names.
        /// </summary>
        public AtomFeed Batch(AtomFeed feed, Uri batchUri)
        {
            QueryClientLoginToken();
            string id = GoogleDocsServer.IdIn(batchUri, 1);
            foreach (AclEntry entry in feed.Entries)
                GoogleDocsServer.Share(id, entry.BatchData.Type, entry.Scope.Type, entry.Scope.Value, entry.Role.Value);
            return feed;
        }
    }

    public class RequestSettings
    {
        public RequestSettings(string applicationName, GDataCredentials credentials) { Credentials = credentials; }
        public GDataCredentials Credentials { get; private set; }
        public bool AutoPaging { get; set; }
        public int PageSize { get; set; }
    }

    /// <summary>
    /// An element of an entry, found by its local name and namespace.
    /// </summary>
    public class ExtensionElement
    {
        public string XmlName { get; protected set; }
        public string XmlNameSpace { get; protected set; }
    }

    public class XmlExtension : ExtensionElement
    {
        public XmlExtension(XmlNode node) { Node = node; XmlName = node.LocalName; XmlNameSpace = node.NamespaceURI; }
        public XmlNode Node { get; private set; }
    }

    public class ExtensionList : List<object> { }

    public class AtomTextConstruct
    {
        public string Text { get; set; }
    }

    public class AtomEntry
    {
        private readonly List<object> extensionElements = new List<object>();

        public List<object> ExtensionElements { get { return extensionElements; } }
        public GDataBatchEntryData BatchData { get; set; }
        public AtomId Id { get; set; }

        public object FindExtension(string localName, string ns)
        {
            return FindExtensions(localName, ns).FirstOrDefault();
        }

        public ExtensionList FindExtensions(string localName, string ns)
        {
            ExtensionList found = new ExtensionList();
            found.AddRange(extensionElements.OfType<ExtensionElement>().Where(e => e.XmlName == localName && e.XmlNameSpace == ns));
            return found;
        }
    }

    public class AtomFeed
    {
        public AtomFeed(Uri uri, Service service) { Entries = new List<AtomEntry>(); }
        public List<AtomEntry> Entries { get; private set; }
    }

    public class Feed<T>
    {
        public Feed(IEnumerable<T> entries) { Entries = entries.ToList(); }
        public IEnumerable<T> Entries { get; private set; }
    }

    public class AtomUri
    {
        private readonly string uri;
        public AtomUri(string uri) { this.uri = uri; }
        public override string ToString() { return uri; }
    }

    public class AtomId
    {
        public AtomId(string id) { Uri = id; }
        public string Uri { get; private set; }
    }

    public class AtomLink
    {
        public AtomLink(string type, string rel) { Type = type; Rel = rel; }
        public string Type { get; private set; }
        public string Rel { get; private set; }
        public AtomUri HRef { get; set; }
        public string AbsoluteUri { get { return HRef.ToString(); } }
    }

    public class AtomLinkCollection : List<AtomLink> { }

    public enum GDataBatchOperationType { insert, update, delete }

    public class GDataBatchEntryData
    {
        public GDataBatchEntryData(GDataBatchOperationType type) { Type = type; }
        public GDataBatchEntryData(string id, GDataBatchOperationType type) { Id = id; Type = type; }
        public string Id { get; private set; }
        public GDataBatchOperationType Type { get; private set; }
    }

    public static class ServiceNames
    {
        public const string Documents = "documents";
    }

    public abstract class Authenticator
    {
        public abstract void ApplyAuthenticationToRequest(HttpWebRequest request);
    }

    public class ClientLoginAuthenticator : Authenticator
    {
        private readonly GDataCredentials credentials;

        public ClientLoginAuthenticator(string applicationName, string serviceName, GDataCredentials credentials) { this.credentials = credentials; }

        public override void ApplyAuthenticationToRequest(HttpWebRequest request)
        {
            request.Headers.Add("Authorization", "GoogleLogin auth=" + GoogleDocsServer.SignIn(credentials));
        }
    }

    public static class HttpUtility
    {
        public static string UrlEncode(string text) { return WebUtility.UrlEncode(text); }
        public static string UrlDecode(string text) { return WebUtility.UrlDecode(text); }
    }
}

namespace Google.GData.Client.ResumableUpload
{
    public class ResumableUploader
    {
        public const string CreateMediaRelation = "resumable-create-media";
        public const string EditMediaRelation = "resumable-edit-media";

        public ResumableUploader() { }
        public ResumableUploader(int chunkSizeMB) { }

        public static Uri GetResumableCreateUri(AtomLinkCollection links) { return Find(links, CreateMediaRelation); }
        public static Uri GetResumableEditUri(AtomLinkCollection links) { return Find(links, EditMediaRelation); }

        private static Uri Find(AtomLinkCollection links, string rel)
        {
            AtomLink link = links.FirstOrDefault(l => l.Rel == rel);
            return link == null ? null : new Uri(link.AbsoluteUri);
        }

        /// <summary>
        /// Sends the whole stream to the upload session in one request.
        /// </summary>
        public WebResponse UploadStream(string httpMethod, Uri sessionUri, Authenticator authentication, Stream data, string contentType, object userData)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(sessionUri);
            request.Method = httpMethod;
            request.ContentType = contentType;
            authentication.ApplyAuthenticationToRequest(request);
            using (Stream body = request.GetRequestStream())
                data.CopyTo(body);
            return request.GetResponse();
        }
    }
}

namespace Google.GData.Documents
{
    public class DocumentsService : Service
    {
        public DocumentsService(string applicationName) { }
        internal DocumentsService(GDataCredentials credentials) { Credentials = credentials; }

        public void setUserCredentials(string username, string password) { Credentials = new GDataCredentials(username, password); }
    }

    public class DocumentEntry : AtomEntry
    {
        public DocumentEntry() { Title = new AtomTextConstruct(); ParentFolders = new List<AtomLink>(); }

        public bool IsFolder { get; set; }
        public AtomTextConstruct Title { get; private set; }
        public string ResourceId { get; internal set; }
        public string Etag { get; internal set; }
        public DateTime Updated { get; internal set; }
        public List<AtomLink> ParentFolders { get; private set; }

        /// <summary>
        /// Writes the entry's title as an Atom entry; the stream stays open.
        /// </summary>
        public void SaveToXml(Stream stream)
        {
            using (XmlWriter writer = XmlWriter.Create(stream, new XmlWriterSettings { CloseOutput = false }))
            {
                writer.WriteStartElement("entry", "http://www.w3.org/2005/Atom");
                writer.WriteElementString("title", "http://www.w3.org/2005/Atom", Title.Text);
                writer.WriteEndElement();
            }
        }
    }

    public static class DocumentsListQuery
    {
        public static readonly string documentsBaseUri = "https://docs.google.com/feeds/default/private/full";
        public static readonly string documentsAclUri = "https://docs.google.com/feeds/default/private/expandAcl";
        public static readonly string foldersUriTemplate = "https://docs.google.com/feeds/default/private/full/{0}/contents";
    }
}

namespace Google.GData.AccessControl
{
    public class AclRole : ExtensionElement
    {
        public AclRole(string value) { Value = value; XmlName = "role"; XmlNameSpace = GoogleDocsServer.AclNamespace; }
        public string Value { get; private set; }
    }

    public class AclScope : ExtensionElement
    {
        public AclScope() { XmlName = "scope"; XmlNameSpace = GoogleDocsServer.AclNamespace; }
        public string Type { get; set; }
        public string Value { get; set; }
    }

    public class AclEntry : AtomEntry
    {
        private AclRole role;
        private AclScope scope;

        public AclRole Role { get { return role; } set { ExtensionElements.Remove(role); role = value; ExtensionElements.Add(value); } }
        public AclScope Scope { get { return scope; } set { ExtensionElements.Remove(scope); scope = value; ExtensionElements.Add(value); } }
    }
}

namespace Google.GData.Extensions
{
    /// <summary>
    /// The item's access list, held inline.
    /// </summary>
    public class FeedLink : ExtensionElement
    {
        public FeedLink(AtomFeed feed) { Feed = feed; XmlName = "feedLink"; XmlNameSpace = GoogleDocsServer.GdNamespace; }
        public AtomFeed Feed { get; private set; }
    }
}

namespace Google.Documents
{
    public class Document
    {
        public enum DocumentType { Unknown, Document, Spreadsheet, Presentation, PDF, Folder }
        public enum DownloadType { pdf, doc, xls, ppt, zip, txt }

        public Document(DocumentEntry entry, DocumentType type, long size)
        {
            DocumentEntry = entry;
            Type = type;
            QuotaBytesUsed = size;
        }

        public DocumentEntry DocumentEntry { get; private set; }
        public DocumentType Type { get; private set; }
        public long QuotaBytesUsed { get; private set; }
        public string Title { get { return DocumentEntry.Title.Text; } }
        public string ResourceId { get { return DocumentEntry.ResourceId; } }
        public DateTime Updated { get { return DocumentEntry.Updated; } }
        public List<AtomLink> ParentFolders { get { return DocumentEntry.ParentFolders; } }
    }

    public class DocumentsRequest
    {
        public DocumentsRequest(RequestSettings settings) { Service = new DocumentsService(settings.Credentials); }

        public Service Service { get; private set; }
        public string BaseUri { get { return DocumentsListQuery.documentsBaseUri; } }
        public IWebProxy Proxy { get { return GoogleDocsServer.Proxy; } set { GoogleDocsServer.Proxy = value; } }

        public T Retrieve<T>(Uri uri) where T : Document
        {
            Service.QueryClientLoginToken();
            return (T)GoogleDocsServer.Document(GoogleDocsServer.IdIn(uri, 0));
        }

        /// <summary>
        /// Every item of the account, at every depth.
        /// </summary>
        public Feed<T> Get<T>(Uri uri) where T : Document
        {
            Service.QueryClientLoginToken();
            return new Feed<T>(GoogleDocsServer.All().Cast<T>());
        }

        public Stream Download(Document document, string exportFormat)
        {
            Service.QueryClientLoginToken();
            return new MemoryStream(GoogleDocsServer.Content(document.ResourceId));
        }

        /// <summary>
        /// Takes the item (the last part of the address) out of the folder (the part after the base).
        /// </summary>
        public void Delete(Uri uri, string etag)
        {
            Service.QueryClientLoginToken();
            string folder = Uri.UnescapeDataString(uri.AbsoluteUri.Substring(BaseUri.Length + 1).Split('/')[0]);
            GoogleDocsServer.RemoveFromFolder(GoogleDocsServer.IdIn(uri, 0), folder);
        }
    }
}
