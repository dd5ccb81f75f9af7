/*
 * An exception type that carries a BriviRixData record, plus static helpers that turn an exception
 * into tab-separated log lines. For a BriviRix, the lines come in this order: the generic
 * exception lines, then the record's lines, then the inner exception's lines.
 */
using System;
using System.Collections;
using System.Reflection;


namespace Prirelix.BriviRix
{

	public class BriviRix : Exception
	{

		private BriviRixData _data;

		#region Constructors (4)

		/// <summary>
		/// The constructors without a data argument create a fresh record, so its timestamp is the
		/// exception's construction time.
		/// </summary>
		public BriviRix(string msg, Exception ex) : base(msg, ex)
		{
			_data = new BriviRixData();
		}

		public BriviRix(string msg) : base(msg)
		{
			_data = new BriviRixData();
		}

		public BriviRix(BriviRixData data, string msg, Exception ex) : base(msg, ex)
		{
			_data = data;
		}

		public BriviRix(BriviRixData data, string msg) : base(msg)
		{
			_data = data;
		}

		#endregion

		#region Public Properties (1)

		public BriviRixData ExceptionData
		{
			get
			{
				return _data;
			}
			set
			{
				_data = value;
			}
		}

		#endregion

		#region Public Static Methods (2)

		public static ArrayList GetExceptionLogEntries(BriviRix ex)
		{
			ArrayList entries = new ArrayList();
			if (ex != null)
			{
				// The cast selects the Exception overload; without it this call would recurse into
				// itself forever.
				entries.AddRange(GetExceptionLogEntries((Exception)ex));
				entries.AddRange(ex.ExceptionData.GetLogEntries());
				// InnerException is typed Exception, so this binds to the plain overload: even a
				// BriviRix inner exception contributes only its five generic lines, and deeper
				// exceptions are not walked.
				entries.AddRange(GetExceptionLogEntries(ex.InnerException));
			}
			return entries;
		}

		public static ArrayList GetExceptionLogEntries(Exception ex)
		{
			ArrayList entries = new ArrayList();

			if (ex != null)
			{
				entries.Add("Exception Type:\t" + ex.GetType().ToString());
				entries.Add("Error message:\t" + ex.Message);
				entries.Add("Source:\t" + ex.Source);
				entries.Add("Stack:\t" + ex.StackTrace);
				MethodBase targetSite = ex.TargetSite;
				entries.Add("Method:\t" + (targetSite != null ? targetSite.Name : string.Empty));
			}

			return entries;
		}

		#endregion

	}
}
