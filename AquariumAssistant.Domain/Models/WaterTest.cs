/*
 * Holds water test data for one aquarium. Unlike WaterTestSession, Id and TestDate are nullable,
 * though TestDate still defaults to the local time at construction.
 */
using AquariumAssistant.Domain.Entities;

namespace AquariumAssistant.Domain.Models;

public class WaterTest
{
    public int? Id { get; set; }
    public int AquariumId { get; set; }
    public DateTime? TestDate { get; set; } = DateTime.Now;
    public string Note { get; set; } = string.Empty;
    public List<WaterTestResult> Results { get; set; } = new();
}
