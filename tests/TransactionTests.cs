using System;
using System.Data;
using ElleVel.Transactions;
using Xunit;

namespace ElleVel.Transactions.Tests
{
    public class TransactionTests
    {
        [Fact]
        public void MissingConnectionStringThrowsBeforeAnyConnection()
        {
            Assert.Throws<NullReferenceException>(() => new LocalTransaction(IsolationLevel.ReadCommitted, "Missing"));
            Assert.Null(LocalTransaction.Current);
        }
    }
}
