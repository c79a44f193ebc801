/*
 * Runs the coordinator's connect and disconnect flow against a small in-process HTTP portal whose
 * replies each test scripts. The Portal class hands each POST path and JSON body to an answer
 * function and sends back the status and object it returns. Coordinator pairs a fresh API client
 * for that portal with the shared signer and a delay that returns at once, so polling never waits.
 * The first test follows a grant from creation, through status polling and signature checks, to a
 * revoke that must be retried. The second test shows a refused grant surfacing as a connection
 * error.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Lanlato.Access.Core;

namespace Lanlato.Tests.Access;

public sealed class AccessConnectFlowTests
{
    private const string Sid = "S-1-5-21-1-2-3-1001";
    /// <summary>
    /// One signer serves both tests; the portal checks every grant-state proof against this
    /// signer's exported public key.
    /// </summary>
    private readonly AccessTestSigner signer = new(Guid.NewGuid(), Guid.NewGuid());
    /// <summary>
    /// Its ResourceId is the key that ConnectAsync and DisconnectAsync use to find the session.
    /// </summary>
    private readonly AccessCatalogueResourceResponse resource = new(Guid.NewGuid(), "Desk", "rdp", 3389, false, 1, "available");
    /// <summary>
    /// The grant and lease IDs are fixed for each test, so the expected paths can name the grant
    /// ID.
    /// </summary>
    private readonly Guid grantId = Guid.NewGuid(), leaseId = Guid.NewGuid();

    /// <summary>
    /// A plain-HTTP portal on 127.0.0.1 (HttpListener). Each POST body is handed to the answer
    /// function with its path; the answer's status and JSON go back.
    /// </summary>
    private sealed class Portal : IDisposable
    {
        private readonly HttpListener listener = new();
        public Portal(Func<string, JsonElement, (HttpStatusCode, object)> answer)
        {
            // Binding a TcpListener to port 0 gets a free port from the system; the probe is
            // released before HttpListener registers a prefix on the same port.
            using (var probe = new TcpListener(IPAddress.Loopback, 0)) { probe.Start(); Origin = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/"); }
            listener.Prefixes.Add(Origin.AbsoluteUri);
            listener.Start();
            // Requests are served one at a time in a background loop. Closing the listener in
            // Dispose ends IsListening and so ends the loop.
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    // Every request must carry a JSON body, because it is parsed before the answer
                    // function runs.
                    using var body = await JsonDocument.ParseAsync(context.Request.InputStream);
                    var (status, reply) = answer(context.Request.Url!.AbsolutePath, body.RootElement);
                    context.Response.StatusCode = (int)status;
                    await context.Response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(reply));
                    context.Response.Close();
                }
            });
        }
        public Uri Origin { get; }
        /// <summary>
        /// Only the answer function adds to this list; the portal never records a path by itself.
        /// </summary>
        public List<string> Paths { get; } = [];
        public void Dispose() => listener.Close();
    }

    private AccessGrantResponse Grant(string status, bool ready) => new(grantId, leaseId, resource.ResourceId, status,
        DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddMinutes(30), DateTimeOffset.UtcNow.AddMinutes(5), ready, "10.20.0.5", 3389);

    private AccessConnectionCoordinator Coordinator(Portal portal, out AccessApiClient api)
    {
        api = new AccessApiClient(portal.Origin, new SocketsHttpHandler());
        return new AccessConnectionCoordinator(api, signer, 1, Sid, delay: (_, _) => Task.CompletedTask);
    }

    [Fact]
    public async Task GrantIsPolledUntilEnforcedAndDisconnectRevokesIt()
    {
        // The first revoke gets 503 and the second gets 200, which produces one failed disconnect
        // and then one confirmed disconnect.
        var revokeAnswers = new Queue<HttpStatusCode>([HttpStatusCode.ServiceUnavailable, HttpStatusCode.OK]);
        var spki = signer.ExportPublicKeySpki();
        Portal? portal = null;
        portal = new Portal((path, body) =>
        {
            // Keeps the path from "grants" onward. For example, "/x/grants/{id}/status" is
            // recorded as "grants/{id}/status".
            portal!.Paths.Add(path[(path.IndexOf("/grants") + 1)..]);
            // Creation always answers pending_enforcement with ready false, so ConnectAsync must
            // poll at least once before it can finish.
            if (path.EndsWith("/grants")) return (HttpStatusCode.OK, Grant("pending_enforcement", false));
            // Every state call carries a proof the portal can check with the registered key.
            var operation = path[(path.LastIndexOf('/') + 1)..];
            // The proof text is rebuilt from the fields the request sent, plus the grant ID taken
            // from the path.
            var request = body.Deserialize<AccessGrantStateRequest>()!;
            Assert.True(AccessTestSigner.Verifies(spki, AccessOperationProof.BuildGrantState(operation, request.DeviceId, request.InstallationId,
                grantId, request.LeaseId, request.RequestedAt, request.ProofNonce), request.ProofSignature));
            // The first status call answers active and ready, so exactly one poll happens.
            if (operation == "status") return (HttpStatusCode.OK, Grant("active", true));
            var revoke = revokeAnswers.Dequeue();
            return (revoke, revoke == HttpStatusCode.OK ? Grant("revoked", false) : new { error = "busy" });
        });
        using var _ = portal;
        var coordinator = Coordinator(portal, out var api);
        using var __ = api;

        // pollInterval is passed, but the delay given to Coordinator returns at once, so polling
        // adds no wait time.
        var session = await coordinator.ConnectAsync(resource, pollInterval: TimeSpan.FromMilliseconds(100));
        Assert.True(session.CanLaunchRdp);
        Assert.Equal(AccessRdpEndpoint.Parse("10.20.0.5", 3389), session.RdpEndpoint);

        // An unconfirmed revoke keeps the session; the second attempt confirms and removes it.
        var unconfirmed = await Assert.ThrowsAsync<AccessConnectionException>(() => coordinator.DisconnectAsync(resource.ResourceId));
        Assert.False(unconfirmed.CleanupConfirmed);
        await coordinator.DisconnectAsync(resource.ResourceId);
        // After a confirmed revoke there is no session for the resource, so a third disconnect is
        // refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.DisconnectAsync(resource.ResourceId));
        // The list shows one create, one status poll and two revokes. A failed revoke is retried,
        // never skipped.
        Assert.Equal(["grants", $"grants/{grantId:D}/status", $"grants/{grantId:D}/revoke", $"grants/{grantId:D}/revoke"], portal.Paths);
    }

    [Fact]
    public async Task RefusedGrantSurfacesThePortalErrorWithoutConfirmedCleanup()
    {
        // Every call is answered 403 with an error code, so the grant request itself fails.
        using var portal = new Portal((_, _) => (HttpStatusCode.Forbidden, new { error = "resource_denied" }));
        var coordinator = Coordinator(portal, out var api);
        using var _ = api;

        var error = await Assert.ThrowsAsync<AccessConnectionException>(() => coordinator.ConnectAsync(resource));
        // The portal's status and error code are carried by the inner exception, not by the
        // connection exception.
        var refusal = Assert.IsType<AccessApiException>(error.InnerException);
        Assert.Equal((HttpStatusCode.Forbidden, "resource_denied"), (refusal.StatusCode, refusal.ErrorCode));
        // Nothing was granted, so nothing could be revoked.
        Assert.False(error.CleanupConfirmed);
    }
}
