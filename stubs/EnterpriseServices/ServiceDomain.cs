// Stand-in for COM+ and MSDTC (System.EnterpriseServices), which .NET 10 on these machines lacks:
// a service domain becomes a System.Transactions scope held for the current thread.
using System.Transactions;

namespace System.EnterpriseServices
{
	/// <summary>
	/// How a service domain takes part in a transaction.
	/// </summary>
	public enum TransactionOption
	{
		Required
	}

	/// <summary>
	/// The isolation level of the domain's transaction.
	/// </summary>
	public enum TransactionIsolationLevel
	{
		Any,
		ReadUncommitted,
		ReadCommitted,
		RepeatableRead,
		Serializable
	}

	/// <summary>
	/// The settings a service domain is entered with.
	/// </summary>
	public class ServiceConfig
	{
		/// <summary>
		/// Gets or sets how the domain takes part in a transaction.
		/// </summary>
		public TransactionOption Transaction { get; set; }

		/// <summary>
		/// Gets or sets the isolation level of the domain's transaction.
		/// </summary>
		public TransactionIsolationLevel IsolationLevel { get; set; }
	}

	/// <summary>
	/// Enters and leaves a transactional context on the current thread.
	/// </summary>
	public static class ServiceDomain
	{
		[ThreadStatic] private static TransactionScope scope;
		[ThreadStatic] internal static bool complete;

		/// <summary>
		/// Starts a transaction scope for the current thread at the configured isolation level.
		/// </summary>
		public static void Enter(ServiceConfig config)
		{
			var options = new TransactionOptions();
			// Any keeps the default level of System.Transactions.
			options.IsolationLevel = config.IsolationLevel switch
			{
				TransactionIsolationLevel.ReadUncommitted => IsolationLevel.ReadUncommitted,
				TransactionIsolationLevel.ReadCommitted => IsolationLevel.ReadCommitted,
				TransactionIsolationLevel.RepeatableRead => IsolationLevel.RepeatableRead,
				_ => IsolationLevel.Serializable
			};
			complete = false;
			scope = new TransactionScope(TransactionScopeOption.Required, options);
		}

		/// <summary>
		/// Ends the scope: commits when the vote was SetComplete, else rolls back.
		/// </summary>
		public static void Leave()
		{
			if (complete) scope.Complete();
			scope.Dispose();
			scope = null;
		}
	}

	/// <summary>
	/// Votes on the outcome of the current context's transaction.
	/// </summary>
	public static class ContextUtil
	{
		/// <summary>
		/// Votes to commit when the domain is left.
		/// </summary>
		public static void SetComplete()
		{
			ServiceDomain.complete = true;
		}

		/// <summary>
		/// Votes to roll back when the domain is left.
		/// </summary>
		public static void SetAbort()
		{
			ServiceDomain.complete = false;
		}
	}
}
