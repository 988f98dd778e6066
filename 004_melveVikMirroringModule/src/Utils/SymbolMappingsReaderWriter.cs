/*
 * Loads and saves per-account symbol mapping CSV files with CsvHelper. The record class is chosen
 * from the slave account type or from the generic argument. SetMappings fills SymbolMappings for
 * every account not set to automatic mapping, sending cTrader accounts to CtraderSymbolMapping and
 * MetaTrader accounts to MetaTraderSymbolMapping. Column order and headers come from the Index and
 * Name attributes on those classes.
 */
using melveVik.MirroringModule.Enums;
using melveVik.MirroringModule.SlaveAccounts;
using melveVik.MirroringModule.SymbolMappings;
using CsvHelper;
using CsvHelper.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace melveVik.MirroringModule.Utils
{
    public static class SymbolMappingsReaderWriter
    {
        /// <summary>
        /// Accounts using Automatic mapping keep their current SymbolMappings. Accounts are
        /// processed in order, so an exception from a bad file or an unknown account type stops the
        /// loop and leaves earlier accounts already updated.
        /// </summary>
        public static void SetMappings(IEnumerable<ISlaveAccount> accounts)
        {
            foreach (var slaveAccount in accounts)
            {
                if (slaveAccount.SymbolMappingType != SymbolMappingType.Auto)
                {
                    if (slaveAccount is CtraderSlaveAccount)
                    {
                        slaveAccount.SymbolMappings = GetSymbolMappings<CtraderSymbolMapping>(slaveAccount.SymbolMappingFilePath);
                    }
                    else if (slaveAccount is MetaTraderSlaveAccount)
                    {
                        slaveAccount.SymbolMappings = GetSymbolMappings<MetaTraderSymbolMapping>(slaveAccount.SymbolMappingFilePath);
                    }
                    else
                    {
                        throw new InvalidOperationException("Not supported slave account type, there is no symbol mapping type that" +
                        $" matches the slave account type {slaveAccount.GetType()}");
                    }
                }
            }
        }

        /// <summary>
        /// GetRecords yields rows lazily from the reader, and the reader is disposed when the
        /// method returns, so ToArray reads every row first. T only selects the record class; any
        /// other ISymbolMapping type throws after the file has been opened.
        /// </summary>
        public static IEnumerable<ISymbolMapping> GetSymbolMappings<T>(string filePath)
            where T : ISymbolMapping
        {
            var symbolMappingType = typeof(T);

            using var streamReader = new StreamReader(filePath);
            using var csvReader = new CsvReader(streamReader, CultureInfo.InvariantCulture, false);

            if (symbolMappingType == typeof(CtraderSymbolMapping))
                return csvReader.GetRecords<CtraderSymbolMapping>().ToArray();

            if (symbolMappingType == typeof(MetaTraderSymbolMapping))
                return csvReader.GetRecords<MetaTraderSymbolMapping>().ToArray();

            throw new InvalidOperationException($"Not supported symbol mapping type {symbolMappingType}");
        }

        /// <summary>
        /// StreamWriter replaces any existing file. Cast is lazy, so each item must really be of
        /// type T, or the cast fails partway through WriteRecords.
        /// </summary>
        public static void WriteSymbolMappings<T>(string fileName, IEnumerable<ISymbolMapping> symbolMappings)
            where T : ISymbolMapping
        {
            var symbolMappingType = typeof(T);

            using var streamWriter = new StreamWriter(fileName);
            using var csvWriter = new CsvWriter(streamWriter, CultureInfo.InvariantCulture, false);

            if (symbolMappingType == typeof(CtraderSymbolMapping))
            {
                csvWriter.WriteRecords(symbolMappings.Cast<CtraderSymbolMapping>());
                return;
            }

            if (symbolMappingType == typeof(MetaTraderSymbolMapping))
            {
                csvWriter.WriteRecords(symbolMappings.Cast<MetaTraderSymbolMapping>());
                return;
            }

            throw new InvalidOperationException($"Not supported symbol mapping type {symbolMappingType}");
        }
    }
}
