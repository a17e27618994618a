/*
 * Shared JSON options with web defaults, a test for the success or fail final states, and payment
 * amount validation.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Solnevik.Payment;

public static class PaymentJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
    public static bool Final(string state) => state=="success" || state=="fail";
    public static void Amount(long value)
    {
        // Minor units, so 150050 fails the whole-tenge test.
        if(value<=0 || value>1_000_000_000_000 || value%100!=0) throw new InvalidDataException("Сумма должна быть положительной, в целых тенге.");
    }
}
