using System;
using System.EnterpriseServices;
using System.Data.SqlClient;

namespace ElleVel.Transactions
{
    /// <summary>
    /// The abstract base class for LocalTransaction and DistributedTransaction.
    /// </summary>
	public abstract class TransactionBase : IDisposable
	{
		/// <summary>
		/// Set by derived constructors when an ambient transaction already exists on the thread;
		/// nested instances skip commit, rollback and cleanup.
		/// </summary>
		private bool isNested;

        /// <summary>
        /// When overridden in a derived class, rolls back the transaction.
        /// </summary>
		public abstract void Rollback();

        /// <summary>
        /// When overridden in a derived class, commits the transaction.
        /// </summary>
		public abstract void Commit();

        /// <summary>
        /// When overridden in a derived class, releases the resources used by the transaction.
        /// </summary>
		protected virtual void Dispose(bool disposing){}

        /// <summary>
        /// Gets a value that indicates whether or not the transaction is nested.
        /// </summary>
		public bool IsNested
		{
			get { return isNested; }
			protected set { isNested = value; }
		}

		#region IDisposable Members

		/// <summary>
		/// Standard dispose pattern: derived classes do their cleanup in Dispose(bool), and
		/// finalization is suppressed since no finalizer needs to run afterwards.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		#endregion
	}
}
