// SparkServer: a plain stand-in for the Spark cloud (the server that commands other machines -
// displays, release containers, device groups - and its sign-in service). It is not a rebuild of
// that service: it answers only the routes the Tallelor clients call (001 Spark/**, Services/Spark,
// RemoteLinuxTools; 002 desktop app), written from those callers, and keeps its state in memory.
// Blob storage is the Azure Storage emulator azurite (npm, installed here by package.json).
//
// Start, from stubs/SparkServer after `bash stubs/setup.sh` (npm ci) and `dotnet build` (the test project builds it too):
//   node_modules/.bin/azurite-blob --blobHost 127.0.0.1 --blobPort 10000 --inMemoryPersistence --skipApiVersionCheck --loose --silent
//   dotnet bin/Debug/net10.0/SparkServer.dll --urls https://localhost:5443 --cert-out /tmp/spark/cert.pem --seed seed.json
// Command-line options:
//   --urls https://localhost:<port>  (default https://localhost:5443; ASPNETCORE_URLS works too). The clients
//                            keep the port only for the host name "localhost", so give them Url "localhost:<port>".
//   --cert-pfx <file>        takes the certificate from this PKCS#12 file, made there if missing.
//   --cert-out <file>        writes the PEM of the self-signed certificate made at start (CN/SAN localhost,
//                            127.0.0.1). Clients trust it through SSL_CERT_FILE=<file>; a process that needs
//                            other CAs too gets one file holding the system CA bundle plus this PEM.
//   --seed <file>            {"accounts":[{"login","password","email"?,"firstName","lastName","company",
//                            "roles":["Administrator","Provisioning"],"authorizedRole":<bit mask>,
//                            "features":["FactoryPrep","TeamSubscriptions"],"licenseExpires":"yyyy-MM-dd",
//                            "teams":["<team name>"]}], "tiers":[<SubscriptionTierDTO>]}. Nothing is granted by
//                            default (no role, feature or tier); the first account listing a team owns it.
//                            The provisioning service takes an account with the Provisioning role and the
//                            FactoryPrep feature.
//   --blob-endpoint <url>    azurite's blob endpoint (default http://127.0.0.1:10000/devstoreaccount1).
//   --access-token-seconds   access token lifetime (default 3600); a short one makes the clients refresh.
//   --refresh-token-seconds  refresh token lifetime (default 2592000).
// Outside the Spark API: GET /_reset?code=C&password=P stands in for the e-mailed reset or verification
// link (the code is printed on stdout), and POST /_test/revoke?login=L revokes that account's refresh
// tokens (forced logout). GET /Tools/<file> serves a file of the public releases (the desktop app's tool
// downloads). Billing is not served: every team stays unpaid on the free tier (its checkout and billing
// links lead to /_billing, which only says so) until POST /_test/pay?team=<TeamID>&tier=<TierID> marks it paid.
using System.Globalization;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Sas;
using Microsoft.IdentityModel.Tokens;

var builder = WebApplication.CreateBuilder(args);
var cfg = builder.Configuration;
builder.Logging.AddFilter("Microsoft", LogLevel.Warning);

// Self-signed TLS certificate for localhost, made at every start.
using var rsaKey = RSA.Create(2048);
var certRequest = new CertificateRequest("CN=localhost", rsaKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var san = new SubjectAlternativeNameBuilder();
san.AddDnsName("localhost");
san.AddIpAddress(IPAddress.Loopback);
certRequest.CertificateExtensions.Add(san.Build());
certRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
certRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
certRequest.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
using var madeCert = certRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
var cert = X509CertificateLoader.LoadPkcs12(madeCert.Export(X509ContentType.Pkcs12), null);
// --cert-pfx <file>: servers given the same file share one certificate (the first one writes it).
if (cfg["cert-pfx"] is { Length: > 0 } certPfx)
{
    if (!File.Exists(certPfx))
        File.WriteAllBytes(certPfx, madeCert.Export(X509ContentType.Pkcs12));
    cert = X509CertificateLoader.LoadPkcs12FromFile(certPfx, null);
}
if (cfg["cert-out"] is { Length: > 0 } certOut)
{
    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(certOut))!);
    File.WriteAllText(certOut, cert.ExportCertificatePem() + "\n");
}
builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = cert));
if (string.IsNullOrEmpty(cfg["urls"]))
    builder.WebHost.UseUrls("https://localhost:5443");

var accessLife = TimeSpan.FromSeconds(int.Parse(cfg["access-token-seconds"] ?? "3600"));
var refreshLife = TimeSpan.FromSeconds(int.Parse(cfg["refresh-token-seconds"] ?? "2592000"));

// Blob storage is azurite with its documented development account.
var blobs = new BlobServiceClient(new Uri(cfg["blob-endpoint"] ?? "http://127.0.0.1:10000/devstoreaccount1"),
    new StorageSharedKeyCredential("devstoreaccount1", "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw=="));
var artifactBlobs = blobs.GetBlobContainerClient("artifacts");

var db = new Db();
if (cfg["seed"] is { Length: > 0 } seedFile)
{
    var seed = JsonNode.Parse(File.ReadAllText(seedFile))!;
    foreach (var s in seed["accounts"]?.AsArray() ?? [])
    {
        var a = new Account
        {
            Login = (string)s!["login"]!, Email = (string?)s["email"] ?? (string)s["login"]!, Password = (string?)s["password"], Verified = true,
            FirstName = (string?)s["firstName"] ?? "", LastName = (string?)s["lastName"] ?? "", Company = (string?)s["company"] ?? "",
            Roles = s["roles"]?.AsArray().Select(x => (string)x!).ToArray() ?? [], AuthorizedRole = (int?)s["authorizedRole"] ?? 0,
            Features = s["features"] is JsonArray f ? string.Join(", ", f.Select(x => (string)x!)) : (string?)s["features"] ?? "",
            LicenseExpires = (string?)s["licenseExpires"]
        };
        db.Accounts.Add(a);
        foreach (var teamName in s["teams"]?.AsArray().Select(x => (string)x!) ?? [])
        {
            var team = db.Teams.Values.FirstOrDefault(t => t.Name == teamName);
            if (team == null)
            {
                team = new Team { Name = teamName, Owner = a.Login };
                db.Teams[team.Id] = team;
            }
            team.Members.Add(a.Login);
        }
    }
    db.Tiers = seed["tiers"]?.AsArray() ?? [];
}

