/*
 * Holds one work order: a type that starts as None and a list of report items. AddItem creates
 * each item, appends it and returns it for the caller to fill in. CleanUp empties the list but
 * keeps the type.
 */
using System;
using System.Collections;



namespace ObvoFen.Dh971Protocol
{
/// <summary>
/// Summary description for Dh971WorkOrder.
/// </summary>
//-------------------------------------------------------------
public class Dh971WorkOrder
{
    #region Fields
    protected enWorkOrderType orderType_;

    protected ArrayList items_ = new ArrayList();
    #endregion

    #region Constructor
    public Dh971WorkOrder()
    {
    }
    #endregion

    public enum enWorkOrderType
    {
        None,
        Read,
        Write,
        Set
    }


    #region Properties
    public enWorkOrderType Type
    {
        get
        {
            return orderType_;
        }
        set
        {
            orderType_ = value;
        }
    }

    public Dh971ReportItem AddItem()
    {
        Dh971ReportItem item = new Dh971ReportItem();
        items_.Add(item);
        return item;
    }

    /// <summary>
    /// Returns the live list itself, so changes made through it change this order.
    /// </summary>
    public ArrayList Items
    {
        get
        {
            return items_;
        }
    }

    public void CleanUp()
    {
        items_.Clear();
    }

    #endregion
}
}
