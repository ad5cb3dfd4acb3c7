/*
 * Runs Restorer end to end against ContactsServer.Server. The server is started on a free loopback
 * port and named in http_proxy, and TempConfig provides a settings folder that holds the backups
 * folder. Each test saves Settings before building a Restorer, because the constructor already
 * logs in. The constructor starts the server and sets the proxy before any test runs. Dispose
 * stops the server and puts the environment back.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Google.GData.Client;
using Xunit;

namespace IxleVio.Tests {
    /// <summary>
    /// The jobs of Restorer, through the stand-in for Google's servers, reached as the system proxy.
    /// </summary>
    public sealed class RestorerTests : IDisposable {
        static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
        static readonly XNamespace Gd = "http://schemas.google.com/g/2005";
        static readonly XNamespace GContact = "http://schemas.google.com/contact/2008";

        /// <summary>
        /// A string.Format template: {0} becomes the title and {1} the contact's other elements, or
        /// nothing for a bare entry such as Carl.
        /// </summary>
        const string Backup = @"<atom:entry xmlns:atom='http://www.w3.org/2005/Atom' xmlns:gd='http://schemas.google.com/g/2005' xmlns:gContact='http://schemas.google.com/contact/2008'>
  <atom:title>{0}</atom:title>
  {1}
</atom:entry>";

        /// <summary>
        /// One of each kind of contact field. {0} is filled with the Club group's atom id, so one
        /// membership names a group the server has; the other names group 99, which the server
        /// lacks.
        /// </summary>
        const string BobFields = @"<atom:content>Met at the fair</atom:content>
  <gd:name><gd:fullName>Bob Stone</gd:fullName><gd:givenName>Bob</gd:givenName><gd:familyName>Stone</gd:familyName></gd:name>
  <gd:nickname>Bobby</gd:nickname>
  <gd:birthday when='1980-02-03'/>
  <gd:organization rel='http://schemas.google.com/g/2005#work'><gd:orgName>Acme</gd:orgName><gd:orgTitle>Engineer</gd:orgTitle></gd:organization>
  <gd:email rel='http://schemas.google.com/g/2005#home' address='bob@example.com' primary='true'/>
  <gd:im rel='http://schemas.google.com/g/2005#home' protocol='http://schemas.google.com/g/2005#JABBER' address='bob@jabber.example'/>
  <gd:phoneNumber rel='http://schemas.google.com/g/2005#mobile'>+1 555 0100</gd:phoneNumber>
  <gd:structuredPostalAddress rel='http://schemas.google.com/g/2005#home'><gd:formattedAddress>1 Main St</gd:formattedAddress></gd:structuredPostalAddress>
  <gContact:event rel='anniversary'><gd:when startTime='2005-06-07'/></gContact:event>
  <gContact:relation rel='spouse'>Alice</gContact:relation>
  <gContact:userDefinedField key='shoe' value='42'/>
  <gContact:website rel='home-page' href='http://bob.example.com'/>
  <gContact:groupMembershipInfo deleted='false' href='{0}'/>
  <gContact:groupMembershipInfo deleted='false' href='http://www.google.com/m8/feeds/groups/ann%40example.com/base/99'/>";

        readonly TempConfig config = new TempConfig();
        /// <summary>
        /// Read when the test object is built, so Dispose can restore whatever proxy the process
        /// had; a null value removes the variable again.
        /// </summary>
        readonly string previousProxy = Environment.GetEnvironmentVariable("http_proxy");
        /// <summary>
        /// The server creates its four system groups first, so Club gets the id
        /// …/groups/ann%40example.com/base/5.
        /// </summary>
        readonly ContactsServer.Server server = new ContactsServer.Server("ann@example.com", "s3cret", new[] { "Club" });
        readonly string backups;

        public RestorerTests() {
            server.Start(0);
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + server.Port);
            // Restorer lists the backups found in this folder and in its old subfolder, as the two
            // files written below show.
            backups = Path.Combine(config.Folder, "Bradebex", "AldeMex", "storage_contacts");
            Directory.CreateDirectory(Path.Combine(backups, "old"));
        }

        public void Dispose() {
            server.Stop();
            Environment.SetEnvironmentVariable("http_proxy", previousProxy);
            config.Dispose();
        }

        void SaveSettings(string password) {
            Settings settings = new Settings(true);
            settings.GoogleUser = "ann@example.com";
            settings.GooglePasswd = password;
            settings.Proxy.ProxyType = ProxyGoogleSettings.ProxyTypes.IE;
            settings.Save();
        }

        [Fact]
        public void BrowseThenRestoreAContact() {
            SaveSettings("s3cret");
            string club = server.Groups.Single(g => g.Value == "Club").Key;
            File.WriteAllText(Path.Combine(backups, "bob.xml"), string.Format(Backup, "Bob Stone", string.Format(BobFields, club)));
            File.WriteAllText(Path.Combine(backups, "old", "carl.xml"), string.Format(Backup, "Carl", string.Empty));

            // Construction already logs in and reads the backups, as
            // AWrongPasswordIsInvalidCredentials shows, so the settings must be saved before this
            // line.
            Restorer restorer = new Restorer();
            Assert.Equal(new[] { "Bob Stone", "Carl" }, restorer.GridContacts.Select(r => r.ContactColumn).OrderBy(t => t));
            // Neither contact is on the server yet, so both start ticked.
            Assert.All(restorer.GridContacts, r => Assert.True(r.CbColumn));

            restorer.RestoreContact(restorer.GridContacts.Single(r => r.ContactColumn == "Bob Stone").Path);
            // Single holds because only Bob was posted; Carl stays on disk.
            XElement bob = server.Contacts.Single();
            Assert.Equal("Bob Stone", (string)bob.Element(Atom + "title"));
            Assert.Equal("Met at the fair", (string)bob.Element(Atom + "content"));
            XElement name = bob.Element(Gd + "name");
            Assert.Equal(new[] { "Bob Stone", "Bob", "Stone" }, new[] { "fullName", "givenName", "familyName" }.Select(n => (string)name.Element(Gd + n)));
            // The backup holds gd:nickname and gd:birthday, yet the posted entry has them in the
            // gContact namespace, so the restore moves these two fields.
            Assert.Equal("Bobby", (string)bob.Element(GContact + "nickname"));
            Assert.Equal("1980-02-03", (string)bob.Element(GContact + "birthday").Attribute("when"));
            Assert.Equal("Acme", (string)bob.Element(Gd + "organization").Element(Gd + "orgName"));
            Assert.Equal("Engineer", (string)bob.Element(Gd + "organization").Element(Gd + "orgTitle"));
            Assert.Equal("bob@example.com", (string)bob.Element(Gd + "email").Attribute("address"));
            Assert.Equal("bob@jabber.example", (string)bob.Element(Gd + "im").Attribute("address"));
            Assert.Equal("+1 555 0100", (string)bob.Element(Gd + "phoneNumber"));
            Assert.Equal("1 Main St", (string)bob.Element(Gd + "structuredPostalAddress").Element(Gd + "formattedAddress"));
            Assert.Equal("2005-06-07", (string)bob.Element(GContact + "event").Element(Gd + "when").Attribute("startTime"));
            Assert.Equal("Alice", (string)bob.Element(GContact + "relation"));
            Assert.Equal("42", (string)bob.Element(GContact + "userDefinedField").Attribute("value"));
            Assert.Equal("http://bob.example.com", (string)bob.Element(GContact + "website").Attribute("href"));
            // Only the membership of the server's Club group survives; the one naming group 99,
            // which the server lacks, is dropped.
            Assert.Equal(new[] { club }, bob.Elements(GContact + "groupMembershipInfo").Select(g => (string)g.Attribute("href")));

            Restorer again = new Restorer();
            // A fresh Restorer sees Bob on the server and leaves him unticked, while Carl, still
            // absent, stays ticked.
            Assert.False(again.GridContacts.Single(r => r.ContactColumn == "Bob Stone").CbColumn);
            Assert.True(again.GridContacts.Single(r => r.ContactColumn == "Carl").CbColumn);
        }

        [Fact]
        public void AWrongPasswordIsInvalidCredentials() {
            SaveSettings("wrong");
            Assert.Throws<InvalidCredentialsException>(() => new Restorer());
        }
    }
}
