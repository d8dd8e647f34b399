/*
 * Event arguments carrying a Dh960ReportItem together with two integers, Index and TotalCount;
 * each value is set through its property after the empty constructor runs.
 */
using System;


namespace ObvoFen.Dh960Protocol
{
	public class WorkOrderItemArgs:EventArgs
	{
		protected Dh960ReportItem rpt_;
		protected int index_;
		protected int totalCount_;

		public Dh960ReportItem ReportItem
		{
			get { return rpt_; }
			set { rpt_ = value; }
		}

		public int Index
		{
			get { return index_; }
			set { index_ = value; }
		}

		public int TotalCount
		{
			get { return totalCount_; }
			set { totalCount_ = value; }
		}

		public WorkOrderItemArgs()
		{
		}
	}
}