var signKey = new SymmetricSecurityKey(RandomNumberGenerator.GetBytes(32));
var jwt = new JwtSecurityTokenHandler { MapInboundClaims = false };
var jsonOut = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

var app = builder.Build();

// Every Spark route but the token service and the anonymous account requests needs a valid access
// token (401 otherwise, which makes the client refresh), and each service takes one kind of caller.
app.Use(async (ctx, next) =>
{
    var seg = ctx.Request.Path.Value!.ToLowerInvariant().Split('/', StringSplitOptions.RemoveEmptyEntries);
    var action = ctx.Request.Query["action"].ToString();
    if (seg.Length < 3 || seg[0] != "v1" || seg[1] == "security"
        || (seg.Length == 4 && seg[3] == "account" && ctx.Request.Method == "POST" && action is "reset" or "requestnew"))
    {
        await next();
        return;
    }
    var auth = ctx.Request.Headers.Authorization.ToString();
    var token = CheckToken(auth.StartsWith("Bearer ") ? auth[7..] : null, "AccessToken");
    Caller? caller = null;
    lock (db)
    {
        if (token != null)
        {
            var id = Guid.Parse(Claim(token, "nameid"));
            var group = Claim(token, "role");
            if (group == "DeviceId")
                caller = db.Devices.TryGetValue(id, out var d) ? new Caller(null, d, group) : null;
            else if (db.Accounts.FirstOrDefault(x => x.Id == id) is { } a)
                caller = new Caller(a, null, group);
        }
    }
    if (caller == null)
    {
        ctx.Response.StatusCode = 401;
        return;
    }
    var allowed = seg[1] switch
    {
        "management" => caller.Group == "Administrator",
        "provisioning" => caller.Group == "Provisioning" && caller.Account!.Features.Contains("FactoryPrep"),
        "sparkdevice" => caller.Device != null,
        _ => caller.Account != null
    };
    if (!allowed)
    {
        ctx.Response.StatusCode = 403;
        return;
    }
    ctx.Items["caller"] = caller;
    await next();
});

// ---- Security: sign-in and refresh ----

app.MapPost("/V1/Security/Service.svc/TokenService", async (HttpContext ctx) =>
{
    var req = await Body(ctx);
    string? group = S(req, "SecurityGroup"), id = S(req, "Identification"), secret = S(req, "Secret"), aud = S(req, "Audience");
    lock (db)
    {
        if (group == "DeviceId")
        {
            // Fingerprint = base64 of the device Guid bytes; secret = RSA/SHA-512 signature of those bytes.
            try
            {
                var bytes = Convert.FromBase64String(id!);
                if (db.Devices.TryGetValue(new Guid(bytes), out var d) && !string.IsNullOrEmpty(d.Key))
                {
                    using var rsa = RSA.Create();
                    rsa.FromXmlString(d.Key);
                    if (rsa.VerifyData(bytes, Convert.FromBase64String(secret!), HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1))
                        return Json(TokenPair(d.Id, d.Id.ToString(), group, "", 0, null, 0, aud));
                }
            }
            catch (Exception)
            {
            }
            return Results.StatusCode(401);
        }
        var a = FindAccount(id);
        if (a == null || !a.Verified || a.Password == null || a.Password != secret)
            return Results.StatusCode(401);
        if (group is not ("None" or "Account") && !a.Roles.Contains(group))
            return Results.StatusCode(403);
        return Json(AccountPair(a, group!, aud));
    }
});

app.MapPost("/V1/Security/Service.svc/RefreshToken", async (HttpContext ctx) =>
{
    var token = CheckToken(S(await Body(ctx), "Refresh"), "RefreshToken");
    lock (db)
    {
        if (token == null)
            return Results.StatusCode(401);
        var id = Guid.Parse(Claim(token, "nameid"));
        var group = Claim(token, "role");
        var aud = token.Audiences.FirstOrDefault();
        if (group == "DeviceId")
            return db.Devices.TryGetValue(id, out var d) ? Json(TokenPair(d.Id, d.Id.ToString(), group, "", 0, null, 0, aud)) : Results.StatusCode(401);
        var a = db.Accounts.FirstOrDefault(x => x.Id == id);
        if (a == null || !a.Verified || Claim(token, "gen") != a.Generation.ToString() || (group is not ("None" or "Account") && !a.Roles.Contains(group)))
            return Results.StatusCode(401);
        return Json(AccountPair(a, group, aud));
    }
});

// ---- Account calls (SparkAccountClient, inherited by SparkTeamClient) ----

