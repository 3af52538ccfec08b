/*
 * Records a water change for one aquarium, with an optional Id and percentage.
 */
namespace AquariumAssistant.Domain.Models;

public class WaterChange
{
    public int? Id { get; set; }
    public int AquariumId { get; set; }
    public double? WaterChangePercent { get; set; }
    public string Note { get; set; } = string.Empty;
}
