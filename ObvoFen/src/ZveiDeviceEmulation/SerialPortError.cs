/*
 * Event data that carries an error message as text.
 */
using System;
using System.Xml.XPath;



namespace ObvoFen.ZveiDeviceEmulation
{
    public class SerialPortError : EventArgs
    {
        public string ErrorMessage { get; set; }
    }
}
