/*
 * A do-nothing ILog: every message is discarded and every diagnostic category reports as disabled.
 * Default lazily creates one shared instance.
 */
using Common.Interfaces;

namespace Common
{
	public class NullLog : ILog
	{
		public static ILog Default { get { return defaultInstance ?? (defaultInstance = new NullLog()); } }
		private static ILog defaultInstance;

		public void Warn(string msg, params object[] args)
		{
		}
		public void Debug(string msg, params object[] args)
		{
		}

		public void Diag(string category, string msg, params object[] args)
		{
		}

		public bool IsDiagCategoryEnabled(string category)
		{
			return false;
		}
	}
}
