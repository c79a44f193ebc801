/*
 * Manages Windows Filtering Platform filters through fwpuclnt.dll, using two engine sessions: a
 * normal one and a dynamic one. Adding a filter first ensures a persistent provider and sublayer
 * exist with the expected values. It then builds the native filter in unmanaged memory owned by a
 * NativeMemory scope and adds it inside a transaction. Observing reads a filter by key and
 * compares key, provider, layer, sublayer, flags, weight, action, ownership data and conditions
 * against the spec, giving Missing, Exact or Conflict; removal proceeds only after an Exact
 * result. Every write runs through InTransaction, and every buffer returned by a lookup is freed
 * with FwpmFreeMemory0 once it has been copied into managed structs.
 */
using System.ComponentModel;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace Lanlato.Agent.Windows;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsAccessWfpFilterEngine : IAccessWfpFilterEngine, IDisposable {
    private const uint RpcAuthWinnt = 10;
    /// <summary>
    /// Set only on the second session. WFP deletes objects added through a dynamic session when
    /// that session closes.
    /// </summary>
    private const uint DynamicSession = 1;
    private const uint PersistentObject = 1;
    /// <summary>
    /// Used only by FilterFlagsMatch, as the one extra bit tolerated when a filter's flags are read
    /// back.
    /// </summary>
    private const uint IndexedObject = 64;
    /// <summary>
    /// On provider and sublayer add this result counts as success, and the existing object is then
    /// verified instead of trusted.
    /// </summary>
    private const uint FwpAlreadyExists = 0x80320009;
    /// <summary>
    /// Lookups map this result to Missing or "missing", and deletes ignore it, so a filter that is
    /// already gone is not an error.
    /// </summary>
    private const uint FwpFilterNotFound = 0x80320003;
    private const uint ActionBlock = 0x00001001;
    private const uint ActionPermit = 0x00001002;
    /// <summary>
    /// Written into the provider's data blob and compared byte for byte by ProviderIsExact.
    /// Changing these bytes makes an existing provider read as a conflict, so EnsureInfrastructure
    /// throws.
    /// </summary>
    private static readonly byte[] ProviderData = Encoding.ASCII.GetBytes("Lanlato3/access-wfp/provider/v1");
    /// <summary>
    /// Used for every lookup, delete and infrastructure change. The dynamic handle is used only to
    /// add non-persistent filters.
    /// </summary>
    private readonly nint persistentEngine;
    private readonly nint dynamicEngine;
    private bool disposed;

    /// <summary>
    /// Opens the persistent session first. If the dynamic open throws, the persistent handle is
    /// closed before rethrowing, so a failed construction leaves no open handle.
    /// </summary>
    public WindowsAccessWfpFilterEngine() {
        persistentEngine = Open(false);
        try { dynamicEngine = Open(true); }
        catch { Native.FwpmEngineClose0(persistentEngine); throw; }
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. The tag is validated and the spec encoded
    /// before the lookup, so bad input throws instead of yielding a state.
    /// </summary>
    public Task<AccessWfpFilterState> ObserveAsync(AccessWfpFilterSpec filter, string ownershipTag, CancellationToken cancellationToken) {
        cancellationToken.ThrowIfCancellationRequested(); ThrowIfDisposed();
        ValidateOwnership(filter, ownershipTag);
        var encoded = AccessWfpNativeEncoding.Encode(filter);
        var key = filter.FilterKey;
        // The lookup always goes through the persistent session, even for a non-persistent spec.
        var result = Native.FwpmFilterGetByKey0(persistentEngine, ref key, out var pointer);
        // Only the not-found code becomes Missing; any other nonzero result throws through Throw.
        if (result == FwpFilterNotFound) return Task.FromResult(AccessWfpFilterState.Missing);
        Throw(result, "read filter");
        // The finally frees the native filter even when the comparison throws, for example when
        // Blob rejects an oversized data blob.
        try { return Task.FromResult(FilterIsExact(pointer, filter, ownershipTag, encoded) ? AccessWfpFilterState.Exact : AccessWfpFilterState.Conflict); }
        finally { Native.FwpmFreeMemory0(ref pointer); }
    }

    /// <summary>
    /// Validates and encodes first, then runs EnsureInfrastructure in its own transaction, then
    /// adds the filter in a second one. No existing filter is checked, so any nonzero result from
    /// the add, including one for a key already present, throws.
    /// </summary>
    public Task AddAsync(AccessWfpFilterSpec filter, string ownershipTag, CancellationToken cancellationToken) {
        cancellationToken.ThrowIfCancellationRequested(); ThrowIfDisposed();
        ValidateOwnership(filter, ownershipTag);
        var encoded = AccessWfpNativeEncoding.Encode(filter);
        EnsureInfrastructure();
        // Persistent specs go through the persistent session. All others go through the dynamic
        // session, so they disappear when this object is disposed.
        var engine = filter.Persistent ? persistentEngine : dynamicEngine;
        // The native struct holds raw pointers into this scope, so it must stay alive until
        // FwpmFilterAdd0 has returned; the using disposes it at method end.
        using var memory = new NativeMemory();
        var native = BuildFilter(filter, ownershipTag, encoded, memory);
        // Zeros are passed for the security descriptor and for the optional output id.
        InTransaction(engine, () => Throw(Native.FwpmFilterAdd0(engine, ref native, 0, 0), "add filter"));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Missing is a no-op, and Conflict throws without deleting, so a filter whose fields or tag
    /// differ from the spec is never removed. A not-found result during the delete is tolerated
    /// when the filter vanished between the observe and the delete.
    /// </summary>
    public async Task RemoveExactAsync(AccessWfpFilterSpec filter, string ownershipTag, CancellationToken cancellationToken) {
        var observed = await ObserveAsync(filter, ownershipTag, cancellationToken).ConfigureAwait(false);
        if (observed == AccessWfpFilterState.Missing) return;
        if (observed != AccessWfpFilterState.Exact) throw new InvalidDataException("WFP filter deletion ownership rejected.");
        var key = filter.FilterKey;
        InTransaction(persistentEngine, () => {
            var result = Native.FwpmFilterDeleteByKey0(persistentEngine, ref key);
            if (result != FwpFilterNotFound) Throw(result, "delete filter");
        });
    }

    /// <summary>
    /// Opens a fresh engine pair and looks up a random key that should not exist. Returns true only
    /// when the lookup reports not found, which shows that opening and reading work without
    /// changing any state.
    /// </summary>
    internal static bool ReadOnlyProbeForTests() {
        using var engine = new WindowsAccessWfpFilterEngine();
        var key = Guid.NewGuid();
        var result = Native.FwpmFilterGetByKey0(engine.persistentEngine, ref key, out var pointer);
        // The pointer is freed only when the lookup set it.
        if (pointer != 0) Native.FwpmFreeMemory0(ref pointer);
        return result == FwpFilterNotFound;
    }

    /// <summary>
    /// Follows the same path as ObserveAsync but returns the first mismatch label from
    /// FilterMismatch, or "missing" or "exact", for diagnostics.
    /// </summary>
    internal string DescribeMismatchForTests(AccessWfpFilterSpec filter, string ownershipTag) {
        ThrowIfDisposed();
        ValidateOwnership(filter, ownershipTag);
        var encoded = AccessWfpNativeEncoding.Encode(filter);
        var key = filter.FilterKey;
        var result = Native.FwpmFilterGetByKey0(persistentEngine, ref key, out var pointer);
        if (result == FwpFilterNotFound) return "missing";
        Throw(result, "read filter diagnostics");
        try { return FilterMismatch(pointer, filter, ownershipTag, encoded) ?? "exact"; }
        finally { Native.FwpmFreeMemory0(ref pointer); }
    }

    /// <summary>
    /// Exposes the flag rule with a persistence choice: true expects PersistentObject and false
    /// expects zero.
    /// </summary>
    internal static bool FilterFlagsMatchForTests(uint actual, bool persistent) =>
        FilterFlagsMatch(actual, persistent ? PersistentObject : 0);

    /// <summary>
    /// Deletes the sublayer and provider only when both still match the values EnsureInfrastructure
    /// writes. The sublayer, which names the provider, goes first, and a failure in either delete
    /// aborts both.
    /// </summary>
    internal void RemoveInfrastructureIfExactForTests() {
        ThrowIfDisposed();
        if (!SubLayerIsExact() || !ProviderIsExact(AccessWfpBrokerPlan.ProviderKey))
            throw new InvalidDataException("WFP QA infrastructure ownership rejected.");
        var subLayer = AccessWfpBrokerPlan.SubLayerKey;
        var provider = AccessWfpBrokerPlan.ProviderKey;
        InTransaction(persistentEngine, () => {
            Throw(Native.FwpmSubLayerDeleteByKey0(persistentEngine, ref subLayer), "delete QA sublayer");
            Throw(Native.FwpmProviderDeleteByKey0(persistentEngine, ref provider), "delete QA provider");
        });
    }

    /// <summary>
    /// Idempotent. Closing the dynamic session removes every dynamic filter added through it; the
    /// persistent handle is closed last.
    /// </summary>
    public void Dispose() {
        if (disposed) return;
        disposed = true;
        Native.FwpmEngineClose0(dynamicEngine);
        Native.FwpmEngineClose0(persistentEngine);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// One transaction covers both adds, so a conflict on the sublayer also rolls back a provider
    /// added in the same call. The memory scope outlives the transaction because both structs point
    /// into it.
    /// </summary>
    private void EnsureInfrastructure() {
        using var memory = new NativeMemory();
        var providerKey = AccessWfpBrokerPlan.ProviderKey;
        var provider = new FwpmProvider { Key = providerKey, Display = new Display(memory.String("Lanlato 3 Access Broker"), memory.String("Lanlato 3 exact outbound Access policy")), Flags = PersistentObject, Data = memory.Blob(ProviderData) };
        // ProviderKey is a pointer to a GUID held in memory. The weight and flags must stay equal
        // to the values SubLayerIsExact checks, or every later add throws.
        var subLayer = new FwpmSubLayer { Key = AccessWfpBrokerPlan.SubLayerKey, Display = new Display(memory.String("Lanlato 3 Access Broker"), memory.String("Lanlato 3 exact mstsc outbound policy")), Flags = PersistentObject, ProviderKey = memory.Guid(providerKey), Weight = 0x7F00 };
        InTransaction(persistentEngine, () => {
            var result = Native.FwpmProviderAdd0(persistentEngine, ref provider, 0);
            // Already-exists is accepted here only because the verification on the next line
            // rejects a foreign or altered provider.
            if (result != 0 && result != FwpAlreadyExists) Throw(result, "add provider");
            if (!ProviderIsExact(providerKey)) throw new InvalidDataException("WFP provider ownership conflict.");
            result = Native.FwpmSubLayerAdd0(persistentEngine, ref subLayer, 0);
            if (result != 0 && result != FwpAlreadyExists) Throw(result, "add sublayer");
            if (!SubLayerIsExact()) throw new InvalidDataException("WFP sublayer ownership conflict.");
        });
    }

    /// <summary>
    /// Throws when the provider cannot be read, including when it is absent. Unlike filters, the
    /// flags must equal PersistentObject exactly, the data must equal ProviderData, and no service
    /// name may be set.
    /// </summary>
    private bool ProviderIsExact(Guid key) {
        Throw(Native.FwpmProviderGetByKey0(persistentEngine, ref key, out var pointer), "read provider");
        try {
            var data = Marshal.PtrToStructure<FwpmProvider>(pointer);
            return data.Key == AccessWfpBrokerPlan.ProviderKey && data.Flags == PersistentObject && Blob(data.Data).SequenceEqual(ProviderData) && data.ServiceName == 0;
        } finally { Native.FwpmFreeMemory0(ref pointer); }
    }

    /// <summary>
    /// Follows the stored provider-key pointer. A null pointer yields false rather than a
    /// dereference.
    /// </summary>
    private bool SubLayerIsExact() {
        var key = AccessWfpBrokerPlan.SubLayerKey;
        Throw(Native.FwpmSubLayerGetByKey0(persistentEngine, ref key, out var pointer), "read sublayer");
        try {
            var data = Marshal.PtrToStructure<FwpmSubLayer>(pointer);
            return data.Key == key && data.Flags == PersistentObject && data.ProviderKey != 0 && Marshal.PtrToStructure<Guid>(data.ProviderKey) == AccessWfpBrokerPlan.ProviderKey && data.Weight == 0x7F00;
        } finally { Native.FwpmFreeMemory0(ref pointer); }
    }

    /// <summary>
    /// Each encoded condition becomes a native condition with MatchType 0, which FilterMismatch
    /// requires on read-back. Types in the scalar group carry item.Scalar inline in the union, and
    /// a checked cast throws OverflowException above long.MaxValue. ByteArray16 points at 16 raw
    /// bytes, while ByteBlob and SecurityDescriptor point at an FwpByteBlob whose Data points at a
    /// copy.
    /// </summary>
    private static FwpmFilter BuildFilter(AccessWfpFilterSpec filter, string ownershipTag, AccessWfpNativeConditionEncoding[] encoded, NativeMemory memory) {
        var conditions = encoded.Select(item => new FwpmFilterCondition {
            FieldKey = item.FieldKey,
            MatchType = 0,
            Value = item.DataType switch {
                AccessWfpNativeDataType.UInt8 or AccessWfpNativeDataType.UInt16 or AccessWfpNativeDataType.UInt32 or AccessWfpNativeDataType.UInt64 or AccessWfpNativeDataType.Ipv6AddressAndMask => new FwpValue((int)item.DataType, new nint(checked((long)item.Scalar))),
                AccessWfpNativeDataType.ByteArray16 => new FwpValue((int)item.DataType, memory.Bytes(item.Data)),
                AccessWfpNativeDataType.ByteBlob or AccessWfpNativeDataType.SecurityDescriptor => new FwpValue((int)item.DataType, memory.Struct(memory.Blob(item.Data))),
                _ => throw new InvalidDataException("Unsupported native WFP value.")
            }
        }).ToArray();
        // The tag goes both into the display description and, as ASCII bytes, into Data.
        // FilterMismatch compares only the Data copy. The weight is stored as value type 1 with
        // the spec weight in the union, and the mismatch check expects type 1 again.
        return new FwpmFilter {
            Key = filter.FilterKey,
            Display = new Display(memory.String("Lanlato 3 Access " + filter.FilterKey.ToString("N")), memory.String(ownershipTag)),
            Flags = filter.Persistent ? PersistentObject : 0,
            ProviderKey = memory.Guid(AccessWfpBrokerPlan.ProviderKey),
            Data = memory.Blob(Encoding.ASCII.GetBytes(ownershipTag)),
            LayerKey = AccessWfpNativeEncoding.Layer(filter),
            SubLayerKey = AccessWfpBrokerPlan.SubLayerKey,
            Weight = new FwpValue(1, new nint((int)filter.Weight)),
            ConditionCount = checked((uint)conditions.Length),
            FilterConditions = memory.Array(conditions),
            FilterAction = new FwpmAction(filter.Action == AccessWfpAction.Block ? ActionBlock : ActionPermit, Guid.Empty)
        };
    }

    private static bool FilterIsExact(nint pointer, AccessWfpFilterSpec spec, string ownershipTag, AccessWfpNativeConditionEncoding[] expected) =>
        FilterMismatch(pointer, spec, ownershipTag, expected) is null;

    /// <summary>
    /// Returns a label for the first difference found, or null when all compared fields agree.
    /// Conditions are compared by position, so the native order must match the encoded order.
    /// </summary>
    private static string? FilterMismatch(nint pointer, AccessWfpFilterSpec spec, string ownershipTag, AccessWfpNativeConditionEncoding[] expected) {
        var native = Marshal.PtrToStructure<FwpmFilter>(pointer);
        if (native.Key != spec.FilterKey) return "filter_key";
        if (native.ProviderKey == 0) return "provider_key:null";
        if (Marshal.PtrToStructure<Guid>(native.ProviderKey) != AccessWfpBrokerPlan.ProviderKey) return "provider_key";
        if (native.LayerKey != AccessWfpNativeEncoding.Layer(spec)) return "layer_key";
        if (native.SubLayerKey != AccessWfpBrokerPlan.SubLayerKey) return "sublayer_key";
        // For example, a persistent spec expects 1 and also accepts 65, while a non-persistent
        // spec accepts 0 or 64.
        if (!FilterFlagsMatch(native.Flags, spec.Persistent ? PersistentObject : 0)) return $"flags:{native.Flags}";
        if (native.Weight.Type != 1) return $"weight_type:{native.Weight.Type}";
        if (native.Weight.Union.ToInt64() != (long)spec.Weight) return $"weight:{native.Weight.Union.ToInt64()}";
        var action = spec.Action == AccessWfpAction.Block ? ActionBlock : ActionPermit;
        if (native.FilterAction.Type != action) return $"action:{native.FilterAction.Type:x}";
        if (native.ConditionCount != expected.Length) return $"condition_count:{native.ConditionCount}";
        // Blob throws on a nonzero size with null data or on a size over 65536, so a malformed
        // stored filter raises InvalidDataException instead of returning a label.
        var storedOwnership = Blob(native.Data);
        var expectedOwnership = Encoding.ASCII.GetBytes(ownershipTag);
        if (!storedOwnership.SequenceEqual(expectedOwnership)) return $"provider_data:{storedOwnership.Length}";
        if (expected.Length != 0 && native.FilterConditions == 0) return "conditions:null";
        var size = Marshal.SizeOf<FwpmFilterCondition>();
        for (var i = 0; i < expected.Length; i++) {
            // The element address is the base plus i times the marshalled size. For example, with
            // a 40-byte condition, element 2 starts at offset 80.
            var actual = Marshal.PtrToStructure<FwpmFilterCondition>(IntPtr.Add(native.FilterConditions, checked(i * size)));
            var item = expected[i];
            if (actual.FieldKey != item.FieldKey) return $"condition[{i}].field";
            if (actual.MatchType != 0) return $"condition[{i}].match:{actual.MatchType}";
            if (actual.Value.Type != (int)item.DataType) return $"condition[{i}].type:{actual.Value.Type}";
            // The comparison branch depends on whether Data is empty, not on the data type. For
            // example, an expected Scalar of 5 matches a union that reads back as 5.
            if (item.Data.Length == 0) { if ((ulong)actual.Value.Union.ToInt64() != item.Scalar) return $"condition[{i}].scalar:{(ulong)actual.Value.Union.ToInt64()}"; }
            else if (item.DataType == AccessWfpNativeDataType.ByteArray16) { if (!Bytes(actual.Value.Union, 16).SequenceEqual(item.Data)) return $"condition[{i}].byte_array16"; }
            else if (actual.Value.Union == 0 || !Blob(Marshal.PtrToStructure<FwpByteBlob>(actual.Value.Union)).SequenceEqual(item.Data)) {
                // -1 in the label marks a null union pointer, as distinct from a blob of a
                // different length.
                var actualBlobSize = actual.Value.Union == 0 ? -1 : checked((int)Marshal.PtrToStructure<FwpByteBlob>(actual.Value.Union).Size);
                return $"condition[{i}].blob:{actualBlobSize}/{item.Data.Length}"; }
        }
        return null;
    }

    /// <summary>
    /// For example, an expected value of 1 accepts 1 or 65 (1 | 64), and an expected value of 0
    /// accepts 0 or 64; any other bit causes a rejection.
    /// </summary>
    private static bool FilterFlagsMatch(uint actual, uint expected) =>
        // WFP turns the transaction-public "persistent object" flag into an INDEXED internal flag on
        // filters, while preserving the object in persistent storage. Accept only that store-applied form.
        actual == expected || (actual == (expected | IndexedObject));

    /// <summary>
    /// A null server name opens the local engine. The 5000 is the session's transaction wait
    /// timeout in milliseconds.
    /// </summary>
    private static nint Open(bool dynamic) {
        var session = new FwpmSession { Flags = dynamic ? DynamicSession : 0, Timeout = 5000 };
        Throw(Native.FwpmEngineOpen0(null, RpcAuthWinnt, 0, ref session, out var pointer), "open engine");
        return pointer;
    }

    /// <summary>
    /// Commits only after the action returns. An exception from the action or from the commit
    /// leaves committed false, so the finally aborts, and the abort's result is ignored so the
    /// original exception surfaces.
    /// </summary>
    private static void InTransaction(nint engine, Action action) {
        Throw(Native.FwpmTransactionBegin0(engine, 0), "begin transaction");
        var committed = false;
        try { action(); Throw(Native.FwpmTransactionCommit0(engine), "commit transaction"); committed = true; }
        finally { if (!committed) Native.FwpmTransactionAbort0(engine); }
    }

    /// <summary>
    /// A size of 0 yields an empty array even when Data is null. Nonzero sizes must be at most
    /// 65536 with a non-null pointer.
    /// </summary>
    private static byte[] Blob(FwpByteBlob blob) => blob.Size == 0 ? [] : blob.Size <= 65536 && blob.Data != 0 ? Bytes(blob.Data, checked((int)blob.Size)) : throw new InvalidDataException("WFP blob rejected.");
    private static byte[] Bytes(nint pointer, int count) { var value = new byte[count]; Marshal.Copy(pointer, value, 0, count); return value; }

    /// <summary>
    /// The tag must read Lanlato3/access-wfp/v1/&lt;filter id&gt;/&lt;operation id&gt;, with both ids
    /// as 32-digit non-empty GUIDs and only ASCII characters. The ASCII rule lets the tag go
    /// byte-for-byte into the filter's Data blob, and FilterMismatch compares it there.
    /// </summary>
    private static void ValidateOwnership(AccessWfpFilterSpec filter, string value) {
        // The key check hashes "prefix/{filterId}/{block or permit}" with SHA-256 and requires
        // FilterKey to equal its first 16 bytes. The same filter id therefore gives different keys
        // for block and permit, and a tag cannot claim a key derived from another filter id. The
        // operation id is checked only for format and is not hashed.
        var parts = value.Split('/');
        // Length must be 1 to 180 characters.
        if (value.Length is < 1 or > 180 || parts.Length != 5 || parts[0] != "Lanlato3" || parts[1] != "access-wfp" || parts[2] != "v1" ||
            !Guid.TryParseExact(parts[3], "N", out var filterId) || filterId == Guid.Empty || !Guid.TryParseExact(parts[4], "N", out var operationId) || operationId == Guid.Empty || value.Any(c => c > 127))
            throw new InvalidDataException("WFP ownership tag rejected.");
        var action = filter.Action == AccessWfpAction.Block ? "block" : "permit";
        var hash = SHA256.HashData(Encoding.ASCII.GetBytes($"Lanlato3/access-wfp/v1/{filterId:N}/{action}"));
        if (filter.FilterKey != new Guid(hash.AsSpan(0, 16))) throw new InvalidDataException("WFP ownership key rejected.");
    }

    /// <summary>
    /// Zero means success. Any other code becomes an InvalidOperationException that names the step
    /// and shows the code as eight hex digits.
    /// </summary>
    private static void Throw(uint error, string operation) { if (error != 0) throw new InvalidOperationException($"Windows WFP {operation} failed (0x{error:x8})."); }
    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(disposed, this);

    /// <summary>
    /// Records every HGlobal allocation and frees them in reverse order on Dispose. Structs built
    /// from it hold raw pointers and must not be passed to native calls after disposal.
    /// </summary>
    private sealed class NativeMemory : IDisposable {
        private readonly List<nint> pointers = [];
        public nint String(string value) { var pointer = Marshal.StringToHGlobalUni(value); pointers.Add(pointer); return pointer; }
        public nint Bytes(byte[] value) { var pointer = Marshal.AllocHGlobal(value.Length); Marshal.Copy(value, 0, pointer, value.Length); pointers.Add(pointer); return pointer; }
        /// <summary>
        /// An empty array gives size 0 with a null data pointer, which Blob reads back as empty.
        /// </summary>
        public FwpByteBlob Blob(byte[] value) => new() { Size = checked((uint)value.Length), Data = value.Length == 0 ? 0 : Bytes(value) };
        public nint Guid(Guid value) => Struct(value);
        public nint Struct<T>(T value) where T : struct { var pointer = Marshal.AllocHGlobal(Marshal.SizeOf<T>()); Marshal.StructureToPtr(value, pointer, false); pointers.Add(pointer); return pointer; }
        /// <summary>
        /// The false argument skips freeing old contents, since the block is freshly allocated. A
        /// zero-length array still allocates a block that is tracked and freed.
        /// </summary>
        public nint Array<T>(T[] values) where T : struct { var size = Marshal.SizeOf<T>(); var pointer = Marshal.AllocHGlobal(checked(size * values.Length)); for (var i = 0; i < values.Length; i++) Marshal.StructureToPtr(values[i], IntPtr.Add(pointer, i * size), false); pointers.Add(pointer); return pointer; }
        public void Dispose() { for (var i = pointers.Count - 1; i >= 0; i--) Marshal.FreeHGlobal(pointers[i]); }
    }
    /// <summary>
    /// These layouts are marshalled to and from native memory, so field order and types must follow
    /// the native structures.
    /// </summary>
    private readonly record struct Display(nint Name, nint Description);
    private readonly record struct FwpValue(int Type, nint Union);
    private readonly record struct FwpmAction(uint Type, Guid Union);
    private struct FwpByteBlob { public uint Size; public nint Data; }
    /// <summary>
    /// BuildFilter sets the fields up to FilterAction. The later fields are carried only so the
    /// struct size and offsets match what FwpmFilterGetByKey0 returns.
    /// </summary>
    private struct FwpmFilter { public Guid Key; public Display Display; public uint Flags; public nint ProviderKey; public FwpByteBlob Data; public Guid LayerKey; public Guid SubLayerKey; public FwpValue Weight; public uint ConditionCount; public nint FilterConditions; public FwpmAction FilterAction; public uint ActionPadding; public Guid ContextUnion; public nint Reserved; public ulong FilterId; public FwpValue EffectiveWeight; }
    private struct FwpmFilterCondition { public Guid FieldKey; public int MatchType; public FwpValue Value; }
    private struct FwpmProvider { public Guid Key; public Display Display; public uint Flags; public FwpByteBlob Data; public nint ServiceName; }
    private struct FwpmSession { public Guid Key; public Display Display; public uint Flags; public uint Timeout; public uint ProcessId; public nint Sid; public nint UserName; public int KernelMode; }
    private struct FwpmSubLayer { public Guid Key; public Display Display; public uint Flags; public nint ProviderKey; public FwpByteBlob Data; public ushort Weight; }

    /// <summary>
    /// Every call returns a uint code that callers pass to Throw, except FwpmFreeMemory0, which
    /// returns nothing, and engine close and transaction abort, whose results are ignored.
    /// </summary>
    private static class Native {
        [DllImport("fwpuclnt.dll", EntryPoint = "FwpmEngineOpen0", CharSet = CharSet.Unicode, ExactSpelling = true)] internal static extern uint FwpmEngineOpen0(string? server, uint auth, nint identity, ref FwpmSession session, out nint engine);
        [DllImport("fwpuclnt.dll", EntryPoint = "FwpmEngineClose0", ExactSpelling = true)] internal static extern uint FwpmEngineClose0(nint engine);
        [DllImport("fwpuclnt.dll", EntryPoint = "FwpmTransactionBegin0", ExactSpelling = true)] internal static extern uint FwpmTransactionBegin0(nint engine, uint flags);
        [DllImport("fwpuclnt.dll", EntryPoint = "FwpmTransactionCommit0", ExactSpelling = true)] internal static extern uint FwpmTransactionCommit0(nint engine);
        [DllImport("fwpuclnt.dll", EntryPoint = "FwpmTransactionAbort0", ExactSpelling = true)] internal static extern uint FwpmTransactionAbort0(nint engine);
        [DllImport("fwpuclnt.dll", EntryPoint = "FwpmProviderAdd0", ExactSpelling = true)] internal static extern uint FwpmProviderAdd0(nint engine, ref FwpmProvider provider, nint sd);
        [DllImport("fwpuclnt.dll", EntryPoint = "FwpmProviderGetByKey0", ExactSpelling = true)] internal static extern uint FwpmProviderGetByKey0(nint engine, ref Guid key, out nint provider);
        [DllImport("fwpuclnt.dll", EntryPoint = "FwpmProviderDeleteByKey0", ExactSpelling = true)] internal static extern uint FwpmProviderDeleteByKey0(nint engine, ref Guid key);
        [DllImport("fwpuclnt.dll", EntryPoint = "FwpmSubLayerAdd0", ExactSpelling = true)] internal static extern uint FwpmSubLayerAdd0(nint engine, ref FwpmSubLayer layer, nint sd);
        [DllImport("fwpuclnt.dll", EntryPoint = "FwpmSubLayerGetByKey0", ExactSpelling = true)] internal static extern uint FwpmSubLayerGetByKey0(nint engine, ref Guid key, out nint layer);
        [DllImport("fwpuclnt.dll", EntryPoint = "FwpmSubLayerDeleteByKey0", ExactSpelling = true)] internal static extern uint FwpmSubLayerDeleteByKey0(nint engine, ref Guid key);
        [DllImport("fwpuclnt.dll", EntryPoint = "FwpmFilterAdd0", ExactSpelling = true)] internal static extern uint FwpmFilterAdd0(nint engine, ref FwpmFilter filter, nint sd, nint id);
        [DllImport("fwpuclnt.dll", EntryPoint = "FwpmFilterGetByKey0", ExactSpelling = true)] internal static extern uint FwpmFilterGetByKey0(nint engine, ref Guid key, out nint filter);
        [DllImport("fwpuclnt.dll", EntryPoint = "FwpmFilterDeleteByKey0", ExactSpelling = true)] internal static extern uint FwpmFilterDeleteByKey0(nint engine, ref Guid key);
        [DllImport("fwpuclnt.dll", EntryPoint = "FwpmFreeMemory0", ExactSpelling = true)] internal static extern void FwpmFreeMemory0(ref nint pointer);
    }
}
