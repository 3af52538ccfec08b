namespace AquariumAssistant.Infrastructure;

/// <summary>
/// Exception thrown when a database migration fails.
/// </summary>
public class MigrationException(string message, Exception innerException) : Exception(message, innerException);
