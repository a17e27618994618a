/*
 * Builds and checks seven-digit weighed-item price-tag identities, a store prefix followed by a
 * zero-padded item code. For validates a saved profile, and PrintedIdentity derives a row's
 * identity from its BarCode kind, Code and Deptment fields. CodeIn then keeps only identities that
 * start with the profile's prefix.
 */
namespace Solnevik.Scale;

/// <summary>
/// Проверенный формат ценника. Без него печать и импорт отказывают:
/// весовой код нельзя восстановить ни по позиции в файле, ни по описанию
/// (частые дубликаты, файлы без старых номеров).
/// </summary>
public sealed record ScaleBarcodeProfile(string Format, string Prefix, int ItemDigits)
{
    public static ScaleBarcodeProfile For(string format, string prefix)
    {
        // Format 27 allows six item digits and formats 07 and 17 allow five, so the prefix must
        // fill the rest of seven digits: one digit for 27, two for 07 and 17.
        int digits = format == "27" ? 6 : format is "07" or "17" ? 5 : 0;
        if (digits == 0 || prefix.Length != 7 - digits || !prefix.All(char.IsAsciiDigit)
            || format == "17" && prefix != "27")
            throw new InvalidDataException("Нужен сохранённый весовой профиль 07, 17 или 27 с правильным префиксом.");
        return new ScaleBarcodeProfile(format, prefix, digits);
    }

    public bool ValidCode(string code) => code.Length == ItemDigits && code.All(char.IsAsciiDigit);

    /// <summary>
    /// Default parsing accepts "07" as 7, so the BarCode check compares numbers, not text.
    /// </summary>
    public static bool WeightRow(System.Text.Json.Nodes.JsonObject row) =>
        row["WeightUnit"]?.ToString() == "4"
        && int.TryParse(row["BarCode"]?.ToString(), out int kind) && kind is 7 or 17 or 27;

    /// <summary>Штриход на ценнике: код позиции плюс явный весовой префикс магазина.</summary>
    public static string? PrintedIdentity(System.Text.Json.Nodes.JsonObject row)
    {
        if (!int.TryParse(row["BarCode"]?.ToString(), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int kind))
            return null;
        // Kinds 22 and 27 take six item digits, and kinds 2, 7, 12 and 17 take five; any other
        // kind returns null.
        int digits = kind is 22 or 27 ? 6 : kind is 2 or 7 or 12 or 17 ? 5 : 0;
        string code = row["Code"]?.ToString() ?? "";
        if (digits == 0 || code.Length < 1 || code.Length > digits || !code.All(char.IsAsciiDigit))
            return null;
        string prefix;
        // Kinds 12 and 17 use a fixed prefix. The other kinds use the department number, which
        // must fit the prefix width.
        if (kind is 12 or 17) prefix = kind == 17 ? "27" : "22";
        else
        {
            if (!int.TryParse(row["Deptment"]?.ToString(), System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out int department)
                || department < 0 || department >= (digits == 6 ? 10 : 100)) return null;
            prefix = department.ToString(digits == 6 ? "D1" : "D2", System.Globalization.CultureInfo.InvariantCulture);
        }
        // Kind 7, department 3 and code "42" give "03" + "00042" = "0300042".
        return prefix + code.PadLeft(digits, '0');
    }

    public string? CodeIn(System.Text.Json.Nodes.JsonObject row)
    {
        string? printed = PrintedIdentity(row);
        // A prefix mismatch or a null identity gives null.
        return printed?.StartsWith(Prefix, StringComparison.Ordinal) == true
            ? printed[Prefix.Length..] : null;
    }
}
