/*
 * Runs a numbered request/reply message session between two agent processes, starting with a nonce
 * handshake. The client builds a hello with Hello, and the server checks it against the caller's
 * authenticated role in Accept and answers with an ack that echoes the client nonce and adds its
 * own. The client then checks that ack with VerifyAck. After that, each side's IpcSession numbers
 * outgoing messages in Request and Reply and checks incoming ones in Receive, tracking its own
 * pending requests and the peer's unanswered ones, with at most four of each. Any violation found
 * in Receive closes the session, and every later instance call throws.
 */
using System.Buffers; using System.IO; using System.Security.Cryptography; using System.Text.Json; using System.Text.Json.Serialization;
namespace Lanlato.Agent.Core; public sealed record IpcHello(int Major,int Minor,string Role,Guid SessionId,string Nonce,long Sequence);
public sealed record IpcHelloAck(int Major,int Minor,Guid SessionId,string ClientNonce,string ServerNonce,long Sequence);
public sealed record IpcMessage(Guid SessionId,long Sequence,Guid MessageId,Guid? ReplyTo,string Type,JsonElement Payload);
/// <summary>
/// Both counters start at 1 because the handshake uses sequence 1, so the first message in each
/// direction carries 2. The outstanding map holds the IDs and types of requests this side sent that
/// are still unanswered. The inbound map holds peer requests waiting for a reply. The JSON options
/// reject unknown members.
/// </summary>
public sealed class IpcSession { public static readonly JsonSerializerOptions JsonOptions=new(){UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow,RespectRequiredConstructorParameters=true}; private long receiveSequence=1,sendSequence=1; private readonly Dictionary<Guid,string> outstanding=new(); private readonly Dictionary<Guid,IpcMessage> inbound=new(); private bool closed;
 public IpcSession(Guid sessionId){ if(sessionId==Guid.Empty)throw new ArgumentException("Session identity required.");Id=sessionId;} public Guid Id{get;} public bool Closed=>closed;
 /// <summary>
 /// The nonce is 32 random bytes in Base64, which is exactly 44 characters, the form that
 /// ValidNonce demands.
 /// </summary>
 public static IpcHello Hello(string role){ if(!ValidRole(role))throw new ArgumentException("Unknown role."); return new(1,0,role,Guid.NewGuid(),Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),1);}
 /// <summary>
 /// The claimed role must equal the role the caller authenticated, not just be a known role. The
 /// ack echoes the client nonce so VerifyAck can tie it to this hello.
 /// </summary>
 public static IpcHelloAck Accept(IpcHello hello,string authenticatedRole){ if(hello.Major!=1||hello.Minor!=0||hello.Sequence!=1||hello.SessionId==Guid.Empty||!ValidRole(hello.Role)||hello.Role!=authenticatedRole||!ValidNonce(hello.Nonce))throw new InvalidDataException("IPC hello rejected.");return new(1,0,hello.SessionId,hello.Nonce,Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),1);}
 public static void VerifyAck(IpcHello hello,IpcHelloAck ack){if(ack.Major!=1||ack.Minor!=0||ack.Sequence!=1||ack.SessionId!=hello.SessionId||ack.ClientNonce!=hello.Nonce||!ValidNonce(ack.ServerNonce))throw new InvalidDataException("IPC hello acknowledgement rejected."); }
 /// <summary>
 /// The busy and type checks run before anything changes, so a rejected call uses up neither a slot
 /// nor a sequence number. Reply types map to null in ResponseType, so they cannot be sent as
 /// requests. The checked increment throws on overflow instead of wrapping.
 /// </summary>
 public IpcMessage Request(string type,JsonElement payload){EnsureOpen();if(outstanding.Count>=4)throw new InvalidOperationException("E_BUSY"); if(ResponseType(type)==null)throw new InvalidDataException("Unknown request type."); var messageId=Guid.NewGuid();outstanding.Add(messageId,type);sendSequence=checked(sendSequence+1);return new(Id,sendSequence,messageId,null,type,payload.Clone());}
 /// <summary>
 /// The request must be the same record that Receive stored (record equality), and the reply type
 /// must be "error" or the type mapped to the request. The sequence is computed, with an overflow
 /// check, before the entry is removed and the counter updated.
 /// </summary>
 public IpcMessage Reply(IpcMessage request,string type,JsonElement payload){EnsureOpen();if(request.SessionId!=Id||request.ReplyTo!=null||!inbound.TryGetValue(request.MessageId,out var retained)||retained!=request||(type!="error"&&type!=ResponseType(request.Type)))throw new InvalidDataException("Invalid response context."); var result=new IpcMessage(Id,checked(sendSequence+1),Guid.NewGuid(),request.MessageId,type,payload.Clone());inbound.Remove(request.MessageId);sendSequence=result.Sequence; return result;}
 /// <summary>
 /// The sequence must be exactly one more than the last: after 2 arrives, only 3 is accepted. The
 /// closed flag is set before the throw, so the failure is final. A reply frees its outstanding
 /// entry, and a request is stored until it is answered.
 /// </summary>
 public void Receive(IpcMessage message){EnsureOpen();if(message.SessionId!=Id||message.Sequence!=receiveSequence+1||message.MessageId==Guid.Empty||!ValidType(message.Type)||!ValidCorrelation(message)){closed=true;throw new InvalidDataException("IPC session/sequence/correlation violation.");} receiveSequence=message.Sequence;if(message.ReplyTo is {} reply)outstanding.Remove(reply);else inbound.Add(message.MessageId,message);}
 /// <summary>
 /// A reply must name one of this side's outstanding IDs and be "error" or the matching result
 /// type. A new request must be a known request type, must not reuse a pending ID, and is refused
 /// once four are already waiting.
 /// </summary>
 private bool ValidCorrelation(IpcMessage message){if(message.ReplyTo is {} reply)return outstanding.TryGetValue(reply,out var requestType)&&(message.Type=="error"||message.Type==ResponseType(requestType));return ResponseType(message.Type)!=null&&inbound.Count<4&&!inbound.ContainsKey(message.MessageId);}
 /// <summary>
 /// Returns null for any type that is not a request, which is also how Request and Receive tell
 /// requests from replies.
 /// </summary>
 private static string? ResponseType(string type)=>type switch{"health.request"=>"health.reply","state.request"=>"state.reply","store.transaction"=>"store.transaction_result","collector.read"=>"collector.batch","collector.ingest"=>"collector.ingest_ack","collector.checkpoint"=>"collector.checkpoint_reply","recovery.submit"=>"recovery.result","windows_update.submit"=>"windows_update.result","agent_update.submit"=>"agent_update.result","access.policy_stage"=>"access.policy_stage_result","access.state"=>"access.state_reply","access.effect_prepare"=>"access.effect_prepare_result","access.effect_complete"=>"access.effect_complete_result","access.batch_complete"=>"access.batch_complete_result","access.ack_enqueue"=>"access.ack_enqueue_result","access.ack_read"=>"access.ack_read_reply","access.ack_complete"=>"access.ack_complete_result","access.relay_stage"=>"access.relay_stage_result","access.relay_claim"=>"access.relay_claim_result","access.connect"=>"access.connect_result","access.wireguard_prepare"=>"access.wireguard_prepare_result","access.wireguard_finalize"=>"access.wireguard_finalize_result","access.relay_connect"=>"access.relay_connect_result","access.relay_traffic"=>"access.relay_traffic_result","access.lease_renew"=>"access.lease_renew_result","access.disconnect"=>"access.disconnect_result","access.authorize"=>"access.authorize_result","access.lease_revoke"=>"access.lease_revoke_result","access.platform_effect"=>"access.platform_effect_result","access.relay_endpoint"=>"access.relay_endpoint_result",_=>null};
 private void EnsureOpen(){if(closed)throw new InvalidOperationException("IPC session closed.");}
 private static bool ValidRole(string role)=>role is "supervisor" or "core" or "store" or "collector" or "transport" or "mfa" or "access-client" or "access-broker";
 /// <summary>
 /// Only a coarse whitelist of message types, including replies and "error". ValidCorrelation
 /// checks whether a given type fits its context.
 /// </summary>
 private static bool ValidType(string type)=>type is "health.request"or"health.reply"or"state.request"or"state.reply"or"store.transaction"or"store.transaction_result"or"collector.read"or"collector.batch"or"recovery.submit"or"recovery.result"or"windows_update.submit" or "windows_update.result" or "agent_update.submit" or "agent_update.result" or "collector.ingest" or "collector.ingest_ack" or "collector.checkpoint" or "collector.checkpoint_reply"or"access.policy_stage"or"access.policy_stage_result"or"access.state"or"access.state_reply"or"access.effect_prepare"or"access.effect_prepare_result"or"access.effect_complete"or"access.effect_complete_result"or"access.batch_complete"or"access.batch_complete_result"or"access.ack_enqueue"or"access.ack_enqueue_result"or"access.ack_read"or"access.ack_read_reply"or"access.ack_complete"or"access.ack_complete_result"or"access.relay_stage"or"access.relay_stage_result"or"access.relay_claim"or"access.relay_claim_result"or"access.connect"or"access.connect_result"or"access.wireguard_prepare"or"access.wireguard_prepare_result"or"access.wireguard_finalize"or"access.wireguard_finalize_result"or"access.platform_effect"or"access.platform_effect_result"or"access.relay_endpoint"or"access.relay_endpoint_result"or"access.relay_connect"or"access.relay_connect_result"or"access.relay_traffic"or"access.relay_traffic_result"or"access.lease_renew"or"access.lease_renew_result"or"access.disconnect"or"access.disconnect_result"or"access.authorize"or"access.authorize_result"or"access.lease_revoke"or"access.lease_revoke_result"or"error";
 /// <summary>
 /// Decoding and re-encoding catches non-canonical Base64 that still decodes to 32 bytes, so only
 /// the exact encoding of 32 bytes passes.
 /// </summary>
 private static bool ValidNonce(string nonce){ if(nonce is null||nonce.Length!=44)return false;Span<byte>bytes=stackalloc byte[32];return Convert.TryFromBase64String(nonce,bytes,out var count)&&count==32&&Convert.ToBase64String(bytes)==nonce;}
}
