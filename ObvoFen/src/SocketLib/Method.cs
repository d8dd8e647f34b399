/*
 * Represents a named method with an observable list of parameters. It maps to a Method XML element
 * that has a Name attribute and Parameter child elements. It can also render the method as
 * class-like text and look up parameter values by name.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.Xml.Linq;

namespace ObvoFen.SocketLib
{
    public class Method
    {
        string name_;
        ObservableCollection<Parameter> parameterList_ = new ObservableCollection<Parameter>();

        public Method() { }

        public Method(XElement sourceElem)
        {
            // A missing Name attribute throws here. Parameters are added in document order.
            name_ = sourceElem.Attribute("Name").Value;
            var parElements = sourceElem.Elements("Parameter");
            if (parElements.Count() != 0)
            {
                foreach (var parElem in parElements)
                {
                    parameterList_.Add(new Parameter(parElem));
                }
            }
        }

        public Method(string methName) { name_ = methName; }

        public string Name
        {
            get { return name_; }
            set { name_ = value; }
        }

        public ObservableCollection<Parameter> ParameterList
        {
            get { return parameterList_; }
            set { parameterList_ = value; }
        }

        public XElement ToXml()
        {
            // A null name is stored back as empty, so calling ToXml changes the object.
            if (name_ == null) name_ = "";

            XElement retElem = new XElement("Method", new XAttribute("Name", name_));

            foreach (Parameter par in parameterList_)
            {
                retElem.Add(par.ToXml());
            }

            return retElem;
        }

        public override string ToString()
        {
            // The text has a header line, then one line per parameter's ToString, wrapped in
            // braces.
            string s = "public class " + name_ + "\n";
            s += "{\n";
            foreach (Parameter par in parameterList_)
            {
                s += par.ToString() + "\n";
            }
            s += "}";

            return s;
        }

        public string GetParamValue(string paramName)
        {
            // First throws when no parameter has this name, and with duplicate names the first one
            // wins. Use ContainsParameter beforehand when the parameter may be missing.
            var selParam = ParameterList.First(x => x.Name == paramName);
            return selParam.Value;
        }

        public bool ContainsParameter(string paramName)
        {
            var selParam = ParameterList.FirstOrDefault(x => x.Name == paramName);
            if (selParam != null)
                return true;
            else
                return false;
        }
    }
}
