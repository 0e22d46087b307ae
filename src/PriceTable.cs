using System.IO;
using System.Text.Json;
namespace Brivizo;
/// <summary>平台返回的套餐报价。</summary>
public record PricePlan(string Goods, string Title, string EnglishTitle, decimal Cny, decimal Usd, List<string> Features);
/// <summary>平台返回的 JSON 标量或布尔含义。</summary>
public record PriceCell(string? Text, bool? Supported)
{
    /// <summary>只接受 JSON true、false 或非空字符串。</summary>
    public static PriceCell Parse(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.True => new(null, true),
        JsonValueKind.False => new(null, false),
        JsonValueKind.String when !string.IsNullOrWhiteSpace(value.GetString()) => new(value.GetString(), null),
        _ => throw new InvalidDataException("套餐比较信息无效")
    };
}
/// <summary>
/// 每列代表一个套餐，并携带其比较单元格。
/// </summary>
public record PriceColumn(string Goods, List<PriceCell> Cells)
{
    /// <summary>比较表首格使用的时长。</summary>
    public string Duration => Cells[0].Text ?? "—";
}
