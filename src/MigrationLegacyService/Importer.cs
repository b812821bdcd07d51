using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;

namespace MigrationLegacyService
{
	/// <summary>
	/// Reads the legacy service's database and employee image files into an import set.
	/// </summary>
	public class Importer
	{
		private readonly DataSet mLegacyData = new DataSet();

		/// <summary>
		/// Fill every base table of the legacy database into the kept data set.
		/// </summary>
		public void ImportLegacyDbData(string dbConnectionString)
		{
			using (var connection = new SqlConnection(dbConnectionString))
			{
				connection.Open();
				var tableNames = new DataTable();
				using (var adapter = new SqlDataAdapter("SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE = 'BASE TABLE'", connection))
				{
					adapter.Fill(tableNames);
				}
				var commandBuilder = new SqlCommandBuilder();
				foreach (var tableName in tableNames.Rows.Cast<DataRow>().Select(row => (string)row[0]))
				{
					using (var adapter = new SqlDataAdapter($"SELECT * FROM {commandBuilder.QuoteIdentifier(tableName)}", connection))
					{
						adapter.Fill(mLegacyData, tableName);
					}
				}
			}
		}

		/// <summary>
		/// Write the kept data set, with its schema, to importDirectoryPath/importName.xml.
		/// </summary>
		public void WriteLegacyDbDataToFile(string importName, string importDirectoryPath)
		{
			Directory.CreateDirectory(importDirectoryPath);
			mLegacyData.DataSetName = importName;
			mLegacyData.WriteXml(Path.Combine(importDirectoryPath, importName + ".xml"), XmlWriteMode.WriteSchema);
		}

		/// <summary>
		/// Copy the files named by an employee number, returning how many were copied.
		/// </summary>
		public int ImportNumberedImageFiles(string legacyImageFilesLocation, string newImageFilesLocation)
		{
			if (!Directory.Exists(legacyImageFilesLocation))
			{
				return 0;
			}
			var importedCount = 0;
			foreach (var legacyFile in Directory.GetFiles(legacyImageFilesLocation))
			{
				if (!int.TryParse(Path.GetFileNameWithoutExtension(legacyFile), out _))
				{
					continue;
				}
				Directory.CreateDirectory(newImageFilesLocation);
				File.Copy(legacyFile, Path.Combine(newImageFilesLocation, Path.GetFileName(legacyFile)), true);
				importedCount++;
			}
			return importedCount;
		}
	}
}
