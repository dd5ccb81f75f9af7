using System.IO;
using System.Reflection;
using System.Xml;

namespace DBConfigDll
{
	/// <summary>
	/// One named database configuration. A configuration that could not be found has a null
	/// strConfigName.
	/// </summary>
	public struct DBConfiguration
	{
		public string strConfigName;
		public string strHostName;
		public string strSQLInstance;
		public string strTrustedConnection;
		public string strSAPassword;
	}

	public interface DBConfigurator
	{
		DBConfiguration GetCurrentConfiguration();
		DBConfiguration GetDefaultConfiguration();
	}

	/// <summary>
	/// Reads the named configurations from DBConfig.xml beside this assembly. Its root's Current and
	/// Default attributes name the current and the default configuration.
	/// </summary>
	public class DBConfiguratorClass : DBConfigurator
	{
		public DBConfiguration GetCurrentConfiguration()
		{
			return GetConfiguration("Current");
		}

		public DBConfiguration GetDefaultConfiguration()
		{
			return GetConfiguration("Default");
		}

		private static DBConfiguration GetConfiguration(string strWhich)
		{
			string strFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "DBConfig.xml");
			XmlDocument doc = new XmlDocument();
			doc.Load(strFile);
			string strName = doc.DocumentElement.GetAttribute(strWhich);

			DBConfiguration config = new DBConfiguration();
			foreach (XmlElement xE in doc.DocumentElement.SelectNodes("Configuration"))
			{
				if (strName.Length > 0 && xE.GetAttribute("Name") == strName)
				{
					config.strConfigName = strName;
					config.strHostName = xE.GetAttribute("HostName");
					config.strSQLInstance = xE.GetAttribute("SQLInstance");
					config.strTrustedConnection = xE.GetAttribute("TrustedConnection");
					config.strSAPassword = xE.GetAttribute("SAPassword");
				}
			}
			return config;
		}
	}
}
