/*
 * Checks how Restorer.TranslateAuthError turns a failed ClientLogin exchange into an exception.
 * With no WebException, it reads the Error= line of the reply body and returns the matching
 * exception type. With a WebException, or with a body that has no Error= line, it throws instead.
 */
using System;
using System.Net;
using Google.GData.Client;
using Xunit;

namespace IxleVio.Tests {
    public class AuthErrorTests {
        [Theory]
        [InlineData("BadAuthentication", typeof(InvalidCredentialsException))]
        [InlineData("AccountDeleted", typeof(AccountDeletedException))]
        [InlineData("AccountDisabled", typeof(AccountDisabledException))]
        [InlineData("NotVerified", typeof(NotVerifiedException))]
        [InlineData("TermsNotAgreed", typeof(TermsNotAgreedException))]
        [InlineData("ServiceUnavailable", typeof(ServiceUnavailableException))]
        [InlineData("Unknown", typeof(AuthenticationException))]
        public void ErrorTokenGivesItsException(string error, Type expected) {
            // Null means no transport failure, so only the status and the body decide the result;
            // a token outside the known ones, such as Unknown, gives AuthenticationException.
            LoggedException e = Restorer.TranslateAuthError(null, 403, "Error=" + error + "\n");
            Assert.IsType(expected, e);
        }

        [Fact]
        public void CaptchaUrlIsOnTheAccountsHost() {
            var e = Assert.IsType<CaptchaRequiredException>(Restorer.TranslateAuthError(null, 403,
                "Error=CaptchaRequired\nCaptchaToken=tok1\nCaptchaUrl=Captcha?ctoken=abc\n"));
            Assert.Equal("https://www.google.com/Captcha?ctoken=abc", e.Url);
            Assert.Equal("tok1", e.Token);
        }

        [Fact]
        public void NoErrorTokenThrows() {
            // A body without an Error= line makes the method throw instead of returning a result.
            Assert.Throws<GDataRequestException>(() => Restorer.TranslateAuthError(null, 500, "SID=x\n"));
        }

        [Fact]
        public void TransportFailuresThrowTheirOwnTypes() {
            Assert.Throws<NoNetworkException>(() => Restorer.TranslateAuthError(
                new WebException("no name", WebExceptionStatus.NameResolutionFailure), 0, string.Empty));
            // A ProtocolError that carries the text of a 407 reply maps to ProxyAuthException,
            // while a refused connection falls back to GDataRequestException.
            Assert.Throws<ProxyAuthException>(() => Restorer.TranslateAuthError(
                new WebException("The remote server returned an error: (407) Proxy Authentication Required.", WebExceptionStatus.ProtocolError), 0, string.Empty));
            Assert.Throws<GDataRequestException>(() => Restorer.TranslateAuthError(
                new WebException("refused", WebExceptionStatus.ConnectFailure), 0, string.Empty));
        }
    }
}
