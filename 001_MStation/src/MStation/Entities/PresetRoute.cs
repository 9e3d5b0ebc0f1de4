/*
 * Declares preset route records as value types; points is held as one string and sort may be null.
 */
namespace MStation.Entities
{
	// PresetRoute
	public record struct PresetRoute(long id, string name, long camera_id, string points, long timeout, long? sort, long deleted);

	/// <summary>
	/// Same fields as PresetRoute plus camera_name.
	/// </summary>
	public record struct PresetRouteV(long id, string name, long camera_id, string points, long timeout, long? sort, long deleted, string camera_name);
}
