using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Tests
{
	static class Helpers
	{
		/// <summary>The open form of the given class, as the parts show it.</summary>
		public static Form OpenForm(string strType)
		{
			return Application.OpenForms.Cast<Form>().Last(f => f.GetType().Name == strType);
		}

		public static T Find<T>(Control parent, string strName) where T : Control
		{
			return (T)parent.Controls.Find(strName, true).Single();
		}

		/// <summary>Runs action on the first idle moment of the next modal dialog, while it is shown.</summary>
		public static void OnDialogShown(Action<Form> action, string strType)
		{
			EventHandler idle = null;
			idle = delegate
			{
				Form dlg = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.GetType().Name == strType && f.Visible);
				if (dlg == null)
					return;
				Application.Idle -= idle;
				action(dlg);
			};
			Application.Idle += idle;
		}

		/// <summary>Runs action with DBConfig.xml beside DBConfigDll changed by edit, then puts it back.</summary>
		public static void WithDBConfig(Func<string, string> edit, Action action)
		{
			string strFile = Path.Combine(Path.GetDirectoryName(typeof(DBConfigDll.DBConfiguratorClass).Assembly.Location), "DBConfig.xml");
			string strOriginal = File.ReadAllText(strFile);
			Prirelix.DB.Connection.VelveVioion.Disconnect();
			try
			{
				File.WriteAllText(strFile, edit(strOriginal));
				action();
			}
			finally
			{
				File.WriteAllText(strFile, strOriginal);
				Prirelix.DB.Connection.VelveVioion.Disconnect();
			}
		}
	}
}
