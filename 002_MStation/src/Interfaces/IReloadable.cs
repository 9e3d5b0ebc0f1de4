/*
 * One bool Reload method for types that can be reloaded.
 */
namespace MStation.Interfaces
{
    public interface IReloadable
    {
        bool Reload();
    }
}
