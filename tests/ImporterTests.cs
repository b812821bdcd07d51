/*
 * Runs Importer against a LegacySqlServer that answers from LegacyDb.xml over loopback. The tests
 * check three things: an import written back to XML keeps every table and row, a wrong password
 * comes back as a SqlException, and only files with integer names are copied. Server is a static
 * field, so every test in the class shares one listener, started when the class is first used.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using MigrationLegacyService;
using Stubs;
using Xunit;

namespace MigrationImporterService.Tests
{
	public class ImporterTests
	{
		/// <summary>
		/// Port 0 takes a free port, and ConnectionString reads it back through Server.Port. The
		/// user and password here must match the User ID in ConnectionString and the password a
		/// test passes in.
		/// </summary>
		private static readonly LegacySqlServer Server = new LegacySqlServer("LegacyDb.xml", 0, "atc", "secret");

		// as the window builds it, less Asynchronous Processing, which Mono's SqlClient refuses
		private static string ConnectionString(string password) =>
			$"Data Source=127.0.0.1,{Server.Port};Initial Catalog=LegacyDb;User ID=atc;Password={password};MultipleActiveResultSets=True";

		/// <summary>
		/// Gives a new GUID-named path that is not created yet, so no two tests share a directory.
		/// </summary>
		private static string NewTempDirectory() => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

		[Fact]
		public void ImportThenWriteSavesEveryTableAndRow()
		{
			var importDirectoryPath = NewTempDirectory();
			var importer = new Importer();

			importer.ImportLegacyDbData(ConnectionString("secret"));
			importer.WriteLegacyDbDataToFile("Plant 1", importDirectoryPath);

			var legacy = new DataSet();
			legacy.ReadXml("LegacyDb.xml");
			var written = new DataSet();
			written.ReadXml(Path.Combine(importDirectoryPath, "Plant 1.xml"));
			Assert.Equal("Plant 1", written.DataSetName);
			// The names are compared in order. The importer fills tables in the order the server
			// lists them, which is the DataSet's own order.
			Assert.Equal(legacy.Tables.Cast<DataTable>().Select(table => table.TableName), written.Tables.Cast<DataTable>().Select(table => table.TableName));
			foreach (DataTable table in legacy.Tables)
			{
				Assert.Equal(table.Rows.Cast<DataRow>().Select(row => row.ItemArray), written.Tables[table.TableName].Rows.Cast<DataRow>().Select(row => row.ItemArray));
			}
		}

		[Fact]
		public void ImportWithAWrongPasswordEndsInLoginFailure()
		{
			var exception = Assert.Throws<SqlException>(() => new Importer().ImportLegacyDbData(ConnectionString("wrong")));

			// 18456 is the number that Login writes when the user or password differs.
			Assert.Equal(18456, exception.Number);
		}

		[Fact]
		public void ImportNumberedImageFilesCopiesOnlyNumberedFiles()
		{
			var legacyImageFilesLocation = NewTempDirectory();
			var newImageFilesLocation = NewTempDirectory();
			Directory.CreateDirectory(legacyImageFilesLocation);
			// notes.txt has no integer name and must be skipped, while 12 and 7 parse.
			foreach (var name in new[] { "12.jpg", "7.png", "notes.txt" })
			{
				File.WriteAllText(Path.Combine(legacyImageFilesLocation, name), name);
			}

			Assert.Equal(2, new Importer().ImportNumberedImageFiles(legacyImageFilesLocation, newImageFilesLocation));
			// The names are sorted because Directory.GetFiles returns files in no fixed order.
			Assert.Equal(new[] { "12.jpg", "7.png" }, Directory.GetFiles(newImageFilesLocation).Select(Path.GetFileName).OrderBy(name => name));
			Assert.Equal(0, new Importer().ImportNumberedImageFiles(NewTempDirectory(), newImageFilesLocation));
		}
	}
}
