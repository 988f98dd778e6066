/*
 * Gives a follower account value identity made of AccountNumber, Broker and ProfileName. Equals,
 * GetHashCode and both operators all use that same triple, so equal instances hash alike and match
 * as set members or dictionary keys.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using melveVik.MirroringModule.Helpers;
using melveVik.MirroringModule.Models;

#nullable disable

namespace melveVik.MirroringModule.SlaveAccounts
{
    public class CtraderToMt5SlaveAccount : CtraderToMetaTraderSlaveAccount, IEquatable<CtraderToMt5SlaveAccount>
    {
        public override string ProfileName { get; set; }

        public bool Equals(CtraderToMt5SlaveAccount other)
        {
            // Strings compare ordinally and case-sensitively, so a Broker differing only in letter
            // case makes a different account.
            return other != null && AccountNumber == other.AccountNumber && Broker == other.Broker && ProfileName == other.ProfileName;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as CtraderToMt5SlaveAccount);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(AccountNumber, Broker, ProfileName);
        }

        public static bool operator ==(CtraderToMt5SlaveAccount left, CtraderToMt5SlaveAccount right)
        {
            // EqualityComparer.Default treats two nulls as equal and one null as unequal before it
            // calls Equals, so neither operator throws on null.
            return EqualityComparer<CtraderToMt5SlaveAccount>.Default.Equals(left, right);
        }

        public static bool operator !=(CtraderToMt5SlaveAccount left, CtraderToMt5SlaveAccount right)
        {
            return !(left == right);
        }
    }
}
