/*
 * Checks that PriceCatalog.Parse turns a price_compare JSON block into paid plans, feature labels
 * and comparison columns, and refuses malformed input with InvalidDataException. Catalog builds a
 * well-formed zh and en pair. The parsing test reads that pair in two languages, while the refusal
 * test changes one spot per case and then parses as en.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Brivizo.Tests;

public class PriceCatalogTests
{
    static JsonObject Catalog()
    {
        // Builds one language block with nine features and one plan per title, so each plan's nine
        // cells line up with the features.
        static JsonObject block(string language, string[] titles) => new()
        {
            ["features"] = new JsonArray(Enumerable.Range(1, 9).Select(n => (JsonNode)$"{language} feature {n}").ToArray()),
            ["plans"] = new JsonArray(titles.Select((title, plan) => (JsonNode)new JsonObject
            {
                ["title"] = title,
                ["cells"] = new JsonArray(Enumerable.Range(0, 9).Select(n => n switch { 0 => (JsonNode)$"{language} {plan}", 1 => true, _ => false }).ToArray())
            }).ToArray())
        };
        return new()
        {
            ["lng_dict"] = new JsonObject
            {
                ["price_compare"] = new JsonObject
                {
                    ["zh"] = block("zh", ["免费", "基础版 ¥ 19.9", "标准版 ¥29", "专业版 ￥ 59.90"]),
                    ["en"] = block("en", ["Free", "Basic $ 2.99 USD", "Standard $4 USD", "Pro $ 8.5 USD"])
                }
            }
        };
    }

    [Theory]
    [InlineData("fr", "en", "Basic $ 2.99 USD")]
    [InlineData("zh", "zh", "基础版 ¥ 19.9")]
    public void ParsesPaidPlansAndColumnsInTheShownLanguage(string language, string shown, string basicTitle)
    {
        // fr has no block of its own, so the first case expects the en block to be shown.
        var catalog = PriceCatalog.Parse(JsonSerializer.SerializeToElement(Catalog()), language);
        Assert.Equal(["basic", "std", "pro"], catalog.Plans.Select(p => p.Goods));
        // Yuan amounts always come from the zh titles and dollar amounts from the en titles,
        // whatever language is requested. The titles differ in spacing, currency sign form and
        // trailing zeros, and the free plan at index 0 is left out.
        Assert.Equal([19.9m, 29m, 59.9m], catalog.Plans.Select(p => p.Cny));
        Assert.Equal([2.99m, 4m, 8.5m], catalog.Plans.Select(p => p.Usd));
        Assert.Equal((basicTitle, "Basic $ 2.99 USD"), (catalog.Plans[0].Title, catalog.Plans[0].EnglishTitle));
        Assert.All(catalog.Plans, p => Assert.Equal(9, p.Features.Count));
        Assert.EndsWith($"{shown} 3", catalog.Plans[2].Features[0]);
        Assert.Equal(Enumerable.Range(1, 9).Select(n => $"{shown} feature {n}"), catalog.Labels);
        // Columns list free first, then the paid plans from last to first, so the Duration texts
        // run 0, 3, 2, 1.
        Assert.Equal(["free", "pro", "std", "basic"], catalog.Columns.Select(c => c.Goods));
        Assert.Equal([$"{shown} 0", $"{shown} 3", $"{shown} 2", $"{shown} 1"], catalog.Columns.Select(c => c.Duration));
        Assert.All(catalog.Columns, c => Assert.Equal((true, false), (c.Cells[1].Supported, c.Cells[8].Supported)));
    }

    [Theory]
    [InlineData("no en block")]
    [InlineData("eight features")]
    [InlineData("three plans")]
    [InlineData("eight cells")]
    [InlineData("number cell")]
    [InlineData("blank free cell")]
    [InlineData("no yuan amount")]
    [InlineData("zero dollars")]
    [InlineData("three decimals")]
    public void MalformedCatalogsAreRefused(string flaw)
    {
        var json = Catalog();
        var compare = json["lng_dict"]!["price_compare"]!.AsObject();
        JsonNode zh = compare["zh"]!, en = compare["en"]!;
        switch (flaw)
        {
            case "no en block": compare.Remove("en"); break;
            case "eight features": en["features"]!.AsArray().RemoveAt(0); break;
            case "three plans": zh["plans"]!.AsArray().RemoveAt(3); break;
            case "eight cells": en["plans"]![2]!["cells"]!.AsArray().RemoveAt(0); break;
            case "number cell": en["plans"]![1]!["cells"]![4] = 5; break;
            case "blank free cell": en["plans"]![0]!["cells"]![4] = " "; break;
            case "no yuan amount": zh["plans"]![2]!["title"] = "标准版"; break;
            case "zero dollars": en["plans"]![3]!["title"] = "Pro $ 0 USD"; break;
            case "three decimals": en["plans"]![1]!["title"] = "Basic $ 2.999 USD"; break;
        }
        Assert.Throws<InvalidDataException>(() => PriceCatalog.Parse(JsonSerializer.SerializeToElement(json), "en"));
    }
}
