/*
 * The network endpoint settings the transport library reads and saves as JSON, and the managed
 * endpoints it ships with.
 */
namespace RalnoTix.Windows.Bridge;

internal sealed record NetworkOperationsSettings(string CoordUrl, string RelayUrl, string AuthKey);

internal sealed record ManagedNetworkEndpoints(string? CoordUrl, string? RelayUrl);