foreach (var svc in new[] { "Teams", "SparkAccount" })
{
    var root = $"/V1/{svc}/Service.svc";

    app.MapGet(root + "/Account", (HttpContext ctx) =>
    {
        lock (db)
        {
            var a = Me(ctx).Account!;
            return Json(new JsonObject
            {
                ["ClientID"] = null, ["AccountID"] = a.Id, ["Login"] = a.Login, ["Email"] = a.Email, ["FirstName"] = a.FirstName,
                ["LastName"] = a.LastName, ["LicenseRenewed"] = null, ["LicenseExpires"] = a.LicenseExpires == null ? null : DcjsDate(DateTime.Parse(a.LicenseExpires, CultureInfo.InvariantCulture)),
                ["SalesManagerFirstName"] = null, ["SalesManagerLastName"] = null, ["CompanyName"] = a.Company, ["Distributor"] = null,
                ["UpdatePassword"] = false, ["NewPassword"] = null, ["VerifyAccount"] = a.Verified, ["Notes"] = null,
                ["Subscriptions"] = a.Subscriptions.DeepClone(), ["AccountDevices"] = new JsonArray()
            });
        }
    });

    app.MapPost(root + "/Account", async (HttpContext ctx) =>
    {
        var body = await Body(ctx);
        var action = ctx.Request.Query["action"].ToString();
        lock (db)
        {
            if (action == "reset")
            {
                // Anonymous; the answer does not tell whether the address is known.
                if (FindAccount(ctx.Request.Query["email"]) is { } a)
                    SendResetLink(ctx, a, "password reset");
                return Text("Password reset request sent");
            }
            if (action == "requestnew")
            {
                var login = S(body, "Login") ?? S(body, "Email");
                if (string.IsNullOrEmpty(login))
                    return Results.StatusCode(400);
                if (FindAccount(login) != null || FindAccount(S(body, "Email")) != null)
                    return Text("Account already exists");
                var a = new Account
                {
                    Login = login, Email = S(body, "Email") ?? login, FirstName = S(body, "FirstName") ?? "",
                    LastName = S(body, "LastName") ?? "", Company = S(body, "CompanyName") ?? ""
                };
                db.Accounts.Add(a);
                SendResetLink(ctx, a, "account verification");
                return Text("New account request sent successfully");
            }
            if (action != "" || body == null)
                return Results.StatusCode(400);
            var me = Me(ctx).Account!;
            me.FirstName = S(body, "FirstName") ?? me.FirstName;
            me.LastName = S(body, "LastName") ?? me.LastName;
            me.Email = S(body, "Email") ?? me.Email;
            me.Company = S(body, "CompanyName") ?? me.Company;
            if (body["Subscriptions"] is JsonArray subs)
                me.Subscriptions = subs.DeepClone().AsArray();
            if (body["UpdatePassword"]?.GetValue<bool>() == true && !string.IsNullOrEmpty(S(body, "NewPassword")))
                me.Password = S(body, "NewPassword");
            return Text("Account updated");
        }
    });

    app.MapGet(root + "/AvailableReleases", (HttpContext ctx) =>
    {
        lock (db)
        {
            var list = Releases(Me(ctx)).GroupBy(x => (Channel: S(x.Release, "ChannelName"), Name: S(x.Release, "ReleaseName")))
                .Select(g => new JsonObject
                {
                    ["ChannelID"] = ChannelId(g.Key.Channel), ["ChannelName"] = g.Key.Channel, ["ReleaseName"] = g.Key.Name,
                    ["LatestVersion"] = g.Select(x => S(x.Container.Dto, "ContainerVersion")).OrderBy(v => v, VersionOrder.Instance).Last()
                });
            return Json(new JsonArray(list.ToArray<JsonNode?>()));
        }
    });

    app.MapGet(root + "/Containers", (HttpContext ctx, Guid channelID, string? releaseName) =>
    {
        lock (db)
        {
            var channel = db.Channels.FirstOrDefault(c => c.Value == channelID).Key;
            var list = Releases(Me(ctx)).Where(x => channel != null && S(x.Release, "ChannelName") == channel
                && (string.IsNullOrEmpty(releaseName) || releaseName == "*" || S(x.Release, "ReleaseName") == releaseName));
            return Json(new JsonArray(list.Select(x => SparkContainer(x.Container, x.Release)).ToArray<JsonNode?>()));
        }
    });

    app.MapPost(root + "/Containers", async (HttpContext ctx, int maxResults) =>
    {
        var search = await Body(ctx);
        string? channel = S(search, "ChannelName"), nameFilter = S(search, "ContainerNameFilter"), versionFilter = S(search, "ContainerVersionFilter");
        lock (db)
        {
            var list = Releases(Me(ctx)).Where(x => (string.IsNullOrEmpty(channel) || S(x.Release, "ChannelName") == channel)
                && (string.IsNullOrEmpty(nameFilter) || (S(x.Container.Dto, "ContainerName") ?? "").Contains(nameFilter))
                && (string.IsNullOrEmpty(versionFilter) || (S(x.Container.Dto, "ContainerVersion") ?? "").StartsWith(versionFilter)));
            return Json(new JsonArray(list.Take(maxResults > 0 ? maxResults : int.MaxValue).Select(x => SparkContainer(x.Container, x.Release)).ToArray<JsonNode?>()));
        }
    });

    app.MapGet(root + "/DownloadToken/{releaseID:guid}", (HttpContext ctx, Guid releaseID, string? expires) =>
    {
        if (Expiry(expires) is not { } until)
            return Results.StatusCode(400);
        lock (db)
        {
            var hit = Releases(Me(ctx)).FirstOrDefault(x => G(x.Release, "ReleaseID") == releaseID);
            return hit.Release == null ? Results.StatusCode(404) : Json(WithDownloadTokens(hit.Container, hit.Release, null, until));
        }
    });

    app.MapGet(root + "/SubscribedReleases", (HttpContext ctx) =>
    {
        lock (db)
        {
            var me = Me(ctx);
            var list = new JsonArray();
            foreach (var sub in me.Account!.Subscriptions)
            {
                var channel = db.Channels.FirstOrDefault(c => c.Value == G(sub, "ChannelID")).Key;
                var name = S(sub, "ReleaseName");
                var releases = Releases(me).Where(x => channel != null && S(x.Release, "ChannelName") == channel && (string.IsNullOrEmpty(name) || S(x.Release, "ReleaseName") == name))
                    .Select(x => new JsonObject
                    {
                        ["ReleaseID"] = G(x.Release, "ReleaseID"), ["TrackType"] = x.Container.Dto["TrackType"]?.DeepClone(),
                        ["ContainerVersion"] = S(x.Container.Dto, "ContainerVersion"), ["ReleaseNotes"] = S(x.Release, "ReleaseNotes") ?? S(x.Container.Dto, "ReleaseNotes"),
                        ["CreationDate"] = x.Container.Dto["CreationDate"]?.DeepClone()
                    });
                list.Add(new JsonObject { ["ChannelName"] = channel, ["ReleaseName"] = name, ["Releases"] = new JsonArray(releases.ToArray<JsonNode?>()) });
            }
            return Json(list);
        }
    });
}

foreach (var svc in new[] { "Teams", "SparkAccount", "SparkDevice" })
{
    app.MapPost($"/V1/{svc}/Service.svc/DownloadToken2", async (HttpContext ctx, string? expires) =>
    {
        var wanted = await Body(ctx);
        if (Expiry(expires) is not { } until)
            return Results.StatusCode(400);
        lock (db)
        {
            var hit = Releases(Me(ctx)).FirstOrDefault(x => G(x.Release, "ReleaseID") == G(wanted, "ReleaseID"));
            return hit.Release == null ? Results.StatusCode(404) : Json(WithDownloadTokens(hit.Container, hit.Release, wanted!["Contents"] as JsonArray, until));
        }
    });
}

// ---- Teams (SparkTeamClient) ----

