namespace Zalrodex.Readers.PCSC;

/// <summary>
/// A card answered a command with an unexpected status, or could not be reached.
/// </summary>
public class InvalidSCResponseException(string message) : Exception(message);
