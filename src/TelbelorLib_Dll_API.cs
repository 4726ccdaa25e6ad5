/*
 * Wraps entry points of one native Unicode library so managed code can call them: file and table
 * browse dialogs, license authorization, data set listing and path cleaning. Most wrappers turn
 * the native one-byte result into a bool, where any nonzero byte means true. The data set listing
 * is read in stages: GuzzlerListDataSets fetches an XML string, GuzzlerDataSetInfo holds and
 * orders each DataSet element, and GuzzlerListDataSets_Parsed builds name/value choices from them.
 * TELBELOR_MakeCleanFullPath passes a fixed-size buffer and makes one retry when the native call
 * reports that the buffer is too small.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using System.Xml;

using System.Security.Cryptography;
using System.Data.OleDb;
using System.Net.Mail;

namespace TaldaRio {
	public class TelbelorLib_Dll_API
	{
		/// <summary>
		/// Library name that every DllImport in this class uses, so all entry points resolve from
		/// the same native module.
		/// </summary>
		public const string strDll = "TelbelorLibW_VC10.Dll";

		[DllImport(strDll, EntryPoint = "GUI_BrowseForTable_C", CharSet = CharSet.Unicode)]
		public static extern int GUI_BrowseForTable_C(string pFileName, StringBuilder r_pTable);
        
		/// <summary>
		/// The bool argument is marshalled as one byte (I1). The result is a raw byte so that the
		/// public wrapper below can decide truth by comparing with zero.
		/// </summary>
		[DllImport(strDll, EntryPoint = "GUI_BrowseForSimpleFile_C", CharSet = CharSet.Unicode, ExactSpelling = false)]
		private static extern byte GUI_BrowseForSimpleFile_C_Raw(
			[MarshalAs(UnmanagedType.I1)] bool bOpen, 
			string pFileFormat, 
			string pDefaultDir, 
			string pHistoryPrefix, 
			StringBuilder r_pOutputFile, 
			int nOutputFileBufferSize);
		public static bool GUI_BrowseForSimpleFile_C(
			bool bOpen, 
			string pFileFormat, 
			string pDefaultDir, 
			string pHistoryPrefix, 
			StringBuilder r_pOutputFile, 
			int nOutputFileBufferSize)
		{ return (0 != GUI_BrowseForSimpleFile_C_Raw(bOpen, pFileFormat, pDefaultDir, pHistoryPrefix, r_pOutputFile, nOutputFileBufferSize)); }

		[DllImport(strDll, EntryPoint = "GUI_BrowseForSimpleFile_Default_C", CharSet = CharSet.Unicode, ExactSpelling = false)]
		private static extern byte GUI_BrowseForSimpleFile_Default_C_Raw(
			[MarshalAs(UnmanagedType.I1)] bool bOpen, 
			string pFileFormat, 
			string pDefaultDir, 
			string pHistoryPrefix, 
			StringBuilder r_pOutputFile, 
			int nOutputFileBufferSize,
			string pDefaultFileName);
		public static bool GUI_BrowseForSimpleFile_Default_C(
			bool bOpen, 
			string pFileFormat, 
			string pDefaultDir, 
			string pHistoryPrefix, 
			StringBuilder r_pOutputFile, 
			int nOutputFileBufferSize,
			string pDefaultFileName)
		{ return (0 != GUI_BrowseForSimpleFile_Default_C_Raw(bOpen, pFileFormat, pDefaultDir, pHistoryPrefix, r_pOutputFile, nOutputFileBufferSize, pDefaultFileName)); }
        
        
		[DllImport(strDll, EntryPoint = "GUI_AuthorizeLicense_C", CharSet = CharSet.Unicode)]
		private static extern byte GUI_AuthorizeLicense_C_Raw(
			string pRegistryRoot, 
			string pCompanyName, 
			string pAppName,
			string pPhoneNumber,
			string pLicenseFile,
			string pSerialNumber);
		public static bool GUI_AuthorizeLicense_C (
			string pRegistryRoot, 
			string pCompanyName, 
			string pAppName, 
			string pPhoneNumber,
			string pLicenseFile,
			string pSerialNumber)
			{ return (0 != GUI_AuthorizeLicense_C_Raw(pRegistryRoot, pCompanyName, pAppName, pPhoneNumber, pLicenseFile, pSerialNumber)); }
        
		[DllImport(strDll, EntryPoint = "GuzzlerListDataSets", CharSet = CharSet.Unicode)]
		private static extern IntPtr GuzzlerListDataSets_Raw();
        
		/// <summary>
		/// A zero pointer from the native call is treated as failure and thrown. Otherwise the
		/// returned memory is read as a null-terminated UTF-16 string.
		/// </summary>
		public static string GuzzlerListDataSets() 
		{
			IntPtr raw = GuzzlerListDataSets_Raw();
			if (raw.ToInt64() == 0)
			{
				throw new Exception("Internal Error in GuzzlerListDataSets");
			}

			return Marshal.PtrToStringUni(raw); 
		}

		/// <summary>
		/// Holds the attributes of one DataSet XML element; its CompareTo sets the order in which
		/// the parsed list is built.
		/// </summary>
		private struct GuzzlerDataSetInfo : System.IComparable
		{
			public string sName;
			public string sDescription;
			public string sBaseName;
			public string sBaseDescription;
			public string sVintage;
			public bool bDefault;
			
			/// <summary>
			/// Entries with an empty sBaseName sort after all others. Different non-empty base
			/// names sort in ordinal string order. Within one non-empty base name, the result is
			/// negated so vintages run in descending string order, for example "B" before "A".
			/// Entries that all lack a base name fall back to ordering by sName. Any other object
			/// type throws.
			/// </summary>
			public int CompareTo(object obj) 
			{
				if (obj is GuzzlerDataSetInfo) 
				{
					GuzzlerDataSetInfo other = (GuzzlerDataSetInfo) obj;
					if (sBaseName != other.sBaseName)
					{ // sort The Latest to last
						if (sBaseName.Length == 0) { return 1; }
						if (other.sBaseName.Length == 0) { return -1; }
						return sBaseName.CompareTo(other.sBaseName);
					}
					// same base name
					if (sBaseName.Length == 0)
					{
						return sName.CompareTo(other.sName);
					}
					return -(sVintage.CompareTo(other.sVintage));
				}
				throw new ArgumentException("object is not a DatasetPairs");
			}

			/// <summary>
			/// Missing attributes come back as empty strings, not null. Empty descriptions fall
			/// back to the matching name, and Default counts as set only for the exact text "True".
			/// </summary>
			public void SetFromXML (XmlElement xmlSpec) 
			{
				sName = xmlSpec.GetAttribute("Name");
				sDescription = xmlSpec.GetAttribute("Description");
				if (sDescription.Length == 0) { sDescription = sName; }
				sBaseName = xmlSpec.GetAttribute("BaseName");
				sBaseDescription = xmlSpec.GetAttribute("BaseDescription");
				if (sBaseDescription.Length == 0) { sBaseDescription = sBaseName; }
				sVintage = xmlSpec.GetAttribute("Vintage");
				bDefault = (xmlSpec.GetAttribute("Default") == "True");
			}
		}

		/// <summary>
		/// Always returns at least one entry. For each new non-empty base name met in sorted order,
		/// a "Most Recent Vintage" choice with value "Latest:" plus that base name goes ahead of
		/// its data sets. The "Latest" entry comes last, and every item flagged default appends its
		/// own "(currently ...)" text to it.
		/// </summary>
		public static List<TNameValuePair<string>> GuzzlerListDataSets_Parsed()
		{
			List<TNameValuePair<string>> ans = new List<TNameValuePair<string>>();

			string sGuzzlerInfo = GuzzlerListDataSets();

          
          
			// Its value stays "Latest" in every path; only the display name is changed below.
			TNameValuePair<string> defaultDatasetInfo = new TNameValuePair<string>("Latest", "Latest");
          
			if (sGuzzlerInfo != "")
			{
				// A native error reply naming a missing module gives a single "not installed"
				// entry and skips the XML parsing.
				if (sGuzzlerInfo.StartsWith("<Error>The specified module could not be found"))
				{
					defaultDatasetInfo.m_strName = "Guzzler is not installed";
					ans.Add(defaultDatasetInfo);
				}
				else
				{
					defaultDatasetInfo.m_strName = "Most Recent Install";
					try
					{
						XmlDocument doc = new XmlDocument();
						doc.LoadXml(sGuzzlerInfo);
                    
						List<GuzzlerDataSetInfo> sortMe = new List<GuzzlerDataSetInfo>();
						XmlElement xmlSpec;
						for (xmlSpec = TelbelorNetXmlUtil.GetFirstChildByName(doc.DocumentElement, "DataSet", true);
							xmlSpec != null;
							xmlSpec = TelbelorNetXmlUtil.GetNextSiblingByName(xmlSpec, "DataSet"))
						{
							GuzzlerDataSetInfo item = new GuzzlerDataSetInfo();
							item.SetFromXML(xmlSpec);
							sortMe.Add(item);
						}
						sortMe.Sort();
                    
						// Starts as empty, so an item with an empty base name never opens a new
						// group and gets no "Most Recent Vintage" entry.
						string priorBaseName = "";
                    
						foreach (GuzzlerDataSetInfo item in sortMe)
						{
							if (item.sBaseName != priorBaseName)
							{
								priorBaseName = item.sBaseName;
								if (item.sBaseName.Length > 0) // for product limited installations, there might not be any latest.
								{
									TNameValuePair<string> choice = new TNameValuePair<string>(item.sBaseDescription + " - Most Recent Vintage", "Latest:" + item.sBaseName);
									ans.Add(choice);
								}
							}

							TNameValuePair<string> choice2 = new TNameValuePair<string>(item.sDescription, item.sName);
							ans.Add(choice2);

							if (item.bDefault)
							{ // add default comment to end of Latest
								defaultDatasetInfo.m_strName += " (currently ";
								defaultDatasetInfo.m_strName += item.sDescription;
								defaultDatasetInfo.m_strName += ")";
							}
						}
						ans.Add(defaultDatasetInfo);
					}
					catch
					{
					}
				}
			}

			// Reached on an empty reply, or on a failure before any entry was added. Either way,
			// the caller gets one "Latest" entry with an explanatory name.
			if ( ans.Count == 0)
			{
				defaultDatasetInfo.m_strName = "No valid datasets found";
				ans.Add(defaultDatasetInfo);
			}
			return ans;
		}

		[DllImport(strDll, EntryPoint = "TELBELOR_MakeCleanFullPath2", CharSet = CharSet.Unicode, ExactSpelling = false, CallingConvention = CallingConvention.StdCall)]
		private static extern int TELBELOR_MakeCleanFullPath_Raw(string pFileName, string pPathContext, string strTempDir, StringBuilder pBuffer, int buflen);

		/// <summary>
		/// The native call reports a too-small buffer as a negative result giving the needed
		/// length. For example, -3000 grows the buffer to at least 3001 characters before the
		/// single retry. Every failure, including a second negative result, comes out as the same
		/// generic exception.
		/// </summary>
		public static string TELBELOR_MakeCleanFullPath(string pFileName, string pPathContext,string strTempDir = null )
		{
			StringBuilder sb = new StringBuilder(2048);
			try {
                
                int res = TELBELOR_MakeCleanFullPath_Raw(pFileName, pPathContext,strTempDir, sb, 2048);            
                if (0 > res) {
                    sb.EnsureCapacity(-res + 1);
                    // Retry after the buffer has been grown to at least -res+1 characters.
                    res = TELBELOR_MakeCleanFullPath_Raw(pFileName, pPathContext, strTempDir, sb, sb.Capacity);
                    if (res < 0)
                        throw new Exception("internal error in TELBELOR_MakeCleanFullPath");
                }
     		}
			catch (Exception) 
			{ throw new Exception("internal error in TELBELOR_MakeCleanFullPath"); }
			return (sb.ToString());
		}

	}
}
