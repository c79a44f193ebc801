/*
 * Immutable records describing a WFP filter: key, address family, action, weight, flags and a list
 * of kind/value conditions.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Lanlato.Access.Core;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Lanlato.Agent.Windows;

public sealed record AccessWfpCondition(AccessWfpConditionKind Kind, string Value);

/// <summary>
/// Record equality compares the Conditions array by reference, not by its elements.
/// </summary>
public sealed record AccessWfpFilterSpec(Guid FilterKey,
    AccessWfpAddressFamily AddressFamily, AccessWfpAction Action, byte Weight,
    bool Persistent, bool ClearActionRight, AccessWfpCondition[] Conditions);
