/*
 * Extends ILog with helpers for reporting and log setup. ExceptionReport writes an optional
 * warning, then the message and stack trace of an exception and of each nested inner exception
 * under diagnostic categories, using "Empty" for null values. BeginLog returns a banner stamped
 * with the local date and time, and ReplaceSpecialCharacters expands %Data% to the common
 * application data folder.
 */
using Common.Interfaces;
using System;

namespace Common
{
	public static class LogExtensions
	{
		public static void ExceptionReport(this ILog self, Exception ex, string warnMessage = null)
		{
			if(warnMessage != null)
				self.Warn("{0}", warnMessage);

			self.Diag("Common.Exception" , "{0}", ex.Message ?? "Empty");
			self.Diag("Common.StackTrace", "{0}", ex.StackTrace ?? "Empty");

			var inner = ex.InnerException;
			// Inner exceptions are numbered from 1, outermost first.
			int count = 1;
			while (inner != null)
			{
				self.Diag("Common.Exception"	, "Inner exception #{0}: {1}"	, count, inner.Message ?? 	"Empty");
				self.Diag("Common.StackTrace"	, "Inner exception #{0} trace: {1}"	, count, inner.StackTrace ?? "Empty");

				inner = inner.InnerException;
				count++;
			}
		}

		public static string BeginLog(this ILog self)
		{
			var now = DateTime.Now;
			return	"================================================================================" +
					"\r\n" +
					"New log started at " + now.ToShortDateString() + ", " + now.ToShortTimeString() +
					"\r\n" +
					"================================================================================" +
					Environment.NewLine;
		}

		public static string ReplaceSpecialCharacters(this ILog self,string pathString)
		{
			var commonApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
			return pathString.Replace("%Data%", commonApplicationData);
		}
	}
}