const string T = "/V1/Teams/Service.svc";

app.MapPut(T + "/Teams", async (HttpContext ctx) =>
{
    var name = S(await Body(ctx), "TeamName");
    if (string.IsNullOrWhiteSpace(name))
        return Results.StatusCode(400);
    lock (db)
    {
        var a = Me(ctx).Account!;
        var team = new Team { Name = name, Owner = a.Login };
        team.Members.Add(a.Login);
        db.Teams[team.Id] = team;
        return Json(TeamJson(team, a.Email, true));
    }
});

app.MapGet(T + "/Teams", (HttpContext ctx) =>
{
    lock (db)
    {
        var a = Me(ctx).Account!;
        return Json(new JsonArray(db.Teams.Values.Where(t => IsMember(t, a)).Select(t => TeamJson(t, a.Email, Same(t.Owner, a))).ToArray<JsonNode?>()));
    }
});

app.MapDelete(T + "/Teams/{teamID:guid}", (HttpContext ctx, Guid teamID) =>
{
    lock (db)
    {
        if (MyTeam(ctx, teamID, true) is not { } team)
            return Results.StatusCode(403);
        foreach (var c in db.Containers.Values.Where(c => c.TeamId == team.Id).ToList())
            RemoveContainer(c);
        foreach (var d in db.Devices.Values.Where(d => d.TeamId == team.Id).ToList())
            db.Devices.Remove(d.Id);
        db.Teams.Remove(team.Id);
        return Text("Team deleted");
    }
});

app.MapGet(T + "/Teams/SubscriptionTiers/{active}", (bool active) =>
{
    lock (db)
        return Json(new JsonArray(db.Tiers.Where(t => !active || t?["Active"]?.GetValue<bool>() == true).Select(t => t!.DeepClone()).ToArray()));
});

app.MapPut(T + "/Teams/{teamID:guid}/Members", async (HttpContext ctx, Guid teamID) =>
{
    var email = S(await Body(ctx), "MemberEmailAddress");
    lock (db)
    {
        if (MyTeam(ctx, teamID, true) is not { } team)
            return Results.StatusCode(403);
        if (string.IsNullOrWhiteSpace(email))
            return Results.StatusCode(400);
        if (!team.Members.Contains(email, StringComparer.OrdinalIgnoreCase))
            team.Members.Add(email);
        return Json(TeamJson(team, email, SameText(team.Owner, email)));
    }
});

app.MapGet(T + "/Teams/{teamID:guid}/Members", (HttpContext ctx, Guid teamID) =>
{
    lock (db)
    {
        if (MyTeam(ctx, teamID, false) is not { } team)
            return Results.StatusCode(403);
        return Json(new JsonArray(team.Members.Select(m => TeamJson(team, m, SameText(team.Owner, m))).ToArray<JsonNode?>()));
    }
});

app.MapDelete(T + "/Teams/{teamID:guid}/Members", async (HttpContext ctx, Guid teamID) =>
{
    var email = S(await Body(ctx), "MemberEmailAddress") ?? "";
    lock (db)
    {
        var a = Me(ctx).Account!;
        // The owner removes anyone but himself; a member may leave.
        if (MyTeam(ctx, teamID, false) is not { } team || SameText(team.Owner, email) || !(Same(team.Owner, a) || Same(email, a)))
            return Results.StatusCode(403);
        team.Members.RemoveAll(m => m.Equals(email, StringComparison.OrdinalIgnoreCase));
        return Text("Member removed");
    }
});

app.MapGet(T + "/Teams/{teamID:guid}/Containers", (HttpContext ctx, Guid teamID, string? channelName, int? count) =>
{
    lock (db)
    {
        if (MyTeam(ctx, teamID, false) is not { } team)
            return Results.StatusCode(403);
        var list = db.Containers.Values.Where(c => c.TeamId == team.Id && c.Uploaded
                && (string.IsNullOrEmpty(channelName) || Items(c.Dto).Any(r => S(r, "ChannelName") == channelName)))
            .OrderByDescending(c => c.Created).Take(count > 0 ? count.Value : int.MaxValue).Select(c => c.Dto.DeepClone()).ToArray();
        return Json(new JsonObject { ["Count"] = list.Length, ["Containers"] = new JsonArray(list) });
    }
});

app.MapPut(T + "/Teams/{teamID:guid}/Containers", async (HttpContext ctx, Guid teamID) =>
{
    var dto = await Body(ctx) as JsonObject;
    lock (db)
        return MyTeam(ctx, teamID, false) is { } team ? AddContainer(dto, team.Id) : Results.StatusCode(403);
});

app.MapPost(T + "/Teams/{teamID:guid}/Containers/{containerID:guid}", async (HttpContext ctx, Guid teamID, Guid containerID) =>
{
    var dto = await Body(ctx);
    lock (db)
        return MyTeam(ctx, teamID, false) is { } team ? UpdateContainer(containerID, team.Id, dto) : Results.StatusCode(403);
});

app.MapDelete(T + "/Teams/{teamID:guid}/Containers/{containerID:guid}", (HttpContext ctx, Guid teamID, Guid containerID) =>
{
    lock (db)
        return MyTeam(ctx, teamID, false) is { } team ? DeleteContainer(containerID, team.Id) : Results.StatusCode(403);
});

app.MapPut(T + "/Devices", async (HttpContext ctx) =>
{
    var dto = await Body(ctx);
    lock (db)
    {
        var group = G(dto, "GroopID");
        var team = db.Teams.Values.FirstOrDefault(t => t.Dev == group || t.Beta == group || t.Rel == group);
        if (team == null || !IsMember(team, Me(ctx).Account!) || G(dto, "DeviceID") == Guid.Empty)
            return Results.StatusCode(403);
        var id = G(dto, "DeviceID");
        if (!db.Devices.TryGetValue(id, out var d))
            db.Devices[id] = d = new Device { Id = id };
        d.TeamId = team.Id;
        d.Group = group;
        d.Description = S(dto, "Description");
        d.PartNumber = S(dto, "PartNumber");
        d.SerialNumber = S(dto, "SerialNumber");
        if (dto!["UpdateKey"]?.GetValue<bool>() == true || d.Key == null)
            d.Key = S(dto, "Key");
        return Json(DeviceJson(d));
    }
});

