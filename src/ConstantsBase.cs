/*
 * Holds settings that derived classes fill in: an embedded icon resource name, a registry subkey
 * under LocalMachine, and the assembly both are read from. Icon and InstallDir each load once on
 * first read and cache the result, so those fields must be set beforehand.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Reflection;
using System.Resources;
using System.IO;
using Microsoft.Win32;

namespace TaldaRio
{
	public class ConstantsBase
	{
		protected string m_strRegistryFolder;
		protected string m_strAppIconName;

		protected Assembly m_Assembly = null;
		protected System.Drawing.Icon m_icon = null;
		private string m_strInstallDir = null;

		protected ConstantsBase() {}

		public System.Drawing.Icon Icon
		{
			get 
			{ 
				if (m_icon == null)
				{
					using (Stream stream = m_Assembly.GetManifestResourceStream(m_strAppIconName))
						m_icon = new Icon(stream);
				}
				return m_icon;
			}
		}

		public string InstallDir
		{
			get 
			{ 
				if (m_strInstallDir == null)
				{
					RegistryKey key = Registry.LocalMachine.OpenSubKey(m_strRegistryFolder);
					if (key != null)
					{
						object oInstallDir = key.GetValue("InstallDir");
						if (oInstallDir != null)
						{
							m_strInstallDir = oInstallDir.ToString();
						}
						key.Close();
					}

					// An empty registry value also falls back to the assembly's own directory.
					if (m_strInstallDir == null || m_strInstallDir.Length == 0)
					{
						m_strInstallDir = Path.GetDirectoryName(m_Assembly.Location);
					}
				}

				return m_strInstallDir;
			}
		}

		/// <summary>
		/// For example, "C:\a" and "b" give "C:\a\b", as do "C:\a\" and "b"; a null or empty first
		/// part returns the second part as is.
		/// </summary>
		public static string AddPaths (string pA, string pB)
		{
			string retval;

			if (pA != null  &&  pA.Length > 0)
			{
				char lastChar = pA[pA.Length-1];
				if (lastChar == '\\'  ||  lastChar == '/')
				{
					retval = pA + pB;
				}
				else
				{
					retval = pA + "\\" + pB;
				}
			}
			else
			{
				retval = pB;
			}

			return retval;
		}
	}
}
