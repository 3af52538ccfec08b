/*
 * Pairs a profile with one element and an amount. Element has a non-nullable type but is null
 * until it is assigned.
 */
namespace AquariumAssistant.Domain.Entities;

public class ProfileElement
{
    public int Id { get; set; }
    public int ProfileId { get; set; }
    public int ElementId { get; set; }
    public Element Element { get; set; } = null!;
    public double Amount { get; set; }
}
