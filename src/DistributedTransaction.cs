using System.Data;
using System.Threading;
using System.EnterpriseServices;

namespace ElleVel.Transactions
{
	/// <summary>
	/// Represents a distributed transaction using Microsoft Distributed Transaction Coordinator (MSDTC).
	/// </summary>
	public sealed class DistributedTransaction : TransactionBase
    {

		private ServiceConfig serviceConfig;

		/// <summary>
		/// Creates a new DistributedTransaction instance with default parameters. 
		/// For use in ASP.NET and console applications; do not use in Microsoft Windows Services.
		/// </summary>
		public DistributedTransaction() : this(TransactionIsolationLevel.ReadCommitted) {}

		/// <summary>
		/// Creates a new DistributedTransaction instance. 
		/// For use in ASP.NET and console applications; do not use in Microsoft Windows Services.
		/// </summary>
		public DistributedTransaction(TransactionIsolationLevel isolationLevel) 
		{
			// Unlike LocalTransaction there is no connection-string key, so any instance created
			// while one is ambient on this thread becomes nested.
			if (Current == null) 
			{
				serviceConfig = new ServiceConfig();
				serviceConfig.Transaction = TransactionOption.Required;
				serviceConfig.IsolationLevel = isolationLevel;
				// Entering the service domain makes later work on this thread join the COM+
				// context until Leave is called.
				ServiceDomain.Enter(serviceConfig);
                Thread.SetData(Thread.GetNamedDataSlot("DistributedTransaction"), this);
			}
            else
            {
                IsNested = true;
            }
		}

		/// <summary>
		/// Gets an instance representing the current, ambient DTC transaction.
		/// </summary>
		public static DistributedTransaction Current
		{
			get { return Thread.GetData(Thread.GetNamedDataSlot("DistributedTransaction")) as DistributedTransaction; }
		}

		/// <summary>
		/// Commits the distributed transaction.
        /// </summary>
		public override void Commit()
		{
			// SetComplete and SetAbort only vote on the context outcome; the actual commit or
			// abort happens when the domain is left in Dispose.
			if (!IsNested) ContextUtil.SetComplete();
		}

		/// <summary>
		/// Rolls back the distributed transaction.
        /// </summary>	
		public override void Rollback()
		{
			if (!IsNested) ContextUtil.SetAbort();
		}

		/// <summary>
		/// Leaves the service domain entered by this transaction.
        /// </summary>	
		protected override void Dispose(bool disposing)
		{
            if (disposing && !IsNested)
            {
                // Clearing the slot lets the next DistributedTransaction on this thread enter its
                // own domain instead of nesting inside a disposed one.
                ServiceDomain.Leave();
                Thread.SetData(Thread.GetNamedDataSlot("DistributedTransaction"), null);
            }
		}
	}
}
