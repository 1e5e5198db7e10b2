/*
 * Process exit codes from Main: zero for success, negatives for failures.
 */
namespace FTM.Convert_32bit
{
		public enum ReturnCode
	{
		Success = 0,
		Error = -1,
		NoConverter = -2,
		IntegrityCheckFailed = -3,
		SecurityException = -4,
		DiscFull = -5
	}
}
