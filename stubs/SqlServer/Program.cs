// Stand-in for SQL Server, which these machines lack: answers on loopback only the TDS that
// System.Data.SqlClient sends for this library's jobs, and hands each connection's SQL to SQLite,
// one <Initial Catalog>.db file per database in the current folder.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
	/// <summary>
	/// Serves TDS clients on 127.0.0.1.
	/// </summary>
	public static class Program
	{
		static readonly byte[] Collation = { 9, 4, 0xD0, 0, 0x34 };
		static long descriptors;

		static void Main(string[] args)
		{
			Listen(args.Length > 0 ? int.Parse(args[0]) : 1433).Join();
		}

		/// <summary>
		/// Starts listening on the port and returns the thread that accepts clients, each served on its own thread.
		/// </summary>
		public static Thread Listen(int port)
		{
			var listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			var thread = new Thread(() =>
			{
				while (true)
				{
					var client = listener.AcceptTcpClient();
					new Thread(() => Serve(client)) { IsBackground = true }.Start();
				}
			}) { IsBackground = true };
			thread.Start();
			return thread;
		}

		static void Serve(TcpClient client)
		{
			using var stream = client.GetStream();
			SqliteConnection db = null;
			int tranCount = 0;
			byte[] descriptor = null;
			try
			{
				while (true)
				{
					var (type, body) = Receive(stream);
					var reply = new BinaryWriter(new MemoryStream());
					// Batches, TM requests and RPCs start with ALL_HEADERS, whose length counts itself.
					int at = type == 0x12 || type == 0x10 ? 0 : BitConverter.ToInt32(body, 0);
					if (type == 0x12)
					{
						// VERSION, then ENCRYPTION 2: not supported, so the connection stays plain.
						reply.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
					}
					else if (type == 0x10)
					{
						string database = Encoding.Unicode.GetString(body, BitConverter.ToUInt16(body, 68), BitConverter.ToUInt16(body, 70) * 2);
						db = new SqliteConnection("Data Source=" + database + ".db");
						db.Open();
						EnvChange(reply, 7, Collation, []);
						reply.Write((byte)0xAD);
						reply.Write((ushort)(10 + 2 * "SqlServer".Length));
						reply.Write(new byte[] { 1, 0x74, 0, 0, 4 });
						WriteName(reply, "SqlServer");
						reply.Write(new byte[] { 16, 0, 0, 0 });
						Done(reply, 0, 0);
					}
					else if (type == 0x0E)
					{
						// Counted as @@TRANCOUNT: only the outermost begin and commit reach SQLite.
						int request = BitConverter.ToUInt16(body, at);
						if (request == 5 && tranCount++ == 0)
						{
							Run(db, "BEGIN");
							descriptor = BitConverter.GetBytes(Interlocked.Increment(ref descriptors));
							EnvChange(reply, 8, descriptor, []);
						}
						else if (request == 7 && --tranCount == 0)
						{
							Run(db, "COMMIT");
							EnvChange(reply, 9, [], descriptor);
						}
						else if (request == 8)
						{
							tranCount = 0;
							Run(db, "ROLLBACK");
							EnvChange(reply, 10, [], descriptor);
						}
						Done(reply, 0, 0);
					}
					else if (type == 0x01)
					{
						Execute(reply, new SqliteCommand(Encoding.Unicode.GetString(body, at, body.Length - at), db));
					}
					else if (type == 0x03)
					{
						Execute(reply, ReadExecuteSql(body, at + 6, db));
					}
					Send(stream, ((MemoryStream)reply.BaseStream).ToArray());
				}
			}
			catch (Exception)
			{
				// A closed client, or a failed statement: with no error tokens the connection just ends.
			}
			finally
			{
				db?.Dispose();
			}
		}

		// Reads sp_executesql's parameters: the statement, the declarations, then the values.
		static SqliteCommand ReadExecuteSql(byte[] body, int at, SqliteConnection db)
		{
			var command = db.CreateCommand();
			for (int i = 0; at < body.Length; i++)
			{
				string name = Encoding.Unicode.GetString(body, at + 1, body[at] * 2);
				at += 2 + body[at] * 2;
				object value;
				if (body[at] == 0x26)
				{
					int length = body[at + 2];
					value = length == 0 ? DBNull.Value : length == 4 ? BitConverter.ToInt32(body, at + 3) : BitConverter.ToInt64(body, at + 3);
					at += 3 + length;
				}
				else
				{
					int length = BitConverter.ToUInt16(body, at + 8);
					value = length == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(body, at + 10, length);
					at += 10 + (length == 0xFFFF ? 0 : length);
				}
				if (i == 0) command.CommandText = (string)value;
				else if (i > 1) command.Parameters.AddWithValue(name, value);
			}
			return command;
		}

		// Sends the result as nvarchar columns and rows, or the count of changed rows.
		static void Execute(BinaryWriter reply, SqliteCommand command)
		{
			using var reader = command.ExecuteReader();
			if (reader.FieldCount == 0)
			{
				Done(reply, 0x10, reader.RecordsAffected);
				return;
			}
			reply.Write((byte)0x81);
			reply.Write((ushort)reader.FieldCount);
			for (int i = 0; i < reader.FieldCount; i++)
			{
				reply.Write(0u);
				reply.Write((ushort)1);
				reply.Write((byte)0xE7);
				reply.Write((ushort)8000);
				reply.Write(Collation);
				WriteName(reply, reader.GetName(i));
			}
			long rows = 0;
			for (; reader.Read(); rows++)
			{
				reply.Write((byte)0xD1);
				for (int i = 0; i < reader.FieldCount; i++)
				{
					byte[] value = reader.IsDBNull(i) ? null : Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture));
					reply.Write((ushort)(value == null ? 0xFFFF : value.Length));
					reply.Write(value ?? []);
				}
			}
			Done(reply, 0x10, rows);
		}

		static void Run(SqliteConnection db, string sql)
		{
			new SqliteCommand(sql, db).ExecuteNonQuery();
		}

		static void WriteName(BinaryWriter writer, string name)
		{
			writer.Write((byte)name.Length);
			writer.Write(Encoding.Unicode.GetBytes(name));
		}

		static void EnvChange(BinaryWriter writer, byte type, byte[] newValue, byte[] oldValue)
		{
			writer.Write((byte)0xE3);
			writer.Write((ushort)(3 + newValue.Length + oldValue.Length));
			writer.Write(type);
			writer.Write((byte)newValue.Length);
			writer.Write(newValue);
			writer.Write((byte)oldValue.Length);
			writer.Write(oldValue);
		}

		static void Done(BinaryWriter writer, ushort status, long count)
		{
			writer.Write((byte)0xFD);
			writer.Write(status);
			writer.Write((ushort)0);
			writer.Write(count);
		}

		// Joins a message's packets: each has an 8-byte header whose status bit 0x01 marks the last.
		static (byte, byte[]) Receive(Stream stream)
		{
			var body = new MemoryStream();
			var header = new byte[8];
			do
			{
				stream.ReadExactly(header);
				var data = new byte[(header[2] << 8 | header[3]) - 8];
				stream.ReadExactly(data);
				body.Write(data);
			}
			while ((header[1] & 1) == 0);
			return (header[0], body.ToArray());
		}

		// Replies in one packet of type 0x04: the replies here are short.
		static void Send(Stream stream, byte[] body)
		{
			stream.Write(new byte[] { 4, 1, (byte)((body.Length + 8) >> 8), (byte)(body.Length + 8), 0, 0, 1, 0 });
			stream.Write(body);
		}
	}
}
