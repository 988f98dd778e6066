/*
 * Builds a transaction model from an API deposit or withdrawal message for one account. It
 * converts the Unix millisecond timestamp to local time.
 */
using melveVik.CtraderAccountsModule.Models;
using OpenAPI.Models;
using System;

namespace melveVik.CtraderAccountsModule.Factories
{
    public static class TransactionFactory
    {
        public static TransactionModel GetTransaction(ProtoOADepositWithdraw depositWithdraw, AccountModel account)
        {
            // The balance history id and the account id are the two values TransactionModel
            // compares for equality. A null or empty external note becomes an empty string.
            return new TransactionModel()
            {
                Id = depositWithdraw.BalanceHistoryId,
                AccountId = account.Id,
                Type = depositWithdraw.OperationType,
                Balance = depositWithdraw.Balance,
                BalanceVersion = depositWithdraw.BalanceVersion,
                Delta = depositWithdraw.Delta,
                Equity = depositWithdraw.Equity,
                Time = DateTimeOffset.FromUnixTimeMilliseconds(depositWithdraw.ChangeBalanceTimestamp).ToLocalTime(),
                Note = string.IsNullOrEmpty(depositWithdraw.ExternalNote) ? string.Empty : depositWithdraw.ExternalNote,
            };
        }
    }
}
