/*
 * Checks that Preferences.LoadFromXml reads AtcPreferences.xml into the server, database name,
 * user, password and file server path the import uses. It also checks that a file with some other
 * root element makes LoadFromXml throw InvalidOperationException.
 */
using System;
using System.IO;
using Xunit;

namespace MigrationImporterService.Tests
{
	public class PreferencesTests
	{
		[Fact]
		public void LoadFromXmlReadsTheValuesTheImportUses()
		{
			var preferences = Preferences.LoadFromXml("AtcPreferences.xml");

			Assert.Equal("127.0.0.1,1433", preferences.DatabaseServer);
			Assert.Equal("LegacyDb", preferences.DatabaseName);
			Assert.Equal("atc", preferences.DatabaseUser);
			// The password is expected exactly as stored in the file.
			Assert.Equal("c2VjcmV0", preferences.DatabasePassword);
			Assert.Equal("/srv/atc", preferences.FileServerPath);
		}

		[Fact]
		public void LoadFromXmlThrowsOnAFileThatIsNotPreferences()
		{
			var path = Path.GetTempFileName();
			File.WriteAllText(path, "<Settings><DatabaseServer>x</DatabaseServer></Settings>");

			Assert.Throws<InvalidOperationException>(() => Preferences.LoadFromXml(path));
		}
	}
}
