using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using MeltaRa.Utils;
using Windows.Security.Credentials;
using Xunit;

namespace MeltaRa.Tests
{
    /// <summary>
    /// The engine's service jobs against the connect service stand-in, started for each test.
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// xUnit builds the class again for each test, so every test starts with cleared settings,
        /// vault and installer.ini and the default SIM in the modem.
        /// </summary>
        public ServiceTests()
        {
            Harness.Reset();
        }

        [Fact]
        public async Task Sign_in_takes_the_account_key_and_secret_only()
        {
            await using var service = await Harness.StartService();
            var (engine, _) = await Harness.StartEngine();
            // The wrong secret is tried first on the same engine, so the later Ok shows that a
            // failed sign-in does not block the next one.
            Assert.Equal(AppResult.Code.AuthFailure, await Harness.Authenticate(engine, "wrong-secret"));
            Assert.Equal(AppResult.Code.Ok, await Harness.Authenticate(engine));
        }

        [Fact]
        public async Task Activation_is_remembered_for_the_sim()
        {
            await using var service = await Harness.StartService();
            var (engine, _) = await Harness.StartEngine();
            Assert.Equal(AppResult.Code.Ok, (await Harness.Activate(engine)).Result);

            // No Reset runs between the two engines, so IsAlreadyActivated can only come from what
            // the first activation stored locally.
            var (_, read) = await Harness.StartEngine();
            Assert.True(read.IsAlreadyActivated);
        }

        [Fact]
        public async Task Activation_reports_an_unknown_sim_and_the_server_error_for_a_long_serial_number()
        {
            await using var service = await Harness.StartService();
            Harness.Reset("8944500102198304999");
            var (engine, _) = await Harness.StartEngine();
            Assert.Equal(AppResult.Code.NotGsim, (await Harness.Activate(engine)).Result);

            Harness.Reset();
            (engine, _) = await Harness.StartEngine();
            // This serial number is longer than the default, and the service's rejection must come
            // back as ServerError with its code and field, not as a generic failure.
            var result = await Harness.Activate(engine, "SN-0001-SN-0001-1");
            Assert.Equal(AppResult.Code.ServerError, result.Result);
            Assert.Equal(("maxSize.exceeded", "device.serialNumber"), (result.ServerError.Code, result.ServerError.Field));
        }

        [Fact]
        public async Task Activation_of_a_sim_activated_elsewhere_is_retried_as_reactivation()
        {
            await using var service = await Harness.StartService();
            var (engine, _) = await Harness.StartEngine();
            Assert.Equal(AppResult.Code.Ok, (await Harness.Activate(engine)).Result);

            // Reset clears only local state while the service still holds the activation, yet
            // activation is expected to succeed.
            Harness.Reset();
            (engine, _) = await Harness.StartEngine();
            Assert.Equal(AppResult.Code.Ok, (await Harness.Activate(engine)).Result);
        }

        [Fact]
        public async Task Delayed_activation_is_polled_until_activated()
        {
            await using var service = await Harness.StartService("--ActivationDelaySeconds=2");
            var (engine, _) = await Harness.StartEngine();
            Assert.Equal(AppResult.Code.Ok, (await Harness.Activate(engine)).Result);
        }

        [Fact]
        public async Task An_expired_token_is_refreshed_once()
        {
            await using var service = await Harness.StartService("--TokenLifetimeSeconds=1");
            var (engine, _) = await Harness.StartEngine();
            Assert.Equal(AppResult.Code.Ok, await Harness.Authenticate(engine));
            // Waiting 1.5 seconds outlasts the 1-second token lifetime, so StartActivation begins
            // with an expired token.
            await Task.Delay(1500);
            Assert.Equal(AppResult.Code.Ok, (await Harness.Run(engine, engine.StartActivation)).Result);
        }

        [Fact]
        public async Task An_activated_sim_is_reactivated_then_removed()
        {
            await using var service = await Harness.StartService();
            var (engine, _) = await Harness.StartEngine();
            Assert.Equal(AppResult.Code.Ok, (await Harness.Activate(engine)).Result);

            (engine, _) = await Harness.StartEngine();
            Assert.Equal(AppResult.Code.Ok, (await Harness.Run(engine, engine.StartReActivation)).Result);

            // Both tokens are read before deactivation so the trace log can be checked for them
            // afterwards.
            var vault = new PasswordVault();
            string[] secrets = { vault.Retrieve("ZalvoVia", "AccessToken").Password, vault.Retrieve("ZalvoVia", "AppToken").Password };
            var log = new StringWriter();
            var listener = new TextWriterTraceListener(log);
            Trace.Listeners.Add(listener);
            try
            {
                (engine, _) = await Harness.StartEngine();
                Assert.Equal(AppResult.Code.Ok, (await Harness.Run(engine, engine.StartDeActivation)).Result);
            }
            finally
            {
                // The listener is removed in finally so that a failed run does not leave it
                // capturing other tests' traces.
                Trace.Listeners.Remove(listener);
            }
            Assert.Contains("Rest: Request: DELETE", log.ToString());
            Assert.All(secrets, secret => Assert.DoesNotContain(secret, log.ToString()));

            var (_, read) = await Harness.StartEngine();
            Assert.False(read.IsAlreadyActivated);
        }

        [Fact]
        public async Task Removal_of_an_activation_the_service_does_not_know_is_reported()
        {
            await using var service = await Harness.StartService();
            var (engine, _) = await Harness.StartEngine();
            Assert.Equal(AppResult.Code.Ok, await Harness.Authenticate(engine));
            // The vault now holds an app token that the service never issued.
            new PasswordVault().Add(new PasswordCredential("ZalvoVia", "AppToken", "unknown-app-token"));

            (engine, _) = await Harness.StartEngine();
            Assert.Equal(AppResult.Code.ActivationNotFound, (await Harness.Run(engine, engine.StartDeActivation)).Result);
        }
    }
}
