/*
 * Holds a CO2 action and a note for one aquarium. Id is nullable, so it may be unset.
 */
namespace AquariumAssistant.Domain.Models;

public class Co2Generation
{
    public int? Id { get; set; }
    public int AquariumId { get; set; }
    public string CO2Action { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}
