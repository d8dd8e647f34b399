/*
 * Reads the root Id element of a model XML file as a table id from 0 to 255 and resolves its table
 * name through MeterTable.GetTableName. Any failure, such as a missing file, a missing or
 * non-numeric Id, or an id out of range, is written to the console and leaves IsValidModel false
 * and FileName null.
 */
using System;

using System.Xml.Linq;

namespace ObvoFen.MeterProxyLib
{
	public class ModelFile
	{
		public ModelFile(string fileName)
		{
			try
			{
				XElement root = XElement.Load(fileName);
				TableId = int.Parse(root.Element("Id").Value);
				// TableId is already assigned when this throws. For example, an Id of 300 leaves
				// TableId 300 with IsValidModel false.
				if (TableId < 0 || TableId > 255) throw new Exception("Invalid TableId : " + TableId);
				TableName = MeterTable.GetTableName(TableId);
				FileName = fileName;
			   IsValidModel = true;
			}
			catch (Exception ex) { Console.WriteLine("ModelFile.ctor exception=" + ex.Message); }
		}
		
		public string FileName { get; private set; }
		public string TableName { get; private set; }
		public int TableId { get; private set; }
		public bool IsValidModel { get; private set; }
	}
}