app.MapGet(T + "/Teams/{teamID:guid}/Devices", (HttpContext ctx, Guid teamID) =>
{
    lock (db)
    {
        if (MyTeam(ctx, teamID, false) is not { } team)
            return Results.StatusCode(403);
        var list = db.Devices.Values.Where(d => d.TeamId == team.Id).Select(DeviceJson).ToArray<JsonNode?>();
        return Json(new JsonObject { ["Count"] = list.Length, ["Devices"] = new JsonArray(list) });
    }
});

app.MapPost(T + "/Teams/{teamID:guid}/Devices/{deviceID:guid}", async (HttpContext ctx, Guid teamID, Guid deviceID) =>
{
    var dto = await Body(ctx);
    lock (db)
    {
        if (MyTeam(ctx, teamID, false) is not { } team)
            return Results.StatusCode(403);
        if (!db.Devices.TryGetValue(deviceID, out var d) || d.TeamId != team.Id)
            return Results.StatusCode(404);
        var group = G(dto, "GroopID");
        if (group != Guid.Empty && group != team.Dev && group != team.Beta && group != team.Rel)
            return Results.StatusCode(400);
        if (group != Guid.Empty)
            d.Group = group;
        d.Description = S(dto, "Description") ?? d.Description;
        return Text("Device updated");
    }
});

app.MapDelete(T + "/Teams/{teamID:guid}/Devices/{deviceID:guid}", (HttpContext ctx, Guid teamID, Guid deviceID) =>
{
    lock (db)
    {
        if (MyTeam(ctx, teamID, false) is not { } team)
            return Results.StatusCode(403);
        if (!db.Devices.TryGetValue(deviceID, out var d) || d.TeamId != team.Id)
            return Results.StatusCode(404);
        db.Devices.Remove(deviceID);
        return Text("Device removed");
    }
});

app.MapGet(T + "/Devices/FactoryInfo/{platformFamily}/{hardwareID}", (string platformFamily, string hardwareID) =>
{
    lock (db)
    {
        // An unknown unit answers as unprovisioned (DeviceID = Guid.Empty), which the client checks for.
        return Json(db.FactoryInfo.TryGetValue($"{platformFamily}/{hardwareID}", out var info) ? info.DeepClone()
            : new JsonObject { ["DeviceHardwareID"] = hardwareID, ["PlatformFamily"] = platformFamily, ["DeviceID"] = Guid.Empty });
    }
});

app.MapGet(T + "/Teams/{teamID:guid}/Artifacts/{group}", (HttpContext ctx, Guid teamID, string group, string? name) =>
{
    lock (db)
        if (MyTeam(ctx, teamID, false) == null)
            return Results.StatusCode(403);
    return Json(new JsonArray(Artifacts(teamID, group, name).Select(b => ArtifactJson(b, null)).ToArray<JsonNode?>()));
});

app.MapPost(T + "/Teams/{teamID:guid}/Artifacts", async (HttpContext ctx, Guid teamID, string type) =>
{
    var list = await Body(ctx) as JsonArray;
    lock (db)
        if (MyTeam(ctx, teamID, false) == null)
            return Results.StatusCode(403);
    if (list == null || type is not ("upload" or "download"))
        return Results.StatusCode(400);
    artifactBlobs.CreateIfNotExists();
    var answer = new JsonArray();
    foreach (var item in list)
    {
        var blob = artifactBlobs.GetBlobClient($"{teamID}/{S(item, "ArtifactGroup")}/{S(item, "ArtifactName")}");
        if (type == "download" && !blob.Exists().Value)
            continue;
        var copy = item!.DeepClone();
        copy["TeamID"] = teamID;
        copy["ArtifactToken"] = blob.GenerateSasUri(type == "upload" ? BlobSasPermissions.Create | BlobSasPermissions.Write : BlobSasPermissions.Read, DateTimeOffset.UtcNow.AddHours(1)).ToString();
        answer.Add(copy);
    }
    return Json(answer);
});

app.MapDelete(T + "/Teams/{teamID:guid}/Artifacts/{group}", (HttpContext ctx, Guid teamID, string group, string? name) =>
{
    lock (db)
        if (MyTeam(ctx, teamID, false) == null)
            return Results.StatusCode(403);
    var found = Artifacts(teamID, group, name).ToList();
    foreach (var b in found)
        artifactBlobs.DeleteBlobIfExists(b.Name);
    return found.Count == 0 ? Results.StatusCode(404) : Text("Artifact deleted");
});

// ---- Team subscriptions: billing is not served, so a team answers unpaid on the free tier unless
// POST /_test/pay?team=<id>&tier=<TierID> made it an active subscription of that tier ----

var paid = new Dictionary<Guid, string>();
JsonObject Unpaid(Guid teamID)
{
    lock (db)
    {
        var tier = paid.TryGetValue(teamID, out var id) ? db.Tiers.FirstOrDefault(t => S(t, "TierID") == id) : db.Tiers.FirstOrDefault(t => t?["FreeTier"]?.GetValue<bool>() == true);
        return new JsonObject
        {
            ["SubscriptionID"] = "sub-" + teamID, ["TeamID"] = teamID, ["Status"] = tier != null && paid.ContainsKey(teamID) ? 0 : 5, ["AutoRenew"] = false, ["ExpirationDate"] = DcjsDate(DateTime.UtcNow.AddMonths(1)),
            ["SubscriptionTier"] = tier?.DeepClone() ?? new JsonObject { ["TierName"] = "Free", ["FreeTier"] = true, ["Active"] = true }
        };
    }
}
app.MapPost("/_test/pay", (Guid team, string tier) =>
{
    lock (db)
        paid[team] = tier;
    return Text("Team paid");
});
app.MapGet(T + "/Teams/{teamID:guid}/Subscriptions/{active}", (Guid teamID) => Json(new JsonArray(Unpaid(teamID))));
app.MapGet(T + "/Teams/{teamID:guid}/ChangeSubscription/{priceID}", (Guid teamID) => Json(Unpaid(teamID)));
app.MapGet(T + "/Teams/{teamID:guid}/CheckoutPortal/{priceID}", (HttpContext ctx, Guid teamID, string priceID) => Text($"https://{ctx.Request.Host}/_billing?team={teamID}&price={priceID}"));
app.MapGet(T + "/Teams/{teamID:guid}/BillingPortal", (HttpContext ctx, Guid teamID) => Text($"https://{ctx.Request.Host}/_billing?team={teamID}"));
app.MapGet(T + "/Teams/{teamID:guid}/CancelCheckout", () => Text("Checkout cancelled"));
app.MapGet("/_billing", () => Text("Billing is not served by this stand-in: the team stays unpaid."));

