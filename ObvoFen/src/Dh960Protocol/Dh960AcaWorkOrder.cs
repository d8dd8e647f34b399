/*
 * A work order of the Dh960 kind that also carries one settable RawData value named Aca, with no
 * behaviour of its own.
 */
using ObvoFen.Common;

namespace ObvoFen.Dh960Protocol
{
	public class Dh960AcaWorkOrder: Dh960WorkOrder
	{		
		#region Public members
		  // Auxiliary properties
		  
    public RawData Aca { get; set; }
		
    #endregion Public members
		
		#region Constructors & Destructors

    public Dh960AcaWorkOrder() { }
    
    #endregion Constructors & Destructors
	}
	
}
