/*
 * Describes a water parameter with its unit and an optional recommended range. Either bound of the
 * range, and the linked element, may be absent.
 */
namespace AquariumAssistant.Domain.Entities;

public class TestType
{
    public int Id { get; set; }
    public string Parameter { get; set; } = string.Empty;
    public int? ElementId { get; set; }
    public Element? Element { get; set; }
    public string Unit { get; set; } = string.Empty;
    public double? RecommendedMin { get; set; }
    public double? RecommendedMax { get; set; }
}
