using System;
using System.Xml.Linq;

namespace ObvoFen.SocketLib
{
    /// <summary>
    /// A named list of parameters exchanged with SoapProtocol: ToString gives the Message element
    /// that the protocol wraps and parses back.
    /// </summary>
    public class GenericMessage : Method
    {
        public DateTime TimeStamp { get; set; }

        public GenericMessage()
        {
            TimeStamp = DateTime.Now;
        }

        public void AddParameter(string name, string type, string value)
        {
            ParameterList.Add(new Parameter(type, name) { Value = value });
        }

        public void ClearParameterList()
        {
            ParameterList.Clear();
        }

        public override string ToString()
        {
            XElement retElem = ToXml();
            retElem.Name = "Message";
            retElem.Add(new XAttribute("TimeStamp", TimeStamp.ToString("o")));
            return retElem.ToString(SaveOptions.DisableFormatting);
        }
    }

    /// <summary>
    /// Error reply: a message named SystemError whose Result and Description travel as parameters,
    /// so that a receiver recognises it by its name.
    /// </summary>
    public class SystemErrorMessage : GenericMessage
    {
        public const string MessageName = "SystemError";

        public SystemErrorMessage()
        {
            Name = MessageName;
        }

        public string Result
        {
            get { return ContainsParameter("Result") ? GetParamValue("Result") : null; }
            set { AddParameter("Result", "string", value); }
        }

        public string Description
        {
            get { return ContainsParameter("Description") ? GetParamValue("Description") : null; }
            set { AddParameter("Description", "string", value); }
        }
    }
}
