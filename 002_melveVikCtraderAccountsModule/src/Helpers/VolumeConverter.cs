/*
 * Converts trade volumes between the API's monetary unit values and lots. The volume and the lot
 * size both pass through MonetaryConverter before they are divided or multiplied.
 */
using OpenAPI.Net.Helpers;
using System;

namespace melveVik.CtraderAccountsModule.Helpers
{
    public static class VolumeConverter
    {
        public static decimal UnitsMonetaryToLots(long volumeInUnitsMonetary, long lotsInUnitsMonetary)
        {
            // A zero volume or lot size gives 0 lots. The next check also returns 0 when the
            // converted lot size is zero, so the division below never divides by zero.
            if (volumeInUnitsMonetary == 0 || lotsInUnitsMonetary == 0)
            {
                return 0;
            }

            var lotsInUnits = Convert.ToDecimal(MonetaryConverter.FromMonetary(lotsInUnitsMonetary));

            if (lotsInUnits == 0)
            {
                return 0;
            }

            return SharedModule.Helpers.DecimalNormalizer.Normalize(Convert.ToDecimal(MonetaryConverter.FromMonetary(volumeInUnitsMonetary)) / lotsInUnits);
        }

        public static long LotsToUnitsMonetary(this decimal volumeInLots, long lotsInUnitsMonetary)
        {
            // A zero lot volume returns 0 before any conversion. Otherwise the decimal product is
            // cast to double to reach ToMonetary.
            if (volumeInLots == 0)
            {
                return 0;
            }

            var lotsInUnits = Convert.ToDecimal(MonetaryConverter.FromMonetary(lotsInUnitsMonetary));

            return MonetaryConverter.ToMonetary((double)(volumeInLots * lotsInUnits));
        }
    }
}
