// Stand-in for the connect service: a small working replacement of its REST API (OAuth tokens,
// SIM verification, activation with polling, removal), written from what Model/UcBackend sends and
// ViewModel/Engine reads. It listens on 127.0.0.1:443 with HTTPS for the service's two host names,
// which /etc/hosts maps to 127.0.0.1. Accounts, token lifetime and activation delay come from
// appsettings.json, and command-line arguments override them; tokens and activations live in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Configuration;

namespace ConnectService
{
    public sealed class Account
    {
        public string Key { get; set; }
        public string Secret { get; set; }
        public List<string> Iccids { get; set; } = new List<string>();
    }

    public static class Program
    {
        static readonly string[] HostNames = { "api.connect-service.example", "staging-api.connect-service.example" };

        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            var service = new Service(builder.Configuration.GetSection("Accounts").Get<List<Account>>() ?? new List<Account>(),
                builder.Configuration.GetValue<int>("TokenLifetimeSeconds"), builder.Configuration.GetValue<int>("ActivationDelaySeconds"));
            X509Certificate2 certificate = Certificate();
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(certificate)));

            var app = builder.Build();
            app.MapPost("/oauth/token", service.Token);
            app.MapPost("/oauth/access_token", service.RefreshToken);
            app.MapGet("/account/sims/verify/{iccid}", service.Verify);
            app.MapPost("/client/activate", service.Activate);
            app.MapPost("/client/activate/poll/{pollId}", service.Poll);
            app.MapDelete("/client/{appToken}", service.Deactivate);
            return app;
        }

        /// <summary>
        /// A self-signed certificate for both host names, made at first start and kept under
        /// LocalApplicationData, and added to the CurrentUser Root store, in place of any earlier one
        /// of the same subject, so that clients trust it.
        /// </summary>
        static X509Certificate2 Certificate()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ConnectService.pfx");
            if (!File.Exists(path))
            {
                using var key = RSA.Create(2048);
                var request = new CertificateRequest("CN=" + HostNames[0], key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var names = new SubjectAlternativeNameBuilder();
                foreach (string host in HostNames)
                {
                    names.AddDnsName(host);
                }
                request.CertificateExtensions.Add(names.Build());
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
                File.WriteAllBytes(path, created.Export(X509ContentType.Pfx));
            }

            X509Certificate2 certificate = X509CertificateLoader.LoadPkcs12FromFile(path, null);
            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            if (store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false).Count == 0)
            {
                // An earlier certificate of the same name would be taken as this one's issuer.
                store.RemoveRange(store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, certificate.Subject, false));
                store.Add(X509CertificateLoader.LoadCertificate(certificate.RawData));
            }
            return certificate;
        }
    }

    sealed class Service
    {
        const int MaxSerialNumberLength = 16;
        const int MaxDeviceFieldLength = 64;

        sealed record Grant(Account Account, string AccessToken, string RefreshToken, DateTime Expires);
        sealed record Activation(Account Account, string Iccid, string AppToken, DateTime ReadyAt);

        readonly List<Account> accounts;
        readonly int tokenLifetimeSeconds;
        readonly int activationDelaySeconds;
        readonly object gate = new object();
        readonly Dictionary<string, Grant> tokens = new Dictionary<string, Grant>();
        readonly Dictionary<string, Activation> activations = new Dictionary<string, Activation>();
        readonly Dictionary<string, Activation> polls = new Dictionary<string, Activation>();

        public Service(List<Account> accounts, int tokenLifetimeSeconds, int activationDelaySeconds)
        {
            this.accounts = accounts;
            this.tokenLifetimeSeconds = tokenLifetimeSeconds;
            this.activationDelaySeconds = activationDelaySeconds;
        }

        /// <summary>
        /// Client-credentials grant: the account's key and secret in a Basic header.
        /// </summary>
        public async Task<IResult> Token(HttpRequest request)
        {
            var form = QueryHelpers.ParseQuery(await Body(request));
            string authorization = request.Headers.Authorization;
            Account account = null;
            if (authorization?.StartsWith("Basic ") == true && form["grant_type"] == "client_credentials")
            {
                string[] pair = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))).Split(':', 2);
                account = accounts.Find(a => pair.Length == 2 && a.Key == pair[0] && a.Secret == pair[1]);
            }
            lock (gate)
            {
                return account == null ? Results.Unauthorized() : Issue(account);
            }
        }

        /// <summary>
        /// Refresh grant: the access token, expired or not, as Bearer and its refresh token in the
        /// body. Both old tokens stop working.
        /// </summary>
        public async Task<IResult> RefreshToken(HttpRequest request)
        {
            var form = QueryHelpers.ParseQuery(await Body(request));
            lock (gate)
            {
                Grant token = Authorized(request, true);
                if (token == null || form["grant_type"] != "refresh_token" || form["refresh_token"] != token.RefreshToken)
                {
                    return Results.Unauthorized();
                }
                tokens.Remove(token.AccessToken);
                return Issue(token.Account);
            }
        }

        public IResult Verify(HttpRequest request, string iccid)
        {
            lock (gate)
            {
                Grant token = Authorized(request);
                if (token == null)
                {
                    return Results.Unauthorized();
                }
                if (!token.Account.Iccids.Contains(iccid))
                {
                    return Results.NotFound();
                }
                return Results.Json(new { source = "ACCOUNT", destinations = Array.Empty<object>(), configuration = new { preferredPayment = "ACCOUNT" } });
            }
        }

        /// <summary>
        /// Activates the request's SIM, or with reactivate=true replaces its earlier activation.
        /// With an activation delay the answer is a 303 to a poll URL.
        /// </summary>
        public async Task<IResult> Activate(HttpRequest request, bool reactivate = false)
        {
            string body = await Body(request);
            lock (gate)
            {
                Grant token = Authorized(request);
                if (token == null)
                {
                    return Results.Unauthorized();
                }
                JsonNode json;
                try
                {
                    json = JsonNode.Parse(body);
                }
                catch (JsonException e)
                {
                    return Error(400, null, "INVALID_JSON", e.Message);
                }
                foreach ((string field, int max) in new[] { ("name", MaxDeviceFieldLength), ("vendor", MaxDeviceFieldLength), ("model", MaxDeviceFieldLength), ("serialNumber", MaxSerialNumberLength) })
                {
                    if (((string)json?["device"]?[field])?.Length > max)
                    {
                        return Error(400, "device." + field, "maxSize.exceeded", $"size must be at most {max}");
                    }
                }
                string iccid = (string)json?["simCards"]?[0]?["iccid"];
                if (!token.Account.Iccids.Contains(iccid))
                {
                    return Error(404, "simCards.iccid", "NOT_FOUND", "no such SIM in this account");
                }
                Activation earlier = activations.Values.FirstOrDefault(a => a.Iccid == iccid);
                if (earlier != null && !reactivate)
                {
                    return Error(409, "simCards.iccid", "CONSTRAINT_VIOLATION", "the SIM is already activated");
                }
                if (earlier != null)
                {
                    activations.Remove(earlier.AppToken);
                }

                var activation = new Activation(token.Account, iccid, NewId(), DateTime.UtcNow.AddSeconds(activationDelaySeconds));
                activations[activation.AppToken] = activation;
                if (activationDelaySeconds <= 0)
                {
                    return Activated(activation);
                }
                string pollId = NewId();
                polls[pollId] = activation;
                request.HttpContext.Response.Headers.RetryAfter = "1";
                request.HttpContext.Response.Headers.Location = $"https://{request.Host}/client/activate/poll/{pollId}";
                return Results.StatusCode(StatusCodes.Status303SeeOther);
            }
        }

        public IResult Poll(HttpRequest request, string pollId)
        {
            lock (gate)
            {
                if (Authorized(request) == null)
                {
                    return Results.Unauthorized();
                }
                if (!polls.TryGetValue(pollId, out Activation activation) || !activations.ContainsKey(activation.AppToken))
                {
                    return Results.NotFound();
                }
                if (DateTime.UtcNow < activation.ReadyAt)
                {
                    request.HttpContext.Response.Headers.RetryAfter = "1";
                    return Results.Json(new { status = "PENDING", pending = new[] { new { operation = "ACTIVATION", started = true, failed = false, retryAfterSeconds = "1" } } });
                }
                return Activated(activation);
            }
        }

        public IResult Deactivate(HttpRequest request, string appToken)
        {
            lock (gate)
            {
                Grant token = Authorized(request);
                if (token == null)
                {
                    return Results.Unauthorized();
                }
                if (!activations.TryGetValue(appToken, out Activation activation) || activation.Account != token.Account)
                {
                    return Results.NotFound();
                }
                activations.Remove(appToken);
                return Results.Ok();
            }
        }

        IResult Issue(Account account)
        {
            var token = new Grant(account, NewId(), NewId(), DateTime.UtcNow.AddSeconds(tokenLifetimeSeconds));
            tokens[token.AccessToken] = token;
            return Results.Json(new { token_type = "bearer", access_token = token.AccessToken, refresh_token = token.RefreshToken, expires_in = tokenLifetimeSeconds });
        }

        Grant Authorized(HttpRequest request, bool expiredToo = false)
        {
            string authorization = request.Headers.Authorization;
            if (authorization == null || !authorization.StartsWith("Bearer ") || !tokens.TryGetValue(authorization.Substring(7), out Grant token))
            {
                return null;
            }
            return expiredToo || token.Expires > DateTime.UtcNow ? token : null;
        }

        static IResult Activated(Activation activation)
        {
            return Results.Json(new { status = "ACTIVATED", appToken = activation.AppToken, pending = Array.Empty<object>() });
        }

        static IResult Error(int statusCode, string field, string code, string message)
        {
            return Results.Json(new { errors = new[] { new { field, code, message } } }, statusCode: statusCode);
        }

        static string NewId()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// The body is read as text whatever its Content-Type.
        /// </summary>
        static async Task<string> Body(HttpRequest request)
        {
            using var reader = new StreamReader(request.Body);
            return await reader.ReadToEndAsync();
        }
    }
}
