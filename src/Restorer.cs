/*
 * Rebuilds Google contacts from XML backup files kept under the user's application-data folder and
 * inserts selected ones into the user's Google account. The constructor runs a fixed sequence: it
 * reads Settings, signs in by posting the credentials itself and setting the returned Auth token,
 * builds a ContactsRequest, and fetches the account's contacts to collect their display titles and
 * keep a feed. It then parses every backup file into a contact, mapped both ways to its file path.
 * GridContacts gets one row per backup, checked when its title is not already in the account.
 * RestoreContact later inserts the contact for a chosen path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;
using System.Net;
using IxleVio;

namespace IxleVio
{
    /// <summary>
    /// Each instance holds one signed-in session plus one parsed snapshot of the backups; all
    /// loading happens in the constructor, so a new instance is needed to see new backup files.
    /// </summary>
    public class Restorer
    {
        /// <summary>
        /// Filled once, by InitContactsList at the end of the constructor: one row per backup
        /// contact that yields a non-empty title, with Path holding the file path that
        /// RestoreContact expects.
        /// </summary>
        public List<GridContact> GridContacts = new List<GridContact>();

        Settings st;
        List<Google.Contacts.Contact> googleContacts;
        /// <summary>
        /// Parsed contact to source file path, filled together with gcontactsPath so both always
        /// hold the same pairs.
        /// </summary>
        Dictionary<Google.Contacts.Contact, string> gPathContacs;
        /// <summary>
        /// Source file path to parsed contact; keys are the full paths returned by
        /// Directory.GetFiles, which is the form RestoreContact must receive.
        /// </summary>
        Dictionary<string, Google.Contacts.Contact> gcontactsPath;
        /// <summary>
        /// Distinct titles of contacts already in the account, built by InitFeed and read by
        /// InitContactsList, so InitFeed must run first.
        /// </summary>
        List<string> googleContactsName;
        /// <summary>
        /// Wraps the AtomFeed fetched in InitFeed and serves as the target feed for every insert
        /// made by RestoreContact.
        /// </summary>
        Google.GData.Client.Feed<Google.Contacts.Contact> feed;

        Google.GData.Contacts.ContactsService cs;
        Google.Contacts.ContactsRequest cr;
        /// <summary>
        /// Static because the static SetGroup reads it while backups are parsed; each new Restorer
        /// replaces it, so it must be assigned before InitGoogleContacts runs.
        /// </summary>
        static ContactGroupLoader parser;

        /// <summary>
        /// The order is required: cs must be signed in before cr uses it, InitFeed must fill
        /// googleContactsName before InitContactsList, and parser must exist before parsing reaches
        /// SetGroup. Network, sign-in or file errors propagate out of the constructor.
        /// </summary>
        public Restorer() {
            this.st = new Settings(false);
            this.cs = CreateContactsService(this.st);
            this.cr = InitContactsRequest(this.st, this.cs);
            this.InitFeed(this.cr);
            Restorer.parser = new ContactGroupLoader(this.cr, this.st);

            this.googleContacts = InitGoogleContacts(out this.gPathContacs, out this.gcontactsPath);
            this.InitContactsList();
        }

        #region public
        /// <summary>
        /// contPath must be a key of gcontactsPath, for example a GridContact.Path; any other
        /// string throws KeyNotFoundException. Each call inserts again, so calling twice for one
        /// path sends the contact twice.
        /// </summary>
        public void RestoreContact(string contPath) {
            Google.Contacts.Contact contact = this.gcontactsPath[contPath];
            this.cr.Insert<Google.Contacts.Contact>(feed, contact);
        }
        #endregion

        #region private
        /// <summary>
        /// Every *.xml file at any depth under the fixed storage folder is parsed; if that folder
        /// does not exist, Directory.GetDirectories throws DirectoryNotFoundException.
        /// </summary>
        static List<Google.Contacts.Contact> InitGoogleContacts(out Dictionary<Google.Contacts.Contact, string> gPathContacs, out Dictionary<string, Google.Contacts.Contact> gcontactsPath) {
            string contPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Bradebex\\AldeMex\\storage_contacts");
            List<string> paths = GetBackupsPaths(contPath);
            return InitGoogleContacts(paths, out gPathContacs, out gcontactsPath);
        }

        /// <summary>
        /// Yields exactly one contact per path, in path order, even when a file holds no recognised
        /// elements (an empty contact). A file that fails to load or parse throws and stops the
        /// whole load.
        /// </summary>
        static List<Google.Contacts.Contact> InitGoogleContacts(List<string> paths, out Dictionary<Google.Contacts.Contact, string> gPathContacs, out Dictionary<string, Google.Contacts.Contact> gcontactsPath) {
            List<Google.Contacts.Contact> contacts = new List<Google.Contacts.Contact>();

            gPathContacs = new Dictionary<Google.Contacts.Contact, string>();
            gcontactsPath = new Dictionary<string, Google.Contacts.Contact>();
            Google.Contacts.Contact contact;

            foreach (var path in paths) {
                contact = InitGoogleContact(path);
                contacts.Add(contact);
                gPathContacs.Add(contact, path);
                gcontactsPath.Add(path, contact);
            }
            return contacts;
        }

        /// <summary>
        /// Only element children of the document are walked, so the XML declaration and comments
        /// are skipped; each child of the root element goes to SetContactParam, and deeper levels
        /// are read by the specific setters.
        /// </summary>
        static Google.Contacts.Contact InitGoogleContact(string path) {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(path);

            Google.Contacts.Contact newEntry = new Google.Contacts.Contact();
                        
            foreach (XmlNode node in xmlDoc.ChildNodes) {
                if (node is XmlElement) {
                    foreach (XmlNode cn in node.ChildNodes) {
                        SetContactParam(newEntry, cn);
                    }
                }                
            }
            return newEntry;
        }

        /// <summary>
        /// Matching uses the qualified name including its prefix, so a backup must use exactly the
        /// gd, gContact and atom prefixes; other names, including whitespace text nodes named
        /// #text, fall through and are ignored.
        /// </summary>
        static void SetContactParam(Google.Contacts.Contact contact, XmlNode node) {
            if (node == null) return;
            switch (node.Name) {
                case "gd:name":
                    SetName(contact, node);
                    break;
                case "gd:nickname":
                    // Single-valued fields such as this are overwritten, so when an element
                    // repeats, the last one wins.
                    contact.ContactEntry.Nickname = node.InnerText;
                    break;
                case "gd:birthday":
                    // GetAttribute returns null when the element has no when attribute, so the
                    // birthday is then set to null.
                    contact.ContactEntry.Birthday = GetAttribute(node, "when");
                    break;
                case "gd:organization":
                    SetOrganization(contact, node);
                    break;
                case "gd:email":
                    SetEmail(contact, node);
                    break;
                case "gd:im":
                    SetIM(contact, node);
                    break;
                case "gd:phoneNumber":
                    SetPhoneNumber(contact, node);
                    break;
                case "gd:structuredPostalAddress":
                    SetPostalAddress(contact, node);
                    break;
                case "gContact:event":
                    SetEvent(contact, node);
                    break;
                case "gContact:relation":
                    SetRelation(contact, node);
                    break;
                case "gContact:userDefinedField":
                    SetUserDefinedField(contact, node);
                    break;
                case "gContact:website":
                    SetWebsite(contact, node);
                    break;
                case "gContact:groupMembershipInfo":
                    SetGroup(contact, node);
                    break;
                case "atom:title":
                    contact.Title = node.InnerText;
                    break;
                case "atom:content":
                    contact.Content = node.InnerText;
                    break;
            }    
        }

        /// <summary>
        /// Writes into the contact's existing Name object; a repeated child overwrites the earlier
        /// value and unknown children are ignored.
        /// </summary>
        static void SetName(Google.Contacts.Contact contact, XmlNode node) {
            if (node == null) return;
            foreach (XmlNode n in node.ChildNodes) {
                switch (n.Name) {
                    case "gd:fullName":
                        contact.Name.FullName = n.InnerText;
                        break;
                    case "gd:givenName":
                        contact.Name.GivenName = n.InnerText;
                        break;
                    case "gd:familyName":
                        contact.Name.FamilyName = n.InnerText;
                        break;
                }
            }            
        }

        /// <summary>
        /// Organizations are merged by rel: an element without rel is dropped, and a second element
        /// with the same rel updates the existing entry instead of adding one. Two work
        /// organizations therefore end as one entry holding the last name and title seen.
        /// </summary>
        static void SetOrganization(Google.Contacts.Contact contact, XmlNode node) {
            string rel = null;
            foreach (XmlNode attr in node.Attributes) {
                if (attr.Name == "rel") {
                    rel = attr.Value;
                }            
            }
            if (String.IsNullOrEmpty(rel))
                return;

            Google.GData.Extensions.Organization org = null;
            foreach (Google.GData.Extensions.Organization or in contact.Organizations) {
                if (or.Rel == rel) {
                    org = or;
                    break;
                }
            }
            if (org == null) { 
                org = new Google.GData.Extensions.Organization();
                org.Rel = rel;
                contact.Organizations.Add(org);
            }

            foreach (XmlNode n in node.ChildNodes) {
                switch (n.Name) {
                    case "gd:orgName":
                        org.Name = n.InnerText;
                        break;
                    case "gd:orgTitle":
                        org.Title = n.InnerText;
                        break;                    
                }
            }


        }

        /// <summary>
        /// Both address and rel are required; rel is passed as the EMail's second constructor
        /// argument. Primary is set only by the exact text true, so True or 1 leave it false.
        /// Repeated addresses are added again.
        /// </summary>
        static void SetEmail(Google.Contacts.Contact contact, XmlNode node) {
            string address = null;
            string label = null;
            bool primary = false;

            foreach (XmlNode attr in node.Attributes) {
                switch (attr.Name) {
                    case "address":
                        address = attr.Value;
                        break;
                    case "primary":
                        primary = attr.Value == "true";
                        break;
                    case "rel":
                        label = attr.Value;
                        break;
                }
            }
            if (String.IsNullOrEmpty(address) || String.IsNullOrEmpty(label))
                return;

            Google.GData.Extensions.EMail email = new Google.GData.Extensions.EMail(address, label);
            email.Primary = primary;
            contact.Emails.Add(email);          
        }

        /// <summary>
        /// An IM address is kept only when address, protocol and rel are all present and non-empty.
        /// </summary>
        static void SetIM(Google.Contacts.Contact contact, XmlNode node) {
            string address = null;
            string protocol = null;
            string rel = null;
           
            foreach (XmlNode attr in node.Attributes) {
                switch (attr.Name) {
                    case "address":
                        address = attr.Value;
                        break;
                    case "protocol":
                        protocol = attr.Value;
                        break;
                    case "rel":
                        rel = attr.Value;
                        break;
                }
            }
            if (String.IsNullOrEmpty(address) || String.IsNullOrEmpty(protocol) || String.IsNullOrEmpty(rel))
                return;

            Google.GData.Extensions.IMAddress IM = new Google.GData.Extensions.IMAddress(address);
            IM.Protocol = protocol;
            IM.Rel = rel;
            contact.IMs.Add(IM);
        }

        /// <summary>
        /// The number is the element's whole inner text, and both it and rel must be non-empty or
        /// nothing is added.
        /// </summary>
        static void SetPhoneNumber(Google.Contacts.Contact contact, XmlNode node) {
            string rel = GetAttribute(node, "rel");
            string val = node.InnerText;

            if (String.IsNullOrEmpty(rel) || String.IsNullOrEmpty(val))
                return;

            contact.Phonenumbers.Add(new Google.GData.Extensions.PhoneNumber(val) { Rel = rel });
        }

        /// <summary>
        /// Only the formatted form of the address is restored, and other structured parts are
        /// ignored; if several formattedAddress children exist, the last one is used.
        /// </summary>
        static void SetPostalAddress(Google.Contacts.Contact contact, XmlNode node) {
            string rel = GetAttribute(node, "rel");
            string val = null;
            foreach (XmlNode n in node.ChildNodes) {
                if (n.Name == "gd:formattedAddress")
                    val = n.InnerText;
            }
            if (String.IsNullOrEmpty(rel) || String.IsNullOrEmpty(val))
                return;

            contact.PostalAddresses.Add(new Google.GData.Extensions.StructuredPostalAddress() {
                Rel = rel,
                FormattedAddress = val }
            );
        }

        /// <summary>
        /// startTime must be exactly yyyy-MM-dd: 2010-05-17 parses, while 2010-5-17 or a missing
        /// attribute makes ParseExact throw, which aborts loading of all backups. Without a gd:when
        /// child the date stays MinValue and the event is dropped. The event is stored as an
        /// all-day When with MinValue as its end.
        /// </summary>
        private static void SetEvent(Google.Contacts.Contact contact, XmlNode node) {
            string rel = GetAttribute(node, "rel");

            DateTime date = DateTime.MinValue;
            foreach (XmlNode n in node.ChildNodes) {
                if (n.Name == "gd:when")
                    date = DateTime.ParseExact(GetAttribute(n, "startTime"), "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.AdjustToUniversal);
            }
            if (String.IsNullOrEmpty(rel) || date == DateTime.MinValue)
                return;

            contact.ContactEntry.Events.Add(new Google.GData.Contacts.Event()
            {
                Relation = rel,
                When = new Google.GData.Extensions.When(
                    date, DateTime.MinValue, true)
            });        
        }

        /// <summary>
        /// The related person's name is the element's inner text; both it and rel must be
        /// non-empty.
        /// </summary>
        private static void SetRelation(Google.Contacts.Contact contact, XmlNode node) {
            string rel = GetAttribute(node, "rel");
            string nodeText = node.InnerText;
            if (String.IsNullOrEmpty(rel) || String.IsNullOrEmpty(nodeText))
                return;

            contact.ContactEntry.Relations.Add(new Google.GData.Contacts.Relation() { Rel = rel, 
                Value = nodeText });
        }

        /// <summary>
        /// Both attributes are required; the constructor receives the value first and the key
        /// second.
        /// </summary>
        private static void SetUserDefinedField(Google.Contacts.Contact contact, XmlNode node) {
            string key = GetAttribute(node, "key");
            string val = GetAttribute(node, "value");

            if (String.IsNullOrEmpty(key) || String.IsNullOrEmpty(val))
                return;

            contact.ContactEntry.UserDefinedFields.Add(new Google.GData.Contacts.UserDefinedField(val, key));        
        }
        /// <summary>
        /// A website is kept only when both rel and href are present and non-empty.
        /// </summary>
        private static void SetWebsite(Google.Contacts.Contact contact, XmlNode node) {
            string rel = GetAttribute(node, "rel");
            string href = GetAttribute(node, "href");

            if (String.IsNullOrEmpty(rel) || String.IsNullOrEmpty(href))
                return;

            contact.ContactEntry.Websites.Add(new Google.GData.Contacts.Website() { Rel = rel, Href = href});        
        }

        /// <summary>
        /// The deleted flag is compared case-insensitively and a missing flag means not deleted. A
        /// membership is kept only if its href is a key of the loader's group map, so memberships
        /// to groups the loader does not know are dropped, and each href is added at most once per
        /// contact.
        /// </summary>
        private static void SetGroup(Google.Contacts.Contact contact, XmlNode node) {
            string deletedStr = (GetAttribute(node, "deleted") ?? String.Empty).ToLower();
            string href = GetAttribute(node, "href");
            bool deleted = (deletedStr == "true");
            if (deleted || String.IsNullOrEmpty(href) || !parser.GetHrefGroups().ContainsKey(href))
                return;

            foreach (var gm in contact.GroupMembership) {
                if (gm.HRef == href)
                    return;            
            }
            contact.GroupMembership.Add(new Google.GData.Contacts.GroupMembership() { HRef = href });
        }

        /// <summary>
        /// Recurses depth-first, so files in subfolders come before the folder's own files.
        /// GetDirectories already returns full paths, and Path.Combine returns its second argument
        /// when that is rooted, so the recursion gets the full path.
        /// </summary>
        static List<string> GetBackupsPaths(string parentDir) {
            List<string> paths = new List<string>();
            string[] dirs = Directory.GetDirectories(parentDir);
            foreach (string dir in dirs) {
                paths.AddRange(GetBackupsPaths(Path.Combine(parentDir, dir)));
            }
            string[] files = Directory.GetFiles(parentDir, "*.xml");
            paths.AddRange(files);
            return paths;
        }

        /// <summary>
        /// Returns the value of the first attribute with exactly this qualified name, or null when
        /// there is none.
        /// </summary>
        static string GetAttribute(XmlNode node, string name) {
            foreach (XmlNode attr in node.Attributes) {
                if (attr.Name == name) {
                    return attr.Value;   
                }
            }
            return null;
        }

        /// <summary>
        /// Sets SSL, credentials and proxy from Settings, then signs in at once, so bad credentials
        /// or network trouble surface while Restorer is being constructed. The cast assumes the
        /// service's factory is a GDataRequestFactory.
        /// </summary>
        internal static Google.GData.Contacts.ContactsService CreateContactsService(Settings st) {
            Google.GData.Contacts.ContactsService contactsService = new Google.GData.Contacts.ContactsService("AldeMexEngine");
            contactsService.RequestFactory.UseSSL = st.UseSsl;
            contactsService.setUserCredentials(st.GoogleUser, st.GooglePasswd);
            ((Google.GData.Client.GDataRequestFactory)contactsService.RequestFactory).Proxy = st.Proxy.WebProxy;
            Restorer.Authenticate(contactsService, st);
            return contactsService;
        }

        /// <summary>
        /// Performs the sign-in by hand: it posts a URL-encoded form to the factory's Handler URI,
        /// reads a text/plain reply of name=value tokens and sets its Auth value as the service's
        /// token. The password comes from Settings, while the user name comes from the service
        /// credentials.
        /// </summary>
        internal static void Authenticate(Google.GData.Client.Service s, Settings st) {
            Google.GData.Client.GDataCredentials cred = s.Credentials;
            Google.GData.Client.GDataGAuthRequestFactory factory = s.RequestFactory as Google.GData.Client.GDataGAuthRequestFactory;

            Uri uri = null;
            try {
                // An invalid Handler, or a factory that is not a GDataGAuthRequestFactory (factory
                // is null, so reading Handler fails), is caught here and reported as a failure to
                // connect.
                uri = new Uri(factory.Handler);
            } catch {
                throw new Google.GData.Client.GDataRequestException("Can't connect to google");
            }

            // Checked only after the URI, so a bad URI is reported before missing credentials.
            if (cred == null) {
                throw new ArgumentNullException("credentials", "Please supply credentials to the service instance");
            }

            ASCIIEncoding asciiEncoder = new ASCIIEncoding();
            string user = cred.Username ?? String.Empty;
            string pass = st.GooglePasswd ?? String.Empty;

            // Every value is URI-encoded before joining, so characters such as & or = in the
            // password cannot break the form.
            string data = "Email=" + Google.GData.Client.Utilities.UriEncodeUnsafe(user);
            data += "&Passwd=" + Google.GData.Client.Utilities.UriEncodeUnsafe(pass);
            data += "&service=" + Google.GData.Client.Utilities.UriEncodeUnsafe(factory.ApplicationName);
            data += "&source="  + Google.GData.Client.Utilities.UriEncodeUnsafe(s.ServiceIdentifier);

            // Captcha fields are sent only when the credentials carry an answer or token from an
            // earlier CaptchaRequired reply.
            if (cred.CaptchaAnswer != null) {
                data += "&logincaptcha=" + Google.GData.Client.Utilities.UriEncodeUnsafe(cred.CaptchaAnswer);
            }

            if (cred.CaptchaToken != null) {
                data += "&logintoken=" + Google.GData.Client.Utilities.UriEncodeUnsafe(cred.CaptchaToken);
            }
            string accountType = "&accountType=";

            // Without an account type on the credentials, HOSTED_OR_GOOGLE is sent.
            if (!String.IsNullOrEmpty(cred.AccountType)) {
                accountType +=  cred.AccountType;
            } else {
                accountType += "HOSTED_OR_GOOGLE";
            }

            data += accountType;

            byte[] bytes = asciiEncoder.GetBytes(data);

            // The request reuses the factory's proxy and keep-alive setting, so sign-in goes
            // through the same proxy as later requests.
            HttpWebRequest request = WebRequest.Create(uri) as HttpWebRequest;

            request.Proxy = factory.Proxy;
            request.KeepAlive = factory.KeepAlive;

            string result = null;
            request.ContentType = "application/x-www-form-urlencoded";
            request.Method = "POST";

            WebResponse response = null;
            try {
                // ContentLength must be set before the request stream is opened, and the stream is
                // disposed before GetResponse so the body is complete.
                request.ContentLength = bytes.Length;
                using (Stream rs = request.GetRequestStream()) {
                    rs.Write(bytes, 0, bytes.Length);
                }
                response = request.GetResponse();
            } catch (WebException e) {
                // GetResponse raises error statuses as WebException; TranslateAuthError either
                // throws a network-specific exception itself or returns one, which is thrown here.
                throw Restorer.TranslateAuthError(e, 0, String.Empty);
            }
            HttpWebResponse hresp = response as HttpWebResponse;

            if (hresp != null) {
                // Any reply type other than text/plain is rejected before the body is read.
                if (!hresp.ContentType.StartsWith("text/plain")) {
                    throw new Google.GData.Client.GDataRequestException("Unexpected reply content type: " + hresp.ContentType, hresp);
                }
                // The body is read once and kept, so that a reply without Auth can be parsed again
                // for its Error token.
                string body = new StreamReader(hresp.GetResponseStream()).ReadToEnd();
                // The token parser takes a stream, so the kept body is wrapped again as UTF-8
                // bytes.
                Google.GData.Client.TokenCollection token = Google.GData.Client.Utilities.ParseStreamInTokenCollection(new MemoryStream(Encoding.UTF8.GetBytes(body)));
                result = Google.GData.Client.Utilities.FindToken(token, "Auth");
                // With no Auth token the body is handed over as state, where its Error token picks
                // the exception; status is 0 because none has been read yet.
                if (result == null) {
                    response.Close();
                    throw Restorer.TranslateAuthError(null, 0, body);
                }
                // Even with an Auth token, any status other than 200 is treated as an error.
                int intStatus = (int)hresp.StatusCode;
                if (intStatus != 200) {
                    throw new Google.GData.Client.GDataRequestException("Error occurred: " + intStatus, hresp);
                }
            }

            if (response != null) {
                response.Close();
            }

            s.SetAuthenticationToken(result);
        }

        /// <summary>
        /// Returns the exception for the caller to throw, but throws directly for the network
        /// failures below and when the reply carries no Error token. Status and state are replaced
        /// by the HTTP response's values when e carries one; otherwise tokens are parsed from
        /// state, the reply body passed by Authenticate.
        /// </summary>
        internal static Google.GData.Client.LoggedException TranslateAuthError(WebException e, int status, string state) {
            //here we test for some network type of errors
            if (e != null) {
                if (e.Status != WebExceptionStatus.Success) {
                    if (e.Status == WebExceptionStatus.ProxyNameResolutionFailure) {
                        throw new Google.GData.Client.GDataRequestException("Could not resolve proxy name.  " +
                        "Verify that your proxy settings are correct.", e);
                    } else if (e.Status == WebExceptionStatus.RequestProhibitedByProxy) {
                        throw new Google.GData.Client.GDataRequestException("Proxy prohibited the request. " +
                        "Check your proxy credentials.  ", e);
                    } else if (e.Status == WebExceptionStatus.ConnectFailure) {
                        throw new Google.GData.Client.GDataRequestException("Could not connect to the remote server.  " +
                        "Verify that your environment is correctly setup to receive network requests.", e);
                    } else if (e.Status == WebExceptionStatus.NameResolutionFailure) {
                        throw new NoNetworkException(e);
                    } else if (e.Status == WebExceptionStatus.ProtocolError && e.Message.Contains("(407) Proxy Authentication Required")) {
                        throw new ProxyAuthException(e);
                    }
                }
            }

            Google.GData.Client.TokenCollection token;
            HttpWebResponse httpResp = null;
            if (e != null) {
                httpResp = e.Response as HttpWebResponse;
            }

            if (httpResp != null) {
                // extract the server error code and state
                status = (int)httpResp.StatusCode;
                state = httpResp.StatusDescription;

                token = Google.GData.Client.Utilities.ParseStreamInTokenCollection(httpResp.GetResponseStream());
            } else {
                // Without an HTTP response the tokens come from state; an empty state yields no
                // Error token and ends in the generic throw below.
                token = Google.GData.Client.Utilities.ParseStreamInTokenCollection(new MemoryStream(System.Text.Encoding.Default.GetBytes(state)));
            }

            string error = Google.GData.Client.Utilities.FindToken(token, "Error");
            // For example, a body without Error or Auth tokens throws Got error status 0 followed
            // by that body.
            if ((error == null) || (error.Length == 0)) {
                throw new Google.GData.Client.GDataRequestException(String.Format("Got error status {0} {1}", status, state), e);
            } else {
                if ("BadAuthentication".Equals(error)) {
                    return new Google.GData.Client.InvalidCredentialsException("Invalid credentials");

                } else if ("AccountDeleted".Equals(error)) {
                    return new Google.GData.Client.AccountDeletedException("User account deleted");

                } else if ("AccountDisabled".Equals(error)) {
                    return new Google.GData.Client.AccountDisabledException("User account disabled");

                } else if ("NotVerified".Equals(error)) {
                    return new Google.GData.Client.NotVerifiedException("Account email address has not been verified");

                } else if ("TermsNotAgreed".Equals(error)) {
                    return new Google.GData.Client.TermsNotAgreedException("User has not agreed to Terms of Service");

                } else if ("ServiceUnavailable".Equals(error)) {
                    return new Google.GData.Client.ServiceUnavailableException("Service is temporarily unavailable");

                } else if ("CaptchaRequired".Equals(error)) {
                    string sessionToken = Google.GData.Client.Utilities.FindToken(token, "CaptchaToken");
                    string url = Google.GData.Client.Utilities.FindToken(token, "CaptchaUrl");
                    StringBuilder captchaUrl = new StringBuilder();
                    captchaUrl.Append("https://" + Google.GData.Client.GlobalAuthenticationSettings.GAuthDefaultGoogleAccountsUrl.Host);
                    captchaUrl.Append('/');
                    captchaUrl.Append(url);

                    return new Google.GData.Client.CaptchaRequiredException("Captcha required", captchaUrl.ToString(), sessionToken);

                } else {
                    return new Google.GData.Client.AuthenticationException("Authentication failure: " + error);
                }
            }
        }

        /// <summary>
        /// AutoPaging makes GetContacts return every page rather than the first page, and the
        /// request is bound to the already signed-in service so it uses that Auth token.
        /// </summary>
        static Google.Contacts.ContactsRequest InitContactsRequest(Settings st, Google.GData.Contacts.ContactsService svc) {
            Google.GData.Client.RequestSettings set = new Google.GData.Client.RequestSettings("AldeMexEngine", st.GoogleUser, st.GooglePasswd);
            set.AutoPaging = true;
            set.UseSSL = st.UseSsl;
            Google.Contacts.ContactsRequest cr = new Google.Contacts.ContactsRequest(set);
            cr.Service = svc;
            return cr;
        }

        /// <summary>
        /// A contact's title is its Title, else its full name, else its first email address;
        /// contacts with none of these get no row. CbColumn is true only when no account contact
        /// has the same title, compared exactly and case-sensitively, so a backup titled Ann Lee is
        /// unchecked if the account already holds Ann Lee.
        /// </summary>
        void InitContactsList() {
            foreach (KeyValuePair<Google.Contacts.Contact, string> kvp in this.gPathContacs) {
                string title = !String.IsNullOrEmpty(kvp.Key.Title) ? kvp.Key.Title :
                            (!String.IsNullOrEmpty(kvp.Key.Name.FullName) ? kvp.Key.Name.FullName :
                              (kvp.Key.Emails.Count > 0 ? kvp.Key.Emails[0].Address : null));
                if (!String.IsNullOrEmpty(title)) {
                    this.GridContacts.Add(new GridContact() {
                        Path = kvp.Value,
                        CbColumn = !googleContactsName.Contains(title),
                        ContactColumn = title
                    });
                }
            }
        }

        /// <summary>
        /// Fetches all account contacts and keeps a new Feed over the same AtomFeed for inserts;
        /// titles use the same fallback as InitContactsList so the two lists compare like with
        /// like, and repeated titles are stored once.
        /// </summary>
        void InitFeed(Google.Contacts.ContactsRequest cr) {
            this.googleContactsName = new List<string>();

            Google.GData.Client.Feed<Google.Contacts.Contact> f = cr.GetContacts();
            this.feed = new Google.GData.Client.Feed<Google.Contacts.Contact>(f.AtomFeed);
            string title;
            foreach (Google.Contacts.Contact entry in f.Entries) {
                title = !String.IsNullOrEmpty(entry.Title) ? entry.Title :
                            (!String.IsNullOrEmpty(entry.Name.FullName) ? entry.Name.FullName :
                              (entry.Emails.Count > 0 ? entry.Emails[0].Address : null));
                if (!String.IsNullOrEmpty(title)) {
                    if (!googleContactsName.Contains(title))
                        googleContactsName.Add(title);
                }
            }
        }
        #endregion

    }
}
