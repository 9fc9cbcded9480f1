/*
 * Defines the channel row that the sample module adds, queries and deletes, keyed by an int Id
 * through IEntity<int>; its string properties default to empty.
 */
using MibeNex.Shared.Interfaces;

namespace SampleModule.Entities;

public class MediaChannelEntity : IEntity<int>
{
    public int Id { get; set; }

    public string RenamedDummyElement { get; set; } = string.Empty;

    /// <summary>
    /// Name of the channel
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Description of the channel
    /// </summary>
    public string Description { get; set; } = string.Empty;

}
