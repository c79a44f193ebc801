/*
 * Reads one IPC frame as a JsonDocument by delegating to IpcFrame.ReadWithInitialWaitAsync with a
 * ten-second and a two-second limit.
 */
using Lanlato.Agent.Core;
using System.IO;
using System.Text.Json;

namespace Lanlato.Agent.Windows;

public static class AccessBrokerInteractiveFrames
{
    public static Task<JsonDocument> ReadAsync(Stream stream, CancellationToken cancellation = default)
        => IpcFrame.ReadWithInitialWaitAsync(
            stream,
            TimeSpan.FromSeconds(10),
            TimeSpan.FromSeconds(2),
            cancellation: cancellation);
}
