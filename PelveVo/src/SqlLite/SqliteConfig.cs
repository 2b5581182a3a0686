/*
 * Loads and saves the SQLite settings as YAML: FromFile deserializes a file opened read-only but
 * still shareable with writers, and ToFile serializes the current instance to text and overwrites
 * the target file.
 */
using System.IO;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace PelveVo.SqlLite
{
	public class SqliteConfig
	{
		/// <summary>
		/// These defaults remain when the YAML has no matching key.
		/// </summary>
		public string DbFilePath { get; set; } = "database.sqlite";
		public string Password { get; set; } = "";

		public static SqliteConfig FromFile(string filePath)
		{
			var deserializer = new DeserializerBuilder().Build();
			SqliteConfig conf;
			using (FileStream er = new FileStream(filePath, FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite))
			{
				var sr = new StreamReader(er);
				conf = deserializer.Deserialize<SqliteConfig>(sr);
			}
			return conf;
		}

		public void ToFile(string filePath)
		{
			ISerializer serializer = new YamlDotNet.Serialization.Serializer();
			var sw = new StringWriter();
			serializer.Serialize(sw, this);
			File.WriteAllText(filePath, sw.ToString());
		}
	}
}