// ---- Management (SparkManagementClient; Administrator): public containers ----

app.MapPut("/V1/Management/Service.svc/Containers", async (HttpContext ctx) =>
{
    var dto = await Body(ctx) as JsonObject;
    lock (db)
        return AddContainer(dto, null);
});

app.MapPost("/V1/Management/Service.svc/Containers/{containerID:guid}", async (Guid containerID, HttpContext ctx) =>
{
    var dto = await Body(ctx);
    lock (db)
        return UpdateContainer(containerID, null, dto);
});

app.MapDelete("/V1/Management/Service.svc/Containers/{containerID:guid}", (Guid containerID) =>
{
    lock (db)
        return DeleteContainer(containerID, null);
});

// ---- Provisioning (SparkProvisioningClient; Provisioning) ----

app.MapPut("/V1/Provisioning/Service.svc/Devices/FactoryInfo", async (HttpContext ctx) =>
{
    var dto = await Body(ctx) as JsonObject;
    if (string.IsNullOrEmpty(S(dto, "PlatformFamily")) || string.IsNullOrEmpty(S(dto, "DeviceHardwareID")))
        return Results.StatusCode(400);
    lock (db)
    {
        db.FactoryInfo[$"{S(dto, "PlatformFamily")}/{S(dto, "DeviceHardwareID")}"] = dto!;
        return Json(dto!.DeepClone());
    }
});

// ---- SparkDevice (SparkDisplayClient; DeviceId) ----

app.MapGet("/V1/SparkDevice/Service.svc/Releases", (HttpContext ctx) =>
{
    lock (db)
    {
        var list = Releases(Me(ctx)).Select(x => new JsonObject
        {
            ["ReleaseID"] = G(x.Release, "ReleaseID"), ["TrackType"] = x.Container.Dto["TrackType"]?.DeepClone(), ["ChannelName"] = S(x.Release, "ChannelName"),
            ["ReleaseName"] = S(x.Release, "ReleaseName"), ["ContainerName"] = S(x.Container.Dto, "ContainerName"),
            ["AvailableToVersion"] = S(x.Release, "AvailableToVersion"), ["ContainerVersion"] = S(x.Container.Dto, "ContainerVersion")
        });
        return Json(new JsonArray(list.ToArray<JsonNode?>()));
    }
});

app.MapGet("/V1/SparkDevice/Service.svc/Releases/{releaseID:guid}", (HttpContext ctx, Guid releaseID) =>
{
    lock (db)
    {
        var hit = Releases(Me(ctx)).FirstOrDefault(x => G(x.Release, "ReleaseID") == releaseID);
        return hit.Release == null ? Results.StatusCode(404) : Json(hit.Release.DeepClone());
    }
});

// ---- Outside the Spark API ----

// Stands in for the e-mailed link of a password reset or a new-account verification.
app.MapGet("/_reset", (string code, string password) =>
{
    lock (db)
    {
        var a = db.Accounts.FirstOrDefault(x => x.ResetCode != null && x.ResetCode == code);
        if (a == null || string.IsNullOrEmpty(password))
            return Results.StatusCode(404);
        a.Password = password;
        a.Verified = true;
        a.ResetCode = null;
        return Text("Password set");
    }
});

// Test hook: revokes every refresh token issued so far to the account (the client's forced logout path).
app.MapPost("/_test/revoke", (string login) =>
{
    lock (db)
    {
        if (FindAccount(login) is not { } a)
            return Results.StatusCode(404);
        a.Generation++;
        return Text("Refresh tokens revoked");
    }
});

// Stands in for the download host of the desktop app's own tools, which its Plugins list names by URL
// https://<host>/Tools/<file>: the file of that name in an uploaded public release.
app.MapGet("/Tools/{file}", (string file) =>
{
    lock (db)
    {
        var hit = db.Containers.Values.FirstOrDefault(c => c.Uploaded && c.TeamId == null
            && Items(c.Dto).Any(r => (r["Contents"] as JsonArray ?? []).Any(f => S(f, "Path") == file)));
        return hit == null ? Results.StatusCode(404)
            : Results.Bytes(blobs.GetBlobContainerClient(hit.Id.ToString()).GetBlobClient(file).DownloadContent().Value.Content.ToArray());
    }
});

Console.WriteLine($"SparkServer stand-in: blob endpoint {blobs.Uri}, {db.Accounts.Count} seeded account(s), access tokens live {accessLife.TotalSeconds}s");
app.Run();

// ---- helpers ----

IResult Json(JsonNode node) => Results.Text(node.ToJsonString(jsonOut), "application/json; charset=utf-8");

IResult Text(string text) => Results.Text(text, "text/plain; charset=utf-8");

static async Task<JsonNode?> Body(HttpContext ctx)
{
    try
    {
        return await JsonNode.ParseAsync(ctx.Request.Body);
    }
    catch (JsonException)
    {
        return null;
    }
}

static string? S(JsonNode? node, string key) => node?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

static Guid G(JsonNode? node, string key) => node?[key] is JsonValue v && (v.TryGetValue<Guid>(out var g) || Guid.TryParse(S(node, key), out g)) ? g : Guid.Empty;

// DataContractJsonSerializer's date form; the JSON text "/Date(ms)/" reads the same as "\/Date(ms)\/".
static string DcjsDate(DateTime time) => $"/Date({new DateTimeOffset(time.ToUniversalTime()).ToUnixTimeMilliseconds()})/";

static string Claim(JwtSecurityToken token, string type) => token.Claims.First(c => c.Type == type).Value;

static bool Same(string who, Account a) => SameText(who, a.Login) || SameText(who, a.Email);

static bool SameText(string? x, string? y) => string.Equals(x, y, StringComparison.OrdinalIgnoreCase);

static bool IsMember(Team team, Account a) => team.Members.Any(m => Same(m, a));

static IEnumerable<JsonObject> Items(JsonObject dto) => (dto["ReleaseItems"] as JsonArray ?? []).OfType<JsonObject>();

