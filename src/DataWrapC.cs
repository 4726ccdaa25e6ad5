/*
 * Wraps a native data-access library through P/Invoke. Static functions list tables, stored
 * procedures and format options, detect file formats and run the browse dialog, while each
 * DataWrapC instance owns one native handle, opened in its constructor and released by Close,
 * Dispose or the finalizer. Calls that fill a StringBuilder share a two-pass pattern: a negative
 * return is the negated length needed, so the buffer is grown and the call is made once more. The
 * per-record calls (GoRecord, GetNextRecord and the GetField readers) all pass that same handle,
 * so their results depend on the state the native side keeps for it. For a readable source with
 * tables, the browse dialog hands the pick on to CallBuildQuery, which builds a query string.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using SrcLibCpp;
using System.Xml;
using System.Drawing;

namespace TaldaRio
{
    /// <summary>
    /// Holds one native handle for its lifetime. Every instance method forwards to the matching
    /// native export with that handle, so instance methods should be called only between a
    /// successful constructor and Close.
    /// </summary>
    public class DataWrapC : IDisposable
    {
        /// <summary>
        /// Raw exports exposed as they are. The caller supplies the buffer and its length and reads
        /// the return value itself, without the grow-and-retry handling that the wrappers further
        /// down add. Each later variant adds one integer argument to the one before.
        /// </summary>
        [DllImport("SrcLibW_VC10.Dll", CharSet = CharSet.Unicode)]
        public static extern int DWC_GetFFI(StringBuilder pBuffer, int nBufferSize, int nRequireFlagsOn, int nRequireFlagsOff);

        [DllImport("SrcLibW_VC10.Dll", CharSet = CharSet.Unicode)]
        public static extern int DWC_GetFFI2(StringBuilder pBuffer, int nBufferSize, int nRequireFlagsOn, int nRequireFlagsOff, int bAllowRelational);

        [DllImport("SrcLibW_VC10.Dll", CharSet = CharSet.Unicode)]
        public static extern int DWC_GetFFI3(StringBuilder pBuffer, int nBufferSize, int nRequireFlagsOn, int nRequireFlagsOff, int bAllowRelational, int bIAmDalladex);

        /// <summary>
        /// Each value is a distinct power of two, so they combine with | into masks. They serve as
        /// the require-on and require-off masks of the browse dialog, and also as the per-format
        /// flags that DWC_GetFileFormatFlags returns, which the browse code tests against
        /// FILE_FLAG_WRITEONLY.
        /// </summary>
        public const int FILE_FLAG_READONLY = 1;
        public const int FILE_FLAG_WRITEONLY = 2;
        public const int FILE_FLAG_NO_TABLES = 4;
        public const int FILE_FLAG_HAS_MAP_OBJECTS = 8;
        public const int FILE_FLAG_RELATION_DB = 16;
        public const int FILE_FLAG_THREADABLE = 32;
        public const int FILE_FLAG_DEPRACATED = 64;
        public const int FILE_FLAG_HAS_SPATIALINDEX = 128;
        public const int FILE_FLAG_HAS_SPATIALQUERY = 256;
        public const int FILE_FLAG_NO_GUI = 512;
        public const int FILE_FLAG_REQUIRES_DALLADEX_ENGINE = 1024;
        public const int FILE_FLAG_DIRECTORY_DB = 2048;

        // Open/Save Flag Bits for when they're set by us (user can't set these)
        public const int FILE_FLAG_BROWSE_ACCEPTANY = 0x00010000;
        public const int FILE_FLAG_BROWSE_SHOW_TEXT = 0x00020000;
        public const int FILE_FLAG_BROWSE_NO_TABLE_GUI = 0x00040000;
        public const int FILE_FLAG_BROWSE_NO_QUERY = 0x00080000;
        /// <summary>
        /// Comes back in the flags written by the browse dialog; when it is set, the browse method
        /// overrides the format detected from the path.
        /// </summary>
        public const int FILE_FLAG_SELECTED_AS_GDB = 0x00100000;
        public const int FILE_FLAG_SUPPORTS_REDIRECTED_IO = 0x00200000;

        /// <summary>
        /// Native handle from DWC_OpenDataWrapEx. It is non-zero once the constructor returns, and
        /// Close sets it back to zero, which is what turns repeated Close calls into no-ops.
        /// </summary>
        private System.IntPtr m_handle;

        /// <summary>
        /// Maps to the export named GUI_BrowseForDataWrap_C2. pBuffer carries the starting path in
        /// and the chosen one out, and the native side writes the chosen source's flags through
        /// pnFlags.
        /// </summary>
        [DllImport("SrcLibW_VC10.Dll", EntryPoint = "GUI_BrowseForDataWrap_C2", CharSet=CharSet.Unicode)]
        unsafe static extern int GUI_BrowseForDataWrap_C_Raw(int bOpen, int nRequireFlagsOn, int nRequireFlagsOff, StringBuilder pBuffer, int nBufferLen, int *pnFlags, int bAmDalladex);

        [DllImport("SrcLibW_VC10.Dll", EntryPoint = "DWC_GetTableList", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        static extern int DWC_GetTableList_Raw(string pDataSource, StringBuilder pBuffer, int nBufferSize);

        [DllImport("SrcLibW_VC10.Dll", EntryPoint = "DWC_GetTableList2", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        static extern int DWC_GetTableList2_Raw(string pDataSource, StringBuilder pBuffer, int nBufferSize, int nFormat, StringBuilder pError);

        /// <summary>
        /// Returns IntPtr.Zero on failure and writes error text into pError; the three-argument
        /// constructor relies on both.
        /// </summary>
        [DllImport("SrcLibW_VC10.Dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        static extern System.IntPtr DWC_OpenDataWrapEx(string pFile, string pFormatSpecificXml, int nFormat, StringBuilder pError);

        [DllImport("SrcLibW_VC10.Dll")]
        static extern void DWC_CloseDataWrap(System.IntPtr hDataWrap);

        [DllImport("SrcLibW_VC10.Dll")]
        static extern UInt32 DWC_GetNumFields(System.IntPtr hDataWrap);

        [DllImport("SrcLibW_VC10.Dll")]
        static extern UInt64 DWC_GetNumRecords(System.IntPtr hDataWrap);

        [DllImport("SrcLibW_VC10.Dll")]
        static extern void DWC_GoRecord(System.IntPtr hDataWrap, UInt64 nRecord);

        /// <summary>
        /// Returns the field name as a pointer and writes the type, size and scale through the
        /// three out pointers.
        /// </summary>
        [DllImport("SrcLibW_VC10.Dll")]
        unsafe static extern System.IntPtr DWC_GetFieldInfo2(System.IntPtr hDataWrap, UInt32 nField, int *r_pType, int *r_pSize, int *r_pScale);

        [DllImport("SrcLibW_VC10.Dll")]
        static extern System.IntPtr DWC_GetFieldSource(System.IntPtr hDataWrap, UInt32 nField);

        [DllImport("SrcLibW_VC10.Dll")]
        static extern System.IntPtr DWC_GetFieldDescription(System.IntPtr hDataWrap, UInt32 nField);

        [DllImport("SrcLibW_VC10.Dll")]
        static extern System.IntPtr DWC_GetRecordXmlMetaData(System.IntPtr hDataWrap);

        /// <summary>
        /// Imported under its plain name without the DWC_ prefix; the instance method of the same
        /// name overloads it by taking no arguments.
        /// </summary>
        [DllImport("SrcLibW_VC10.Dll")]
        static extern int GetNextRecord(System.IntPtr hDataWrap);

        [DllImport("SrcLibW_VC10.Dll")]
        static extern int DWC_IsFieldNull(System.IntPtr hDataWrap, UInt32 nField);

        [DllImport("SrcLibW_VC10.Dll")]
        static extern Int32 DWC_GetFieldAsLong(System.IntPtr hDataWrap, UInt32 nField);

        [DllImport("SrcLibW_VC10.Dll")]
        static extern double DWC_GetFieldAsDouble(System.IntPtr hDataWrap, UInt32 nField);

        /// <summary>
        /// The wrapper reads the returned pointer as UTF-16 text, copies it into a managed string
        /// at once and never frees it.
        /// </summary>
        [DllImport("SrcLibW_VC10.Dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        static extern System.IntPtr DWC_GetFieldAsString(System.IntPtr hDataWrap, UInt32 nField);

        [DllImport("SrcLibW_VC10.Dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        static extern System.IntPtr DWC_GetFieldAsStringFromUTF8(System.IntPtr hDataWrap, UInt32 nField);

        [DllImport("SrcLibW_VC10.Dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        static extern System.IntPtr DWC_GetFieldAsGeoJson(System.IntPtr hDataWrap, UInt32 nField);

        [DllImport("SrcLibW_VC10.Dll")]
        static extern int DWC_GetRecordLength(System.IntPtr hDataWrap);

        [DllImport("SrcLibW_VC10.Dll", CallingConvention = CallingConvention.StdCall)]
        static extern System.IntPtr DWC_GetFieldSpatialDesc(System.IntPtr hDataWrap, UInt32 nField);

        /// <summary>
        /// Unlike the other text exports, this result is read with Marshal.PtrToStringAnsi, so the
        /// native side has to hand back single-byte text.
        /// </summary>
        [DllImport("SrcLibW_VC10.Dll", CallingConvention = CallingConvention.StdCall)]
        static extern System.IntPtr DWC_GetFieldBlobText(System.IntPtr hDataWrap, UInt32 nField);

        /// <summary>
        /// Here pBuffer comes first, ahead of the data source, which is the reverse of the
        /// table-list exports.
        /// </summary>
        [DllImport("SrcLibW_VC10.Dll", EntryPoint = "DWC_GetFormatSpecificOptions", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        static extern int DWC_GetFormatSpecificOptions_Raw(StringBuilder pBuffer, int nBufferSize, string pDataSource, int nFormat);

        [DllImport("SrcLibW_VC10.Dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int DWC_GetFileFormat(string strDataSource);

        [DllImport("SrcLibW_VC10.Dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int DWC_GetFileFormat2(string strDataSource, [MarshalAs(UnmanagedType.I1)]bool bIAmDalladex);

        [DllImport("SrcLibW_VC10.Dll")]
        public static extern int DWC_GetFileFormatFlags(int nFileFormat);


        [DllImport("SrcLibW_VC10.Dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int DWC_CopyDataWrapFile(string pDestFile, string pSrcFile, CallbackCopyFileProgress pCallbackProgress, long userData, StringBuilder pError);

        /// <summary>
        /// Progress callback for the copy and export calls. It receives the userData value given to
        /// the call and a percentage. A delegate passed to native code has to stay referenced by
        /// the caller until the call returns, or the garbage collector may collect it.
        /// </summary>
        public delegate int CallbackCopyFileProgress(long userData, double dPercentProgress);

        /// <summary>
        /// pSelection is marshalled as an array of SelectionObj values, each two 64-bit integers,
        /// and nNumSelection gives its count; pFieldIndexes and nNumFields pair up the same way.
        /// </summary>
        [DllImport("SrcLibW_VC10.Dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int DWC_ExportYxdb(string pDestFile, string pSrcYxDbFile, SelectionObj[] pSelection, int nNumSelection, int[] pFieldIndexes, int nNumFields, CallbackCopyFileProgress pCallbackProgress, long userData, StringBuilder pError);

        [DllImport("SrcLibW_VC10.Dll", EntryPoint = "DWC_GetSprocList2", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        static extern int DWC_GetSprocList2_Raw(string pDataSource, StringBuilder pBuffer, int nBufferSize, int nFormat);

        [DllImport("SrcLibW_VC10.Dll", EntryPoint = "GUI_NewOLEDBConnection", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        static extern int GUI_NewOLEDBConnection_Raw(StringBuilder pBuffer, int len);

        [DllImport("SrcLibW_VC10.Dll", EntryPoint = "SRC_TranslateAlias", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        static extern int SRC_TranslateAlias_Raw(string strAlias, StringBuilder pBuffer, int len);

        [DllImport("SrcLibW_VC10.Dll")]
        public static extern Int32 DWC_SetSpatialFilter(System.IntPtr hDataWrap, double minx, double miny, double maxx, double maxy);

        [DllImport("SrcLibW_VC10.Dll")]
        public static extern Int32 DWC_GetCentroid(System.IntPtr hDataWrap, Int64 nField, ref double lon, ref double lat);

        /// <summary>
        /// Shortest overload that reports flags. It passes no help handler and no previous query on
        /// to the overload that fills in a default icon, empty paths and a zero point.
        /// </summary>
        public static int GUI_BrowseForDataWrap_C(bool bOpen, int nRequireFlagsOn, int nRequireFlagsOff, ref string r_strFile, ref int r_Flags)
        {
            return GUI_BrowseForDataWrap_C(bOpen, nRequireFlagsOn, nRequireFlagsOff, ref r_strFile, ref r_Flags, null, "");
        }

        public static int GUI_BrowseForDataWrap_C(bool bOpen, int nRequireFlagsOn, int nRequireFlagsOff, ref string r_strFile, ref int r_Flags, BuildQuery.HelpClickedDelgate helpDelegate, string strPreviousQuery)
        {
            return GUI_BrowseForDataWrap_C(bOpen, nRequireFlagsOn, nRequireFlagsOff, ref r_strFile, ref r_Flags, helpDelegate, strPreviousQuery, 0, null, "", "", new Point(0, 0));
        }

        /// <summary>
        /// Shows the native browse dialog and, for a readable source that has tables, goes on to
        /// the query builder. It returns the native result, or 0 when the query builder produced
        /// nothing; in that case r_strFile is emptied and r_Flags is zeroed. On a negative native
        /// result it throws, but by then r_strFile and r_Flags have already been overwritten.
        /// </summary>
        public static unsafe int GUI_BrowseForDataWrap_C(bool bOpen, int nRequireFlagsOn, int nRequireFlagsOff, ref string r_strFile, ref int r_Flags, BuildQuery.HelpClickedDelgate helpDelegate, 
                                                         string strPreviousQuery, int bIAmDalladex, System.Drawing.Icon icon, string strHelpDir, string strDefaultTempPath, Point pt)
        {
            try
            {
                if (bOpen)
                {
                    // Every open adds FILE_FLAG_BROWSE_NO_TABLE_GUI to the require-off mask. The
                    // query condition below tests this bit, so this is what lets an open go on to
                    // the query builder; a save does so only if the caller set the bit.
                    nRequireFlagsOff |= FILE_FLAG_BROWSE_NO_TABLE_GUI;
                }
            }
            catch (Exception)
            {
            }

            // 16384 characters serve both the starting path and the result, matching the size
            // passed to the native call. Nothing is grown or retried here; a negative result
            // simply throws.
            StringBuilder builder = new StringBuilder(16384);
            if (r_strFile.Length > 0)
            {
                builder.Append(r_strFile);
            }

            int nFileFlags = 0;
            // The address of the local nFileFlags is passed for the native side to fill, which is
            // why the method is unsafe; the value is copied out to r_Flags right after.
            int retval = GUI_BrowseForDataWrap_C_Raw(bOpen ? 1 : 0, nRequireFlagsOn, nRequireFlagsOff, builder, 16384, &nFileFlags, bIAmDalladex);
            r_Flags = nFileFlags;
            r_strFile = builder.ToString();

            if (retval < 0)
            {
                throw new Exception("Internal Error in DataWrapC.GUI_BrowseForDataWrap_C: buffer not big enough");
            }

            // Example: an open (NO_TABLE_GUI was set at the top) with retval 1, a source whose
            // flags lack FILE_FLAG_NO_TABLES and a caller that did not set
            // FILE_FLAG_BROWSE_NO_QUERY passes all four tests.
            if (
                (0 != retval) &&                             // file was selected
                (0 == (FILE_FLAG_NO_TABLES & r_Flags)) &&    // we're doing a query-based open
                (nRequireFlagsOff & FILE_FLAG_BROWSE_NO_TABLE_GUI) != 0 &&  // can't pass formatspecificXml on Open but on File.New
                (nRequireFlagsOff & FILE_FLAG_BROWSE_NO_QUERY) == 0)        // can't do on Excel->File.New for some reason
            {

                // get the format;
                int nFileFormat = DataWrapC.DWC_GetFileFormat2(r_strFile, true);
                // When the dialog reports that the pick was made as a GDB, that flag wins over
                // whatever format was detected from the path.
                if ((r_Flags & FILE_FLAG_SELECTED_AS_GDB) != 0)
                {
                    nFileFormat = (int) SrcLibCpp.DataWrap.FileFormat.E_FF_ESRI_FILEGDB;
                }
                // A negative format skips the query step, and the path is returned as picked.
                if (nFileFormat >= 0)
                {
                    // redo the requireflagsOff to refer to the type of file, not the pure file we're browsing for
                    nRequireFlagsOff = DataWrapC.DWC_GetFileFormatFlags(nFileFormat);
                    // nRequireFlagsOff now holds the format's own flags rather than the caller's
                    // mask; a write-only format skips the query builder.
                    if ((nRequireFlagsOff & DataWrapC.FILE_FLAG_WRITEONLY) == 0)
                    {
                        // CallBuildQuery does its work in its constructor. m_strResult is read
                        // right after, and an empty string counts as no query.
                        CallBuildQuery callBQtmp = new CallBuildQuery(nFileFormat, r_strFile, strPreviousQuery, strHelpDir,
                                                strDefaultTempPath, helpDelegate, icon, pt);

                        if (callBQtmp.m_strResult != "")
                        {
                            r_strFile = callBQtmp.m_strResult;
                        }
                        else
                        {
                            // An empty query is reported as no selection at all, so the caller
                            // gets 0, an empty path and zero flags.
                            retval = 0;
                            r_strFile = "";
                            r_Flags = 0;
                        }
                    }
                }
            }

            return retval;
        }

        public static int GUI_BrowseForDataWrap_C(bool bOpen, int nRequireFlagsOn, int nRequireFlagsOff, ref string r_strFile)
        {
            return GUI_BrowseForDataWrap_C(bOpen, nRequireFlagsOn, nRequireFlagsOff, ref r_strFile, null);
        }

        public static int GUI_BrowseForDataWrap_C(bool bOpen, int nRequireFlagsOn, int nRequireFlagsOff, ref string r_strFile, BuildQuery.HelpClickedDelgate helpDelegate)
        {
            int nDummyFlags = 0;
            // This overload does not report flags, so they land in a local and are dropped.
            return GUI_BrowseForDataWrap_C(bOpen, nRequireFlagsOn, nRequireFlagsOff, ref r_strFile, ref nDummyFlags, helpDelegate, "");
        }

        public static int GUI_BrowseForDataWrap_C(bool bOpen, ref string r_strFile)
        {
            return GUI_BrowseForDataWrap_C(bOpen, ref r_strFile, null);
        }

        /// <summary>
        /// Chooses the require-off mask by direction. FILE_FLAG_DEPRACATED is always set, plus
        /// FILE_FLAG_WRITEONLY on open or FILE_FLAG_READONLY on save, giving 64|2 = 66 for open and
        /// 64|1 = 65 for save. No flags are required on.
        /// </summary>
        public static int GUI_BrowseForDataWrap_C(bool bOpen, ref string r_strFile, BuildQuery.HelpClickedDelgate helpDelegate ) 
        {
            int nFlags = 0;
            int nRequireFlagsOff = DataWrapC.FILE_FLAG_DEPRACATED; 

            if (bOpen)
            {
                nRequireFlagsOff |= DataWrapC.FILE_FLAG_WRITEONLY;
            }
            else
            {
                nRequireFlagsOff |= DataWrapC.FILE_FLAG_READONLY;
            }

            return GUI_BrowseForDataWrap_C(bOpen, nFlags, nRequireFlagsOff, ref r_strFile, helpDelegate);
        }
        /// <summary>
        /// Asks the native side for the table list of pDataSource as XML and returns the inner text
        /// of each element that TelbelorNetXmlUtil.GetChildren yields for the name Table under the
        /// root.
        /// </summary>
        public static List<string> DWC_GetTableList(
	        string pDataSource)
        {
            StringBuilder builder = new StringBuilder(8096);
            int retval = DWC_GetTableList_Raw(pDataSource, builder, 8096);

            // Example: if 10000 characters are needed, the first call returns -10000 and
            // EnsureCapacity(10001) grows the buffer. The second call then passes the new
            // Capacity, which may be larger than asked for.
            if (0 > retval) // buffer wasn't big enough
            {
                // allocate a bigger buffer
                builder.EnsureCapacity(-retval + 1);

                // redo the call
                retval = DWC_GetTableList_Raw(pDataSource, builder, builder.Capacity);

                // A second negative result means the size reported the first time was still not
                // enough; no third attempt is made.
                if (retval < 0)
                {
                    throw new Exception("internal error in DWC_GetTableList");
                }
            }

            // process the results
            List<string> rc = new List<string>();

            XmlDocument xmldoc = new XmlDocument();

            // LoadXml throws an XmlException if the native text is not well-formed XML, and an
            // empty buffer counts as not well-formed.
            xmldoc.LoadXml(builder.ToString());

            foreach (XmlElement elem in TelbelorNetXmlUtil.GetChildren(xmldoc.DocumentElement, "Table"))
            {
                rc.Add(elem.InnerText);
            }
            return rc;
        }

        /// <summary>
        /// Same two-pass call as DWC_GetTableList, but with an explicit format and a 256-character
        /// error buffer. The error text is used only when the retry also fails; after a
        /// non-negative first result it is ignored.
        /// </summary>
        public static List<string> DWC_GetTableList2(
            string pDataSource,
            int nFormat)
        {
            StringBuilder builder = new StringBuilder(8096);
            StringBuilder errBuilder = new StringBuilder(256);
            int retval = DWC_GetTableList2_Raw(pDataSource, builder, 8096, nFormat, errBuilder);

            if (0 > retval) // buffer wasn't big enough
            {
                // allocate a bigger buffer
                builder.EnsureCapacity(-retval + 1);

                // redo the call
                retval = DWC_GetTableList2_Raw(pDataSource, builder, builder.Capacity, nFormat, errBuilder);

                if (retval < 0)
                {
                    throw new Exception(errBuilder.ToString());
                }
            }

            // process the results
            List<string> rc = new List<string>();

            XmlDocument xmldoc = new XmlDocument();

            xmldoc.LoadXml(builder.ToString());

            foreach (XmlElement elem in TelbelorNetXmlUtil.GetChildren(xmldoc.DocumentElement, "Table"))
            {
                rc.Add(elem.InnerText);
            }
            return rc;
        }

        /// <summary>
        /// An empty format XML and a format of -1 are the defaults that both shorter constructors
        /// pass on.
        /// </summary>
        public DataWrapC(string strFile)
            : this(strFile, "", -1)
        {
        }
        public DataWrapC(string strFile, string strFormatSpecificXml)
            : this(strFile, strFormatSpecificXml, -1)
        {
        }

        /// <summary>
        /// Opens the source immediately. A zero handle throws with the native error text, so an
        /// object that finishes construction starts with a non-zero handle.
        /// </summary>
        public DataWrapC(string strFile, string strFormatSpecificXml, int nFormat)
        {
            StringBuilder builder = new StringBuilder(256);
            m_handle = DWC_OpenDataWrapEx(strFile, strFormatSpecificXml, nFormat, builder);
            if (m_handle == System.IntPtr.Zero)
            {
                throw new Exception(builder.ToString());
            }
        }

        /// <summary>
        /// Shared by Dispose and the finalizer. Once the native close returns, the handle is
        /// zeroed, so a later call, such as the finalizer after Dispose, skips the native close.
        /// Exceptions are swallowed; if the native close throws, the handle stays as it was.
        /// </summary>
        public void Close()
        {
            try
            {
                if (m_handle != System.IntPtr.Zero)
                {
                    DWC_CloseDataWrap(m_handle);
                }
                m_handle = System.IntPtr.Zero;
            }
            catch (Exception)
            {
            }
        }

        ~DataWrapC()
        {
            Close();
        }
        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// Casts the unsigned native count to int; in the default unchecked context, a count above
        /// int.MaxValue would come out negative.
        /// </summary>
        public int GetNumFields()
        {
            return (int)DWC_GetNumFields(m_handle);
        }

        public Int64 GetNumRecords()
        {
            return (Int64)DWC_GetNumRecords(m_handle);
        }


        /// <summary>
        /// The record number is cast to UInt64, so in the default unchecked context -1 becomes
        /// 18446744073709551615; pass only non-negative values.
        /// </summary>
        public void GoRecord(
            Int64 nRecord)
        {
            DWC_GoRecord(m_handle, (UInt64)nRecord);
        }


        /// <summary>
        /// Numbered 0 to 17 in declared order. GetFieldInfo casts the native integer straight to
        /// this type, so the order has to keep matching the native numbering.
        /// </summary>
        public enum FieldType
        {
            E_FT_Unknown,
            E_FT_Bool,
            E_FT_Byte,
            E_FT_Int16,
            E_FT_Int32,
            E_FT_Int64,
            E_FT_FixedDecimal,
            E_FT_Float,
            E_FT_Double,
            E_FT_String,
            E_FT_WString,
            E_FT_V_String,
            E_FT_V_WString,
            E_FT_Date,
            E_FT_Time,
            E_FT_DateTime,
            E_FT_Blob,
            E_FT_SpatialObj
        }

        /// <summary>
        /// The default branch covers E_FT_Unknown and any integer outside the enum, such as 42
        /// obtained by a cast, and returns Unknown for both.
        /// </summary>
        public static string GetFieldTypeAsString(DataWrapC.FieldType ft)
        {
            switch (ft)
            {
                case FieldType.E_FT_Bool:
                    return "Bool";
                case FieldType.E_FT_Byte:
                    return "Byte";
                case FieldType.E_FT_Int16:
                    return "Int16";
                case FieldType.E_FT_Int32:
                    return "Int32";
                case FieldType.E_FT_Int64:
                    return "Int64";
                case FieldType.E_FT_FixedDecimal:
                    return "FixedDecimal";
                case FieldType.E_FT_Float:
                    return "Float";
                case FieldType.E_FT_Double:
                    return "Double";
                case FieldType.E_FT_String:
                    return "String";
                case FieldType.E_FT_WString:
                    return "WString";
                case FieldType.E_FT_V_String:
                    return "V_String";
                case FieldType.E_FT_V_WString:
                    return "V_WString";
                case FieldType.E_FT_Date:
                    return "Date";
                case FieldType.E_FT_Time:
                    return "Time";
                case FieldType.E_FT_DateTime:
                    return "DateTime";
                case FieldType.E_FT_Blob:
                    return "Blob";
                case FieldType.E_FT_SpatialObj:
                    return "SpatialObj";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Filled in by GetFieldInfo. The null and zero defaults remain only on an object that has
        /// not been filled.
        /// </summary>
        public class FieldInfo
        {
            public string strFieldName = null;
            public FieldType ft = FieldType.E_FT_Unknown;
            public int nSize = 0;
            public int nScale = 0;
            public string strSource = null;
            public string strDescription = null;
        }


        /// <summary>
        /// Makes three native calls for one field: type, size, scale and name first, then source,
        /// then description. A zero pointer from any of them throws, and all three throw the same
        /// message, so the message does not say which step failed.
        /// </summary>
        public unsafe FieldInfo GetFieldInfo(int nField)
        {
            FieldInfo fi = new FieldInfo();

            // Stack locals whose addresses go to the native call, which writes them; they are not
            // initialised here.
            Int32 ft;
            Int32 nSize;
            Int32 nScale;
            System.IntPtr pStr = DWC_GetFieldInfo2(m_handle, (UInt32)nField, &ft, &nSize, &nScale);
            if (pStr.ToInt64() == 0)
            {
                throw new Exception("Internal Error in DWC_GetFieldInfo");
            }
            fi.ft = (FieldType)ft;
            fi.nSize = nSize;
            fi.nScale = nScale;
            fi.strFieldName = Marshal.PtrToStringUni(pStr);


            pStr = DWC_GetFieldSource(m_handle, (UInt32)nField);
            if (pStr.ToInt64() == 0)
            {
                throw new Exception("Internal Error in DWC_GetFieldInfo");
            }
            fi.strSource = Marshal.PtrToStringUni(pStr);

            pStr = DWC_GetFieldDescription(m_handle, (UInt32)nField);
            if (pStr.ToInt64() == 0)
            {
                throw new Exception("Internal Error in DWC_GetFieldInfo");
            }
            fi.strDescription = Marshal.PtrToStringUni(pStr);
            return fi;
        }

        /// <summary>
        /// Throws on a zero pointer; otherwise copies the UTF-16 text into a managed string.
        /// </summary>
        public string GetRecordXmlMetaData()
        {
            IntPtr rc = DWC_GetRecordXmlMetaData(m_handle);
            if (rc.ToInt64() == 0)
            {
                throw new Exception("Internal Error in DWC_GetRecordXmlMetaData");
            }
            return Marshal.PtrToStringUni(rc);
        }
        /// <summary>
        /// Calls the static extern overload with the handle and returns true when its result is
        /// non-zero.
        /// </summary>
        public bool GetNextRecord()
        {
            return (0 != GetNextRecord(m_handle));
        }

        public bool IsFieldNull(int nField)
        {
            return (0 != DWC_IsFieldNull(m_handle, (UInt32)nField));
        }


        /// <summary>
        /// Despite the native name, the value is a 32-bit Int32 and is returned unchanged.
        /// </summary>
        public int GetFieldAsInt(int nField)
        {
            return DWC_GetFieldAsLong(m_handle, (UInt32)nField);
        }

        public double GetFieldAsDouble(int nField)
        {
            return DWC_GetFieldAsDouble(m_handle, (UInt32)nField);
        }

        /// <summary>
        /// Marshal.PtrToStringUni returns null for a zero pointer, so this reader and the similar
        /// ones below give null instead of throwing, unlike GetFieldInfo.
        /// </summary>
        public string GetFieldAsString(int nField)
        {
            return Marshal.PtrToStringUni(DWC_GetFieldAsString(m_handle, (UInt32)nField));
        }

        public string GetFieldAsStringFromUtf8(int nField)
        {
            return Marshal.PtrToStringUni(DWC_GetFieldAsStringFromUTF8(m_handle, (UInt32)nField));
        }

        public string GetFieldAsGeoJson(int nField)
        {
            return Marshal.PtrToStringUni(DWC_GetFieldAsGeoJson(m_handle, (UInt32)nField));
        }

        public int GetRecordLength()
        {
            return DWC_GetRecordLength(m_handle);
        }

        public string GetFieldSpatialDesc(int nField)
        {
            return Marshal.PtrToStringUni(DWC_GetFieldSpatialDesc(m_handle, (UInt32)nField));
        }

        /// <summary>
        /// Read as ANSI single-byte text, unlike the other string readers.
        /// </summary>
        public string GetFieldBlobText(int nField)
        {
            return Marshal.PtrToStringAnsi(DWC_GetFieldBlobText(m_handle, (UInt32)nField));
        }

        /// <summary>
        /// Starts with 1024 characters and passes the data source with -1 as the format. The int
        /// overload below does the reverse, passing an empty source and the given format, and
        /// starts with 4096.
        /// </summary>
        public static string DWC_GetFormatSpecificOptions(string pDataSource)
        {
            StringBuilder winBuilder = new StringBuilder(1024);
            int winRet = DWC_GetFormatSpecificOptions_Raw(winBuilder, 1024, pDataSource, -1);
            if (0 > winRet) // buffer wasn't big enough
            {
                // allocate a bigger buffer
                winBuilder.EnsureCapacity(-winRet + 1);

                // redo the call
                winRet = DWC_GetFormatSpecificOptions_Raw(winBuilder, winBuilder.Capacity, pDataSource, -1);

                if (winRet < 0)
                {
                    throw new Exception("internal error in DWC_GetFormatSpecificOptions");
                }
            }
            return winBuilder.ToString();
        }

        public static string DWC_GetFormatSpecificOptions(int nFormat)
        {
            StringBuilder builder = new StringBuilder(4096);
            int ret = DWC_GetFormatSpecificOptions_Raw(builder, 4096, "", nFormat);
            if (0 > ret) // buffer wasn't big enough
            {
                // allocate a bigger buffer
                builder.EnsureCapacity(-ret + 1);

                // redo the call
                ret = DWC_GetFormatSpecificOptions_Raw(builder, builder.Capacity, "", nFormat);

                if (ret < 0)
                {
                    throw new Exception("internal error in DWC_GetFormatSpecificOptions");
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Returns the native text as it is, without the XML parsing that the table lists get.
        /// </summary>
        public static string DWC_GetSprocList2(string pDataSource, int nFormat) 
        {
            StringBuilder builder = new StringBuilder(8096);
            int retval = DWC_GetSprocList2_Raw(pDataSource, builder, 8096, nFormat);

            if (0 > retval) // buffer wasn't big enough
            {
                // allocate a bigger buffer
                builder.EnsureCapacity(-retval + 1);

                // redo the call
                retval = DWC_GetSprocList2_Raw(pDataSource, builder, builder.Capacity, nFormat);

                if (retval < 0)
                {
                    throw new Exception("internal error in DWC_GetSprocList");
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Errors come out in two forms. When the result is 0 and the native text starts with
        /// "Error: ", that text is thrown again. Anything else, including a second negative size,
        /// becomes the generic internal-error message.
        /// </summary>
        public static string GUI_NewOLEDBConnection()
        {
            int retval = 0;
            StringBuilder builder = new StringBuilder(2048);
            try
            {
                retval = GUI_NewOLEDBConnection_Raw(builder, 2048);

                if (0 > retval) // buffer wasn't big enough
                {
                    // allocate a bigger buffer
                    builder.EnsureCapacity(-retval + 1);

                    // redo the call
                    retval = GUI_NewOLEDBConnection_Raw(builder, builder.Capacity);

                    if (retval < 0)
                    {
                        throw new Exception("internal error in GUI_NewOLEDBConnection");
                    }
                }

                // we succeeded, but the result is really an error message
                if (retval == 0 && builder.ToString().StartsWith("Error: "))
                {
                    // Thrown inside the try, so the catch below sees it. retval is still 0 there
                    // and the message keeps its "Error: " prefix, so the same text is thrown
                    // again.
                    throw new Exception(builder.ToString());
                }
            }
            catch (Exception ex)
            {
                // the internal gui code may indicate specific errors (already translated), use these if availble
                if (retval == 0 && ex.Message.StartsWith("Error: "))
                {
                    throw new Exception(ex.Message);
                }
                throw new Exception("internal error in GUI_NewOLEDBConnection");
            }
            return builder.ToString();
        }

        /// <summary>
        /// Same grow-and-retry call, but every exception, whether from the native call or from the
        /// retry check, is replaced by one generic message.
        /// </summary>
        public static string SRC_TranslateAlias(string strAlias)
        {
            StringBuilder builder = new StringBuilder(2048);
            try
            {
                int retval = SRC_TranslateAlias_Raw(strAlias, builder, 2048);

                if (0 > retval) // buffer wasn't big enough
                {
                    // allocate a bigger buffer
                    builder.EnsureCapacity(-retval + 1);

                    // redo the call
                    retval = SRC_TranslateAlias_Raw(strAlias, builder, builder.Capacity);

                    if (retval < 0)
                    {
                        throw new Exception("internal error in SRC_TranslateAlias");
                    }
                }
            }
            catch (Exception)
            {
                throw new Exception("internal error in SRC_TranslateAlias");
            }
            return builder.ToString();
        }

        /// <summary>
        /// Forwards the rectangle as given; the wrapper neither checks that min is below max nor
        /// returns the native result.
        /// </summary>
        public void SetSpatialFilter(double minx, double miny, double maxx, double maxy)
        {
            DataWrapC.DWC_SetSpatialFilter(m_handle, minx, miny, maxx, maxy);
        }

        /// <summary>
        /// The int field index widens to Int64 for the native call, which writes the coordinates
        /// straight into the ref arguments.
        /// </summary>
        public void GetCentroid(int nField, ref double longitude, ref double latitude)
        {
            DataWrapC.DWC_GetCentroid(m_handle, nField, ref longitude, ref latitude);
        }


        /// <summary>
        /// One record range: a first record and a length, laid out as two 64-bit integers in
        /// declared order, the form in which DWC_ExportYxdb takes its array.
        /// </summary>
        public struct SelectionObj : IComparable<SelectionObj>
        {
            public long m_nFirstRec, m_nLen;

						public SelectionObj(long nFirstRec, long nLen)
            {
                m_nFirstRec = nFirstRec;
                m_nLen = nLen;
            }

            /// <summary>
            /// Orders by first record only. Two ranges with the same start compare equal whatever
            /// their lengths, so their relative order after a sort is not defined.
            /// </summary>
            public int CompareTo(SelectionObj other)
            {
                return this.m_nFirstRec.CompareTo(other.m_nFirstRec);
            }
        }
    }
}
