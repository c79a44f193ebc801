/*
 * Asks a local access broker, over a named pipe, to apply, renew or remove the platform effects of
 * an access policy, and returns whether the broker reports them verified. The three public methods
 * differ only in the effect string, the flag to keep the WireGuard peer and whether a previous
 * policy is sent. Each call opens its own pipe and runs one exchange: hello and ack handshake, one
 * request, one reply bound to that request. Nothing is shared between calls.
 */
using Lanlato.Agent.Core;
using System.IO.Pipes;
using System.Text.Json;
using System.Runtime.Versioning;

namespace Lanlato.Agent.Windows;

[SupportedOSPlatform("windows")]
public sealed class AccessBrokerPlatformEffectPipeClient(Guid installationId, ExpectedPipePeer expectedBroker) : IAccessPlatformEffectAdapter
{
    /// <summary>
    /// When removing, this sends "renew_cleanup" instead of "renew", and the previous policy goes
    /// along with the proposed one; retainWireGuardPeer is always false here.
    /// </summary>
    public Task<bool> RenewAndVerifyAsync(AgentV3AccessPolicy previous, AgentV3AccessPolicy proposed, bool removing, CancellationToken cancellation) => ExchangeAsync(proposed, removing ? "renew_cleanup" : "renew", false, cancellation, previous);

    public Task<bool> ApplyAndVerifyAsync(AgentV3AccessPolicy policy, CancellationToken cancellation) => ExchangeAsync(policy, "apply", false, cancellation);

    public Task<bool> RemoveAndVerifyAsync(AgentV3AccessPolicy policy, bool retainWireGuardPeer, CancellationToken cancellation) => ExchangeAsync(policy, "remove", retainWireGuardPeer, cancellation);

    private async Task<bool> ExchangeAsync(AgentV3AccessPolicy policy, string effect, bool retainWireGuardPeer, CancellationToken cancellation, AgentV3AccessPolicy? previous = null)
    {
        // A fresh id for every exchange; the reply must echo it, so a reply meant for another
        // request is rejected.
        var correlationId = Guid.NewGuid();
        var request = new AccessBrokerPlatformEffectRequest(1, correlationId, effect, retainWireGuardPeer, policy, previous);
        // Serializing before connecting means a policy that cannot be serialized fails before any
        // pipe is opened.
        var payload = JsonSerializer.SerializeToElement(request, IpcSession.JsonOptions);
        using var pipe = await LocalPipeClient.ConnectAsync(installationId,"access-broker-control",expectedBroker,cancellation).ConfigureAwait(false);
        var hello=IpcSession.Hello("core");
        await WriteAsync(pipe, hello, cancellation).ConfigureAwait(false);
        // The acknowledgement read is bounded to 2 seconds and 8192 bytes.
        using var ackFrame=await IpcFrame.ReadAsync(pipe,TimeSpan.FromSeconds(2),8192,cancellation).ConfigureAwait(false);
        var ack=JsonSerializer.Deserialize<IpcHelloAck>(ackFrame,IpcSession.JsonOptions) ?? throw new InvalidDataException("Access broker acknowledgement missing.");
        // The ack must match this hello before a session is built from the hello's session id.
        IpcSession.VerifyAck(hello,ack);
        var session=new IpcSession(hello.SessionId);
        var message=session.Request("access.platform_effect",payload);
        await WriteAsync(pipe,message,cancellation).ConfigureAwait(false);
        // This read passes a 30-second and a 2-second timeout, more time than the handshake read
        // gets.
        using var response = await IpcFrame.ReadWithInitialWaitAsync(pipe, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(2), 8192, cancellation).ConfigureAwait(false);
        var reply=JsonSerializer.Deserialize<IpcMessage>(response,IpcSession.JsonOptions) ?? throw new InvalidDataException("Access broker effect response missing.");
        session.Receive(reply);
        // A broker error throws; false is returned only when the broker answered but did not
        // report the effect verified.
        if(reply.Type=="error")throw new InvalidOperationException("Access broker rejected platform effect.");
        // Each check must pass: type, schema version 1, the same correlation id and the policy's
        // digest. A missing property makes GetProperty throw rather than return false.
        if(reply.Type!="access.platform_effect_result"||reply.Payload.GetProperty("schema_version").GetInt32()!=1||reply.Payload.GetProperty("correlation_id").GetGuid()!=correlationId||reply.Payload.GetProperty("policy_digest").GetString()!=policy.PolicyDigest)throw new InvalidDataException("Access broker effect response binding mismatch.");
        return reply.Payload.GetProperty("verified").GetBoolean();
    }
    /// <summary>
    /// Writes allow frames up to 16384 bytes, twice the 8192-byte read limit used for replies.
    /// </summary>
    private static Task WriteAsync<T>(Stream stream,T value,CancellationToken cancellation)=>IpcFrame.WriteAsync(stream,JsonSerializer.SerializeToUtf8Bytes(value,IpcSession.JsonOptions),TimeSpan.FromSeconds(2),16384,cancellation);
}
