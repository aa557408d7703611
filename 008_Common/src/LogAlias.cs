/*
 * Wraps another ILog and puts the alias in parentheses in front of each Warn, Debug and Diag
 * message, so with alias "Net" the message "started" is passed on as "(Net) started". Category
 * checks are forwarded unchanged.
 */
using Common.Interfaces;

namespace Common
{
	public class LogAlias : ILog
	{
		#region ILog Implementation

		public void Warn(string msg, params object[] args)
		{
			this.Log.Warn(this.Alias + msg, args);
		}
		public void Debug(string msg, params object[] args)
		{
			this.Log.Debug(this.Alias + msg, args);
		}
		public void Diag(string category, string msg, params object[] args)
		{
			this.Log.Diag(category, this.Alias + msg, args);
		}
		public bool IsDiagCategoryEnabled(string category)
		{
			return this.Log.IsDiagCategoryEnabled(category);
		}

		#endregion

		#region Private Data

		private string Alias;
		private ILog Log;

		#endregion

		#region Constructors

		public LogAlias(ILog passthrough, string alias)
		{
			// The prefix is joined to the format string itself, so it goes through the same
			// formatting as msg.
			this.Alias = string.Format("({0}) ", alias);
			this.Log = passthrough;
		}

		#endregion
	}
}
