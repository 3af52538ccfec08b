/*
 * Holds a fertilizer amount and a note for one aquarium. Id, FertilizerId and Amount are each
 * nullable and may be left unset.
 */
namespace AquariumAssistant.Domain.Models;

public class Fertilization
{
    public int? Id { get; set; }
    public int AquariumId { get; set; }
    public int? FertilizerId { get; set; }
    public double? Amount { get; set; }
    public string Note { get; set; } = string.Empty;
}
