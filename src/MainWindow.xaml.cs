/*
 * Runs a WPF window that imports data from a legacy service. A button click checks the import set
 * name, asks for the legacy AtcPreferences.xml file and passes the loaded Preferences to a
 * thread-pool worker. The worker builds a SQL connection string from those preferences and has
 * Importer read the legacy database. It then writes the data under ImportData beside the
 * executable and copies employee images from the legacy file server path. Progress text goes
 * through AddStatusMessage, which any thread may call, and TestNotRunning stays false while the
 * worker runs. ImportPreferences must set mImportFileDirectoryPath before the worker starts.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using Microsoft.Win32;
using MigrationLegacyService;

namespace MigrationImporterService
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window, INotifyPropertyChanged
	{
		/// <summary>
		/// Newest entries sit at index 0 because AddStatusMessage inserts at the front.
		/// </summary>
		public ObservableCollection<string> StatusMessages { get; } = new ObservableCollection<string>();

		/// <summary>
		/// The auto-property setter raises nothing, so each change is followed by a manual
		/// OnPropertyChanged call; the value is false from queueing a run until the worker's
		/// finally block.
		/// </summary>
		public bool TestNotRunning { get; set; } = true;

		public MainWindow()
		{
			// Set before InitializeComponent so bindings in the loaded XAML resolve against this
			// window's own properties.
			this.DataContext = this;
			InitializeComponent();
		}

		public string WindowTitle => "ATC Legacy Service Data Importer (version 1.1)";

		[field: NonSerialized]
		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		private string mImportName = string.Empty;
		public string ImportName { get { return mImportName; } set { mImportName = value; OnPropertyChanged(nameof(ImportName)); } }
		/// <summary>
		/// Folder of the chosen preferences file; the worker later makes it the current directory
		/// so that a relative FileServerPath resolves against it.
		/// </summary>
		private string mImportFileDirectoryPath;

		private void AddStatusMessage(string message)
		{
			// BeginInvoke queues the insert on the UI dispatcher without waiting, so the worker
			// thread can report progress, and messages appear in the order of the calls.
			Application.Current.Dispatcher.BeginInvoke(new Action(() =>
			{
				StatusMessages.Insert(0, message);
			}));
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			if (string.IsNullOrWhiteSpace(ImportName))
			{
				AddStatusMessage("Please enter a name to identify this import set");
				return;
			}
			try
			{
				// Only a validity probe: GetFullPath throws for a name it cannot form a path from,
				// and its result is discarded.
				Path.GetFullPath(ImportName);
			}
			catch (Exception)
			{
				AddStatusMessage("Import set name is not valid.  Please try a different name");
				return;
			}
			var importPreferences = SelectPreferencesFile();
			if (importPreferences != null)
			{
				TestNotRunning = false;
				OnPropertyChanged(nameof(TestNotRunning));
				// Removes the messages that SelectPreferencesFile added directly, so each run
				// starts with an empty list.
				StatusMessages.Clear();
				ThreadPool.QueueUserWorkItem(StartImportLegacyData, importPreferences);
			}
			else
			{
				AddStatusMessage("Process cancelled.");
			}
		}

		private void StartImportLegacyData(object state)
		{
			try
			{
				var importPreferences = (Preferences)state;
				//Create legacy db connection
				var dbConnectionString = CreateSqlDatabaseConnection(importPreferences.DatabaseServer, importPreferences.DatabaseName,
						importPreferences.DatabaseUser, importPreferences.DatabasePassword);
				// A null importer means ExecuteImport has already reported the failure, so the
				// worker returns and the finally block re-enables the UI.
				var importer = ExecuteImport(dbConnectionString);
				if (importer == null)
				{
					return;
				}
				AddStatusMessage("Database imported");
				// Making the executable's folder current anchors the relative ImportData path
				// below, whatever the current directory was before.
				Directory.SetCurrentDirectory(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName));
				var importDirectoryPath = Path.GetFullPath(Path.Combine("ImportData", ImportName));
				if (Directory.Exists(importDirectoryPath))
				{
					var messageBoxResult = MessageBox.Show("Data directory already exists.  Overwrite it?", "Are you sure?",
						MessageBoxButton.OKCancel);
					if (messageBoxResult != MessageBoxResult.OK)
					{
						AddStatusMessage("CANCELLED");
						return;
					}
				}
				AddStatusMessage("Writing to file");
				importer.WriteLegacyDbDataToFile(ImportName, importDirectoryPath);
				AddStatusMessage("Checking for employee image files");
				// An absolute FileServerPath is unaffected by this change; a relative one is taken
				// from the preferences file's folder.
				Directory.SetCurrentDirectory(mImportFileDirectoryPath);
				var legacyImageFilesLocation = Path.Combine(importPreferences.FileServerPath, "EmployeeImages");
				var newImageFilesLocation = Path.Combine(importDirectoryPath, "EmployeeImages");
				var importedImageCount = importer.ImportNumberedImageFiles(legacyImageFilesLocation, newImageFilesLocation);
				AddStatusMessage($"Imported {importedImageCount} employee image files");
				AddStatusMessage("FINISHED");
			}
			catch (Exception exception)
			{
				AddStatusMessage($"ERROR importing legacy data\n{exception}");
			}
			finally
			{
				// Runs on every exit, including the early returns and caught exceptions.
				TestNotRunning = true;
				OnPropertyChanged(nameof(TestNotRunning));
			}
		}

		private Preferences SelectPreferencesFile()
		{
			var openFileDialog = new OpenFileDialog
			{
				Title = "Select ATCPreferences.xml file from existing service",
				FileName = "AtcPreferences",
				RestoreDirectory = true,
				CheckFileExists = true,
				DefaultExt = ".xml",
				Filter = "XML files(*.xml)|AtcPreferences.xml",
				Multiselect = false
			};
			var dialogResult = openFileDialog.ShowDialog();
			if (dialogResult == true)
			{
				// The dialog filter limits only what is listed, so a typed name is checked again
				// here.
				if (Path.GetFileName(openFileDialog.FileName) != "AtcPreferences.xml")
				{
					StatusMessages.Add("Incorrect file selected");
				}
				else
				{
					StatusMessages.Add("Importing legacy service preferences");
					// ImportPreferences returns null when loading fails, and Button_Click treats
					// that like a cancel.
					return ImportPreferences(openFileDialog.FileName);
				}
			}
			return null;
		}

		private Preferences ImportPreferences(string importPath)
		{
			try
			{
				mImportFileDirectoryPath = Path.GetDirectoryName(importPath);
				return Preferences.LoadFromXml(importPath);
			}
			catch (Exception exception)
			{
				AddStatusMessage("Failed to import preferences");
				AddStatusMessage(exception.Message);
			}
			return null;
		}

		private Importer ExecuteImport(string dbConnectionString)
		{
			var importer = new Importer();
			AddStatusMessage("Attempting to open legacy database");
			try
			{
				importer.ImportLegacyDbData(dbConnectionString);
				return importer;
			}
			catch (SqlException sqlException)
			{
				// Every error in the collection is listed first; Number, taken from the first
				// error, then picks one summary line.
				if (sqlException.Errors != null)
				{
					var allErrors = new StringBuilder("Errors:\n");
					foreach (SqlError error in sqlException.Errors)
					{
						allErrors.AppendLine($"#:{error.Number} {error.Message}");
					}
					AddStatusMessage(allErrors.ToString());
				}
				if (sqlException.Number == -1)
				{
					AddStatusMessage("Failed to connect to SQL db server (-1)");
				}
				else if (sqlException.Number == 18456)
				{
					AddStatusMessage("Failed to login to SQL db server (18456)");
				}
				else if (sqlException.Number == 4060)
				{
					AddStatusMessage("General could not open db failure (4060)");
				}
				else if (sqlException.Number == 229 || sqlException.Number == 262)
				{
					AddStatusMessage($"Permissions failure ({sqlException.Number})");
				}
				else
				{
					AddStatusMessage($"Db failure ({sqlException.Number})");
				}
			}
			catch (Exception exception)
			{
				AddStatusMessage($"ERROR opening legacy database\n{exception}");
			}
			return null;
		}

		private string CreateSqlDatabaseConnection(string dataSource, string initialCatalog, string userId, string password)
		{
			//if username or password is empty use integrated security, otherwise use them
			var sqlConnectionBuilder = new SqlConnectionStringBuilder
			{
				DataSource = dataSource,
				InitialCatalog = initialCatalog,
				UserID = userId,
				MultipleActiveResultSets = true,
				AsynchronousProcessing = true,
			};

			// If either credential is missing, the code switches to Windows authentication and
			// blanks the password; otherwise DatabasePassword is expected to be Base64 ciphertext.
			if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(password))
			{
				sqlConnectionBuilder.Password = string.Empty;
				sqlConnectionBuilder.IntegratedSecurity = true;
			}
			else
			{
				//decrypt
				var encoding = new UnicodeEncoding();
				// Each four-character string yields eight UTF-16 bytes, the key and IV size DES
				// needs.
				var key = encoding.GetBytes("KEY0");
				var vector = encoding.GetBytes("IV00");
				var csp = new DESCryptoServiceProvider();
				var decryptor = csp.CreateDecryptor(key, vector);
				// The Base64 text is decoded to bytes, decrypted through the DES stream and read
				// back as text by StreamReader.
				using (var ctStream = new CryptoStream(new MemoryStream(Convert.FromBase64String(password)), decryptor, CryptoStreamMode.Read))
				using (var reader = new StreamReader(ctStream))
				{
					sqlConnectionBuilder.Password = reader.ReadToEnd();
				}
				sqlConnectionBuilder.IntegratedSecurity = false;
			}
			// The returned connection string carries the decrypted password when SQL
			// authentication is used.
			return sqlConnectionBuilder.ToString();
		}
	}
}
