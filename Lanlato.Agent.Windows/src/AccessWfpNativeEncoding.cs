/*
 * Turns an access filter spec into per-condition encodings for the Windows Filtering Platform. The
 * public Encode first checks that the spec has one of a few fixed condition sequences with a
 * matching action, persistence and weight. It then maps each condition, in order, to a field key,
 * a native data type and either a number or a byte payload. Application conditions call
 * fwpuclnt.dll for the app ID blob and copy it out before freeing it, while user conditions become
 * a binary security descriptor. Layer picks the connect layer key from the address family.
 */
using System;
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;

namespace Lanlato.Agent.Windows;

[SupportedOSPlatform("windows")]
public static class AccessWfpNativeEncoding
{
    /// <summary>
    /// Layer returns one of these two keys, and the condition keys below become the field key of
    /// each encoding; AppId serves both application condition kinds.
    /// </summary>
    public static readonly Guid LayerAleAuthConnectV4 = new("c38d57d1-05a7-4c33-904f-7fbceee60e82");
    public static readonly Guid LayerAleAuthConnectV6 = new("4a72393b-319f-44bc-84c3-ba54dcb3b6b4");
    public static readonly Guid ConditionRemoteAddress = new("b235ae9a-1d64-49b8-a44c-5ff3d9095045");
    public static readonly Guid ConditionLocalAddress = new("d9ee00de-c1ef-4617-bfe3-ffd8f5a08957");
    public static readonly Guid ConditionProtocol = new("3971ef2b-623e-4f9a-8cb1-6e79b806b9a7");
    public static readonly Guid ConditionRemotePort = new("c35a604d-d22b-4e1a-91b4-68f674ee674b");
    public static readonly Guid ConditionAppId = new("d78e1e87-8644-4ea5-9437-d809ecefc971");
    public static readonly Guid ConditionUserId = new("af043a0a-b34d-4f86-979c-c90371af6e66");

    /// <summary>
    /// Only Ipv4 and Ipv6 map to a layer key; any other family value throws instead of returning a
    /// key.
    /// </summary>
    public static Guid Layer(AccessWfpFilterSpec filter) => filter.AddressFamily switch
    {
        AccessWfpAddressFamily.Ipv4 => LayerAleAuthConnectV4,
        AccessWfpAddressFamily.Ipv6 => LayerAleAuthConnectV6,
        _ => throw new InvalidDataException("Unsupported WFP address family.")
    };

    /// <summary>
    /// Validation runs before any condition is encoded, so a spec of the wrong shape is rejected
    /// before GetApplicationId touches the file system or native API; the result keeps the spec's
    /// condition order.
    /// </summary>
    public static AccessWfpNativeConditionEncoding[] Encode(AccessWfpFilterSpec filter)
    {
        ValidateShape(filter);
        return filter.Conditions.Select(condition => Encode(filter, condition)).ToArray();
    }

    /// <summary>
    /// Reports the marshalled size of each mirror struct and the offsets of four Filter fields, so
    /// a caller can compare this managed layout with the native one for the current pointer size.
    /// </summary>
    internal static (int DisplayData, int ByteBlob, int Value, int FilterCondition, int Action, int Session, int Provider,
        int SubLayer, int Filter, int FilterProviderKey, int FilterConditions, int FilterAction, int FilterContext) AbiLayoutForTests() =>
        (Marshal.SizeOf<DisplayData>(), Marshal.SizeOf<ByteBlob>(), Marshal.SizeOf<Value>(),
            Marshal.SizeOf<FilterCondition>(), Marshal.SizeOf<Action>(), Marshal.SizeOf<Session>(),
            Marshal.SizeOf<Provider>(), Marshal.SizeOf<SubLayer>(), Marshal.SizeOf<Filter>(),
            Marshal.OffsetOf<Filter>(nameof(Filter.ProviderKey)).ToInt32(),
            Marshal.OffsetOf<Filter>(nameof(Filter.FilterConditions)).ToInt32(),
            Marshal.OffsetOf<Filter>(nameof(Filter.FilterAction)).ToInt32(),
            Marshal.OffsetOf<Filter>(nameof(Filter.ContextUnion)).ToInt32());