// The client sends the expiry as culture text of a UTC time (ToLongDateString + ToLongTimeString).
static DateTimeOffset? Expiry(string? text)
{
    foreach (var culture in new[] { CultureInfo.InvariantCulture, CultureInfo.GetCultureInfo("en-US"), CultureInfo.CurrentCulture })
        if (DateTime.TryParse(text, culture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var time))
            return new DateTimeOffset(time, TimeSpan.Zero);
    return null;
}

JwtSecurityToken? CheckToken(string? token, string kind)
{
    try
    {
        jwt.ValidateToken(token, new TokenValidationParameters
        {
            IssuerSigningKey = signKey, ValidateIssuer = false, ValidateAudience = false, ClockSkew = TimeSpan.Zero
        }, out var valid);
        var t = (JwtSecurityToken)valid;
        return Claim(t, "actort") == kind ? t : null;
    }
    catch (Exception)
    {
        return null;
    }
}

// The client reads the refresh token's claims without checking them: nameid, role (SecurityGroopType
// name), actort (TokenType name), unique_name, features (CSV), authorizedrole (bit mask), licenseexpires.
JsonObject TokenPair(Guid id, string name, string group, string features, int role, string? licenseExpires, int generation, string? audience)
{
    string Make(string kind, TimeSpan life)
    {
        var claims = new List<Claim>
        {
            new("nameid", id.ToString()), new("unique_name", name), new("role", group), new("actort", kind),
            new("authorizedrole", role.ToString()), new("gen", generation.ToString()), new("jti", Guid.NewGuid().ToString())
        };
        if (features != "")
            claims.Add(new("features", features));
        if (licenseExpires != null)
            claims.Add(new("licenseexpires", licenseExpires));
        var now = DateTime.UtcNow;
        return jwt.WriteToken(new JwtSecurityToken("SparkServer", string.IsNullOrEmpty(audience) ? null : audience, claims, now, now + life,
            new SigningCredentials(signKey, SecurityAlgorithms.HmacSha256)));
    }
    return new JsonObject { ["Token"] = Make("AccessToken", accessLife), ["Refresh"] = Make("RefreshToken", refreshLife), ["AuthorizedRole"] = role };
}

JsonObject AccountPair(Account a, string group, string? audience) =>
    TokenPair(a.Id, a.Login, group, a.Features, a.AuthorizedRole, a.LicenseExpires, a.Generation, audience);

Caller Me(HttpContext ctx) => (Caller)ctx.Items["caller"]!;

Account? FindAccount(string? login) => string.IsNullOrEmpty(login) ? null : db.Accounts.FirstOrDefault(a => Same(login, a));

Team? MyTeam(HttpContext ctx, Guid teamID, bool ownerOnly)
{
    var a = Me(ctx).Account!;
    return db.Teams.TryGetValue(teamID, out var t) && IsMember(t, a) && (!ownerOnly || Same(t.Owner, a)) ? t : null;
}

void SendResetLink(HttpContext ctx, Account a, string why)
{
    a.ResetCode = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    Console.WriteLine($"[mail to {a.Email}] {why}: https://{ctx.Request.Host}/_reset?code={a.ResetCode}&password=<new password>");
}

Guid ChannelId(string? channel)
{
    channel ??= "";
    if (!db.Channels.TryGetValue(channel, out var id))
        db.Channels[channel] = id = Guid.NewGuid();
    return id;
}

// Uploaded containers a caller may see, one entry per release: public (Management) ones and those of
// the caller's teams; a device sees its team's containers on the tracks its group takes.
IEnumerable<(Container Container, JsonObject Release)> Releases(Caller caller) =>
    db.Containers.Values.Where(c => c.Uploaded && (caller.Device is { } d
            ? c.TeamId == d.TeamId && DeviceSees(d, (int?)c.Dto["TrackType"] ?? 0)
            : c.TeamId == null || (db.Teams.TryGetValue(c.TeamId.Value, out var t) && IsMember(t, caller.Account!))))
        .OrderBy(c => c.Created).SelectMany(c => Items(c.Dto).Select(r => (c, r)));

bool DeviceSees(Device d, int track)
{
    var team = db.Teams[d.TeamId];
    return d.Group == team.Dev || (d.Group == team.Beta && track is 2 or 3) || (d.Group == team.Rel && track == 3);
}

JsonObject SparkContainer(Container c, JsonObject release) => new()
{
    ["ReleaseID"] = G(release, "ReleaseID"), ["ContainerID"] = c.Id, ["TrackType"] = c.Dto["TrackType"]?.DeepClone(),
    ["Name"] = S(c.Dto, "ContainerName"), ["Version"] = S(c.Dto, "ContainerVersion"),
    ["ExpirationDate"] = c.Dto["ExpirationDate"]?.DeepClone(), ["Protected"] = c.Dto["Protected"]?.DeepClone()
};

JsonObject WithDownloadTokens(Container c, JsonObject release, JsonArray? wanted, DateTimeOffset until)
{
    var copy = release.DeepClone().AsObject();
    var container = blobs.GetBlobContainerClient(c.Id.ToString());
    var files = (copy["Contents"] as JsonArray ?? []).OfType<JsonObject>()
        .Where(f => wanted == null || wanted.Any(w => S(w, "Path") == S(f, "Path"))).ToArray();
    foreach (var f in files)
        f["DownloadToken"] = container.GetBlobClient(S(f, "Path")).GenerateSasUri(BlobSasPermissions.Read, until).ToString();
    if (wanted != null)
        copy["Contents"] = new JsonArray(files.Select(f => f.DeepClone()).ToArray());
    return copy;
}

