/*
 * A fertilizer and its components. Each component names an Element and a MgPerMl amount.
 */
namespace AquariumAssistant.Domain.Models;

public class Fertilizer
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public List<FertilizerComponent> Components { get; set; } = new();
}
