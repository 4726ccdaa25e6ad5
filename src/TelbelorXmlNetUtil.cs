/*
 * Static helpers for walking, editing and serializing System.Xml trees. Lookup methods find
 * element children by name, exactly or ignoring case, and by attribute value; GetFirstChildByName
 * and GetNextSiblingByName feed GetChildren, the typed readers and the find-or-create methods.
 * Text is written by CreateValueNode and SetValue, which first clear existing text and CDATA
 * children, and read back by GetValue and GetFullValue. Each typed SaveAsXml stores into a named
 * child made on demand, and the matching GetFromXml reads it back, returning the caller's default
 * when the element is absent. CompareXml and CleanWhitespaceNodes give structural comparison and
 * cleanup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Xml;
namespace TaldaRio
{
	/// <summary>This exception is thrown by this class when the XML 
	/// document is not as expected.</summary>
	public class TelbelorXmlException : System.Exception
	{
		public TelbelorXmlException(string sMessage) : base(sMessage) {}
	}

	/// <summary>This is a small helper class containing methods that
	/// help with standard xml parsing as well as serialization of 
	/// common data types.</summary>

	public class TelbelorNetXmlUtil
	{
		//*****************************************************************
		static public XmlElement GetFirstChildByName(XmlNode parentNode, string sName, bool bThrowError)
		{
			// A null parent yields null even when bThrowError is set; only a missing child under
			// an existing parent throws.
			if (parentNode == null) return null;

			XmlNode child = parentNode.FirstChild;
			if (child != null)
			{
				// The first child is tested here because GetNextSiblingByName starts searching
				// from the node after the one it is given.
				if ((child.NodeType != XmlNodeType.Element) || (child.Name != sName))
				{
					child = GetNextSiblingByName(child, sName);
				}
			}

            if (bThrowError && (child == null))
                throw new TelbelorXmlException("Missing XML node: " + sName);

			return (XmlElement)child;
		} // GetFirstChildByName()

		//**********************************************************************
		static public XmlElement GetNextSiblingByName(XmlNode siblingNode, string sName)
		{
			// With no name given, the search looks for the next element sharing the start node's
			// own name.
			if (sName == null || sName.Length == 0)
				sName = siblingNode.Name;

			// Only element nodes can match; text, comments and other node kinds between elements
			// are passed over.
			XmlNode sibling = siblingNode.NextSibling;
			for (; sibling != null; sibling = sibling.NextSibling)
			{
				if ((sibling.NodeType == XmlNodeType.Element) &&
					(sibling.Name == sName))
				{
					break;
				}
			}	// for

			return (XmlElement)sibling;
		} // GetNextSiblingByName()



		//**********************************************************************
		static public List<XmlElement> GetChildren(XmlNode eParent, string strName)
		{
			// Always returns a list, empty when the parent is null or has no matching children.
			List<XmlElement> retVal = new List<XmlElement>();
			if (eParent != null)
			{
				XmlElement eChild = GetFirstChildByName(eParent, strName, false);
				while (eChild != null)
				{
					retVal.Add(eChild);
					// Each next match is searched from the previous one, so the list keeps
					// document order.
					eChild = GetNextSiblingByName(eChild, strName);
				}
			}
			return retVal;
		} // GetChildren()



		//*****************************************************************
		//**********************************************************************
		static public XmlElement GetFirstChildByNameNoCase(XmlElement parentNode, string sName, bool bThrowError)
		{
			XmlNode child = parentNode.FirstChild;
			// Names are compared lower-cased, so "Row" matches "ROW" and "row".
			sName = sName.ToLower();
			if (child != null)
			{
				if ((child.NodeType != XmlNodeType.Element) ||
					(child.Name.ToLower() != sName))
				{
					child = GetNextSiblingByNameNoCase(child, sName);
				}
			}

			if (sName != null)
				sName = sName.ToLower();

			if (bThrowError && (child == null))
				throw new TelbelorXmlException("Missing XML node: " + sName);

			return (XmlElement)child;
		} // GetFirstChildByName()

		//**********************************************************************
		static public XmlElement GetNextSiblingByNameNoCase(XmlNode siblingNode, string sName)
		{
			if (sName == null || sName.Length == 0)
				sName = siblingNode.Name;

			sName = sName.ToLower();

			XmlNode sibling = siblingNode.NextSibling;
			for (; sibling != null; sibling = sibling.NextSibling)
			{
				if ((sibling.NodeType == XmlNodeType.Element) &&
					(sibling.Name.ToLower() == sName))
				{
					break;
				}
			}	// for

			return (XmlElement)sibling;
		} // GetNextSiblingByName()



		//**********************************************************************
		static public string GetAttributeNoCase(XmlElement elem, string name)
		{
			// Returns an empty string when no attribute matches; the first case-insensitive match
			// wins.
			string retVal = "";
			name = name.ToLower();
			System.Collections.IEnumerator attribEnum =
				elem.Attributes.GetEnumerator();

			while (attribEnum.MoveNext())
			{
				XmlAttribute att = (XmlAttribute)attribEnum.Current;
				string sName = att.Name.ToLower();
				if (sName == name)
				{
					retVal = att.Value;
					break;
				}
			} // while
			return retVal;
		} // GetAttribute()

		//**********************************************************************
		static public void AddChildAtIndex(XmlElement child, XmlElement parent, int index)
		{
			// can be inefficient since .net does not provide access to the children based on index
			// and if the index isn't the last element then appendChild won't maintain order

			if ((index >= parent.ChildNodes.Count) || (index < 0)) // out of range
			{
				parent.AppendChild(child);
			}

			// Every child node is detached into an array, then re-appended in order with the new
			// child slotted in where the count of elements passed equals index.
			int num = parent.ChildNodes.Count;
			XmlNode[] nodes = new XmlNode[parent.ChildNodes.Count];
			int tempIndex = 0;
			while (parent.ChildNodes.Count != 0)
			{
				nodes[tempIndex] = parent.ChildNodes[0];
				parent.RemoveChild(nodes[tempIndex]);
				tempIndex++;
			}
			int currentIndex = 0;

			for (int i = 0; i < num; ++i)
			{
				// For children [A, text, B] and index 1, the child is appended after A, moved
				// again before B, giving [A, text, child, B].
				if (currentIndex == index)
				{
					parent.AppendChild(child);
				}

				parent.AppendChild(nodes[i]);

				// Only elements advance the count, matching IndexOf, so text, comments and
				// whitespace nodes do not shift the position.
				if (nodes[i] is XmlElement)
				{
					currentIndex++;
				}

			} // end for

			// An index past the last element, but not past the last node, is never reached above.
			if (child.ParentNode != parent)
				parent.AppendChild(child);
		} // addChildAtIndex();

		//**********************************************************************
		static public int IndexOf(XmlElement child, XmlElement parent)
		{
			// Returns the child's position among element siblings only, or -1 when it is not a
			// direct child of parent.
			int index = 0;
			for (int i = 0; i < parent.ChildNodes.Count; i++)
			{
				if (child == parent.ChildNodes[i])
				{
					return index;
				}
				if (parent.ChildNodes[i] is XmlElement)
				{
					index++;
				}

			} // end for
			return -1;
		}//indexOf();


		//**********************************************************************
		static public XmlElement FindNodeWithAttribute(XmlElement eParent,
						string sNodeName, string sAttributeName, string sAttributeValue)
		{
			XmlNode n = null;
			if (eParent != null)
			{
				n = eParent.FirstChild;
				for (; n != null; n = n.NextSibling)
				{
					// Returns the first element child with both the name and the attribute value,
					// or null when there is none or eParent is null.
					if (n.NodeType == XmlNodeType.Element &&
						sNodeName == n.Name &&
						sAttributeValue == ((XmlElement)n).GetAttribute(sAttributeName))
					{
						break;
					}
				}
			}
			return (XmlElement)n;
		} // FindNodeWithAttribute()



        /// <summary>Create an empty element with the appropriate name
		/// and add it to the parent node.</summary>
		static public XmlElement CreateElement(string sName, XmlNode parentNode, XmlNode insertBefore)
		{
			// The element is created by the parent's owner document so it can be inserted into
			// that tree.
			XmlElement e = parentNode.OwnerDocument.CreateElement(sName);
            // A null insertBefore appends the new element as the last child.
            parentNode.InsertBefore(e, insertBefore);
			return e;
		} // createElement()


		static public XmlElement CreateElement(string sName, XmlNode parentNode)
		{
			return CreateElement(sName, parentNode, null);
		} // createElement()





		/// <summary>
		/// Find the node with the specified name and attribute value
		/// This will create the element if it does not exist.
		/// </summary>
		static public XmlElement FindOrCreateNodeWithAttribute(XmlElement e,
						string sNodeName, string sAttributeName, string sAttributeValue,
						XmlElement insertBefore)
		{
			// First look for the element
			XmlElement n = FindNodeWithAttribute(e, sNodeName, sAttributeName, sAttributeValue);
			// An existing match is returned unchanged, so repeated calls with the same key do not
			// create duplicates.
			if (n == null)
			{
				// element is not there, create it and set the attribute
				n = CreateElement(sNodeName, e, insertBefore);
				n.SetAttribute(sAttributeName, sAttributeValue);
			}
			return n;
		} // findOrCreateElement()


		static public XmlElement FindOrCreateNodeWithAttribute(XmlElement e, 
						string sNodeName, string sAttributeName, string sAttributeValue)
		{
			return FindOrCreateNodeWithAttribute(e, sNodeName, sAttributeName,
						sAttributeValue, null);
		}



		//**********************************************************************
		static public XmlNode CreateValueNode(XmlElement parent, string sValue)
		{
			XmlNode n;
			// Remove any existing text nodes...
			XmlNode next;
			for (n = parent.FirstChild; n != null; n = next)
			{
				// next is taken before removal because a removed node no longer links to its old
				// siblings.
				next = n.NextSibling;
				if (n.NodeType == XmlNodeType.Text || n.NodeType == XmlNodeType.CDATA)
				{
					parent.RemoveChild(n);
				} // if
			} // end of for loop

			// Append the new node...
			int iLen = sValue.Length;
			// Existing text is cleared even for an empty value, leaving the element with no text
			// and returning null.
			if (iLen == 0)
				return null;   // don't bother setting an empty string.

			// Do we have any characters that require a CDATA section?
			bool bUseCData = false;
			for (int i = 0; i < iLen; i++)
			{
				char c = sValue[i];
				// A '<' or '&' anywhere selects a CDATA section, so "a<b" is written as a CDATA
				// section rather than a text node.
				if (c == '<' || c == '&')
				{
					bUseCData = true;
					break;
				} // if
			} // end of for loop


			if (bUseCData)
				n = parent.OwnerDocument.CreateCDataSection(sValue);
			else
				n = parent.OwnerDocument.CreateTextNode(sValue);

			parent.AppendChild(n);

			return n;

		} // SetValue()

		/// <summary>Parse the value of an element</summary>
		/// <param name="element">The element to parse</param>
		/// <param name="bTrim">If true, any leading and trailing whitespace 
		/// characters are removed; if false the value is returned unmodified.</param>
		static public string GetValue(XmlElement element, bool bTrim)
		{
			if (element == null)
				return "";

			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			XmlNode n;
			// Holds the kind of the last text or CDATA child seen, so trimming is skipped whenever
			// the final text piece is CDATA, keeping padding that SetValue protects.
			bool bIsCDATA = false;
			for (n = element.FirstChild; n != null; n = n.NextSibling)
			{
				if (n.NodeType == XmlNodeType.Text || n.NodeType == XmlNodeType.CDATA)
				{
					// Text from all direct text and CDATA children is joined; text inside nested
					// elements is ignored, unlike GetFullValue.
					sb.Append(n.Value);
					bIsCDATA = (n.NodeType == XmlNodeType.CDATA);
				} // if
			} // for

			string sRet = sb.ToString();
			// Don't trim cdata
			if (!bIsCDATA)
			{
				if (bTrim)
					sRet = sRet.Trim();
			} // if

			return sRet;
		} // GetValue()


		//**********************************************************************
		static public string GetFullValue(XmlNode element, bool bTrim)
		{
			if (element == null)
				return "";

			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			System.Collections.IEnumerator ienum = element.ChildNodes.GetEnumerator();
			XmlNode n;
			XmlElement e;
			while (ienum.MoveNext())
			{
				n = (XmlNode)ienum.Current;
				if (n.NodeType == XmlNodeType.Text || n.NodeType == XmlNodeType.CDATA)
				{
					sb.Append(n.Value);
				}
				e = n as XmlElement;
				if (e != null)
				{
					// Nested element text is appended untrimmed and bTrim applies once to the
					// whole result: for <a> x<b> y </b></a> with bTrim the pieces " x" and " y "
					// give "x y".
					sb.Append(GetFullValue(e, false));
				}
			}
			string sRet = sb.ToString();
			if (bTrim)
				sRet = sRet.Trim();

			return sRet;
		} // GetFullValue()


		//**********************************************************************
		static public void SetValue(XmlElement element, string val)
		{
			// Remove any existing text nodes...
            ArrayList nodesToRemove = new ArrayList();
            XmlNode n = null;
			// Nodes are gathered first and removed afterwards, since removing a node mid-walk cuts
			// its NextSibling link and would end the loop early.
			for (n = element.FirstChild; n != null; n = n.NextSibling)
			{
                if (n.NodeType == XmlNodeType.Text || n.NodeType == XmlNodeType.CDATA)
                    nodesToRemove.Add(n);
			} // end of for loop

            foreach (XmlNode xn in nodesToRemove) {
                element.RemoveChild(xn);
            }

			if (!string.IsNullOrEmpty(val))
			{
				// Leading or trailing whitespace forces CDATA so that GetValue, which skips
				// trimming when the last piece is CDATA, returns " x " intact instead of "x".
				if (char.IsWhiteSpace(val[0]) || char.IsWhiteSpace(val[val.Length - 1]))
				{
					element.AppendChild(element.OwnerDocument.CreateCDataSection(val));
				}
				else
				{
					element.AppendChild(element.OwnerDocument.CreateTextNode(val));
				}
			}

		} // SetValue()


		//**********************************************************************
		static public XmlElement GetOrCreateChildNode(XmlElement parentNode, string sName)
		{
			// Reuses the first child of that name, so saving twice under the same name overwrites
			// rather than adding a second element.
			XmlElement child = GetFirstChildByName(parentNode, sName, false);
			if (child == null) {
                child = parentNode.OwnerDocument.CreateElement(sName);
                parentNode.AppendChild(child);
            }

			return child;
		} // GetOrCreateChildNode()

		//**********************************************************************
		static public XmlDocument LoadXml(string strFileName, string strDefaultXml)
		{
			XmlDocument retVal = new XmlDocument();
			try
			{
				// Any failure to read or parse the file falls back to strDefaultXml; an invalid
				// default throws out of this method.
				retVal.Load(strFileName);
			}
			catch (System.Exception)
			{
				retVal.LoadXml(strDefaultXml);
			}
			return retVal;

		}// LoadXml()


		//**********************************************************************
		//** Save/Retrieve methods:
		//*****************************************************************
		// For each data type, sets up two methods of the form
		//	  getFromXml(XmlElement ...)
		//	  setFromXml(Element ...)

		//***********   Save methods   ***********
		// Bool
		static public XmlElement SaveAsXml(XmlElement e, bool val)
		{
			// bool.ToString writes "True" or "False"; the reader only checks the first letter.
			e.SetAttribute("value", val.ToString());
			return e;
		} // SaveAsXml()
		static public XmlElement SaveAsXml(XmlElement eParent,
				   string strElementName, bool val)
		{
			// Each name-taking SaveAsXml stores into that named child, created on demand, and
			// returns the child.
			return SaveAsXml(GetOrCreateChildNode(eParent, strElementName), val);
		} // SaveAsXml()

		// Int
		static public XmlElement SaveAsXml(XmlElement e, int val)
		{
			e.SetAttribute("value", val.ToString());
			return e;
		} // SaveAsXml()
		static public XmlElement SaveAsXml(XmlElement eParent,
				   string strElementName, int val)
		{
			return SaveAsXml(GetOrCreateChildNode(eParent, strElementName), val);
		} // SaveAsXml()

		// Double
		static public XmlElement SaveAsXml(XmlElement e, double val)
		{
			e.SetAttribute("value", val.ToString());
			return e;
		} // SaveAsXml()
		static public XmlElement SaveAsXml(XmlElement eParent,
				   string strElementName, double val)
		{
			return SaveAsXml(GetOrCreateChildNode(eParent, strElementName), val);
		} // SaveAsXml()

		// String
		static public XmlElement SaveAsXml(XmlElement e, string val)
		{
			SetValue(e, val);
			return e;
		} // SaveAsXml()
        static public XmlElement SaveAsXmlAttribute(XmlElement e, string attributeName, string val)
        {
            // A null value is stored as an empty attribute rather than leaving the attribute
            // unset.
            string sVal = (val == null) ? "" : val.ToString();
            e.SetAttribute(attributeName, sVal);
            return e;
        } // SaveAsXmlAttribute()

		static public XmlElement SaveAsXml(XmlElement eParent,
				   string strElementName, string val)
		{
			return SaveAsXml(GetOrCreateChildNode(eParent, strElementName), val);
		} // SaveAsXml()


		// Color
		static public XmlElement SaveAsXml(XmlElement eParent,
				   string strElementName, Color c)
		{
			return SaveAsXml(GetOrCreateChildNode(eParent, strElementName), c, false);
		} // SaveAsXml()
		static public XmlElement SaveAsXml(XmlElement eParent,
				   string strElementName, Color c, bool bAlwaysSaveRGB)
		{
			return SaveAsXml(GetOrCreateChildNode(eParent, strElementName), c, bAlwaysSaveRGB);
		} // SaveAsXml()
		static public XmlElement SaveAsXml(XmlElement e, Color c, bool bAlwaysSaveRGB)
		{
			// Named colors keep their name; unnamed ones, or any color when bAlwaysSaveRGB is set,
			// also get r, g and b. Alpha is not written.
			if (c.IsNamedColor)
				e.SetAttribute("name", c.Name);

			if (!c.IsNamedColor || bAlwaysSaveRGB)
			{
				e.SetAttribute("r", c.R.ToString());
				e.SetAttribute("g", c.G.ToString());
				e.SetAttribute("b", c.B.ToString());
			} // if
			return e;
		} // SaveAsXml()


		// Font
		static public XmlElement SaveAsXml(XmlElement eFont, Font font)
		{
			eFont.SetAttribute("name", font.Name);
			eFont.SetAttribute("size", font.SizeInPoints.ToString());
			// The style is the FontStyle flag value as an integer, so bold italic is stored as 3.
			eFont.SetAttribute("style", Convert.ToInt32(font.Style).ToString());
			return eFont;
		} // SaveAsXml()

		static public XmlElement SaveAsXml(XmlElement eParent,
				   string strElementName, Font font)
		{
			return SaveAsXml(GetOrCreateChildNode(eParent, strElementName), font);
		} // SaveAsXml()


		//***********   Get methods   ***********

		static public bool GetFromXml(XmlElement e, bool bDefault)
		{
			if (e != null)
			{
				string s = e.GetAttribute("value");
				if (s.Length > 0)
				{
					// Any value starting with t or T reads as true and any other non-empty value
					// as false; a missing or empty attribute gives the default.
					return (s[0] == 't' || s[0] == 'T');
				}
			}
			return bDefault;
		} // GetFromXml()

		static public bool GetFromXml(XmlElement eParent,
				   string strElementName, bool bDefault)
		{
			// Each name-taking GetFromXml reads the first child of that name, passing null onward
			// when it is absent so the default is returned.
			return GetFromXml(GetFirstChildByName(eParent, strElementName, false), bDefault);
		} // GetFromXml()



		// Int
		static public int GetFromXml(XmlElement e, int iDefault)
		{
			if (e != null)
			{
				try
				{
					// A missing attribute reads as an empty string, which Convert.ToInt32 rejects
					// with an exception, so the default is returned.
					return System.Convert.ToInt32(e.GetAttribute("value"));
				} catch (System.Exception) {}
			}
			return iDefault;
		} // GetFromXml()

		static public int GetFromXml(XmlElement eParent,
				   string strElementName, int val)
		{
			return GetFromXml(GetFirstChildByName(eParent, strElementName, false), val);
		} // SaveAsXml()


		// Double
		static public double GetFromXml(XmlElement e, double dDefault)
		{
			if (e != null)
			{
				try
				{
					return System.Convert.ToDouble(e.GetAttribute("value"));
				} catch (System.Exception) {}
			}
			return dDefault;
		} // GetFromXml()

		static public double GetFromXml(XmlElement eParent,
				   string strElementName, double val)
		{
			return GetFromXml(GetFirstChildByName(eParent, strElementName, false), val);
		} // GetFromXml()


		// String
		static public string GetFromXml(XmlElement e, string sDefault)
		{
			if (e != null)
			{
				// The stored text is trimmed unless its last text piece is CDATA.
				return GetValue(e, true);
			}
			return sDefault;
		} // SaveAsXml()
        static public string GetFromXmlAttribute(XmlElement e, string attributeName, string sDefault)
        {
            if (e != null)
            {
                try
                {
                    // GetAttribute returns an empty string for a missing attribute, so sDefault
                    // applies only when e is null.
                    return e.GetAttribute(attributeName);
                }
                catch (System.Exception) { }
            }
            return sDefault;
		} // GetFromXmlAttribute()

		
		static public string GetFromXml(XmlElement eParent,
				   string strElementName, string val)
		{
			return GetFromXml(GetFirstChildByName(eParent, strElementName, false), val);
		} // GetFromXml()

		// Color
		static public Color GetFromXml(XmlElement eColor, Color cDefault)
		{
			if (eColor != null)
			{
				string sName = eColor.GetAttribute("name");
				// A name attribute takes precedence over r, g and b; without it, a missing or
				// non-numeric channel throws to the caller, and the rebuilt color is fully opaque.
				if (sName.Length > 0)
				{
					return Color.FromName(sName);
				}
				return Color.FromArgb(
					Convert.ToInt32(eColor.GetAttribute("r")),
					Convert.ToInt32(eColor.GetAttribute("g")),
					Convert.ToInt32(eColor.GetAttribute("b")));
			} // if
			return cDefault;
		} // GetFromXml()
		static public Color GetFromXml(XmlElement eParent,
				   string strElementName, Color val)
		{
			return GetFromXml(GetFirstChildByName(eParent, strElementName, false), val);
		} // GetFromXml()


		// Font
		static public Font GetFromXml(XmlElement eFont, Font fDefault)
		{
			if (eFont != null)
			{
				// Size is read back as points, matching SizeInPoints on save; absent or
				// non-numeric attributes throw to the caller.
				return new Font(eFont.GetAttribute("name"),
					(float)Convert.ToDouble(eFont.GetAttribute("size")),
					(FontStyle)Convert.ToInt32(eFont.GetAttribute("style")));
			} // if
			return fDefault;
		} // GetFromXml()

		static public Font GetFromXml(XmlElement eParent,
				   string strElementName, Font val)
		{
			return GetFromXml(GetFirstChildByName(eParent, strElementName, false), val);
		} // GetFromXml()


		//**********************************************************************
		/// <summary>
		/// Compare two XML nodes.  For now, this is a very simplistic test.
		/// This is mainly for comparing document descriptions, where we will assume
		/// if you have the same document description and are comparing to the same
		/// underlying data, then you'll have an identical XML objects.
		/// </summary>
		/// <param name="bChildrenOnly">
		/// If true, only compare the child nodes, do not
		/// compare any attributes, values, etc. </param>
		/// <returns>
		/// True if the same, false if not.</returns>
		static public bool CompareXml(XmlNode a, XmlNode b, bool bChildrenOnly)
		{
			// Two nulls are equal; exactly one null is not.
			if (a == null)
				return (b == null);
			if (b == null)
				return (a == null);

			if (!bChildrenOnly)
			{
				if (a.NodeType != b.NodeType)
					return false;
				if (a.Name != b.Name)
					return false;

				if (a.Attributes == null)
				{
					if (b.Attributes != null)
						return false;
				}
				else if (b.Attributes == null)
				{
					if (a.Attributes.Count != b.Attributes.Count)
						return false;
				}
				else
				{
					if (a.Attributes.Count != b.Attributes.Count)
						return false;
					for (int i = 0; i < a.Attributes.Count; i++)
					{
						// Attributes are matched by position, so the same attributes in a
						// different order make the nodes unequal.
						if (a.Attributes[i].Name != b.Attributes[i].Name)
							return false;
						if (a.Attributes[i].Value.ToString() != b.Attributes[i].Value.ToString())
							return false;
					}
				}

				if (a.Value == null)
				{
					if (b.Value != null)
						return false;
				}
				else if (b.Value == null || a.Value.ToString() != b.Value.ToString()) {
					return false;
				}
			} // if

			// need to compare child nodes, use a for loop to ignore whitespace nodes
			XmlNode aChild = a.FirstChild;
			XmlNode bChild = b.FirstChild;

			do
			{
				// Whitespace and comment children are skipped on both sides, so <a> <b/></a>
				// matches <a><!--c--><b/></a>.
				for (; aChild != null; aChild = aChild.NextSibling) {
					if ((aChild.NodeType == XmlNodeType.Whitespace) || (aChild.NodeType == XmlNodeType.Comment))
						continue;
					break;
				}
				for (; bChild != null; bChild = bChild.NextSibling) {
					if ((bChild.NodeType == XmlNodeType.Whitespace) || (bChild.NodeType == XmlNodeType.Comment))
						continue;
					break;
				}

				if (aChild == null && bChild == null)
					return true;
				// Once either side runs out of significant children, the nodes are equal only if
				// the other side has too.
				if (aChild == null)
					return bChild == null;
				if (bChild == null)
					return aChild == null;
				// Children are always compared in full, including attributes and values, even when
				// bChildrenOnly is set for the top level.
				if (!CompareXml(aChild, bChild, false))
					return false;
				aChild = aChild.NextSibling;
				bChild = bChild.NextSibling;
				
			} while (aChild != null || bChild != null);

			return true;  // identical

		} // CompareXml()

		//**********************************************************************
		static public void CleanWhitespaceNodes(XmlNode nParent)
		{
			XmlNode n = nParent.FirstChild;
			XmlNode next;
			while (n != null)
			{
				// Only XmlWhitespace nodes are removed; significant whitespace and text nodes
				// holding spaces remain.
				if (n is XmlWhitespace)
				{
					next = n.NextSibling;
					nParent.RemoveChild(n);
					n = next;
				}
				else
				{
					// Descends into every non-whitespace child, so the whole subtree is cleaned.
					CleanWhitespaceNodes(n);
					n = n.NextSibling;
				}
			}
		} // CleanWhitespaceNodes()


		//**********************************************************************
		static public void AddXmlStringAsChild(XmlNode nParent, string strXml, bool bRemoveWhitespaceNodes)
		{
			XmlDocumentFragment frag = nParent.OwnerDocument.CreateDocumentFragment();
			// The string is parsed in the owner document's context and may hold several top-level
			// nodes; appending the fragment moves all of them under nParent.
			frag.InnerXml = strXml;
			if (bRemoveWhitespaceNodes)
			{
				CleanWhitespaceNodes(frag);
			}
			nParent.AppendChild(frag);
		} // AddXmlStringAsChild()



	} // TelbelorXmlUtil class

}
