/*
 * Holds one maintenance log entry for an aquarium, dated by LogDate. Each nullable field has no
 * value unless it is set, and every string starts empty rather than null.
 */
namespace AquariumAssistant.Domain.Entities;

public class Maintenance
{
    public int Id { get; set; }
    public int AquariumId { get; set; }
    public DateTime LogDate { get; set; }
    public string LogType { get; set; } = string.Empty;
    public int? FertilizerId { get; set; }
    public string FertilizerName { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public double? Amount { get; set; }
    public double? WaterChangePercent { get; set; }
    public bool? IsRegular { get; set; }
    public string CO2Action { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}
