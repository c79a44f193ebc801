using System.Text;

namespace Lanlato.Agent.Core;

public static class AgentBootIdentity
{
    /// <summary>
    /// Fixed ASCII tag ending in NUL, the same separator form used in the access-server identity
    /// hash.
    /// </summary>
    private static readonly byte[] Domain = Encoding.ASCII.GetBytes("lanlato-agent-boot-v1\0");
}
