using System;
using System.EnterpriseServices;
using System.Data.SqlClient;

namespace ElleVel.Transactions
{
    /// <summary>
    /// The abstract base class for LocalTransaction and DistributedTransaction.
    /// </summary>
	public abstract partial class TransactionBase : IDisposable
	{
		/// <summary>
		/// Set by derived constructors when an ambient transaction already exists on the thread;
		/// nested instances skip commit, rollback and cleanup.
		/// </summary>
		private bool isNested;

        /// <summary>
        /// Gets a value that indicates whether or not the transaction is nested.
        /// </summary>
		public bool IsNested
		{
			get { return isNested; }
			protected set { isNested = value; }
		}
	}
}
