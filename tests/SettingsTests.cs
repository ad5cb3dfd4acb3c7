/*
 * Checks Settings in several ways. It is saved to NotesSync/Settings.xml under the TempConfig
 * folder, with its passwords unreadable on disk, and the copy constructor carries them over. A
 * Settings.xml beside the assembly makes the settings portable and is chosen ahead of that folder.
 * Loading with nothing saved throws. The tests also cover how ProxyGoogleSettings.WebProxy follows
 * the proxy type and how the trial state and activation code follow NotesUser.
 */
using System;
using System.IO;
using System.Net;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using log4net.Repository;
using Xunit;

namespace IxleVio.Tests {
    public class SettingsTests {
        [Fact]
        public void SaveThenLoadKeepsPasswordsEncryptedAndTheCopyCarriesThem() {
            using (var config = new TempConfig()) {
                // true builds new settings without reading a file; false loads the saved file and
                // throws when there is none, as LoadWithoutSettingsFolderThrows shows.
                Settings settings = new Settings(true);
                settings.GoogleUser = "ann@example.com";
                settings.GooglePasswd = "google-secret";
                settings.LotusPasswd = "lotus-secret";
                settings.Proxy.ProxyType = ProxyGoogleSettings.ProxyTypes.Normal;
                settings.Proxy.ProxyServer = "proxy.example.com";
                settings.Proxy.ProxyPort = 8080;
                settings.Proxy.ProxyUseAuth = true;
                settings.Proxy.ProxyUser = "CORP\\ann";
                settings.Proxy.ProxyPassword = "proxy-secret";
                settings.Save();

                string path = Settings.GetFilePath();
                Assert.Equal(Path.Combine(config.Folder, "NotesSync", "Settings.xml"), path);
                string text = File.ReadAllText(path);
                // All three passwords contain "secret", so none of them may appear as plain text
                // in the file.
                Assert.DoesNotContain("secret", text);

                Settings loaded = new Settings(false);
                Assert.False(loaded.IsNew);
                Assert.Equal("ann@example.com", loaded.GoogleUser);
                Assert.Equal("google-secret", loaded.GooglePasswd);
                Assert.Equal("lotus-secret", loaded.LotusPasswd);
                Assert.Equal(ProxyGoogleSettings.ProxyTypes.Normal, loaded.Proxy.ProxyType);
                Assert.Equal("proxy.example.com", loaded.Proxy.ProxyServer);
                Assert.Equal(8080, loaded.Proxy.ProxyPort);
                Assert.True(loaded.Proxy.ProxyUseAuth);
                Assert.Equal("CORP\\ann", loaded.Proxy.ProxyUser);
                Assert.Equal("proxy-secret", loaded.Proxy.ProxyPassword);

                // The copy has to carry the readable passwords, not the stored form or empty
                // values.
                Settings copy = new Settings(loaded);
                Assert.Equal("google-secret", copy.GooglePasswd);
                Assert.Equal("lotus-secret", copy.LotusPasswd);
                Assert.Equal("proxy-secret", copy.Proxy.ProxyPassword);

                // A save that fails while serializing leaves the saved file as it was.
                loaded.GoogleUser = "bob@example.com";
                // With a null proxy password, Save fails inside without an exception reaching the
                // test, so the changed GoogleUser is not written either.
                loaded.Proxy.ProxyPassword = null;
                loaded.Save();
                Assert.Equal("ann@example.com", new Settings(false).GoogleUser);
            }
        }

        [Fact]
        public void SettingsNextToTheAssemblyArePortableAndSoIsTheCopy() {
            // A file at this path takes precedence over the TempConfig folder, so it is deleted in
            // finally, or later tests would read it.
            string portablePath = Path.Combine(Path.GetDirectoryName(typeof(Settings).Assembly.Location), "Settings.xml");
            ILoggerRepository repository = LogManager.GetRepository(typeof(Settings).Assembly);
            using (var config = new TempConfig()) {
                FileAppender appender = new FileAppender { File = Path.Combine(config.Folder, "app.log"), Layout = new PatternLayout("%message%newline") };
                appender.ActivateOptions();
                // Logging goes to a file in the temp folder. In finally the repository is reset
                // before the file is deleted, which closes the appender so the file can be
                // removed.
                BasicConfigurator.Configure(repository, appender);
                try {
                    // Only two fields are written; loading must still succeed with the rest
                    // missing.
                    File.WriteAllText(portablePath, "<Settings><GoogleUser>ann@example.com</GoogleUser>"
                        + "<AllowSeveralInstances>true</AllowSeveralInstances></Settings>");
                    Assert.Equal(portablePath, Settings.GetFilePath());
                    Settings settings = new Settings(false);
                    Assert.True(settings.IsPortable);
                    Assert.Equal("ann@example.com", settings.GoogleUser);
                    Assert.True(settings.AllowSeveralInstances);
                    // The copy constructor keeps AllowSeveralInstances too.
                    Assert.True(new Settings(settings).AllowSeveralInstances);
                } finally {
                    string logPath = appender.File;
                    repository.ResetConfiguration();
                    File.Delete(logPath);
                    File.Delete(portablePath);
                }
            }
        }

        [Fact]
        public void LoadWithoutSettingsFolderThrows() {
            using (new TempConfig()) {
                // Assert.Throws matches the exact type, so the load must throw System.Exception
                // itself, not a subclass.
                Assert.Throws<Exception>(() => new Settings(false));
            }
        }

        [Fact]
        public void WebProxyFollowsProxyType() {
            string previous = Environment.GetEnvironmentVariable("http_proxy");
            try {
                Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:3128");
                ProxyGoogleSettings proxy = new ProxyGoogleSettings();
                proxy.ProxyType = ProxyGoogleSettings.ProxyTypes.None;
                // None gives no proxy at all, even with http_proxy set.
                Assert.Null(proxy.WebProxy);

                proxy.ProxyType = ProxyGoogleSettings.ProxyTypes.IE;
                IWebProxy system = proxy.WebProxy;
                Uri target = new Uri("https://www.google.com/m8/feeds/contacts/default/full");
                // IE gives the system proxy, which here resolves the https target to the
                // http_proxy address.
                Assert.Equal(new Uri("http://127.0.0.1:3128/"), system.GetProxy(target));
            } finally {
                Environment.SetEnvironmentVariable("http_proxy", previous);
            }
        }

        [Fact]
        public void ActivationCodeAndTrialFollowTheNotesUser() {
            using (new TempConfig()) {
                Settings settings = new Settings(true);
                // With no NotesUser the activation code is empty, and a license key alone leaves
                // the settings in trial.
                Assert.Equal(string.Empty, settings.ActivationCode);
                settings.LicenseKey = "KEY";
                Assert.True(settings.IsTrial);

                settings.NotesUser = "CN=Ann Lee/O=Org";
                settings.LicenseKey = "KEY";
                // With a NotesUser set, the same key clears IsTrial, and NotesUserCN is the text
                // between CN= and the first slash.
                Assert.False(settings.IsTrial);
                Assert.Equal("Ann Lee", settings.NotesUserCN);
                // md5("CN=Ann Lee/O=Org") in lowercase hex
                Assert.Equal("1400aab23e2ba049d87db11a549d08d9", settings.ActivationCode);

                settings.NotesUser = "CN=Bob/O=Org";
                // A different NotesUser gives a different code, so the code is recomputed from the
                // current user each time it is read.
                Assert.Equal("1a46f19afc90748a9c1c06f48c284002", settings.ActivationCode);
            }
        }
    }
}
