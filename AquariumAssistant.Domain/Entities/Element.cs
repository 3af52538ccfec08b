/*
 * An element entry, identified by Symbol, that fertilizer components, profile rows and test types
 * point to.
 */
namespace AquariumAssistant.Domain.Entities;

/// <summary>
/// Because this is a record, two instances with equal Id, Symbol and Name compare equal. The
/// fertilizer test relies on this when it looks for stored elements in a separately read list.
/// </summary>
public record Element
{
    public int Id { get; set; }
    public string Symbol { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}
