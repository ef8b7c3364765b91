using System.Data;
using System.Threading;
using System.Data.SqlClient;
using System.Configuration;

namespace ElleVel.Transactions
{
    /// <summary>
    /// Represents an in-process SQL Server transaction which is compatible and usable alongside a DistributedTransaction.
    /// </summary>
	public sealed class LocalTransaction : TransactionBase
    {
        private string connectionStringName;
		private SqlConnection connection;
		private SqlTransaction transaction;
		private LocalTransaction outer;

        /// <summary>
        /// Creates a new instance. Uses default parameters for isolation level and connection string name.
        /// </summary>
		public LocalTransaction() : this(IsolationLevel.ReadCommitted, "ConnectionString") {}

        /// <summary>
        /// Creates a new instance. Uses the default connection string name.
        /// </summary>
		public LocalTransaction(IsolationLevel isolationLevel) : this(isolationLevel, "ConnectionString") {}

        /// <summary>
        /// Creates a new instance.
        /// </summary>
		public LocalTransaction(IsolationLevel isolationLevel, string connectionStringName) 
		{
			// Outer and nested instances must share one thread: the ambient transaction lives in a
			// thread-local slot, so code on another thread always starts its own connection.
			if (Current == null || Current.ConnectionStringName != connectionStringName)
			{
				this.connectionStringName = connectionStringName;
				// A missing entry in the connection-strings section makes the indexer return null,
				// so this line throws before any connection is opened.
				string connectionString = ConfigurationManager.ConnectionStrings[connectionStringName].ConnectionString;
				connection = new SqlConnection(connectionString);
				try
				{
					connection.Open();
					transaction = connection.BeginTransaction(isolationLevel);
				}
				catch
				{
					// No instance reaches the caller to dispose it.
					connection.Dispose();
					throw;
				}
				// Registered only after the transaction has begun, so a failed open or begin
				// leaves no half-built instance as the ambient one.
				outer = Current;
				Thread.SetData(Thread.GetNamedDataSlot("LocalTransaction"), this);
			}
            else
            {
                // A nested instance borrows the outer connection and transaction; it owns neither
                // and must not dispose them.
                this.connectionStringName = connectionStringName;
                connection = Current.Connection;
                transaction = Current.Transaction;
                IsNested = true;
            }
		}

        internal string ConnectionStringName
        {
            get { return connectionStringName; }
        }

        /// <summary>
        /// Gets a reference to the active connection.
        /// </summary>
		public SqlConnection Connection
		{
			get { return this.connection; }
		}

        /// <summary>
        /// Gets a reference to the active transaction.
        /// </summary>
		public SqlTransaction Transaction
		{
			get { return this.transaction; }
		}

        /// <summary>
        /// Gets an instance representing the current, ambient transaction for the current thread.
        /// </summary>
		public static LocalTransaction Current
		{
			get { return Thread.GetData(Thread.GetNamedDataSlot("LocalTransaction")) as LocalTransaction; }
		}

        /// <summary>
        /// Commits the transaction.
        /// </summary>
		public override void Commit()
		{
			// Only the outermost instance commits; a nested Commit does nothing, so work is
			// committed when the outer scope commits.
			if (!IsNested) transaction.Commit();
		}

        /// <summary>
        /// Rolls back the transaction.
        /// </summary>
		public override void Rollback()
		{
			// A nested Rollback is also ignored, so an inner failure must be passed up for the
			// outer instance to roll back.
			if (!IsNested) transaction.Rollback();
		}

        /// <summary>
        /// Disposes any unmanaged resources, such as database connections.
        /// </summary>
		protected override void Dispose(bool disposing)
		{
			// Handing the slot back to the outer instance, or null, lets the next LocalTransaction
			// on this thread nest in one still open instead of a disposed one.
			if (disposing && !IsNested)
			{
				transaction.Dispose();
				connection.Dispose();
				Thread.SetData(Thread.GetNamedDataSlot("LocalTransaction"), outer);
			}
		}
	}
}
