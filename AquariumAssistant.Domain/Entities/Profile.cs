/*
 * A named profile whose ProfileElements rows give one Amount per element.
 */
namespace AquariumAssistant.Domain.Entities;

public class Profile
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty list, so adding rows needs no null check.
    /// </summary>
    public List<ProfileElement> ProfileElements { get; set; } = new();
}
