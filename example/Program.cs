// Recreates a table, commits two rows, rolls back a third, commits a fourth in a DistributedTransaction, then prints the rows.
using System;
using System.Data.SqlClient;
using ElleVel.Transactions;

static void Execute(LocalTransaction transaction, string sql, string name = null)
{
	var command = new SqlCommand(sql, transaction.Connection, transaction.Transaction);
	if (name != null) command.Parameters.AddWithValue("@name", name);
	command.ExecuteNonQuery();
}

using (var transaction = new LocalTransaction())
{
	Execute(transaction, "DROP TABLE IF EXISTS Fruit");
	Execute(transaction, "CREATE TABLE Fruit (Name nvarchar(50))");
	Execute(transaction, "INSERT INTO Fruit (Name) VALUES (@name)", "apple");
	Execute(transaction, "INSERT INTO Fruit (Name) VALUES (@name)", "pear");
	transaction.Commit();
}
using (var transaction = new LocalTransaction())
{
	Execute(transaction, "INSERT INTO Fruit (Name) VALUES (@name)", "plum");
	transaction.Rollback();
}
using (var transaction = new DistributedTransaction())
{
	// The LocalTransaction's connection, opened inside the distributed one, joins it.
	using (var local = new LocalTransaction())
	{
		Execute(local, "INSERT INTO Fruit (Name) VALUES (@name)", "cherry");
		local.Commit();
	}
	transaction.Commit();
}
using (var transaction = new LocalTransaction())
using (var reader = new SqlCommand("SELECT Name FROM Fruit", transaction.Connection, transaction.Transaction).ExecuteReader())
{
	while (reader.Read()) Console.WriteLine(reader.GetString(0));
}
