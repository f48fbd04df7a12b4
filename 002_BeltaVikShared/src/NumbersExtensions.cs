/*
 * Formats numbers with the invariant culture, so 3,000,000 bytes divided by 1024 twice prints "3".
 */
using System.Globalization;

namespace BeltaVik.Shared;

public static class NumbersExtensions
{
    public static string ToOneDecimal(this double value) => value.ToString("0.#", CultureInfo.InvariantCulture);

    public static string ToWholeMegabytes(this long bytes) => (bytes / 1024.0 / 1024).ToString("0", CultureInfo.InvariantCulture);
}
