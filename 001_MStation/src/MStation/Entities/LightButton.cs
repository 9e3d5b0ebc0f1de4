/*
 * Positional record struct for a light button, with devices and instruction held as plain strings.
 */
namespace MStation.Entities;
public record struct LightButton(
        int id,
        string? name,
        string? group_name,
        string? devices,
        string? instruction,
        int? sort,
        string? remark,
        int deleted);
