/*
 * Holds SQL Server connection settings; the parameterless constructor fills local defaults, and
 * Repository turns these four values into a SQL login connection string.
 */
namespace PelveVo.SqlServer
{
	public class Config
	{
		public string DbServer { get; set; }
		public string DB { get; set; }
		public string User { get; set; }
		public string Password { get; set; }

		public Config()
		{
			this.DbServer = "localhost";
			this.DB = "db";
			this.User = "sa";
			this.Password = "<password>";
		}

		public Config(string dbServer, string dB, string uzivatel, string heslo)
		{
			this.DbServer = dbServer;
			this.DB = dB;
			this.User = uzivatel;
			this.Password = heslo;
		}
	}
}
