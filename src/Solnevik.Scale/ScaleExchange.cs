/*
 * Reconciles a catalogue of weighed products with the rows a networked scale reports as JSON
 * objects keyed by LFCode. The catalogue is validated, scale rows are indexed, and a per-item
 * preview is built. Apply reads the scale again and rejects the batch if any approved preview no
 * longer matches. It then builds the desired rows, hands the read rows to a backup callback and
 * writes in batches of four. Finally it re-reads the scale and compares SHA-256 hashes of
 * key-sorted rows to report what was confirmed. Hashes also tie each new row to a pending
 * reservation stored on the catalogue item.
 */
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Solnevik.Scale;

public static partial class ScaleExchange
{
	/// <summary>
	/// Builds the payload that confirms bindings read from the scale. It throws on an empty array
	/// or if any item is new, has a problem, does not need binding, or lacks a 64-character hash.
	/// </summary>
	public static object ExistingBindingRequest(ScaleCatalogue c, ScalePreview[] items)
	{
		if (items.Length == 0 || items.Any(p => !p.NeedsBinding || p.IsNew || p.Problem != "" || p.BeforeHash.Length != 64))
			throw new InvalidDataException("Сначала прочитайте однозначные привязки из весов.");
		return new
		{
			c.ShopId,
			c.DeviceId,
			c.Format,
			c.Prefix,
			items = items.Select(p => new { productId = p.Item.ProductId, scaleId = p.Item.LfCode, deviceCode = p.Item.Code, deviceName = p.Item.Name, price = p.Item.Price, deviceHash = p.BeforeHash, pendingHashes = p.Item.PendingHashes, confirmed = true }).ToArray()
		};
	}
	/// <summary>
	/// Uses the profile's code when it yields one. Otherwise it builds a key starting with "!" from
	/// the printed identity and the LFCode.
	/// </summary>
	private static string DeviceCode(JsonObject row, ScaleBarcodeProfile profile)
		=> profile.CodeIn(row) ?? "!" + ScaleBarcodeProfile.PrintedIdentity(row) + ":" + row["LFCode"];

