/*
 * Checks that a Validator installs a certificate check in ServicePointManager while it lives and
 * removes it on dispose. A certificate without errors passes, and a flawed one passes only when a
 * registered callback accepts it.
 */
using System;
using System.Net;
using System.Net.Security;
using EvteTo.Vim.Client.Certificate;
using Xunit;

namespace EvteTo.Vim.Client.Tests
{
    public class ValidatorTests
    {
        [Fact]
        public void FlawedCertificateGoesToTheCallbackOnlyForAWebRequest()
        {
            HttpWebRequest request = WebRequest.CreateHttp("https://127.0.0.1/");
            const SslPolicyErrors flawed = SslPolicyErrors.RemoteCertificateChainErrors;
            using (Validator validator = new Validator())
            {
                RemoteCertificateValidationCallback check = ServicePointManager.ServerCertificateValidationCallback;
                Assert.True(check(request, null, null, SslPolicyErrors.None));
                // With no callback registered yet, a flawed certificate is refused.
                Assert.False(check(request, null, null, flawed));
                validator.RegisterCallback(null, (sender, certificate, chain, errors) => sender == request && errors == flawed);
                Assert.True(check(request, null, null, flawed));
                // A plain object as the sender is refused, even with a callback registered.
                Assert.False(check(new object(), null, null, flawed));
                // After a callback that throws is registered, the flawed certificate is refused,
                // so an exception counts as a refusal.
                validator.RegisterCallback(null, (sender, certificate, chain, errors) => { throw new InvalidOperationException(); });
                Assert.False(check(request, null, null, flawed));
            }
            // Disposing the Validator leaves the global callback null again.
            Assert.Null(ServicePointManager.ServerCertificateValidationCallback);
        }
    }
}
