/*
 * Positional record struct for one light entry, compared by value across all fields.
 */
namespace MStation.Entities;
public record struct Light(
        int id,
        string? name,
        string? group_name,
        string? judgement,
        int? sort,
        string? remark,
        int deleted);
