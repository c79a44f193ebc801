using System.Globalization;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lanlato.Access.Core;
using Lanlato.Agent.Core;
using Microsoft.Win32;
namespace Lanlato.Agent.Windows;[SupportedOSPlatform("windows")]public sealed class AccessClientSetupEnrollment{private const string RegistryPath=@"Software\Albelio\Lanlato3\AccessEnrollment";private const string RegistryValue="PendingCode";private readonly byte[] binding;public string DisplayName{get;}private AccessClientSetupEnrollment(byte[] data,string displayName){binding=data;DisplayName=displayName;}private static bool ValidDisplayName(string value)=>!string.IsNullOrWhiteSpace(value)&&value.Length<=120&&value==value.Trim()&&!value.Any(character=>char.IsControl(character)||char.GetUnicodeCategory(character) is UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator or UnicodeCategory.Format);private sealed record SetupRecord(int SchemaVersion,Guid InstallationId,string DisplayName);}
