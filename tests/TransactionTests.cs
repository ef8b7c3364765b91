/*
 * Runs LocalTransaction and DistributedTransaction against the TDS server in SqlServer.Program,
 * which the static constructor starts once on the port from the configured connection string. Each
 * test creates its own table through Scalar, works inside one or more transactions, then counts
 * rows on a fresh connection to see what outlived them. Nested transactions are checked to leave
 * the outcome to the outermost one. A local transaction opened inside a distributed one is checked
 * to follow the distributed commit or rollback.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using ElleVel.Transactions;
using Xunit;

namespace ElleVel.Transactions.Tests
{
	// One class, so the tests run in turn; each uses a table of its own on the shared stand-in.
	public class TransactionTests
	{
		static TransactionTests()
		{
			// The stand-in keeps its database files in the current folder: start it in a fresh one.
			Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
			// DataSource is expected in "host,port" form: the part after the comma is taken as the
			// port, and a source without a comma throws here.
			var source = new SqlConnectionStringBuilder(ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString).DataSource;
			// Listen returns at once with a background accept thread, so the server keeps serving
			// every test without holding the process open.
			SqlServer.Program.Listen(int.Parse(source.Split(',')[1]));
		}

		// On a new connection, which joins the ambient distributed transaction if there is one.
		static int Scalar(string sql, int? id = null, string name = "ConnectionString")
		{
			using var connection = new SqlConnection(ConfigurationManager.ConnectionStrings[name].ConnectionString);
			connection.Open();
			return Run(connection, null, sql, id);
		}

		static int Run(SqlConnection connection, SqlTransaction transaction, string sql, int? id = null)
		{
			var command = new SqlCommand(sql, connection, transaction);
			if (id != null) command.Parameters.AddWithValue("@id", id);
			// Statements that return no rows, such as CREATE and INSERT, give a null scalar, which
			// Convert.ToInt32 turns into 0.
			return Convert.ToInt32(command.ExecuteScalar());
		}

		static void Insert(LocalTransaction transaction, string table)
		{
			// Always inserts Id 1 on the transaction's own connection and SqlTransaction, so the
			// row's fate follows that transaction.
			Run(transaction.Connection, transaction.Transaction, "INSERT INTO " + table + " (Id) VALUES (@id)", 1);
		}

		[Fact]
		public void MissingConnectionStringThrowsBeforeAnyConnection()
		{
			Assert.Throws<NullReferenceException>(() => new LocalTransaction(IsolationLevel.ReadCommitted, "Missing"));
			// A failed constructor must leave no current transaction behind for later tests on
			// this thread.
			Assert.Null(LocalTransaction.Current);
		}

		[Fact]
		public void LocalCommitKeepsRows()
		{
			Scalar("CREATE TABLE LocalCommit (Id int)");
			using (var transaction = new LocalTransaction())
			{
				Insert(transaction, "LocalCommit");
				transaction.Commit();
			}
			Assert.Equal(1, Scalar("SELECT COUNT(*) FROM LocalCommit"));
		}

		[Fact]
		public void LocalRollbackAndDisposeWithoutCommitLeaveNoRows()
		{
			Scalar("CREATE TABLE LocalRollback (Id int)");
			using (var transaction = new LocalTransaction())
			{
				Insert(transaction, "LocalRollback");
				transaction.Rollback();
			}
			using (var transaction = new LocalTransaction())
			{
				// Disposing without Commit or Rollback is expected to roll back, so both inserts
				// are gone: 0 rows.
				Insert(transaction, "LocalRollback");
			}
			Assert.Equal(0, Scalar("SELECT COUNT(*) FROM LocalRollback"));
		}

		[Fact]
		public void NestedLocalSharesTheOuterAndLeavesItTheOutcome()
		{
			Scalar("CREATE TABLE LocalNested (Id int)");
			using (var outer = new LocalTransaction())
			{
				using (var inner = new LocalTransaction())
				{
					Assert.True(inner.IsNested);
					Assert.Same(outer.Connection, inner.Connection);
					Assert.Same(outer.Transaction, inner.Transaction);
					Insert(inner, "LocalNested");
					// The inner Commit does not end the shared transaction, so the outer Rollback
					// still drops the row.
					inner.Commit();
				}
				outer.Rollback();
			}
			Assert.Equal(0, Scalar("SELECT COUNT(*) FROM LocalNested"));
			Assert.Null(LocalTransaction.Current);
			using (var next = new LocalTransaction())
			{
				// After the outer one is disposed, a new transaction starts fresh rather than
				// nesting.
				Assert.False(next.IsNested);
			}
		}

		[Fact]
		public void OtherConnectionStringNameOpensItsOwnTransaction()
		{
			Scalar("CREATE TABLE LocalOther (Id int)", null, "Other");
			using (var outer = new LocalTransaction())
			{
				// A different connection string name gets its own connection and transaction, so
				// its commit survives the outer rollback: 1 row.
				using (var other = new LocalTransaction(IsolationLevel.Serializable, "Other"))
				{
					Assert.False(other.IsNested);
					Assert.NotSame(outer.Connection, other.Connection);
					Assert.Equal(IsolationLevel.Serializable, other.Transaction.IsolationLevel);
					Insert(other, "LocalOther");
					other.Commit();
				}
				Assert.Same(outer, LocalTransaction.Current);
				outer.Rollback();
			}
			Assert.Equal(1, Scalar("SELECT COUNT(*) FROM LocalOther", null, "Other"));
		}

		[Fact]
		public void DistributedCommitKeepsWorkAndTheNextRollbackDropsIt()
		{
			Scalar("CREATE TABLE DistributedCommit (Id int)");
			using (var transaction = new DistributedTransaction())
			{
				// Scalar's new connection enlists in the ambient distributed transaction, so this
				// insert commits or rolls back with it.
				Scalar("INSERT INTO DistributedCommit (Id) VALUES (@id)", 1);
				transaction.Commit();
			}
			Assert.Equal(1, Scalar("SELECT COUNT(*) FROM DistributedCommit"));
			using (var transaction = new DistributedTransaction())
			{
				Assert.False(transaction.IsNested);
				Scalar("INSERT INTO DistributedCommit (Id) VALUES (@id)", 2);
				transaction.Rollback();
			}
			Assert.Equal(1, Scalar("SELECT COUNT(*) FROM DistributedCommit"));
		}

		[Fact]
		public void NestedDistributedLeavesTheOuterTheOutcome()
		{
			Scalar("CREATE TABLE DistributedNested (Id int)");
			using (var outer = new DistributedTransaction())
			{
				using (var inner = new DistributedTransaction())
				{
					Assert.True(inner.IsNested);
					Assert.Same(outer, DistributedTransaction.Current);
					Scalar("INSERT INTO DistributedNested (Id) VALUES (@id)", 1);
					inner.Commit();
				}
				outer.Rollback();
			}
			Assert.Equal(0, Scalar("SELECT COUNT(*) FROM DistributedNested"));
		}

		[Fact]
		public void LocalInsideDistributedFollowsTheDistributedOutcome()
		{
			Scalar("CREATE TABLE LocalInDistributed (Id int)");
			// Rollback runs first, then commit, on the same table: the counts expected are 0 and
			// then 1.
			foreach (bool commit in new[] { false, true })
			{
				using (var distributed = new DistributedTransaction())
				{
					using (var local = new LocalTransaction())
					{
						Insert(local, "LocalInDistributed");
						local.Commit();
					}
					if (commit) distributed.Commit(); else distributed.Rollback();
				}
				Assert.Equal(commit ? 1 : 0, Scalar("SELECT COUNT(*) FROM LocalInDistributed"));
			}
		}
	}
}
