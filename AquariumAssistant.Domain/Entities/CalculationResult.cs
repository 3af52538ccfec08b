/*
 * Holds three calculated double values, named Gh, Ca and Mg.
 */
namespace AquariumAssistant.Domain.Entities;

public class CalculationResult
{
    public double Gh { get; set; }
    public double Ca { get; set; }
    public double Mg { get; set; }
}
