/*
 * Keeps one shared, lazily opened SQL Server connection for the process. Reading Connection builds
 * a connection string from the database configuration, opens it and caches it in a static field.
 * Disconnect closes and clears that field, so the next read opens a fresh one.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using Prirelix.BriviRix;
using DBConfigDll;

namespace Prirelix.DB.Connection
{
	public class VelveVioion
	{
		private static SqlConnection con = null;
		private static string  GetServerName( string strRegFile ) 
		{
			StreamReader sr = File.OpenText(strRegFile);
			string strServerName = sr.ReadToEnd();
			int iAt =	strServerName.IndexOf('|');
			if ( iAt > 0 ) {
				strServerName = strServerName.Substring( 0, iAt );
			}
			return strServerName;
		}

		public static void Disconnect()
		{
			try
			{
				if ( con != null ) 
				{
					con.Close();
					con.Dispose();
					con = null;
				}
			}
			catch(Exception)
			{
			}
		}

		public static SqlConnection Connection
		{
			get{
				try
				{
					if ( con != null )
					{
						return con;
					}
					else 
					{
						String strConnection = "";
						DBConfigurator oDBConfig = new DBConfiguratorClass();
						DBConfiguration oDBSettings = oDBConfig.GetCurrentConfiguration();
						// An unnamed configuration counts as missing, so the current one falls
						// back to the default, and if that is also unnamed the getter fails.
						if ( oDBSettings.strConfigName == null ) {
							oDBSettings = oDBConfig.GetDefaultConfiguration();
						}
						if ( oDBSettings.strConfigName == null ) {
							throw new Prirelix.BriviRix.BriviRix("Cannot obtain database configuration");
						}
						string sHostName = oDBSettings.strHostName;
						if ( oDBSettings.strSQLInstance != null && oDBSettings.strSQLInstance.Length > 0 ) {
							sHostName = sHostName + @"\" + oDBSettings.strSQLInstance;
						}
						
						// Only the exact value "1" selects Windows authentication; anything else,
						// null included, uses the sa login with the stored password.
						if ( oDBSettings.strTrustedConnection == "1" )
						{
							strConnection = "Persist Security Info=False;Integrated Security=SSPI;database=Checkout2k;server=" + sHostName + ";Connection Lifetime=1;Pooling=false";
						}
						else {
							strConnection = "Persist Security Info=False;database=Checkout2k;server=" + sHostName + ";User ID=sa;pwd=" + oDBSettings.strSAPassword + ";Connection Lifetime=1;Pooling=false";
						}

						if ( strConnection.Length > 0 )
						{
							// Kept only once open, so a failed open is retried on the next call.
							SqlConnection oConnection = new SqlConnection(strConnection);
							oConnection.Open();
							con = oConnection;
						}
						else 
						{
							con = null;
						}

						return con;
					}
				}
				catch(Exception oException )
				{	
					// This also wraps the configuration error thrown above, which becomes the
					// inner exception under this message.
					throw new Prirelix.BriviRix.BriviRix("Cannot open database connection", oException);
				}
			}
		}
	}
}
