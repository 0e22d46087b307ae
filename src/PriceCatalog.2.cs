/*
 * Turns the price_compare JSON into the plan comparison, using the zh and en tables plus an
 * optional table for the current language, each with nine feature labels and four plans. The
 * result holds three paid PricePlan records, priced from the zh and en titles, and four
 * PriceColumn cell lists; a missing property or a wrong JSON kind surfaces as
 * InvalidDataException.
 */
using System.Text.Json;
using System.IO;
using System.Text.RegularExpressions;

namespace Brivizo;

/// <summary>JSON 返回的已完整渲染套餐比较表。/> The complete plan comparison table rendered by JSON.</summary>
public record PriceCatalog(List<PricePlan> Plans) {
    /// <summary>
    /// Indexed in step with each plan's nine cells, except that index 6 is labelled with a
    /// different key when values are formatted.
    /// </summary>
    static readonly string[] FeatureKeys = ["时间", "每月放大数量", "放大速度", "服务器", "最大上传大小", "最高放大倍数", "离线任务", "同时放大多张图片", "批量放大"];
    public List<string> Labels { get; init; } = [];
    public List<PriceColumn> Columns { get; init; } = [];
    // 返回字段一一对应：基础版、进阶版、专业版。/> Response fields match these exactly: Basic, Standard, Professional.
    public static PriceCatalog Parse(JsonElement json, string? language = null) {
        try {
        var root = json.GetProperty("lng_dict").GetProperty("price_compare");
        var zh = root.GetProperty("zh");
        var en = root.GetProperty("en");
        var culture = language ?? Localization.Current;
        // A language with no table of its own falls back to the en table, while zh and en are
        // always required.
        var rendered = root.TryGetProperty(culture, out var text) ? text : en;
        var labels = rendered.GetProperty("features").EnumerateArray().Select(x => x.GetString()!).ToList();
        var zhPlans = zh.GetProperty("plans").EnumerateArray().ToList();
        var enPlans = en.GetProperty("plans").EnumerateArray().ToList();
        var renderedPlans = rendered.GetProperty("plans").EnumerateArray().ToList();
        // These shape checks keep plans[1..3] and FeatureKeys[0..8] in range below.
        if (labels.Count != 9 || labels.Any(string.IsNullOrWhiteSpace) || zhPlans.Count != 4 || enPlans.Count != 4 || renderedPlans.Count != 4) throw new InvalidDataException("套餐比较信息不完整");
        var plans = new List<PricePlan>();
        var apiPlans = new[] { "basic", "std", "pro" };
        // Plan 0 is the free plan and is skipped, so i = 0, 1, 2 reads plans 1, 2, 3 as basic, std
        // and pro.
        for (var i = 0; i < 3; i++) {
            var chinese = zhPlans[i + 1];
            var english = enPlans[i + 1];
            var title = chinese.GetProperty("title").GetString()!;
            var englishTitle = english.GetProperty("title").GetString()!;
            var renderedPlan = renderedPlans[i + 1];
            var name = renderedPlan.GetProperty("title").GetString()!;
            var cells = renderedPlan.GetProperty("cells").EnumerateArray().ToList();
            if (cells.Count != 9 || english.GetProperty("cells").GetArrayLength() != 9) throw new InvalidDataException("套餐比较信息不完整");
            // Each cell becomes "label：value"; true or false becomes translated support text, a
            // non-blank string is kept, and any other value rejects the catalog.
            var values = cells.Select((v, n) => L.T(n == 6 ? "本机离线放大" : FeatureKeys[n]) + "：" + v.ValueKind switch {
                System.Text.Json.JsonValueKind.True => L.T("支持"),
                System.Text.Json.JsonValueKind.False => L.T("不支持"),
                System.Text.Json.JsonValueKind.String when !string.IsNullOrWhiteSpace(v.GetString()) => v.GetString()!,
                _ => throw new InvalidDataException("套餐比较信息无效")
            }).ToList();
            // A zh title ending "¥ 29.9" gives 29.9 and an en title ending "$4.99 USD" gives 4.99;
            // a title without such an ending fails the parse.
            plans.Add(new PricePlan(apiPlans[i], name, englishTitle,
                Amount(title, @"[￥¥]\s*([0-9]+(?:\.[0-9]{1,2})?)\s*$"),
                Amount(englishTitle, @"\$\s*([0-9]+(?:\.[0-9]{1,2})?)\s+USD\s*$"), values));
        }
        var columns = new List<PriceColumn>();
        // Columns run free, pro, std, basic, and their cells go through PriceCell.Parse instead of
        // the text formatting above.
        foreach (var (plan, api) in new[] { (0, "free"), (3, "pro"), (2, "std"), (1, "basic") }) {
            var cells = renderedPlans[plan].GetProperty("cells").EnumerateArray().Select(PriceCell.Parse).ToList();
            if (cells.Count != 9) throw new InvalidDataException("套餐比较信息不完整");
            columns.Add(new PriceColumn(api, cells));
        }
        return new PriceCatalog(plans) { Labels = labels, Columns = columns };
        } catch (Exception error) when (error is KeyNotFoundException or InvalidOperationException) { throw new InvalidDataException("套餐价格暂不可用，请重新获取", error); }
        // The amount must parse with the invariant culture and be above zero.
        static decimal Amount(string title, string pattern) {
            var match = Regex.Matches(title, pattern);
            if (match.Count != 1 || !decimal.TryParse(match[0].Groups[1].Value, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var value) || value <= 0) throw new InvalidDataException("套餐金额或币种无效");
            return value;
        }
    }
}
