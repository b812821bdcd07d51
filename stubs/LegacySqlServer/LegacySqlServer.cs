// A stand-in for the legacy SQL Server, for tries and tests; not a database.
// It speaks just as much TDS 7.4 as System.Data.SqlClient needs for MigrationLegacyService.Importer
// (prelogin without encryption, a SQL login, the INFORMATION_SCHEMA.TABLES query and SELECT * FROM a table)
// on 127.0.0.1, and answers from the tables of a DataSet XML file.
// Usage: LegacySqlServer.exe DATA.xml PORT USER PASSWORD
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Stubs
{
	/// <summary>
	/// Serves the tables of a DataSet XML file to SQL logins of one user.
	/// </summary>
	public class LegacySqlServer
	{
		private readonly DataSet mData = new DataSet();
		private readonly string mUser;
		private readonly string mPassword;
		private readonly TcpListener mListener;

		public int Port => ((IPEndPoint)mListener.LocalEndpoint).Port;

		public static void Main(string[] args)
		{
			var server = new LegacySqlServer(args[0], int.Parse(args[1]), args[2], args[3]);
			Console.WriteLine($"Legacy SQL Server stand-in listening on 127.0.0.1:{server.Port}");
			Thread.Sleep(Timeout.Infinite);
		}

		/// <summary>
		/// Read the data file and start listening on 127.0.0.1:port (0 takes a free port).
		/// </summary>
		public LegacySqlServer(string dataPath, int port, string user, string password)
		{
			mData.ReadXml(dataPath);
			mUser = user;
			mPassword = password;
			mListener = new TcpListener(IPAddress.Loopback, port);
			mListener.Start();
			StartThread(() =>
			{
				while (true)
				{
					var client = mListener.AcceptTcpClient();
					StartThread(() => Serve(client));
				}
			});
		}

		private static void StartThread(ThreadStart work) => new Thread(work) { IsBackground = true }.Start();

		private void Serve(TcpClient client)
		{
			using (client)
			using (var stream = client.GetStream())
			{
				try
				{
					while (true)
					{
						var message = ReadMessage(stream, out var type);
						var answer = new BinaryWriter(new MemoryStream());
						if (type == 0x12)
						{
							// PRELOGIN: VERSION, ENCRYPTION = 2 (not supported), MARS = 0
							answer.Write(new byte[] { 0, 0, 16, 0, 6, 1, 0, 22, 0, 1, 4, 0, 23, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 2, 0 });
						}
						else if (type == 0x10)
						{
							Login(answer, message);
						}
						else if (type == 0x01)
						{
							// SQL batch: the text follows ALL_HEADERS
							var headersLength = BitConverter.ToInt32(message, 0);
							Answer(answer, Encoding.Unicode.GetString(message, headersLength, message.Length - headersLength));
						}
						else
						{
							continue;
						}
						Send(stream, ((MemoryStream)answer.BaseStream).ToArray());
					}
				}
				catch (IOException)
				{
					// the client went away
				}
			}
		}

		private void Login(BinaryWriter answer, byte[] login)
		{
			// the password's bytes are scrambled: each has its nibbles swapped, then is XORed with 0xA5
			var passwordBytes = Field(login, 44).Select(b => (byte)(((b ^ 0xA5) << 4 | (b ^ 0xA5) >> 4) & 0xFF)).ToArray();
			var user = Encoding.Unicode.GetString(Field(login, 40));
			if (user != mUser || Encoding.Unicode.GetString(passwordBytes) != mPassword)
			{
				WriteError(answer, 18456, 14, $"Login failed for user '{user}'.");
				return;
			}
			const string serverName = "LegacySqlServer";
			answer.Write((byte)0xAD);
			answer.Write((ushort)(10 + 2 * serverName.Length));
			answer.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)serverName.Length });
			answer.Write(Encoding.Unicode.GetBytes(serverName));
			answer.Write(new byte[] { 1, 0, 0, 0 });
			WriteDone(answer, 0, 0, 0);
		}

		/// <summary>
		/// A LOGIN7 field: its offset and length in characters stand at the given place.
		/// </summary>
		private static byte[] Field(byte[] login, int at) =>
			login.Skip(BitConverter.ToUInt16(login, at)).Take(2 * BitConverter.ToUInt16(login, at + 2)).ToArray();

		private void Answer(BinaryWriter answer, string sql)
		{
			var select = Regex.Match(sql, @"^\s*SELECT\s+\*\s+FROM\s+(?:\[((?:[^\]]|\]\])+)\]|""((?:[^""]|"""")+)""|(\w+))\s*;?\s*$", RegexOptions.IgnoreCase);
			if (Regex.IsMatch(sql, @"^\s*SELECT\s+TABLE_NAME\s+FROM\s+INFORMATION_SCHEMA\.TABLES\b", RegexOptions.IgnoreCase))
			{
				var tableNames = new DataTable();
				tableNames.Columns.Add("TABLE_NAME");
				foreach (DataTable table in mData.Tables)
				{
					tableNames.Rows.Add(table.TableName);
				}
				WriteTable(answer, tableNames);
			}
			else if (select.Success)
			{
				var tableName = select.Groups[1].Success ? select.Groups[1].Value.Replace("]]", "]")
					: select.Groups[2].Success ? select.Groups[2].Value.Replace("\"\"", "\"") : select.Groups[3].Value;
				if (mData.Tables.Contains(tableName))
				{
					WriteTable(answer, mData.Tables[tableName]);
				}
				else
				{
					WriteError(answer, 208, 16, $"Invalid object name '{tableName}'.");
				}
			}
			else
			{
				WriteError(answer, 102, 15, "The legacy SQL Server stand-in does not support this statement.");
			}
		}

		/// <summary>
		/// COLMETADATA with every column as a nullable NVARCHAR(4000), a ROW each, then DONE with the count.
		/// </summary>
		private static void WriteTable(BinaryWriter answer, DataTable table)
		{
			answer.Write((byte)0x81);
			answer.Write((ushort)table.Columns.Count);
			foreach (DataColumn column in table.Columns)
			{
				answer.Write(new byte[] { 0, 0, 0, 0, 1, 0, 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34, (byte)column.ColumnName.Length });
				answer.Write(Encoding.Unicode.GetBytes(column.ColumnName));
			}
			foreach (DataRow row in table.Rows)
			{
				answer.Write((byte)0xD1);
				foreach (var value in row.ItemArray)
				{
					var bytes = value == DBNull.Value ? null : Encoding.Unicode.GetBytes(value.ToString());
					answer.Write((ushort)(bytes?.Length ?? 0xFFFF));
					answer.Write(bytes ?? new byte[0]);
				}
			}
			WriteDone(answer, 0x10, 0xC1, table.Rows.Count);
		}

		private static void WriteError(BinaryWriter answer, int number, byte errorClass, string message)
		{
			answer.Write((byte)0xAA);
			answer.Write((ushort)(14 + 2 * message.Length));
			answer.Write(number);
			answer.Write((byte)1);
			answer.Write(errorClass);
			answer.Write((ushort)message.Length);
			answer.Write(Encoding.Unicode.GetBytes(message));
			answer.Write((ushort)0);
			answer.Write(1);
			WriteDone(answer, 0x02, 0, 0);
		}

		private static void WriteDone(BinaryWriter answer, ushort status, ushort command, long rowCount)
		{
			answer.Write((byte)0xFD);
			answer.Write(status);
			answer.Write(command);
			answer.Write(rowCount);
		}

		/// <summary>
		/// Read the packets of one client message; the last has the end-of-message bit (0x01) in its status.
		/// </summary>
		private static byte[] ReadMessage(Stream stream, out byte type)
		{
			var message = new MemoryStream();
			byte[] header;
			do
			{
				header = ReadExactly(stream, 8);
				var body = ReadExactly(stream, (header[2] << 8 | header[3]) - 8);
				message.Write(body, 0, body.Length);
			} while ((header[1] & 0x01) == 0);
			type = header[0];
			return message.ToArray();
		}

		private static byte[] ReadExactly(Stream stream, int count)
		{
			var buffer = new byte[count];
			for (int read = 0, got; read < count; read += got)
			{
				if ((got = stream.Read(buffer, read, count - read)) == 0)
				{
					throw new EndOfStreamException();
				}
			}
			return buffer;
		}

		/// <summary>
		/// Send a tabular response in packets of at most 4096 bytes.
		/// </summary>
		private static void Send(Stream stream, byte[] data)
		{
			var offset = 0;
			do
			{
				var size = Math.Min(4088, data.Length - offset);
				var packet = new byte[] { 0x04, (byte)(offset + size == data.Length ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, 1, 0 }
					.Concat(data.Skip(offset).Take(size)).ToArray();
				stream.Write(packet, 0, packet.Length);
				offset += size;
			} while (offset < data.Length);
		}
	}
}
