/*
 * Defines serializable messages: a Result with a status code, an untyped value and a Version that
 * the constructor sets to 1, plus a GroupEvent pairing a gevent with data.
 */
using System;

namespace Shared
{
	[Serializable]
	public class Result
	{
		public ResultCode Code;
		public int Version;
		public object Value;

		public enum ResultCode
		{
			Ok,
			Failed,
			Exception,
			GeneralError,
			ArgumentError,
			CommError,
			DecodeError,
			NotRunningError,
			NotSupportedError,
			NotFoundError,
			Invalid
		};

		public Result(ResultCode r = ResultCode.Invalid, object o = null)
		{
			Code = r;
			Value = o;
			Version = 1;
		}
	};


	[Serializable]
	public class GroupEvent
	{
		public gevent evnt;
		public object data;
	}
}