    private static AccessWfpNativeConditionEncoding Encode(AccessWfpFilterSpec filter, AccessWfpCondition condition)
    {
        switch (condition.Kind)
        {
            // Only the text "6" is accepted and stored as UInt8 6; any other protocol text misses
            // the guard, reaches default and throws.
            case AccessWfpConditionKind.Protocol when condition.Value == "6":
                return new(condition.Kind, ConditionProtocol, AccessWfpNativeDataType.UInt8, 6, []);
            // NumberStyles.None rejects signs and whitespace, so "443" encodes as UInt16 443 while
            // "+443", " 443", "0" and "65536" all miss this case and throw from default.
            case AccessWfpConditionKind.RemotePort when ushort.TryParse(condition.Value, NumberStyles.None,
                CultureInfo.InvariantCulture, out var port) && port != 0:
                return new(condition.Kind, ConditionRemotePort, AccessWfpNativeDataType.UInt16, port, []);
            case AccessWfpConditionKind.RemoteAddress:
            case AccessWfpConditionKind.LocalAddress:
                return EncodeAddress(filter, condition);
            case AccessWfpConditionKind.AppId:
                return new(condition.Kind, ConditionAppId, AccessWfpNativeDataType.ByteBlob, 0, GetApplicationId(condition.Value));
            // Both application kinds share the AppId field key; the broker flag only changes which
            // executable GetApplicationId accepts.
            case AccessWfpConditionKind.BrokerAppId:
                return new(condition.Kind, ConditionAppId, AccessWfpNativeDataType.ByteBlob, 0, GetApplicationId(condition.Value, broker: true));
            case AccessWfpConditionKind.UserSid:
                return new(condition.Kind, ConditionUserId, AccessWfpNativeDataType.SecurityDescriptor, 0, BuildUserSecurityDescriptor(condition.Value));
            default:
                throw new InvalidDataException("Unsupported WFP condition encoding.");
        }
    }

    private static AccessWfpNativeConditionEncoding EncodeAddress(AccessWfpFilterSpec filter, AccessWfpCondition condition)
    {
        var text = condition.Value;
        var key = condition.Kind == AccessWfpConditionKind.LocalAddress ? ConditionLocalAddress : ConditionRemoteAddress;
        // Round-trip check: the text must equal IPAddress's own formatting, so "2001:DB8::1"
        // parses but is rejected because it prints as "2001:db8::1".
        if (!IPAddress.TryParse(text, out var address) || address.ToString() != text) throw new InvalidDataException("Non-canonical WFP address.");
        var bytes = address.GetAddressBytes();
        if (filter.AddressFamily == AccessWfpAddressFamily.Ipv4 && bytes.Length == 4)
            return new(condition.Kind, key, AccessWfpNativeDataType.UInt32, BinaryPrimitives.ReadUInt32BigEndian(bytes), []);
        if (filter.AddressFamily == AccessWfpAddressFamily.Ipv6 && bytes.Length == 16)
            return new(condition.Kind, key, AccessWfpNativeDataType.ByteArray16, 0, bytes);
        throw new InvalidDataException("WFP address family mismatch.");
    }

