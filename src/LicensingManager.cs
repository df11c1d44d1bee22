using System;
using System.IO;

namespace MelriDex.Licensing
{
	///<summary>Gives the licence info that the print engine runs under: the text of the licence file beside the service.</summary>
	public class LicensingManager : IDisposable
	{
		private const string m_strLicenseFile = "cynedex.lic";

		private StreamReader m_reader;

		/// <summary>
		/// Opens the licence file beside PrintServer.exe; throws FileNotFoundException where there is none.
		/// </summary>
		public LicensingManager()
		{
			m_reader = new StreamReader(Path.Combine(Path.GetDirectoryName(typeof(LicensingManager).Assembly.Location), m_strLicenseFile));
		}

		/// <summary>
		/// The text of the licence file.
		/// </summary>
		public string GetLicenseInfo()
		{
			return m_reader.ReadToEnd();
		}

		/// <summary>
		/// Closes the licence file.
		/// </summary>
		public void Dispose()
		{
			if (m_reader != null)
			{
				m_reader.Dispose();
				m_reader = null;
			}
		}
	}
}
