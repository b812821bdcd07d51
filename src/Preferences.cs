using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace MigrationImporterService
{
	/// <summary>
	/// Global settings to be serialized.
	/// </summary>
	[Serializable]
	public class Preferences
	{
		//# of days in advance monitoring should be initially checked
		public int CalibrationLeadTime { get; set; }

		//# of days in advance inspection monitoring should be initially checked
		public int InspectionLeadTime { get; set; }

		//internal server id
		public string ServiceId { get; set; }

		//windows service name for service control
		public string WindowsServiceName { get; set; }

		public string ServiceName { get; set; }

		public string DatabaseServer { get; set; }

		public string DatabaseName { get; set; }

		//non administration database user id
		public string DatabaseUser { get; set; }

		//non administration database user password
		public string DatabasePassword { get; set; }

		//administration database user id
		public string AdminDatabaseUser { get; set; }

		//administration database user password
		public string AdminDatabasePassword { get; set; }

		public bool IsServiceConnectedToDb { get; set; }

		/// <summary>
		/// Combined with EmployeeImages to find the legacy image files. A relative value resolves
		/// against the folder the preferences file was chosen from.
		/// </summary>
		public string FileServerPath { get; set; }

		public string ServiceVersion { get; set; }

		public bool IsWebServiceEnabled { get; set; }

		public bool IsSystemFipsCompliant { get; set; }

		public int AtcServicePort { get; set; }

		public int AtcServiceStreamingPort { get; set; }

		public int AtcServiceMetaDataPort { get; set; }

		public int AtcWebServicePort { get; set; }

		public int AtcWebServiceMetaDataPort { get; set; }

		public bool UseServiceForDbCalls { get; set; }

		public bool UseServiceAsTimeServer { get; set; }

		/// <summary>
		/// Load Db Info from an existing xml file.
		/// </summary>
		public static Preferences LoadFromXml(string xmlPath)
		{
			// Deserialize from a file
			using (var dbInfoFile = new FileStream(xmlPath, FileMode.Open, FileAccess.Read))
			{
				// Prohibiting DTDs and leaving no resolver keeps the file from pulling in external
				// documents or entities. A file containing a DOCTYPE fails to load with an
				// exception.
				var settings = new XmlReaderSettings
				{
					DtdProcessing = DtdProcessing.Prohibit,
					XmlResolver = null,
				};
				using (var reader = XmlReader.Create(dbInfoFile, settings))
				{
					// Element names must match the property names, so renaming a property stops
					// that value from loading. Missing elements keep their default values, and
					// malformed content throws, which ImportPreferences reports.
					var dbInfoSerializer = new XmlSerializer(typeof(Preferences));
					return (Preferences)dbInfoSerializer.Deserialize(reader);
				}
			}
		}
	}
}
