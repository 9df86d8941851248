/*
 * Holds a system name and a commentary that travel in an order's custom text as a small TradeMagic
 * XML document, and converts between the two forms. The string constructor reads the System and
 * Commentary children of a TradeMagic root. ToString writes them back in the same layout with
 * escaping, so its output parses back to the same values.
 */
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Xml;
using TradeMagic.Cbi;

namespace PelneRio
{
	public class XmlText
	{
		private string systemName = string.Empty;
		private string commentary = string.Empty;
		
		public XmlText()
		{
		}
		
		public XmlText(string systemName, string commentary)
		{
			if (systemName != null)
				this.systemName = systemName;
				
			if (commentary != null)
				this.commentary = commentary;
		}
		
		/// <summary>
		/// Null or empty input, malformed XML, or a different root leaves both values empty. XML
		/// errors are only traced when LogLevel is above 2. DTDs are refused and no external
		/// resolver is used.
		/// </summary>
		public XmlText(string xmlString)
		{	
			if (xmlString == null || xmlString.Length == 0)
				return;
				
			try
			{
				XmlDocument xmlDocument = new XmlDocument();
				XmlTextReader xmlTextReader = new XmlTextReader(new StringReader(xmlString));	
				xmlTextReader.DtdProcessing = DtdProcessing.Prohibit;
				xmlTextReader.XmlResolver = null;
				xmlDocument.Load(xmlTextReader);                            
				xmlTextReader.Close();
				
				if (xmlDocument["TradeMagic"] != null)
				{
					foreach (XmlNode xmlNode in xmlDocument["TradeMagic"].ChildNodes)
					{
						// IsInterned returns null for a name not already interned, which matches
						// no case. Both literals are interned, so names equal to them still reach
						// their case.
						switch (string.IsInterned(xmlNode.LocalName))
						{
							case "System":
								systemName = xmlNode.InnerText;
								break;
								
							case "Commentary":
								commentary = xmlNode.InnerText;
								break;
						}
					}
				}
			}
			catch (XmlException ce)
			{
                if (Globals.Settings.LogLevel > 2)
                {
                    Trace.WriteLine("XmlText constructor error: " + ce.Message);
                }
            }
		}

		public string SystemName
		{
			get { return systemName; }
			set { systemName = value; }
		}

		public string Commentary
		{
			get { return commentary; }
			set { commentary = value; }
		}
		
		public override string ToString()
		{
			return "<?xml version=\"1.0\" encoding=\"utf-16\"?>" +
				"<" + "TradeMagic" + ">" +
					"<System>" + SecurityElement.Escape(systemName) + "</System>" +
					"<Commentary>" + SecurityElement.Escape(commentary) +"</Commentary>" +
				"</" + "TradeMagic" + ">";
		}
	}
}
