/*
 * Reads, adds and deletes single-host routes in the Windows IP routing table through the IP Helper
 * functions in iphlpapi.dll. Each public operation first runs Validate, which turns the request
 * into an address, prefix length, interface index and address family. Read and Delete then marshal
 * the whole forward table for that family and match rows on index, prefix length and address. Add
 * calls Read first, so an existing route is refused before the native create. The constructor
 * compares struct layouts with the expected native sizes before any of this can run.
 */
namespace Lanlato.Agent.Windows;

/// <summary>
/// One route row as reported back, with DestinationPrefix as "address/length" text and each native
/// flag byte mapped to true when it is nonzero.
/// </summary>
public sealed record AccessRouteObservation(
    string DestinationPrefix,
    string InterfaceAlias,
    uint InterfaceIndex,
    string NextHop,
    uint Metric,
    uint Protocol,
    bool Loopback,
    bool AutoconfigureAddress,
    bool Publish,
    bool Immortal);

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsAccessRouteAdapter : IAccessRouteAdapter
{
    /// <summary>
    /// AfInet and AfInet6 are the Windows address family values, RouteProtocolNetMgmt is the
    /// protocol written into created rows, and ErrorNotFound is the code that ReadRows treats as an
    /// empty table.
    /// </summary>
    const ushort AfInet=2, AfInet6=23; const uint RouteProtocolNetMgmt=3, ErrorNotFound=1168;

    /// <summary>
    /// Overlays the IPv4 and IPv6 socket address forms in 28 bytes: Part0 at offset 4 holds the
    /// IPv4 address, Part1 and Part2 hold the 16 IPv6 address bytes at 8 to 23, and ScopeId sits at
    /// 24.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit,Pack=4,Size=28)]
    struct SockaddrInet { [System.Runtime.InteropServices.FieldOffset(0)] public ushort Family; [System.Runtime.InteropServices.FieldOffset(2)] public ushort Port;
        [System.Runtime.InteropServices.FieldOffset(4)] public uint Part0; [System.Runtime.InteropServices.FieldOffset(8)] public ulong Part1;
        [System.Runtime.InteropServices.FieldOffset(16)] public ulong Part2; [System.Runtime.InteropServices.FieldOffset(24)] public uint ScopeId;
        /// <summary>
        /// Bytes are packed with BitConverter in machine order and Address unpacks them the same
        /// way, so the network-order bytes round trip unchanged; Port stays 0, and a scope id
        /// outside the uint range throws OverflowException.
        /// </summary>
        public static SockaddrInet From(System.Net.IPAddress address)=>new(){Family=address.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork?AfInet:AfInet6,
            Part0=address.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork?System.BitConverter.ToUInt32(address.GetAddressBytes()):0,
            ScopeId=address.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork?0:checked((uint)address.ScopeId),
            Part1=address.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork?0:System.BitConverter.ToUInt64(address.GetAddressBytes(),0),
            Part2=address.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork?0:System.BitConverter.ToUInt64(address.GetAddressBytes(),8)};
    }
    /// <summary>
    /// The 28-byte address plus one length byte is padded to 32 bytes.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential,Pack=4,Size=32)]
    struct IpAddressPrefix { public SockaddrInet Prefix; public byte PrefixLength; }
    struct MibIpForwardRow2 { public ulong InterfaceLuid; public uint InterfaceIndex; public IpAddressPrefix DestinationPrefix; public SockaddrInet NextHop;
        public byte SitePrefixLength; public uint ValidLifetime, PreferredLifetime, Metric, Protocol; public byte Loopback, AutoconfigureAddress, Publish, Immortal; public uint Age, Origin; }
    /// <summary>
    /// Only the first row is declared; ReadRows locates later rows from the offset of Table
    /// (expected 8) plus the row size.
    /// </summary>
    struct MibIpForwardTable2 { public uint NumEntries; public MibIpForwardRow2 Table; }
    static class Native {
        [System.Runtime.InteropServices.DllImport("iphlpapi.dll")] internal static extern void InitializeIpForwardEntry(ref MibIpForwardRow2 row);
        [System.Runtime.InteropServices.DllImport("iphlpapi.dll")] internal static extern uint GetIpForwardTable2(ushort family,out System.IntPtr table);
        [System.Runtime.InteropServices.DllImport("iphlpapi.dll")] internal static extern uint CreateIpForwardEntry2(ref MibIpForwardRow2 row);
        [System.Runtime.InteropServices.DllImport("iphlpapi.dll")] internal static extern uint DeleteIpForwardEntry2(ref MibIpForwardRow2 row);
        [System.Runtime.InteropServices.DllImport("iphlpapi.dll")] internal static extern void FreeMibTable(System.IntPtr memory); }

    /// <summary>
    /// Returns the marshalled sizes of the three structs and the offset of Table, which the
    /// constructor requires to be (28, 32, 104, 8).
    /// </summary>
    internal static (int,int,int,int) AbiLayoutForTests()=>
        (System.Runtime.InteropServices.Marshal.SizeOf<SockaddrInet>(), System.Runtime.InteropServices.Marshal.SizeOf<IpAddressPrefix>(),
         System.Runtime.InteropServices.Marshal.SizeOf<MibIpForwardRow2>(), System.Runtime.InteropServices.Marshal.OffsetOf<MibIpForwardTable2>(nameof(MibIpForwardTable2.Table)).ToInt32());
    public WindowsAccessRouteAdapter() { var abi=AbiLayoutForTests(); if(abi!=(28,32,104,8)) throw new PlatformNotSupportedException("Windows IP Helper ABI rejected."); }

    sealed record ValidatedRoute(System.Net.IPAddress Address,byte PrefixLength,uint InterfaceIndex,ushort Family);
    /// <summary>
    /// Zero matches gives null, and more than one throws rather than picking one; the alias in the
    /// result comes from the request, not from the table.
    /// </summary>
    public AccessRouteObservation? Read(AccessWindowsRoute route)
    { var validated=Validate(route); var rows=ReadRows(validated.Family).Where(row=>row.InterfaceIndex==validated.InterfaceIndex&&row.DestinationPrefix.PrefixLength==validated.PrefixLength&&Address(row.DestinationPrefix.Prefix).Equals(validated.Address)).ToArray(); if(rows.Length>1) throw new System.IO.InvalidDataException("Access route ownership is ambiguous."); return rows.Length==0?null:Observe(rows[0],route.InterfaceAlias); }
    public void Add(AccessWindowsRoute route)
    {
        var validated=Validate(route); if(Read(route)!=null) throw new System.IO.InvalidDataException("Access route already exists.");
        // InitializeIpForwardEntry fills the native defaults first, and the fields set afterwards
        // override them.
        var row=default(MibIpForwardRow2); Native.InitializeIpForwardEntry(ref row); row.InterfaceIndex=validated.InterfaceIndex;
        row.DestinationPrefix=new(){Prefix=SockaddrInet.From(validated.Address),PrefixLength=validated.PrefixLength};
        // The next hop is the all-zero address of the route's own family.
        row.NextHop=SockaddrInet.From(validated.Address.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork?System.Net.IPAddress.Any:System.Net.IPAddress.IPv6Any);
        row.SitePrefixLength=validated.PrefixLength; row.Metric=route.Metric; row.Protocol=RouteProtocolNetMgmt; row.Loopback=0; row.AutoconfigureAddress=0; row.Publish=0; row.Immortal=0;
        ThrowOnError(Native.CreateIpForwardEntry2(ref row),"create");
    }
    /// <summary>
    /// Unlike Read, both zero and several matches throw; the row is deleted exactly as it was read
    /// back, so fields this code never sets come from the system.
    /// </summary>
    public void Delete(AccessWindowsRoute route)
    { var validated=Validate(route); var rows=ReadRows(validated.Family).Where(row=>row.InterfaceIndex==validated.InterfaceIndex&&row.DestinationPrefix.PrefixLength==validated.PrefixLength&&Address(row.DestinationPrefix.Prefix).Equals(validated.Address)).ToArray(); if(rows.Length!=1) throw new System.IO.InvalidDataException("Access route deletion ownership rejected."); var row=rows[0]; ThrowOnError(Native.DeleteIpForwardEntry2(ref row),"delete"); }
    static AccessRouteObservation Observe(MibIpForwardRow2 row,string alias)=>new($"{Address(row.DestinationPrefix.Prefix)}/{row.DestinationPrefix.PrefixLength}",alias,row.InterfaceIndex,Address(row.NextHop).ToString(),row.Metric,row.Protocol,row.Loopback!=0,row.AutoconfigureAddress!=0,row.Publish!=0,row.Immortal!=0);
    /// <summary>
    /// The alias must pass CreateTunnelNameIsValid and the metric must be exactly 1.
    /// </summary>
    static ValidatedRoute Validate(AccessWindowsRoute route)
    { ArgumentNullException.ThrowIfNull(route); if(!AccessWindowsDataplanePlan.CreateTunnelNameIsValid(route.InterfaceAlias)||route.Metric!=1) throw new System.IO.InvalidDataException("Access route rejected.");
      int slash=route.DestinationPrefix.LastIndexOf('/');
      // slash<1 rejects a missing or leading slash, and the length must be 32 for IPv4 or 128 for
      // IPv6; the text must also equal the parsed address's own formatting, so "2001:DB8::1/128"
      // fails because it formats as "2001:db8::1/128".
      if(slash<1||!System.Net.IPAddress.TryParse(route.DestinationPrefix[..slash],out var address)||!byte.TryParse(route.DestinationPrefix[(slash+1)..],out var prefix)||prefix!=(address.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork?32:128)||route.DestinationPrefix!=$"{address}/{prefix}") throw new System.IO.InvalidDataException("Access route prefix rejected.");
      // Names are compared ignoring case; zero or several matching interfaces are both rejected.
      var interfaces=System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().Where(item=>string.Equals(item.Name,route.InterfaceAlias,StringComparison.OrdinalIgnoreCase)).ToArray(); if(interfaces.Length!=1) throw new System.IO.InvalidDataException("Access route interface rejected.");
      System.Net.NetworkInformation.IPInterfaceProperties properties=interfaces[0].GetIPProperties();
      int index;
      try {
          // The index comes from the properties of the route's family; missing properties give 0,
          // which the check below rejects, and a query failure is rethrown as
          // InvalidDataException.
          index = address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
              ? properties.GetIPv4Properties()?.Index ?? 0
              : properties.GetIPv6Properties()?.Index ?? 0;
      } catch (System.Net.NetworkInformation.NetworkInformationException caught) {
          throw new System.IO.InvalidDataException("Access route interface rejected.", caught);
      }
      if(index<=0) throw new System.IO.InvalidDataException("Access route interface rejected.");
      return new(address,prefix,checked((uint)index),address.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork?AfInet:AfInet6); }
    static MibIpForwardRow2[] ReadRows(ushort family)
    { uint result=Native.GetIpForwardTable2(family,out var table); if(result==ErrorNotFound) return Array.Empty<MibIpForwardRow2>(); ThrowOnError(result,"read");
      // The entry count is read from the first four bytes and must lie in 0 to 65,536; row i is
      // copied from offset + i * row size, and FreeMibTable in finally runs even when copying
      // throws.
      try { int count=System.Runtime.InteropServices.Marshal.ReadInt32(table); if(count<0||count>65_536) throw new System.IO.InvalidDataException("Access route table exceeds bounds."); int offset=System.Runtime.InteropServices.Marshal.OffsetOf<MibIpForwardTable2>(nameof(MibIpForwardTable2.Table)).ToInt32(); int s=System.Runtime.InteropServices.Marshal.SizeOf<MibIpForwardRow2>(); var rows=new MibIpForwardRow2[count]; for(int index=0;index<count;index++) rows[index]=System.Runtime.InteropServices.Marshal.PtrToStructure<MibIpForwardRow2>(System.IntPtr.Add(table,checked(offset+index*s))); return rows; } finally { Native.FreeMibTable(table); } }
    /// <summary>
    /// IPv4 uses the low four bytes of Part0; IPv6 joins Part1 and Part2 into 16 bytes with
    /// ScopeId; any other family throws.
    /// </summary>
    static System.Net.IPAddress Address(SockaddrInet value) { if(value.Family==AfInet) return new(System.BitConverter.GetBytes(value.Part0).AsSpan(0,4)); if(value.Family==AfInet6) { Span<byte> bytes=stackalloc byte[16]; System.BitConverter.TryWriteBytes(bytes[..8],value.Part1); System.BitConverter.TryWriteBytes(bytes[8..],value.Part2); return new(bytes,value.ScopeId); } throw new System.IO.InvalidDataException("Access route address family rejected."); }
    /// <summary>
    /// Every nonzero native result becomes an exception, with the operation name and the code in
    /// the message.
    /// </summary>
    static void ThrowOnError(uint error,string operation) { if(error!=0) throw new System.InvalidOperationException($"Windows Access route {operation} failed ({error})."); }
}
