/*
 * An aquarium record with its name, volume, default water-change share and description. ProfileId
 * optionally links it to a Profile.
 */
namespace AquariumAssistant.Domain.Entities;

public class Aquarium
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public double Volume { get; set; }
    public double DefaultWaterChangePercent { get; set; }
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Null means no profile. The reference-list test expects a ProfileId of 0 to be read back as
    /// null after saving.
    /// </summary>
    public int? ProfileId { get; set; }
    public Profile? Profile { get; set; }
}
