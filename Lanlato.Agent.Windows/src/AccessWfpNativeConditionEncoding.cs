/*
 * One condition encoded for native WFP: field key, type, scalar, bytes.
 */
namespace Lanlato.Agent.Windows;

public sealed record AccessWfpNativeConditionEncoding(AccessWfpConditionKind Kind, Guid FieldKey,
    AccessWfpNativeDataType DataType, ulong Scalar, byte[] Data);
