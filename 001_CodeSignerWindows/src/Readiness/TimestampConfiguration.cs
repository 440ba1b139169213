/*
 * Pairs a timestamp configuration status with a server Uri that may be null.
 */
namespace CodeSigner.Windows.Readiness;

public sealed record TimestampConfiguration(TimestampConfigurationStatus Status, Uri? Uri);
