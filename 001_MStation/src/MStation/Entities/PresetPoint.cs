/*
 * Declares preset point records as value types whose positional fields get compiler-generated
 * value equality.
 */
namespace MStation.Entities
{
	// PresetPoint
	public record struct PresetPoint(long id, long camera_id, long point_id, string point_name, string data, string photo, long deleted);

	/// <summary>
	/// Same fields as PresetPoint plus camera_name, so the two types don't convert implicitly.
	/// </summary>
	public record struct PresetPointV(long id, long camera_id, long point_id, string point_name, string data, string photo, long deleted, string camera_name);
}