	private static void ValidateV2(ScaleCatalogue c)
	{
		var profile = ScaleBarcodeProfile.For(c.Format, c.Prefix);
		if (string.IsNullOrWhiteSpace(c.ShopId) || string.IsNullOrWhiteSpace(c.DeviceId))
			throw new InvalidDataException("Выберите магазин и кассу.");
		if (c.Items.Length > 2000 ||
			c.Items.Any(i => string.IsNullOrWhiteSpace(i.ProductId)) ||
			c.Items.Select(i => i.ProductId).Distinct().Count() != c.Items.Length)
			throw new InvalidDataException("Допускается до 2000 весовых товаров с уникальными карточками Solnevik.");
		// Duplicate checks skip LfCode 0 and empty codes, so several unbound items may coexist.
		if (c.Items.Where(i => i.LfCode > 0).GroupBy(i => i.LfCode).Any(g => g.Count() > 1) ||
			c.Items.Where(i => i.Code != "").GroupBy(i => i.Code).Any(g => g.Count() > 1))
			throw new InvalidDataException("В привязках повторяются коды или PLU.");
		if (c.Items.Where(i => i.RequestedLfCode > 0).GroupBy(i => i.RequestedLfCode).Any(g => g.Count() > 1))
			throw new InvalidDataException("В карточках повторяется PLU.");
		foreach (var item in c.Items)
		{
			// A bound LfCode needs a code. Pending hashes are allowed only with a nonzero LfCode:
			// at most 16 values, each 64 hex characters, joined by '|'.
			bool ok = item.RequestedLfCode is >= 0 and <= 9999 &&
				item.LfCode is >= 0 and <= 999999 &&
				(item.Code == "" || profile.ValidCode(item.Code)) &&
				(item.LfCode <= 0 || item.Code != "") &&
				(item.PendingHashes == "" ||
					(item.LfCode != 0 && item.PendingHashes.Split('|').Length <= 16 &&
						item.PendingHashes.Split('|').All(h => h.Length == 64 && h.All(char.IsAsciiHexDigit))));
			if (!ok)
				throw new InvalidDataException("Повреждена привязка или резервирование кода весов.");
		}
	}
	/// <summary>
	/// Label template ids accepted for new rows.
	/// </summary>
	public static readonly int[] Labels = [1, 2, 4, 8, 16, 32, 64, 128, 3, 12];
	public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
	/// <summary>
	/// Fills the scale's fixed default fields. BarCode is the numeric format, and Deptment is the
	/// prefix except for format "17", where it is 0.
	/// </summary>
	public static JsonObject NewRow(ScaleItem item, string prefix, int labelId, string format = "27")
	{
		if (!ScaleBarcodeProfile.For(format, prefix).ValidCode(item.Code))
			throw new InvalidDataException("Код не соответствует сохранённому профилю этикеток.");
		if (!Labels.Contains(labelId)) throw new InvalidDataException("Выберите шаблон этикетки для новых товаров.");
		var row = new JsonObject
		{
			["maxWeight"] = 0,
			["PackageType"] = 0,
			["VAT"] = 0,
			["isChgPrice"] = false,
			["Ice"] = 0,
			["supplierId"] = "",
			["Message3"] = 0,
			["PackageWeight"] = 1,
			["Message2"] = 0,
			["Message1"] = 0,
			["HotKey"] = 0,
			["BarCode"] = int.Parse(format),
			["PluName2"] = "",
			["Tolerance"] = 0,
			["isPrnPackDate"] = 0,
			["ShelfDays"] = 0,
			["PCSAmount"] = 0,
			["PCSTotalPrice"] = 0,
			["AftertaxUP"] = 0,
			["WeightUnit"] = 4,
			["isPrnExpiry"] = 0,
			["BestBeforeDate"] = 0,
			["QtyUnit"] = 0,
			["NgTolerance"] = 0,
			["Pricemode"] = 0,
			["Taxtype"] = 0,
			["Rebate"] = 0,
			["IsLock"] = false,
			["BarcodeContent"] = "",
			["isPrnExpiryTime"] = 0,
			["isPrnTime"] = 0,
			["DisCountPrice"] = 0,
			["Salemode"] = 0,
			["Deptment"] = format == "17" ? 0 : int.Parse(prefix),
			["MRPUnitPrice"] = 0,
			["maxUnitPrice"] = 0,
			["isTraceable"] = 0,
			["Tare"] = 0,
			["Recomdays"] = 0,
			["minWeight"] = 0,
			["LabelId"] = labelId,
			["isDelete"] = 0,
			["ShlefTime"] = 0,
			["AddInfoId"] = 0
		};
		row["LFCode"] = item.LfCode;
		// Parsing and reformatting drops leading zeros, so "000123" is stored as "123".
		row["Code"] = int.Parse(item.Code).ToString(CultureInfo.InvariantCulture);
		row["PluName"] = item.Name;
		row["UnitPrice"] = item.Price;
		return row;
	}
	public static bool LocalAddress(string value)
	{
		if (!IPAddress.TryParse(value, out var address) || address.AddressFamily!=AddressFamily.InterNetwork || address.ToString()!=value)
			return false;
		var octets=address.GetAddressBytes();
		return octets[0] == 10 || octets[0] == 172 && octets[1] >= 16 && octets[1] <= 31 || octets[0] == 192 && octets[1] == 168 || octets[0] == 169 && octets[1] == 254 && octets[2]>0 && octets[2] < 255;
	}
	/// <summary>
	/// NumberStyles.None rejects signs, spaces and decimals, and a missing key parses "", so all of
	/// these throw.
	/// </summary>
	public static int Number(JsonObject row, string key)=>int.Parse(row[key]?.ToString() ?? "", NumberStyles.None, CultureInfo.InvariantCulture);
	public static string Name(JsonObject row) =>
		row["PluName"]?.GetValue<string>() ?? throw new InvalidDataException("Весы вернули неизвестный формат названия.");

