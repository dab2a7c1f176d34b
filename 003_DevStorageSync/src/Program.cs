/*
 * Reads the database name and config path from the /database: and /config: arguments and the
 * assembly list from the last argument. It then looks up the DefaultSQLInstance value in the
 * config file and opens SyncForm with all three. Any exception from parsing, loading or building
 * the form is shown in a message box, and then the program exits.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Xml;

namespace DevStorageSync
{
	static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

			try
			{
				string database;
				string config;
				string[] assemblies;
				ParseArgs(args, out database, out config, out assemblies);
				var server = GetServerFromConfig(config);

				Application.Run(new SyncForm(server, database, assemblies));
			}
			catch (Exception ex)
			{
				MessageBox.Show("An error has occurred: " + ex.Message);
			}
		}

		/// <summary>
		/// Parses the command line arguments and returns the database name, the config path and the assemblies.
		/// </summary>
		/// <param name="args">Command line arguments.</param>
		/// <param name="database">Database name.</param>
		/// <param name="config">The path to the config file.</param>
		/// <param name="assemblies">Assemblies containing DevStorage classes.</param>
		private static void ParseArgs(string[] args, out string database, out string config, out string[] assemblies)
		{
			database = null;
			config = null;

			foreach (string arg in args)
			{
				// Quotes are removed first, so a quoted argument such as "/config:app.config"
				// still matches its prefix.
				var stripped = arg.Replace("\"", "");
				if (stripped.StartsWith("/database:"))
				{
					database = stripped.Replace("/database:", "");
				}
				else if (stripped.StartsWith("/config:"))
				{
					config = stripped.Replace("/config:", "");
				}
			}

			if (database == null)
			{
				throw new Exception("/database argument not found in command line arguments.");
			}

			if (config == null)
			{
				throw new Exception("/config argument not found in command line arguments.");
			}

			// NOTE: Can't read a list of arguments with no prefix from a link so this is the final argument.
			if (args.Length > 2)
			{
				// Three arguments are required, the two above and the assemblies; the last one is split on semicolons, so
				// "a.dll;b.dll" yields two assembly paths.
				assemblies = args.Last().Replace("\"", "").Split(";".ToCharArray());
			}
			else
			{
				throw new Exception("No assemblies set in command line arguments.");
			}
		}

		private static string GetServerFromConfig(string config)
		{
			XmlDocument doc = new XmlDocument();
			// With no resolver, external resources that the document refers to are not fetched
			// while it loads.
			doc.XmlResolver = null;
			try
			{
				doc.Load(config);
			}
			catch (Exception)
			{
				throw new Exception("Could not load config file " + config);
			}

			// Matches the first element anywhere in the document whose key attribute is
			// DefaultSQLInstance, such as an appSettings add entry; the server name is taken from
			// that element's value attribute.
			XmlNode node = doc.SelectSingleNode("//*[@key='DefaultSQLInstance']");
			if (node == null)
			{
				throw new Exception("Could not find DefaultSQLInstance config value.");
			}

			return node.Attributes["value"].Value;
		}
	}
}
