using System;
using System.EnterpriseServices;

namespace ElleVel.Transactions
{
    /// <summary>
    /// Base class for transactions that can be committed, rolled back and disposed.
    /// </summary>
    public abstract partial class TransactionBase : IDisposable
    {
        /// <summary>
        /// Commit a transaction.
        /// </summary>
        public abstract void Commit();

        /// <summary>
        /// Rollback a transaction operation.
        /// </summary>
        public abstract void Rollback();

        /// <summary>
        /// Implement IDiposable.
        /// </summary>
        protected abstract void Dispose(bool disposing);

        /// <summary>
        /// Destructor.
        /// </summary>
        ~TransactionBase()
        {
            // Passing false tells overrides that other managed objects may already be finalized
            // and must not be touched.
            Dispose(false);
        }

        #region IDisposable Members

        /// <summary>
        /// Closes the transaction scope.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Runs only after Dispose(true) returns, so if cleanup throws, the finalizer still
            // calls Dispose(false) later.
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
