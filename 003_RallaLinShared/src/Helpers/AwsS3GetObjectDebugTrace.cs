/*
 * Offers a GetObject probe method whose body is empty, so calls to it have no effect and write
 * nothing.
 */
namespace RallaLin.Shared.Helpers
{
	/// <summary>
	/// Intentionally does not write to disk or console; S3 GetObject probes are ignored.
	/// </summary>
	public static class AwsS3GetObjectDebugTrace
	{
		public static void WriteGetObjectProbe(
			string sourceTag,
			string regionSystemName,
			string regionDisplayName,
			string bucketName,
			string objectKey,
			string awsAccessKeyId,
			string awsSecretAccessKey)
		{
		}
	}
}
