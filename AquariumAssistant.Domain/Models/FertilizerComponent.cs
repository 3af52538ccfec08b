/*
 * Pairs a fertilizer with one element and a MgPerMl quantity. Element has a non-nullable type but
 * is null until it is assigned.
 */
using AquariumAssistant.Domain.Entities;

namespace AquariumAssistant.Domain.Models;

public class FertilizerComponent
{
    public int Id { get; set; }
    public int FertilizerId { get; set; }
    public int ElementId { get; set; }
    public Element Element { get; set; } = null!;
    public double MgPerMl { get; set; }
}
