/*
 * Builds the protocol-2 sync preview by sorting each catalogue item into one of three cases: bound
 * to a scale row, matched to an unbound row by its code, or new. The local helpers share the
 * usedLf and usedCodes sets. New adds to them as items are processed, so PLUs and codes are handed
 * out in catalogue order. NameProblem supplies the name check used both for rows that change and
 * for new rows.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace Solnevik.Scale;

public static partial class ScaleExchange
{
	/// <summary>
	/// Protocol-2 preview: every catalogue item against the rows read from the scale. Bound items are compared
	/// with their row; an item whose code is found on an unbound row needs its binding saved first; any other
	/// item becomes a new row with an allocated PLU and code, created only once its hash is reserved. A labelId
	/// of null or 0 takes the label most used by the scale's weight rows. Deterministic for the same input.
	/// </summary>
	private static ScalePreview[] PreviewV2(ScaleCatalogue c, IEnumerable<JsonObject> rows, int? labelId)
	{
		var profile = ScaleBarcodeProfile.For(c.Format, c.Prefix);
		var index = Index(rows);
		var weightRows = index.Where(p => ScaleBarcodeProfile.WeightRow(p.Value)).ToArray();
		// Each device code maps to every weight-row PLU carrying it, so a code found on two rows
		// can be reported as repeated rather than silently picking one.
		var byCode = weightRows.GroupBy(p => DeviceCode(p.Value, profile)).ToDictionary(g => g.Key, g => g.Select(p => p.Key).ToArray());
		int RowLabel(JsonObject row) => int.TryParse(row["LabelId"]?.ToString(), out int id) ? id : 0;
		// With no usable labelId, the most frequent label in Labels among weight rows wins, ties
		// going to the smaller id: labels 5,5,3,3,7 give 3. It is 0 when no weight row has such a
		// label.
		int template = labelId is > 0 ? labelId.Value : weightRows
			.Select(p => RowLabel(p.Value)).Where(Labels.Contains)
			.GroupBy(id => id).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).Select(g => g.Key).FirstOrDefault();
		// Seeded with every scale PLU and every bound item's PLU, so New never allocates a number
		// already in use on either side.
		var usedLf = new HashSet<int>(index.Keys.Concat(c.Items.Select(i => i.LfCode).Where(lf => lf > 0)));
		var usedCodes = new HashSet<string>(byCode.Keys.Concat(c.Items.Select(i => i.Code).Where(code => code != "")));
		var boundLf = c.Items.Where(i => i.LfCode > 0).Select(i => i.LfCode).ToHashSet();
		string[] Pending(ScaleItem item) => item.PendingHashes == "" ? [] : item.PendingHashes.Split('|');

		ScalePreview Existing(ScaleItem item, JsonObject row, bool needsBinding)
		{
			string before = Hash(row);
			// The row's hash equals one this item reserved for creation, so the row is reported as
			// recovered with no change.
			if (!needsBinding && Pending(item).Contains(before))
				return new ScalePreview(item, Name(row), Number(row, "UnitPrice"), before, "", false, LabelId: RowLabel(row), Recovered: true, ExpectedHash: before);
			bool changed = Name(row) != item.Name || Number(row, "UnitPrice") != item.Price;
			var desired = (JsonObject)row.DeepClone();
			desired["PluName"] = item.Name; desired["UnitPrice"] = item.Price;
			// The row's label is offered as verified only when rebuilding the unchanged, bound
			// item as a new row reproduces the row's exact hash.
			bool proves = !changed && !needsBinding && Labels.Contains(RowLabel(row)) && profile.ValidCode(item.Code)
				&& Hash(NewRow(item, c.Prefix, RowLabel(row), c.Format)) == before;
			return new ScalePreview(item, Name(row), Number(row, "UnitPrice"), before, NameProblem(item.Name), changed,
				LabelId: proves ? RowLabel(row) : 0, NeedsBinding: needsBinding, ExpectedHash: Hash(desired), CanVerifyNewLabel: proves);
		}

		ScalePreview Problem(ScaleItem item, string problem, JsonObject? row = null) =>
			new(item, row is null ? "" : Name(row), row is null ? item.Price : Number(row, "UnitPrice"), row is null ? "" : Hash(row), problem, false);

		ScalePreview New(ScaleItem item)
		{
			string name = NameProblem(item.Name);
			if (name != "") return Problem(item, name);
			if (!Labels.Contains(template)) return Problem(item, "Выберите шаблон этикетки для новых товаров.");
			int lf = item.LfCode;
			if (lf == 0)
			{
				if (item.RequestedLfCode > 0 && usedLf.Contains(item.RequestedLfCode))
					return Problem(item, $"PLU {item.RequestedLfCode} уже занят на весах или другим товаром.");
				// A requested PLU is used as is; otherwise the lowest free one in 1..9999.
				// FirstOrDefault gives 0 when all are taken.
				lf = item.RequestedLfCode > 0 ? item.RequestedLfCode : Enumerable.Range(1, 9999).FirstOrDefault(n => !usedLf.Contains(n));
				if (lf == 0) return Problem(item, "На весах нет свободного PLU.");
				usedLf.Add(lf);
			}
			string code = item.Code;
			if (code == "")
			{
				// The PLU padded to ItemDigits is preferred, e.g. 42 with 5 digits gives "00042";
				// failing that, the lowest free padded number is used.
				string digits = new('0', profile.ItemDigits), own = lf.ToString(digits, CultureInfo.InvariantCulture);
				code = profile.ValidCode(own) && !usedCodes.Contains(own) ? own : Enumerable.Range(1, profile.ItemDigits == 6 ? 999999 : 99999)
					.Select(n => n.ToString(digits, CultureInfo.InvariantCulture)).FirstOrDefault(n => !usedCodes.Contains(n)) ?? "";
				if (code == "") return Problem(item, "Для весов не осталось свободного кода.");
				usedCodes.Add(code);
			}
			var created = item with { LfCode = lf, Code = code };
			string hash = Hash(NewRow(created, c.Prefix, template, c.Format));
			// Creation waits until this exact hash appears among the item's reserved hashes.
			return new ScalePreview(created, "", 0, "", "", true, IsNew: true, LabelId: template, CreationHash: hash,
				NeedsBinding: !Pending(created).Contains(hash), ExpectedHash: hash);
		}

		return [.. c.Items.Select(item =>
		{
			if (item.LfCode > 0)
			{
				if (index.TryGetValue(item.LfCode, out var row))
				{
					if (!ScaleBarcodeProfile.WeightRow(row)) return Problem(item, "На этом PLU весов записан не весовой товар.", row);
					if (DeviceCode(row, profile) != item.Code) return Problem(item, "LFCode уже занят другим кодом.", row);
					return Existing(item, row, false);
				}
				// The bound PLU is missing from the scale. If its code sits on another PLU that is
				// a conflict; otherwise New recreates the row under the same nonzero PLU.
				if (byCode.ContainsKey(item.Code)) return Problem(item, "Код товара записан на весах под другим PLU.");
				return New(item);
			}
			if (item.Code != "" && byCode.TryGetValue(item.Code, out var found))
			{
				if (found.Length > 1) return Problem(item, "Код товара повторяется на весах.");
				// This stops two catalogue items from claiming the same scale row.
				if (boundLf.Contains(found[0])) return Problem(item, "PLU с этим кодом привязан к другому товару.");
				return Existing(item with { LfCode = found[0] }, index[found[0]], true);
			}
			return New(item);
		})];
	}

	private static string NameProblem(string name) =>
		string.IsNullOrWhiteSpace(name) || name.Length > 36 || name.Any(char.IsControl) ? "Название должно быть от 1 до 36 символов." : "";
}
