/*
 * One balance change on an account, as built by TransactionFactory from an API deposit or
 * withdrawal message. Two records are equal when both the balance history id and the account id
 * match.
 */
using OpenAPI.Models;
using System;

namespace melveVik.CtraderAccountsModule.Models
{
    public class TransactionModel : IEquatable<TransactionModel>
    {
        public long Id { get; set; }
        public long AccountId { get; set; }
        public ProtoOAChangeBalanceType Type { get; set; }
        public long Balance { get; set; }
        public long Delta { get; set; }
        public long BalanceVersion { get; set; }
        public long Equity { get; set; }
        public DateTimeOffset Time { get; set; }
        public string Note { get; set; }
        public bool Equals(TransactionModel other) => other != null && other.Id == Id && other.AccountId == AccountId;
    }
}
