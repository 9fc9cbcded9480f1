/*
 * Converts resource-discovery entities into SDK transfer objects. Mapperly supplies the bodies of
 * the partial methods. ToGenericResourceDto runs that base mapping first and then overwrites the
 * tags, the nullable address strings and all parent data by hand. Parent data is flattened into
 * parallel lists that share one order.
 */
using System.Runtime.CompilerServices;
using Riok.Mapperly.Abstractions;
using MibeNex.ResourceDiscovery.Entities;
using Alvezo.MibeNex.Sdk.Models;
using Alvezo.MibeNex.Sdk.Utils;

namespace MibeNex.ResourceDiscovery.Mappings;

[Mapper(
    PreferParameterlessConstructors = true, 
    UseReferenceHandling = false,
    UseDeepCloning = false,
    ThrowOnPropertyMappingNullMismatch = false,
    ThrowOnMappingNullMismatch = false,
    EnumMappingStrategy = EnumMappingStrategy.ByName,
    EnumMappingIgnoreCase = true
)]
public partial class ResourceDiscoveryMapper
{
    public GenericResourceDto ToGenericResourceDto(GenericResourceEntity source)
    {
        var resourceDto = MapToGenericResourceDtoBase(source);
        // Tags are built by hand so that IsSystemDefined comes from the link row rather than the
        // tag. Each link's Tag must be loaded, because it is read without a null check.
        resourceDto.Tags = source.ResourceTags.Select(rt => new TagDto
        {
            Id = rt.Tag.Id,
            Name = rt.Tag.Name,
            TagCategory = rt.Tag.TagCategory,
            Description = rt.Tag.Description,
            IsSystemDefined = rt.IsSystemDefined
        }).ToList();
        resourceDto.DNSNameOrIP = source.DNSNameOrIP ?? String.Empty;
        resourceDto.ProxyPath = source.ProxyPath ?? String.Empty;
        // ParentIds reads the foreign key on each link row, so it does not depend on the Parent
        // navigation being loaded.
        resourceDto.ParentIds = source.ParentRelationships != null 
            ? source.ParentRelationships.Select(pr => pr.ParentId).ToList() 
            : new List<Guid>();
        // ParentNames, ParentTags and ParentDNSNameOrIP all enumerate ParentRelationships in the
        // same order, so index i in each list describes the same parent as ParentIds[i].
        resourceDto.ParentNames = source.Parents != null
            ? source.Parents.Select(pr => pr.Name ?? String.Empty).ToList()
            : new List<string>();
        resourceDto.ParentTags = MapParentTags(source);
        resourceDto.ParentDNSNameOrIP = source.Parents != null 
            ? source.Parents.Select(pr => pr.DNSNameOrIP ?? String.Empty).ToList() 
            : new List<string>();
        return resourceDto;
    }

    /// <summary>
    /// The values this base mapping sets for Tags, DNSNameOrIP, ProxyPath and the parent lists are
    /// replaced in ToGenericResourceDto.
    /// </summary>
    private partial GenericResourceDto MapToGenericResourceDtoBase(GenericResourceEntity source);

    public partial TagDto ToTagDto(TagEntity source);

    public partial ResourceStateDto ToResourceStateDto(ResourceStateEntity source);

    public partial AttributeDto ToAttributeDto(AttributeEntity source);

    /// <summary>
    /// Builds one inner list per parent, so the outer count always matches the parent count. For
    /// example, two parents, the first tagged "a" and "b" and the second untagged, give
    /// [["a","b"],[]]. A link row without a loaded Tag contributes an empty string.
    /// </summary>
    private static ICollection<IReadOnlyList<string>> MapParentTags(GenericResourceEntity src)
    {
        if (src.Parents == null) return new List<IReadOnlyList<string>>();
        return [.. src.Parents.Select(pr =>
        {
            if (pr.ResourceTags == null) return (IReadOnlyList<string>)new List<string>();
            return [.. pr.ResourceTags.Select(rt => rt.Tag != null ? rt.Tag.Name : String.Empty)];
        })];
    }
}