    private static byte[] GetApplicationId(string path, bool broker = false)
    {
        // A broker path must name the broker executable and resolve to the running process's own
        // path, compared case-insensitively.
        var brokerAllowed = broker && string.Equals(Path.GetFileName(path), "Lanlato.Access.BrokerService.exe", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(Path.GetFullPath(path), Environment.ProcessPath, StringComparison.OrdinalIgnoreCase);
        // A client path is accepted when it names mstsc.exe directly inside any directory called
        // System32; only that last directory name is compared.
        var clientAllowed = !broker && string.Equals(Path.GetFileName(path), "mstsc.exe", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(Path.GetFileName(Path.GetDirectoryName(path)), "System32", StringComparison.OrdinalIgnoreCase);
        // The path must be fully qualified, pass one of the two checks above and exist before the
        // native lookup runs.
        if (!Path.IsPathFullyQualified(path) || !(brokerAllowed || clientAllowed) || !File.Exists(path))
            throw new InvalidDataException("WFP application path rejected.");
        // The API allocates the blob; a nonzero status or null pointer throws before anything
        // needs freeing.
        var result = Native.FwpmGetAppIdFromFileName0(path, out var pointer);
        if (result != 0 || pointer == IntPtr.Zero) throw new InvalidOperationException($"WFP application ID failed ({result}).");
        try
        {
            var blob = Marshal.PtrToStructure<ByteBlob>(pointer);
            // Payloads of zero bytes or over 32768 bytes are refused, and the finally block still
            // frees the native blob on that path.
            if (blob.Size is 0 or > 32768 || blob.Data == IntPtr.Zero) throw new InvalidDataException("WFP application ID rejected.");
            var bytes = new byte[blob.Size];
            Marshal.Copy(blob.Data, bytes, 0, bytes.Length);
            return bytes;
        }
        finally { Native.FwpmFreeMemory0(ref pointer); }
    }

    /// <summary>
    /// Wraps the SID in an SDDL DACL with one allow ACE granting CC; malformed SID text makes the
    /// constructor throw ArgumentException, which is rethrown as InvalidDataException like the
    /// other rejections.
    /// </summary>
    private static byte[] BuildUserSecurityDescriptor(string sid)
    {
        RawSecurityDescriptor descriptor;
        try { descriptor = new($"D:(A;;CC;;;{sid})"); }
        catch (ArgumentException exception) { throw new InvalidDataException("WFP user SID rejected.", exception); }
        var bytes = new byte[descriptor.BinaryLength];
        descriptor.GetBinaryForm(bytes, 0);
        return bytes;
    }

    private static void ValidateShape(AccessWfpFilterSpec filter)
    {
        ArgumentNullException.ThrowIfNull(filter);
        // SequenceEqual compares these sequences in order, so the same kinds in a different order,
        // or with an extra or missing entry, are rejected.
        var block = new[] { AccessWfpConditionKind.Protocol, AccessWfpConditionKind.RemoteAddress, AccessWfpConditionKind.RemotePort };
        var allow = new[] { AccessWfpConditionKind.Protocol, AccessWfpConditionKind.RemoteAddress, AccessWfpConditionKind.RemotePort, AccessWfpConditionKind.AppId, AccessWfpConditionKind.UserSid };
        var brokerAllow = new[] { AccessWfpConditionKind.Protocol, AccessWfpConditionKind.RemoteAddress, AccessWfpConditionKind.RemotePort, AccessWfpConditionKind.BrokerAppId, AccessWfpConditionKind.UserSid, AccessWfpConditionKind.LocalAddress };
        // && binds before ||, so the kinds must match block for Block, allow for other actions or,
        // for Permit only, brokerAllow; separately, ClearActionRight must be false, Persistent
        // must be true exactly when Block, and Weight must equal the action's weight.
        if (!filter.Conditions.Select(x => x.Kind).SequenceEqual(filter.Action == AccessWfpAction.Block ? block : allow) &&
            (filter.Action != AccessWfpAction.Permit || !filter.Conditions.Select(x => x.Kind).SequenceEqual(brokerAllow)) || filter.ClearActionRight || filter.Persistent != (filter.Action == AccessWfpAction.Block) ||
            filter.Weight != (filter.Action == AccessWfpAction.Block ? AccessWfpBrokerPlan.BlockWeight : AccessWfpBrokerPlan.PermitWeight))
            throw new InvalidDataException("WFP native filter shape rejected.");
    }

    private static class Native
    {
        /// <summary>
        /// ExactSpelling binds the export by the name as written, and CharSet.Unicode passes the
        /// path as UTF-16.
        /// </summary>
        [DllImport("fwpuclnt.dll", CharSet = CharSet.Unicode, EntryPoint = "FwpmGetAppIdFromFileName0", ExactSpelling = true)]
        internal static extern uint FwpmGetAppIdFromFileName0(string fileName, out IntPtr appId);

        /// <summary>
        /// Receives the pointer that FwpmGetAppIdFromFileName0 returned; GetApplicationId calls it
        /// in a finally block.
        /// </summary>
        [DllImport("fwpuclnt.dll", EntryPoint = "FwpmFreeMemory0", ExactSpelling = true)]
        internal static extern void FwpmFreeMemory0(ref IntPtr pointer);
    }

#pragma warning disable CS0169
    /// <summary>
    /// Mirrors whose field order and types decide the sizes and offsets that AbiLayoutForTests
    /// reports; ByteBlob is also read from the app ID pointer.
    /// </summary>
    private struct DisplayData { public IntPtr Name; public IntPtr Description; }
    private struct ByteBlob { public uint Size; public IntPtr Data; }
    private struct Value { public int Type; public IntPtr Union; }
    private struct Action { public uint Type; public Guid Union; }
    private struct FilterCondition { public Guid FieldKey; public int MatchType; public Value ConditionValue; }
    private struct Session
    {
        public Guid Key; public DisplayData Display; public uint Flags; public uint Timeout; public uint ProcessId;
        public IntPtr Sid; public IntPtr UserName; public int KernelMode;
    }
    private struct Provider { public Guid Key; public DisplayData Display; public uint Flags; public ByteBlob Data; public IntPtr ServiceName; }
    private struct SubLayer { public Guid Key; public DisplayData Display; public uint Flags; public IntPtr ProviderKey; public ByteBlob Data; public ushort Weight; }
    /// <summary>
    /// Reordering or retyping any field here moves the offsets reported for ProviderKey,
    /// FilterConditions, FilterAction and ContextUnion.
    /// </summary>
    private struct Filter
    {
        public Guid Key; public DisplayData Display; public uint Flags; public IntPtr ProviderKey; public ByteBlob Data;
        public Guid LayerKey; public Guid SubLayerKey; public Value Weight; public uint ConditionCount; public IntPtr FilterConditions;
        public Action FilterAction; public uint ActionPadding; public Guid ContextUnion; public IntPtr Reserved; public ulong FilterId; public Value EffectiveWeight;
    }
#pragma warning restore CS0169
}
