/*
 * Date and time format strings for the TimeStampHelper kinds. The file and folder formats hold no
 * characters that are invalid in file names.
 */
namespace RallaLin.Shared.Text
{
    public static class FormatStrings
    {
        public const string TimeStamp = "yyyyMMdd_HHmmss";
        public const string TimestampTime = "HH:mm:ss";
        public const string TimeStampDate = "yyyy-MM-dd";
        public const string TimeStampFolder = "yyyy-MM-dd_HH-mm-ss";
    }
}
