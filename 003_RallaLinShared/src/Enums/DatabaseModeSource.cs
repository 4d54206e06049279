/*
 * Where a resolved database engine came from. No caller names a member yet, so only the default
 * value exists.
 */
namespace RallaLin.Shared.Enums
{
    public enum DatabaseModeSource
    {
    }
}
