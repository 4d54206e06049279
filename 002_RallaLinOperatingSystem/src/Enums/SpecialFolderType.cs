/*
 * Gives two folder kinds fixed integer values.
 */
namespace RallaLin.OperatingSystem.Enums
{
    public enum SpecialFolderType
    {
        System = 37,
        Windows = 36
    }
}