IResult AddContainer(JsonObject? dto, Guid? teamId)
{
    if (dto == null)
        return Results.StatusCode(400);
    var id = G(dto, "ContainerID");
    if (id == Guid.Empty)
        dto["ContainerID"] = id = Guid.NewGuid();
    if (db.Containers.ContainsKey(id))
        return Results.StatusCode(409);
    foreach (var r in Items(dto))
    {
        if (G(r, "ReleaseID") == Guid.Empty)
            r["ReleaseID"] = Guid.NewGuid();
        ChannelId(S(r, "ChannelName"));
    }
    dto["CreationDate"] ??= DcjsDate(DateTime.UtcNow);
    dto["ContainerUploaded"] = false;
    dto["ContainerUploadToken"] = null;
    var blobContainer = blobs.GetBlobContainerClient(id.ToString());
    blobContainer.CreateIfNotExists();
    db.Containers[id] = new Container { Id = id, Dto = dto, TeamId = teamId };
    var answer = dto.DeepClone();
    answer["ContainerUploadToken"] = blobContainer.GenerateSasUri(
        BlobContainerSasPermissions.Create | BlobContainerSasPermissions.Write | BlobContainerSasPermissions.Add | BlobContainerSasPermissions.Read | BlobContainerSasPermissions.List,
        DateTimeOffset.UtcNow.AddDays(1)).ToString();
    return Json(answer);
}

// Carries the upload-complete flag and promote/demote (track); the release items keep the ids given at PUT.
IResult UpdateContainer(Guid id, Guid? teamId, JsonNode? dto)
{
    if (dto == null)
        return Results.StatusCode(400);
    if (!db.Containers.TryGetValue(id, out var c) || c.TeamId != teamId)
        return Results.StatusCode(404);
    foreach (var key in new[] { "TrackType", "ReleaseNotes", "ExpirationDate", "Protected", "ConfigurationBytes" })
        if (dto[key] != null)
            c.Dto[key] = dto[key]!.DeepClone();
    if (dto["ContainerUploaded"]?.GetValue<bool>() == true)
        c.Uploaded = true;
    c.Dto["ContainerUploaded"] = c.Uploaded;
    return Text("Container updated");
}

IResult DeleteContainer(Guid id, Guid? teamId)
{
    if (!db.Containers.TryGetValue(id, out var c) || c.TeamId != teamId)
        return Results.StatusCode(404);
    RemoveContainer(c);
    return Text("Container deleted");
}

void RemoveContainer(Container c)
{
    db.Containers.Remove(c.Id);
    blobs.GetBlobContainerClient(c.Id.ToString()).DeleteIfExists();
}

JsonObject TeamJson(Team t, string email, bool owner) => new()
{
    ["TeamID"] = t.Id, ["TeamName"] = t.Name, ["IsOwner"] = owner, ["StripeCustomerID"] = null, ["MemberEmailAddress"] = email,
    ["DevelopmentDeviceGroup"] = t.Dev, ["BetaDeviceGroup"] = t.Beta, ["ReleaseDeviceGroup"] = t.Rel
};

JsonObject DeviceJson(Device d)
{
    var team = db.Teams[d.TeamId];
    return new JsonObject
    {
        ["GroopName"] = d.Group == team.Dev ? "Development" : d.Group == team.Beta ? "Beta" : "Release", ["GroopID"] = d.Group,
        ["DeviceID"] = d.Id, ["SerialNumber"] = d.SerialNumber, ["ReplacedDeviceID"] = null, ["Description"] = d.Description,
        ["PartNumber"] = d.PartNumber, ["Key"] = d.Key, ["UpdateKey"] = false, ["UseDeviceIDForLookup"] = true, ["AccountDevices"] = new JsonArray()
    };
}

// Artifacts live in the "artifacts" blob container as {team}/{group}/{name}; the list is read from there.
IEnumerable<BlobItem> Artifacts(Guid teamID, string group, string? name)
{
    artifactBlobs.CreateIfNotExists();
    return artifactBlobs.GetBlobs(BlobTraits.Metadata, BlobStates.None, $"{teamID}/{group}/", default)
        .Where(b => string.IsNullOrEmpty(name) || b.Name == $"{teamID}/{group}/{name}");
}

JsonObject ArtifactJson(BlobItem b, string? token)
{
    var parts = b.Name.Split('/', 3);
    return new JsonObject
    {
        ["TeamID"] = Guid.Parse(parts[0]), ["ArtifactName"] = parts[2], ["ArtifactGroup"] = parts[1],
        ["ArtifactCreator"] = b.Metadata.FirstOrDefault(m => m.Key.Equals("ArtifactCreator", StringComparison.OrdinalIgnoreCase)).Value,
        ["ArtifactToken"] = token
    };
}

sealed class Db
{
    public List<Account> Accounts { get; } = new();
    public Dictionary<Guid, Team> Teams { get; } = new();
    public Dictionary<Guid, Container> Containers { get; } = new();
    public Dictionary<string, Guid> Channels { get; } = new();
    public Dictionary<Guid, Device> Devices { get; } = new();
    public Dictionary<string, JsonObject> FactoryInfo { get; } = new();
    public JsonArray Tiers { get; set; } = new();
}

sealed class Account
{
    public Guid Id { get; } = Guid.NewGuid();
    public string Login { get; set; } = "";
    public string Email { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string Company { get; set; } = "";
    public string? Password { get; set; }
    public bool Verified { get; set; }
    public string[] Roles { get; set; } = [];
    public int AuthorizedRole { get; set; }
    public string Features { get; set; } = "";
    public string? LicenseExpires { get; set; }
    public int Generation { get; set; }
    public string? ResetCode { get; set; }
    public JsonArray Subscriptions { get; set; } = new();
}

sealed class Team
{
    public Guid Id { get; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Owner { get; set; } = "";
    public List<string> Members { get; } = new();
    public Guid Dev { get; } = Guid.NewGuid();
    public Guid Beta { get; } = Guid.NewGuid();
    public Guid Rel { get; } = Guid.NewGuid();
}

sealed class Container
{
    public Guid Id { get; set; }
    public Guid? TeamId { get; set; }
    public JsonObject Dto { get; set; } = new();
    public bool Uploaded { get; set; }
    public DateTime Created { get; } = DateTime.UtcNow;
}

sealed class Device
{
    public Guid Id { get; set; }
    public Guid TeamId { get; set; }
    public Guid Group { get; set; }
    public string? Description { get; set; }
    public string? PartNumber { get; set; }
    public string? SerialNumber { get; set; }
    public string? Key { get; set; }
}

sealed record Caller(Account? Account, Device? Device, string Group);

sealed class VersionOrder : IComparer<string?>
{
    public static readonly VersionOrder Instance = new();

    public int Compare(string? x, string? y) =>
        Version.TryParse(x, out var a) && Version.TryParse(y, out var b) ? a.CompareTo(b) : string.CompareOrdinal(x, y);
}
