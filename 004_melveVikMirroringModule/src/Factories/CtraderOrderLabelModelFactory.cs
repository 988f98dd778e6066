/*
 * Parses a pipe-separated order label into a prefix, a required account id and an optional
 * position id; it returns null when the label is blank or the account id is missing or
 * non-numeric.
 */
using System.Globalization;
using melveVik.MirroringModule.Models;

namespace melveVik.MirroringModule.Factories;

public static class CtraderOrderLabelModelFactory
{
	public static CtraderOrderLabelModel? GetOrderLabelInfo(string? label)
	{
		if (string.IsNullOrWhiteSpace(label))
			return null;

		string[] splittedLabel = label.Split('|');

		// Example: "abc|123|456" gives prefix "abc", account 123 and position 456; "abc|x" and
		// "abc" both return null.
		if (splittedLabel.Length < 2 || !long.TryParse(splittedLabel[1], NumberStyles.Any, CultureInfo.InvariantCulture, out long accountId))
			return null;

		CtraderOrderLabelModel orderLabel = new CtraderOrderLabelModel(splittedLabel[0], accountId);

		// A third segment that does not parse is ignored and leaves PositionId unset rather than
		// failing the whole label.
		if (splittedLabel.Length > 2 && long.TryParse(splittedLabel[2], NumberStyles.Any, CultureInfo.InvariantCulture, out long positionId))
			orderLabel.PositionId = positionId;

		return orderLabel;
	}
}
