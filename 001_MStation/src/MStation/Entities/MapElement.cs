/*
 * Positional record struct for a map element; every numeric field is 64-bit long.
 */
namespace MStation.Entities;
public record struct MapElement(
        long id,
        string? shape,
        string? data,
        long? device_id,
        long? sort,
        string? remark,
        long deleted);
