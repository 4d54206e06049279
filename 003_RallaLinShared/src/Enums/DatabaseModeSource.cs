/*
 * Where a resolved database engine came from.
 */
namespace RallaLin.Shared.Enums
{
    public enum DatabaseModeSource
    {
    }
}
