/*
 * Holds one measured value within a test session, tied to its test type. RangeInfo is optional
 * text that may be null.
 */
namespace AquariumAssistant.Domain.Entities;

public class WaterTestResult
{
    public int Id { get; set; }
    public int TestSessionId { get; set; }
    public int TestTypeId { get; set; }
    public double Value { get; set; }
    public TestType TestType { get; set; } = null!;
    public string? RangeInfo { get; set; }
}