	/// <summary>
	/// Sorting keys ordinally makes the hash independent of field order. DeepClone is needed
	/// because a node cannot belong to two parents. The result is 64 uppercase hex characters.
	/// </summary>
	public static string Hash(JsonObject row)
	{
		var normalised=new JsonObject(row.OrderBy(p=>p.Key,StringComparer.Ordinal).Select(p=>new KeyValuePair<string,JsonNode?>(p.Key,p.Value?.DeepClone())));
		return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalised.ToJsonString())));
	}

	public static void Validate(ScaleCatalogue catalogue)
	{
		if(catalogue.Protocol==2){ValidateV2(catalogue);return;}
		if(catalogue.Protocol!=1)throw new InvalidDataException("Обновите Solnevik для Windows.");
		// Protocol 1 needs format 27 and a single-digit prefix.
		if(string.IsNullOrWhiteSpace(catalogue.ShopId)||string.IsNullOrWhiteSpace(catalogue.DeviceId)||
			catalogue.Format!="27"||catalogue.Prefix.Length!=1||!char.IsAsciiDigit(catalogue.Prefix[0]))
			throw new InvalidDataException("Для прямой отправки нужен проверенный профиль 27 и однозначный отдел.");
		int n=catalogue.Items.Length;
		if(n is<1 or>2000||catalogue.Items.Select(i=>i.LfCode).Distinct().Count()!=catalogue.Items.Length||
			catalogue.Items.Select(i=>i.Code).Distinct().Count()!=catalogue.Items.Length)
			throw new InvalidDataException("Нужны от 1 до 2000 товаров с разными кодами и LFCode.");
		foreach(var item in catalogue.Items)
		{
			// Prices must be multiples of 100 between 100 and 9999999, so 12300 passes and 12350
			// fails.
			bool ok=item.LfCode is>=1 and<=999999&&item.Code.Length==6&&item.Code.All(char.IsAsciiDigit)&&
				item.Price is>=100 and<=9999999&&item.Price%100==0&&
				!string.IsNullOrWhiteSpace(item.Name)&&item.Name.Length<=36&&!item.Name.Any(char.IsControl);
			if(!ok)throw new InvalidDataException(
				"Проверьте код, название до 36 символов и положительную цену в целых тенге.");
		}
	}

	public static Dictionary<int,JsonObject> Index(IEnumerable<JsonObject> rows)
	{
		var indexed=new Dictionary<int,JsonObject>();
		foreach(var row in rows)
		{
			int lf=Number(row,"LFCode");
			// Any row that is out of range, repeats an LFCode, or takes the count past 10000
			// aborts indexing.
			if(lf is<1 or>999999||!indexed.TryAdd(lf,row)||indexed.Count>10000)
				throw new InvalidDataException("Каталог весов содержит повторяющийся или неверный LFCode.");
		}
		return indexed;
	}

	public static ScaleInventoryRow[] Inventory(ScaleCatalogue catalogue,
		IEnumerable<JsonObject> rows)
	{
		var index=Index(rows);
		// Only items that already have an LFCode or code are kept. RequestedLfCode is cleared so
		// the preview only matches existing bindings.
		var bindingCatalogue=catalogue with{Items=[.. catalogue.Items.Where(i=>
			i.LfCode>0||i.Code!="").Select(i=>i with{RequestedLfCode=0})]};
		var preview=bindingCatalogue.Items.Length==0?[]:
			Preview(bindingCatalogue,index.Values);
		var bindings=preview.Where(p=>!p.IsNew&&p.Problem==""&&p.BeforeHash.Length==64)
			.ToDictionary(p=>p.Item.LfCode,p=>p.Item.ProductId);
		// Lists every scale LFCode. The product id is attached only when the preview matched
		// cleanly and the id parses as a Guid; otherwise it is null.
		return [.. index.Select(row=>new ScaleInventoryRow(
			row.Key,
			bindings.TryGetValue(row.Key,out var productId)&&Guid.TryParse(productId,out _)?
				productId:null))];
	}

	public static ScalePreview[] Preview(ScaleCatalogue catalogue,
		IEnumerable<JsonObject> rows,int? labelId=null)
	{
		if(catalogue.Protocol==2)return PreviewV2(catalogue,rows,labelId);
		Validate(catalogue);
		var index=Index(rows);
		return catalogue.Items.Select(item=>
		{
			// An item whose LFCode is missing or holds another code gets a problem text and a
			// false final flag.
			if(!index.TryGetValue(item.LfCode,out var row))
				return new ScalePreview(item,"",item.Price,"","Такого LFCode нет в подключённой кассе.",false);
			// The scale keeps the code without its leading zeros, so it is padded back to six digits.
			if(row["Code"]?.ToString().PadLeft(6,'0')!=item.Code)
				return new ScalePreview(item,Name(row),Number(row,"UnitPrice"),Hash(row),"LFCode уже занят другим кодом.",false);
			int before=Number(row,"UnitPrice");
			// The scale's name replaces the item's name. A differing price is reported as a
			// problem.
			return new ScalePreview(item with{Name=Name(row)},Name(row),before,Hash(row),before==item.Price?"":"Цена отличается от весов.",true);
		}).ToArray();
	}
	public static ScaleResult Apply(IScaleTransport transport, ScaleCatalogue catalogue,ScalePreview[] approved,
		Action<IReadOnlyList<JsonObject>> saveBackup,int? labelId=null)
	{
		Validate(catalogue);
		// Between 1 and 2000 approvals are allowed, with distinct LFCodes.
		if(approved.Length is<1 or>2000||approved.Select(i=>i.Item.LfCode).Distinct().Count()!=approved.Length)
			throw new InvalidDataException("Выберите товары для отправки.");
		var before=transport.Read();
		var index=Index(before);
		var current=Preview(catalogue,before,labelId).Where(p=>p.Item.LfCode>0)
			.ToDictionary(p=>p.Item.LfCode);
		// Each approval is compared with the preview rebuilt from the fresh read, so one
		// difference rejects the whole batch before anything is written.
		foreach(var selected in approved)
			if(selected.Problem!=""||selected.NeedsBinding||selected.Recovered||
				!current.TryGetValue(selected.Item.LfCode,out var now)||now!=selected)
				throw new InvalidDataException("Данные изменились после просмотра. Снова прочитайте весы и проверьте цены.");
		if(index.Count+approved.Count(p=>p.IsNew)>10000)
			throw new InvalidDataException("В каталоге весов не может быть больше 10 000 товаров.");
		// Cloned rows keep the indexed originals intact for the preservation check after writing.
		var desired=index.ToDictionary(p=>p.Key,p=>(JsonObject)p.Value.DeepClone());
		var operations=new List<JsonObject>();
		// Only changed items are written, but every approved item is still counted when
		// confirming.
		foreach(var item in approved.Where(p=>p.Changed))
		{
			if(item.IsNew)
			{
				var row=NewRow(item.Item,catalogue.Prefix,item.LabelId,catalogue.Format);
				// A new row must rebuild to the same hash that was saved earlier as pending, so
				// only rows already reserved in Solnevik are created.
				if(Hash(row)!=item.CreationHash||
					!item.Item.PendingHashes.Split('|').Contains(item.CreationHash))
					throw new InvalidDataException("Сначала сохраните привязку нового товара в Solnevik.");
				// Add throws if the LFCode already exists on the scale.
				desired.Add(item.Item.LfCode,row);
				operations.Add(row);
			}
			else
			{
				var row=desired[item.Item.LfCode];
				// Only name and price change, and the scale's other fields are kept.
				row["PluName"]=item.Item.Name;row["UnitPrice"]=item.Item.Price;
				operations.Add(row);
			}
		}
		// The backup is taken before any write, so a failing callback stops the apply with nothing
		// sent.
		saveBackup(before);
		bool interrupted=false;
		// Ten operations go as batches 0, 1 and 2 of sizes 4, 4 and 2. The first failure stops all
		// later batches.
		for(int offset=0;offset<operations.Count;offset+=4)
		{
			try{transport.Write([.. operations.Skip(offset).Take(4)],offset/4);}
			catch{interrupted=true;break;}
		}
		Dictionary<int,JsonObject> after;
		// If the re-read fails, the result has zero confirmed and no acknowledgements.
		try{after=Index(transport.Read());}
		catch{
		return new(false,0,approved.Length,"Не удалось прочитать результат. Часть товаров могла обновиться. Проверьте связь и заново прочитайте весы.",null,false); }
		int confirmed=approved.Count(p=>after.TryGetValue(p.Item.LfCode,out var row)&&Hash(row)==Hash(desired[p.Item.LfCode]));
		// Verified means the scale holds exactly the desired rows and every approval is confirmed.
		bool verified=after.Count==desired.Count && desired.All(p=>
			after.TryGetValue(p.Key,out var row)&&Hash(row)==Hash(p.Value))&&confirmed==approved.Length;
		// This holds when every original LFCode survives and each row read back equals either its
		// desired or its original form. An unexpected extra row breaks it, and the result then
		// flags manual review.
		bool sourcePreserved=index.Keys.All(after.ContainsKey)&&after.All(p=>
			desired.TryGetValue(p.Key,out var wanted)&&
			(Hash(p.Value)==Hash(wanted)||index.TryGetValue(p.Key,out var old)&&Hash(p.Value)==Hash(old)));
		// A new item is acknowledged only when its read-back hash equals its creation hash.
		var acknowledgements=approved.Where(p=>p.IsNew && after.TryGetValue(p.Item.LfCode,out var row) && Hash(row)==p.CreationHash)
			.Select(p=>new ScaleAcknowledgement(p.Item.ProductId,p.Item.LfCode,p.Item.Code,p.CreationHash)).ToArray();
		return new(verified,confirmed,approved.Length,
			verified?$"Проверено на весах: {confirmed} товаров; добавлено новых: {acknowledgements.Length}. Названия и цены совпадают с Solnevik.":
				$"Подтверждено {confirmed} из {approved.Length}. {(interrupted?"Связь прервалась. ":"")}{(sourcePreserved?"Перед повтором нужно заново прочитать весы.":"Изменились другие данные каталога. Автоотправка остановлена до ручной проверки.")}",acknowledgements,!sourcePreserved);
	}
}
