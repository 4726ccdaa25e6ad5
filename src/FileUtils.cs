using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Collections;
using System.Text.RegularExpressions;

namespace TaldaRio
{
	public class FileUtils
	{
	
		[DllImport("kernel32.dll", EntryPoint="GetLongPathName", CharSet=CharSet.Auto, SetLastError=true)]
		private static extern uint GetLongPathName_Raw(
			string shotPath,// pointer to name of file, hopefully short, to find long name for
			[Out] StringBuilder longPath, // pointer to buffer for long path
			uint charsInBuffer	// size of buffer
			);

		public enum EFileCharacterType
		{
			Narrow,
			WideLE,
			WideBE
		};


		/// <summary>
		/// Returns everything before the last slash or backslash. For example "C:\a\b.txt" gives
		/// "C:\a". A name with no separator, or with its only separator first, gives "".
		/// </summary>
		public static string GetPathFromFile (string strFile)
		{
			if (strFile == null  ||  strFile.Length == 0)
				return "";

			int pos = strFile.Length - 1;
			while (pos >= 0)
			{
				char c = strFile[pos];
				if (c == '\\'  ||  c == '/')
					break;

				--pos;	
			}

			if (pos <= 0)
				return "";

			return strFile.Substring(0,pos);
		}

		public static EFileCharacterType GetFileCharacterType (string strFile)
		{
			// Only the first two bytes are examined. For a file shorter than two bytes the unread
			// bytes stay zero, so a one-byte file is reported as WideLE.
			byte [] buffer = new byte[2];

			using (System.IO.FileStream fileStream = new System.IO.FileStream(strFile, System.IO.FileMode.Open, System.IO.FileAccess.Read))
			{
				fileStream.Read(buffer, 0, 2);
			}
			bool hasUnicodeMarker;
			return GetFileCharacterType(buffer, out hasUnicodeMarker);
		}

		public static EFileCharacterType GetFileCharacterType (byte [] firstTwoBytes, out bool hasUnicodeMarker)
		{
			hasUnicodeMarker = true;
			byte [] buffer = firstTwoBytes;

			if (buffer[0] == 0xFF  &&  buffer[1] == 0xFE)
				return EFileCharacterType.WideLE;

			if (buffer[0] == 0xFE  &&  buffer[1] == 0xFF)
				return EFileCharacterType.WideBE;

			// Look for byte endian characters
			hasUnicodeMarker = false;

			// With no byte-order mark, a zero byte is taken as the high byte of an ASCII
			// character: zero first means big-endian, and zero second means little-endian.
			if (buffer[0] == 0)
				return EFileCharacterType.WideBE;

			if (buffer[1] == 0)
				return EFileCharacterType.WideLE;

			return EFileCharacterType.Narrow;
		}
	
		/// <summary>
		/// UNC paths beginning with two slashes are returned unchanged. The return value of the
		/// call is not checked, so if it fails (for example, the path does not exist) the result is
		/// an empty string. Long names are limited to 1024 characters.
		/// </summary>
		public static string GetLongPathName (string shortName)
		{
			if (shortName.Length < 2)
				return shortName;

			if (shortName[0] == '\\'  &&  shortName[1] == '\\')
				return shortName;

			if (shortName[0] == '/'  &&  shortName[1] == '/')
				return shortName;

			StringBuilder sb = new StringBuilder(1024);
			GetLongPathName_Raw(shortName, sb, 1024);

			return sb.ToString();
		}

		/*
		 * Clean the directory name (remove any trailing \)
		 */
		public static string CleanDirectoryName (string dir)
		{
			// Only one trailing backslash is removed; a trailing forward slash is kept.
			if (dir == null  ||  dir.Length == 0)
				return "";

			if (dir[dir.Length-1] == '\\' )
				return dir.Substring(0, dir.Length-1);

			return dir;
		}

		public static bool IsSameDirectory (string d1, string d2)
		{
				// cleanup any trailing '\' from the directories
				d1 = CleanDirectoryName(GetLongPathName(d1));
				d2 = CleanDirectoryName(GetLongPathName(d2));

				// a directory that does not exist has no long name and matches nothing
				if (d1.Length > 0  &&  String.Compare(d1, d2, true) == 0)
					return true;

				return false;
		}

