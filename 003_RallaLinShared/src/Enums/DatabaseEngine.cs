/*
 * Database engine a tool works against; every value other than Enterprise counts as Core.
 */
namespace RallaLin.Shared.Enums
{
    public enum DatabaseEngine
    {
        Core,
        Enterprise
    }
}
