/*
 * Extends Dh971WorkOrder with a result code from enReportResult and an enErrCode error value; both
 * are plain fields exposed through read-write properties.
 */
using ZVEIOBJECTSLIBLib;



namespace ObvoFen.Dh971Protocol
{
	public class Dh971Report : Dh971WorkOrder
	{
		public enum enReportResult { None = 0,
							   Ok = 1, 
							   Nack = 2,
							   Timeout = 3,
							   InvalidItem = 4,
							   InvalidData = 5,
							   NotConnected = 6,};
		/// <summary>
		/// Left unset, this starts as None, the enum's zero value.
		/// </summary>
		protected enReportResult overallResult_;

		protected enErrCode dhErrCode_;

		public enReportResult OverallResult
		{
			get { return overallResult_; }
			set	{ overallResult_ = value; }
		}


		public enErrCode DhErrCode
		{
			get { return dhErrCode_; }
			set	{ dhErrCode_ = value; }
		}


		public Dh971Report()
		{
		}

    }


}