		/// <summary>
		/// Returns null when directory is not rooted, ".\" when the two are the same, and otherwise
		/// a path ending in a backslash. For example, base "C:\a\b" and directory "C:\a\c" give
		/// "..\c\". A directory under another root, such as another drive, gives its full path.
		/// Each stack holds one path component per level with the root on top, so the common
		/// components are popped from the root down.
		/// </summary>
		public static string GetRelativePath(string baseDir, string directory)
		{
			// cleanup any trailing '\' from the directories
			baseDir = GetLongPathName(CleanDirectoryName(baseDir));
			directory = GetLongPathName(CleanDirectoryName(directory));

			// if our "relative" directory is not actually absolute, say so
			if (System.IO.Path.IsPathRooted(directory) == false)
				return null;

			// the roots push as empty components, so different drives are told apart here
			if (String.Compare(System.IO.Path.GetPathRoot(baseDir).TrimEnd('\\'), System.IO.Path.GetPathRoot(directory).TrimEnd('\\'), true) != 0)
				return directory + "\\";

			// otherwise, we check the directory path from the root
			Stack relChars = new Stack();
			Stack baseChars = new Stack();

			// push many things
			for (string d = directory;
					d != null;
					d = System.IO.Path.GetDirectoryName(d))
			{
				relChars.Push(System.IO.Path.GetFileName(d));
			}

			for (string d = baseDir;
					d != null;
					d = System.IO.Path.GetDirectoryName(d))
			{
				baseChars.Push(System.IO.Path.GetFileName(d));
			}

			// and pop off the elements from each that line
			// up
			while (relChars.Count > 0
					&&  baseChars.Count > 0
					&&  (String.Compare((string) relChars.Peek(), (string) baseChars.Peek(), true) == 0))
			{
				relChars.Pop();
				baseChars.Pop();
			}

			// if no elements are left over, the directories are the same
			if (relChars.Count == 0  &&  baseChars.Count == 0)
				return ".\\";

			StringBuilder buf = new StringBuilder();

			// clean up the remaining elements in the baseChars and relChars
			// and prepend ..\ appropriately
			while (baseChars.Count > 0)
			{
				buf.Append("..\\");
				baseChars.Pop();
			}

			while (relChars.Count > 0)
			{
				string c = (string) relChars.Pop();
				buf.Append(c);

				// The root component, such as "C:\", already ends in a backslash, so no second one
				// is added.
				if (c[c.Length-1] != '\\')
					buf.Append("\\");
			}

			return buf.ToString();
		}

		public static string[] RecursiveDirectoryGetFiles (string directory)
		{
			ArrayList retval = new ArrayList();
			RecursiveDirectoryGetFiles_Raw(directory, retval);
			return (string []) retval.ToArray(typeof(string));
		}

		/// <summary>
		/// Any error, such as access denied, silently skips the rest of that directory and its
		/// subdirectories.
		/// </summary>
		private static void RecursiveDirectoryGetFiles_Raw (string directory, ArrayList retval)
		{
			try
			{
				string [] filenames = System.IO.Directory.GetFiles(directory);

				for (int i=0; i<filenames.Length; ++i)
					retval.Add (GetLongPathName(filenames[i]));

				foreach (string s in System.IO.Directory.GetDirectories(directory))
					RecursiveDirectoryGetFiles_Raw(s, retval);
			}
			catch (System.Exception) {}
		}

		static Regex m_deUrlRegex = new Regex("%([0-9a-f][0-9a-f])", RegexOptions.IgnoreCase | RegexOptions.Multiline);

		private static string ReplaceUrlText (Match match)
		{
			// Each %XX pair becomes the single character with that code, so a multi-byte UTF-8
			// sequence decodes into several separate characters rather than one.
			int i = Convert.ToInt16(match.Groups[1].Value, 16);
			return Convert.ToChar(i).ToString();
		}

		public static string DeUrlEscape (string url)
		{
			return m_deUrlRegex.Replace(url, new MatchEvaluator(ReplaceUrlText));
		}

	}
}
