/*
 * Builds a price comparison from the lng_dict.price_compare section of a JSON document, which must
 * contain "zh" and "en" entries and may contain the requested language, with English as the
 * fallback. Parse checks a fixed shape of 9 feature labels and 4 plans per language. It turns
 * plans 1 to 3 into PricePlan records, reading their amounts from the Chinese and English titles.
 * All four plans become PriceColumn entries. Missing properties and wrong JSON kinds are reported
 * as InvalidDataException.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Brivizo;

/// <summary>Normalized package comparison returned in the selected client language.</summary>
public record PriceCatalog(List<PricePlan> Plans) {
	/// <summary>
	/// Indexed by cell position, so its 9 entries line up with the 9-label and 9-cell checks;
	/// position 6 is replaced by a different key when labels are built.
	/// </summary>
	static readonly string[] FeatureKeys = {
		"时间", "每月放大数量", "放大速度", "服务器", "最大上传大小", "最高放大倍数",
		"离线任务", "同时放大多张图片", "批量放大"
	};

	public List<string> Labels { get; init; } = [];
	public List<PriceColumn> Columns { get; init; } = [];

	public static PriceCatalog Parse(JsonElement json, string? language = null) {
		try {
			JsonElement root = json.GetProperty("lng_dict"), comparison = root.GetProperty("price_compare");
			JsonElement chinese = comparison.GetProperty("zh"), english = comparison.GetProperty("en");
			// An explicit language wins over Localization.Current; a code with no entry under
			// price_compare falls back to the English block.
			string languageCode = language ?? Localization.Current;
			JsonElement preferred = comparison.TryGetProperty(languageCode, out JsonElement current)
				? current : english;
			List<string> labels = preferred.GetProperty("features").EnumerateArray()
				.Select(x => x.GetString()!).ToList();
			List<JsonElement> chinesePlans = chinese.GetProperty("plans").EnumerateArray().ToList(),
				englishPlans = english.GetProperty("plans").EnumerateArray().ToList(),
				currentPlans = preferred.GetProperty("plans").EnumerateArray().ToList();
			if (labels.Count != 9 || labels.Any(string.IsNullOrWhiteSpace) ||
				chinesePlans.Count != 4 || englishPlans.Count != 4 || currentPlans.Count != 4)
				throw new InvalidDataException("套餐比较信息不完整");
			List<PricePlan> paid = new();
			string[] keys = { "basic", "std", "pro" };
			for (int i = 0; i < keys.Length; i++) {
				// The i + 1 offset skips plan 0, which the column loop below treats as the free
				// plan, so keys[0] "basic" pairs with plan 1.
				JsonElement chinesePlan = chinesePlans[i + 1], englishPlan = englishPlans[i + 1];
				string chineseTitle = chinesePlan.GetProperty("title").GetString()!,
					englishTitle = englishPlan.GetProperty("title").GetString()!;
				JsonElement currentPlan = currentPlans[i + 1];
				string currentTitle = currentPlan.GetProperty("title").GetString()!;
				List<JsonElement> cells = currentPlan.GetProperty("cells").EnumerateArray().ToList();
				// Only the current and English cell counts are checked, because the Chinese plan
				// supplies only its title.
				if (cells.Count != 9 || englishPlan.GetProperty("cells").GetArrayLength() != 9)
					throw new InvalidDataException("套餐比较信息不完整");
				List<string> values = cells.Select((v, n) => {
					// Each value becomes a translated label, a full-width colon and a value: true
					// becomes the translated support text, and a non-blank string is kept as it
					// is; null, numbers or blank strings throw.
					string label = L.T(n == 6 ? "本机离线放大" : FeatureKeys[n]);
					string value = v.ValueKind switch {
						JsonValueKind.True => L.T("支持"),
						JsonValueKind.False => L.T("不支持"),
						JsonValueKind.String when !string.IsNullOrWhiteSpace(v.GetString()) => v.GetString()!,
						_ => throw new InvalidDataException("套餐比较信息无效")
					};
					return label + "：" + value;
				}).ToList();
				// The Chinese amount must end the title as a yuan sign plus number, and the
				// English one as "$ 4.99 USD"-style text, giving 4.99; at most two decimals are
				// accepted.
				paid.Add(new(keys[i], currentTitle, englishTitle,
					Amount(chineseTitle, @"[￥¥]\s*([0-9]+(?:\.[0-9]{1,2})?)\s*$"),
					Amount(englishTitle, @"\$\s*([0-9]+(?:\.[0-9]{1,2})?)\s+USD\s*$"), values));
			}
			List<PriceColumn> columns = new();
			// Pairs plan rows with package names in display order free, pro, std, basic, so row 3
			// becomes the "pro" column.
			foreach ((int row, string package) in new (int, string)[] {
				(0, "free"), (3, "pro"), (2, "std"), (1, "basic") }) {
				List<PriceCell> values = currentPlans[row].GetProperty("cells").EnumerateArray()
					.Select(PriceCell.Parse).ToList();
				if (values.Count != 9) throw new InvalidDataException("套餐比较信息不完整");
				columns.Add(new(package, values));
			}
			return new PriceCatalog(paid) { Labels = labels, Columns = columns };
		} catch (Exception error) when (error is KeyNotFoundException or InvalidOperationException) {
			// Reached only for KeyNotFoundException from a missing GetProperty or
			// InvalidOperationException from reading the wrong JSON kind; InvalidDataException
			// thrown by the checks above passes through unwrapped.
			throw new InvalidDataException("套餐价格暂不可用，请重新获取", error);
		}

		// Requires exactly one match and a positive value; AllowDecimalPoint with the invariant
		// culture rejects signs and thousands separators, so a zero price throws.
		decimal Amount(string title, string pattern) {
			MatchCollection matches = Regex.Matches(title, pattern);
			if (matches.Count != 1 || !decimal.TryParse(matches[0].Groups[1].Value,
					NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal value) || value <= 0)
				throw new InvalidDataException("套餐金额或币种无效");
			return value;
		}
	}
}
