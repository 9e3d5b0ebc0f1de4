/*
 * Repeats MapElement's seven fields, then adds five nullable strings naming the linked device, its
 * type and its parent type.
 */
namespace MStation.Entities;
public record struct MapElementV(
        long id,
        string? shape,
        string? data,
        long? device_id,
        long? sort,
        string? remark,
        long deleted,
        string? device_name,
        string? device_type_name,
        string? device_type_code,
        string? device_parent_type_name,
        string? device_parent_type_code);
