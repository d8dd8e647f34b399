/*
 * Adds a report result of type Dh960Report.enReportResult to a Dh960 work order item.
 */
namespace ObvoFen.Dh960Protocol
{
    public class Dh960ReportItem : Dh960WorkOrderItem
    {
        protected Dh960Report.enReportResult result_;

        public Dh960Report.enReportResult Result
        {
            get { return result_; }
            set { result_ = value; }
        }
    }
}
