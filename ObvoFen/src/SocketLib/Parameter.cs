/*
 * Holds a typed, named string value, converts it to and from a Parameter XML element, and renders
 * it as a declaration such as "int x = 5;".
 */
using System;
using System.Xml.Linq;

namespace ObvoFen.SocketLib
{
	public class Parameter
	{
		private string type_;
		private string name_;
		private string value_;

		public string Type
		{
			get { return type_; }
			set { type_ = value; }
		}

		public string Name
		{
			get { return name_; }
			set { name_ = value; }
		}

		public string FullName
		{
			get { return ToString(); }
		}

		public string Value
		{
			get { return value_; }
			set { value_ = value; }
		}

		public Parameter()
		{ }

		public Parameter(string type, string name)
		{
			type_ = type;
			name_ = name;
		}

		public Parameter(XElement sourceNode)
		{
			// Type, Name and Value must each be present as attributes; a missing one makes
			// Attribute return null and reading its Value throws.
			type_ = sourceNode.Attribute("Type").Value;
			name_ = sourceNode.Attribute("Name").Value;
			value_ = sourceNode.Attribute("Value").Value;
		}

		public override string ToString()
		{
			return type_ + " " + name_ + " = " + value_ + ";";
		}

		internal XElement ToXml()
		{
			// Null fields are replaced in place, so after ToXml the object itself keeps the
			// defaults, with Type becoming "int".
			if (name_ == null) name_ = "";
			if (type_ == null) type_ = "int";
			if (value_ == null) value_ = "";
			XElement xValue = new XElement("Parameter",
				new XAttribute("Name", name_),
				new XAttribute("Type", type_),
				new XAttribute("Value", value_));
			return xValue;
		}
	}
}
