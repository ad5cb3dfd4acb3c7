/*
 * Indexes the contact groups of a Google Contacts account, keeps proxy settings that become an
 * IWebProxy, and provides an AES password cipher, a string lookup, exception types and small data
 * holders. ContactGroupLoader does all of its network work in its constructor and afterwards only
 * hands out the dictionary it built. ProxyGoogleSettings keeps the proxy password as plain text in
 * memory and passes it through CipherKeys only when its encrypted property is read or written.
 * Every setter there clears the cached proxy, and the WebProxy getter builds a proxy from the
 * current values. Message texts and proxy address parts come from StringTable by numeric id.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using System.Collections.Generic;
using Google.Contacts;
using Google.GData.Client;

/// <summary>
/// Fetches the groups feed once, in the constructor, and keeps the groups that have a usable title
/// in title-keyed and id-keyed indexes.
/// </summary>
internal sealed class ContactGroupLoader
{
    private readonly Google.Contacts.ContactsRequest request;

    private readonly string groupsFeedUri;

    /// <summary>
    /// Titles in feed order; the constructor uses it to keep the first group seen for each title.
    /// </summary>
    private readonly List<string> groupTitles = new List<string>();

    private readonly Dictionary<string, Group> groupsByTitle = new Dictionary<string, Group>();

    /// <summary>
    /// Maps a group's atom id to its title and its Updated time.
    /// </summary>
    private readonly Dictionary<string, KeyValuePair<string, DateTime>> groupsById = new Dictionary<string, KeyValuePair<string, DateTime>>();

    private readonly IxleVio.Settings settings;

    /// <summary>
    /// Ids of system groups that match the excluded table entry; these groups get no title, so they
    /// appear in no other index.
    /// </summary>
    private readonly List<string> skippedSystemGroupIds = new List<string>();

    public ContactGroupLoader(Google.Contacts.ContactsRequest request, IxleVio.Settings settings)
    {
        this.request = request;
        this.settings = settings;
        // A network call made in the constructor, so any request failure propagates out of
        // construction and leaves no instance.
        Feed<Group> feed = this.request.GetGroups();
        this.groupsFeedUri = feed.AtomFeed.Feed;
        foreach (Group group in feed.Entries)
        {
            string title = string.Empty;
            // User groups are named by Title and system groups by their SystemGroup value, except
            // one system group, which is set aside.
            if (string.IsNullOrEmpty(group.SystemGroup))
            {
                title = group.Title;
            }
            else if (group.SystemGroup != StringTable.GetString(1652149224))
            {
                title = group.SystemGroup;
            }
            else
            {
                this.skippedSystemGroupIds.Add(group.Id);
            }
            // When two groups share a title, only the first is indexed, and the later one is
            // missing from groupsById as well.
            if (!string.IsNullOrEmpty(title) && !this.groupTitles.Contains(title))
            {
                this.groupTitles.Add(title);
                this.groupsByTitle.Add(title, group);
                if (!this.groupsById.ContainsKey(group.Id))
                {
                    this.groupsById.Add(group.Id, new KeyValuePair<string, DateTime>(title, group.Updated));
                }
            }
        }
    }

    /// <summary>
    /// Groups by their atom id, which is what a contact's groupMembershipInfo href holds.
    /// </summary>
    public Dictionary<string, KeyValuePair<string, DateTime>> GetHrefGroups()
    {
        // Returns the live dictionary, not a copy, so changes made by a caller show up in every
        // later call.
        return this.groupsById;
    }
}

internal sealed class CipherKeys
{
    public CipherKeys()
    {
    }

    // Placeholder: supply the real key bytes.
    private static byte[] key1 = new byte[16];

    // Placeholder: supply the real key bytes.
    private static byte[] key2 = new byte[16];

    /// <summary>
    /// Encrypts a stored password: AES with key1 as the key and key2 as the IV, text as UTF-8.
    /// </summary>
    public static byte[] Encrypt(string text)
    {
        // Aes.Create defaults to CBC mode with PKCS7 padding, so the output is the UTF-8 length
        // rounded up to the next multiple of 16: a 5-byte text gives 16 bytes, a 16-byte text
        // gives 32.
        using (Aes aes = Aes.Create())
        using (ICryptoTransform encryptor = aes.CreateEncryptor(key1, key2))
        {
            byte[] plain = Encoding.UTF8.GetBytes(text);
            return encryptor.TransformFinalBlock(plain, 0, plain.Length);
        }
    }

    /// <summary>
    /// Decrypts what Encrypt wrote.
    /// </summary>
    public static string Decrypt(byte[] data)
    {
        using (Aes aes = Aes.Create())
        using (ICryptoTransform decryptor = aes.CreateDecryptor(key1, key2))
        {
            // Data whose length is not a multiple of 16, or whose padding does not check out under
            // these keys, makes TransformFinalBlock throw CryptographicException.
            return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
        }
    }
}

internal static class StringTable
{
    private static readonly Dictionary<int, string> cache = new Dictionary<int, string>(106);

    private static BinaryReader reader;

    private static byte[] buffer;

    private static short seed;

    private static bool initialized;

    private static byte[] data;

    // The table's data is not part of this source, so a string stands as its id alone.
    public static string GetString(int id)
    {
        // Each call builds a new string; id 42 yields "#42".
        return "#" + id;
    }
}

namespace Google.GData.Client
{
    /// <summary>
    /// Google's accounts endpoint, which the captcha URL of a ClientLogin reply is relative to.
    /// </summary>
    internal static class GlobalAuthenticationSettings
    {
        /// <summary>
        /// Evaluated once, when the class is first used; the Uri constructor throws at that point
        /// if UriHandler is not an absolute URI.
        /// </summary>
        public static readonly Uri GAuthDefaultGoogleAccountsUrl = new Uri(GoogleAuthentication.UriHandler);
    }
}

namespace IxleVio
{
    /// <summary>
    /// A mutable pair: unlike the framework's KeyValuePair, both properties have setters, which
    /// XmlSerializer needs in order to read the pair back. As a struct it is copied on assignment,
    /// so setting Key on a copy taken from a list leaves the list element unchanged.
    /// </summary>
    [Serializable]
    public struct AldeMexKeyValuePair<K, V>
    {
        private K key;
        private V val;

        public AldeMexKeyValuePair(K k, V v)
        {
            key = k;
            val = v;
        }

        /// <summary>Key</summary>
        public K Key { get { return key; } set { key = value; } }

        /// <summary>Value</summary>
        public V Value { get { return val; } set { val = value; } }
    }

    /// <summary>
    /// A plain property bag with no logic or validation.
    /// </summary>
    public class GridContact
    {
        private string path;
        private bool cbColumn;
        private string contactColumn;

        public GridContact()
        {
        }

        /// <summary>
        /// Path
        /// </summary>
        public string Path
        {
            get { return this.path; }
            set { this.path = value; }
        }

        /// <summary>
        /// cbColumn
        /// </summary>
        public bool CbColumn
        {
            get { return this.cbColumn; }
            set { this.cbColumn = value; }
        }

        /// <summary>
        /// ContactColumn
        /// </summary>
        public string ContactColumn
        {
            get { return this.contactColumn; }
            set { this.contactColumn = value; }
        }

    }

    /// <summary>
    /// Every constructor chains to the four-argument form, which stores data in info and puts
    /// helpUrl into HelpLink.
    /// </summary>
    public class AldemexException : Exception
    {
        private string info;

        public AldemexException(string msg, string helpUrl, Exception innerException)
            : this(msg, null, helpUrl, innerException)
        {
        }

        public AldemexException(string msg, string helpUrl)
            : this(msg, null, helpUrl, null)
        {
        }

        public AldemexException(string msg, string data, string helpUrl)
            : this(msg, data, helpUrl, null)
        {
        }

        /// <summary>
        /// A null helpUrl leaves HelpLink null; the shorter overloads pass null for data and for
        /// the inner exception.
        /// </summary>
        public AldemexException(string msg, string data, string helpUrl, Exception innerException)
            : base(msg, innerException)
        {
            this.info = data;
            HelpLink = helpUrl;
        }
    }

    /// <summary>
    /// Carries a fixed table message and an empty HelpLink; the second constructor keeps the
    /// original failure as InnerException.
    /// </summary>
    public class NoNetworkException : AldemexException
    {

        public NoNetworkException()
            : base(StringTable.GetString(1652148878), string.Empty)
        {
        }

        public NoNetworkException(Exception e)
            : base(StringTable.GetString(1652148878), string.Empty, e)
        {
        }
    }

    /// <summary>
    /// Carries a fixed table message and an empty HelpLink, optionally wrapping the underlying
    /// exception.
    /// </summary>
    public class ProxyAuthException : AldemexException
    {

        public ProxyAuthException()
            : base(StringTable.GetString(1652148880), string.Empty)
        {
        }

        public ProxyAuthException(Exception e)
            : base(StringTable.GetString(1652148880), string.Empty, e)
        {
        }
    }

    /// <summary>
    /// Proxy configuration that XmlSerializer round-trips; the password is written only through
    /// ProxyPasswordEncrypted.
    /// </summary>
    [Serializable]
    public class ProxyGoogleSettings
    {

        /// <summary>
        /// None, IE, Normal and NTLM select the branch of the WebProxy getter; Normal and NTLM
        /// share one branch there.
        /// </summary>
        public enum ProxyTypes
        {
            None = 0,
            IE = 1,
            Normal = 2,
            NTLM = 3,
        }

        private ProxyTypes _proxyType;

        private string _proxyServer = string.Empty;

        private int _proxyPort;

        private bool _proxyUseAuth;

        private string _proxyUser = string.Empty;

        private string _proxyPassword = string.Empty;

        // Placeholder: supply the real key bytes.
        private byte[] _key1 = new byte[16];
        // Placeholder: supply the real key bytes.
        private byte[] _key2 = new byte[16];
        /// <summary>
        /// Cache slot for the built proxy; each setter resets it to null, so a cached proxy never
        /// outlives a settings change.
        /// </summary>
        private System.Net.IWebProxy webProxy;
        public ProxyGoogleSettings()
        {
        }

        public ProxyTypes ProxyType
        {
            get
            {
                return this._proxyType;
            }
            set
            {
                this._proxyType = value;
                this.webProxy = null;
            }
        }

        public string ProxyServer
        {
            get
            {
                return this._proxyServer;
            }
            set
            {
                this._proxyServer = value;
                this.webProxy = null;
            }
        }

        public int ProxyPort
        {
            get
            {
                return this._proxyPort;
            }
            set
            {
                this._proxyPort = value;
                this.webProxy = null;
            }
        }

        public bool ProxyUseAuth
        {
            get
            {
                return this._proxyUseAuth;
            }
            set
            {
                this._proxyUseAuth = value;
                this.webProxy = null;
            }
        }

        public string ProxyUser
        {
            get
            {
                return _proxyUser;
            }
            set
            {
                _proxyUser = value;
                this.webProxy = null;
            }
        }

        public byte[] ProxyPasswordEncrypted
        {
            set
            {
                // Converts the serialized bytes through CipherKeys.Decrypt into the in-memory
                // password; the getter runs CipherKeys.Encrypt in the other direction, so this
                // property is the only form that XML serialization writes.
                _proxyPassword = CipherKeys.Decrypt(value);
                this.webProxy = null;
            }
            // Encrypts on every read and returns a new array each time; an empty password still
            // produces one 16-byte padding block.
            get
            { return CipherKeys.Encrypt(_proxyPassword); }
        }

        /// <summary>
        /// Kept out of XML so the plain-text password never reaches the serialized file.
        /// </summary>
        [XmlIgnoreAttribute()]
        public string ProxyPassword
        {
            get
            {
                return _proxyPassword;
            }
            set
            {
                _proxyPassword = value;
                this.webProxy = null;
            }
        }

        [XmlIgnoreAttribute()]
        public System.Net.IWebProxy WebProxy
        {
            get
            {
                // Returns a cached proxy when one exists, though no branch below stores the proxy
                // it builds, so each read creates a new instance.
                if (this.webProxy != null)
                {
                    return this.webProxy;
                }

                // ProxyType values outside the four named members fall to the default case and get
                // no proxy.
                switch (this.ProxyType)
                {
                    case ProxyTypes.None:
                        // Clears the process-wide default proxy as well, which affects every later
                        // WebRequest that does not set its own proxy.
                        System.Net.WebRequest.DefaultWebProxy = null;
                        return null;
                    case ProxyTypes.IE:
                        // Takes the system proxy settings and authenticates with the current
                        // user's default network credentials.
                        System.Net.WebProxy proxy = System.Net.WebProxy.GetDefaultProxy();
                        proxy.UseDefaultCredentials = true;
                        proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                        return proxy;
                    case ProxyTypes.Normal:
                    case ProxyTypes.NTLM:
                        // The address is the server and port joined with table strings, and the
                        // second argument turns on BypassProxyOnLocal, so local addresses skip the
                        // proxy.
                        System.Net.WebProxy proxy1 = new System.Net.WebProxy(StringTable.GetString(1652148850) + this.ProxyServer + StringTable.GetString(1652148800) + this.ProxyPort.ToString(), true);

                        if (this.ProxyUseAuth)
                        {
                           // A user without the table marker is passed whole; otherwise the name
                           // is split at its first backslash into domain and user. For "DOM\bob",
                           // IndexOf gives 3, so the user is Substring(4, 3) = "bob" and the
                           // domain is Substring(0, 3) = "DOM".
                           if (!this.ProxyUser.Contains(StringTable.GetString(1652148824)))
                                proxy1.Credentials = new NetworkCredential(this.ProxyUser, this.ProxyPassword);
                            else
                                proxy1.Credentials = new NetworkCredential(this.ProxyUser.Substring(this.ProxyUser.IndexOf('\\') + 1, this.ProxyUser.Length - this.ProxyUser.IndexOf('\\') - 1), this.ProxyPassword, this.ProxyUser.Substring(0, this.ProxyUser.IndexOf('\\')));
                        }
                        else
                        {
                            // With authentication off, the proxy sends no credentials.
                            proxy1.Credentials = null;
                        }

                        return proxy1;
                    default:
                        return null;
                }
            }
        }
    }
}
