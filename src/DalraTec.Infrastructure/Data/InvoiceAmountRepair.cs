/*
 * Rewrites the amount columns of stored invoice headers, their lines and their tax rows from the
 * "data" object in each invoice's raw JSON. RepairAsync gathers the raw ids and works through them
 * in batches of 50. For each batch it loads the headers with their lines and taxes, plus the
 * matching raw JSON, and applies FixHeader, FixLines and FixTaxes in memory. It then saves and
 * clears the change tracker before the next batch. Rows whose raw JSON is missing, unparseable or
 * has no "data" object are left untouched, and the returned counts include only rows whose values
 * actually differed.
 */
using DalraTec.Domain.Entities;
using DalraTec.Shared;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;

namespace DalraTec.Infrastructure.Data;

/// <summary>Recompute and rewrite the amount columns of invoice-level rows from detail_raw_json.</summary>
public static class InvoiceAmountRepair
{
    private const int BatchSize = 50;

    public static async Task<InvoiceAmountRepairResult> RepairAsync(StagingDbContext ctx, CancellationToken ct = default)
    {
        // Headers with an InvoiceRawId of zero or less have no raw record to read from, so they
        // are left out.
        var ids = await ctx.InvoiceHeaders
            .Select(h => h.InvoiceRawId)
            .Where(i => i > 0)
            .ToListAsync(ct);

        int headersFixed = 0, linesFixed = 0, taxesFixed = 0;
        foreach (var batch in ids.Chunk(BatchSize))
        {
            var rawIds = batch.ToList();

            var headers = await ctx.InvoiceHeaders
                .Include(h => h.Lines)
                .Include(h => h.Taxes)
                .Where(h => rawIds.Contains(h.InvoiceRawId))
                .ToListAsync(ct);

            var rawById = await ctx.InvoiceRaws
                .Where(r => rawIds.Contains(r.Id))
                .Select(r => new { r.Id, r.RawJson })
                .ToDictionaryAsync(r => r.Id, r => r.RawJson, ct);

            foreach (var header in headers)
            {
                // A header with no raw row in this batch's dictionary is left unchanged.
                if (!rawById.TryGetValue(header.InvoiceRawId, out var rawJson)) continue;

                JObject detail;
                try
                {
                    if (JObject.Parse(rawJson)["data"] is not JObject data) continue; // extraction failed for this invoice
                    detail = data;
                }
                catch { continue; } // malformed envelope — leave the row untouched

                bool headerChanged = FixHeader(header, detail);
                int linesChanged = FixLines(header, detail);
                int taxesChanged = FixTaxes(header, detail);

                if (headerChanged) headersFixed++;
                linesFixed += linesChanged;
                taxesFixed += taxesChanged;
            }

            await ctx.SaveChangesAsync(ct);
            // Clearing after each save stops tracked entities from piling up across batches; each
            // batch loads its own rows fresh.
            ctx.ChangeTracker.Clear();
        }

        return new InvoiceAmountRepairResult(headersFixed, linesFixed, taxesFixed);
    }

    private static bool FixHeader(InvoiceHeader header, JObject detail)
    {
        bool changed = false;

        // A field is overwritten only when TryRead succeeds and the stored value differs.
        if (JsonNumber.TryRead(detail["tgtcthue"], out var before) && header.TotalAmountBeforeTax != before)
        {
            header.TotalAmountBeforeTax = before;
            changed = true;
        }
        if (JsonNumber.TryRead(detail["tgtthue"], out var tax) && header.TotalTaxAmount != tax)
        {
            header.TotalTaxAmount = tax;
            changed = true;
        }
        // When the total reads as 0 and the pre-tax total, possibly just updated above, is
        // positive, the total is derived instead. For example, 1,000,000 before tax plus 80,000
        // tax gives 1,080,000. The check below writes the total when the key reads successfully or
        // a nonzero total was derived.
        var total = JsonNumber.Read(detail["tgtttbso"]);
        if (total == 0 && header.TotalAmountBeforeTax > 0)
            total = header.TotalAmountBeforeTax + header.TotalTaxAmount;
        if (JsonNumber.TryRead(detail["tgtttbso"], out _) || total != 0)
        {
            if (header.TotalAmount != total)
            {
                header.TotalAmount = total;
                changed = true;
            }
        }
        return changed;
    }

    private static int FixLines(InvoiceHeader header, JObject detail)
    {
        // Line items come from the first of the three keys that holds an array.
        var rawLines = detail["hdhhdvu"] as JArray ?? detail["hhdvu"] as JArray ?? detail["chi_tiet"] as JArray;
        // Lines are paired by position, so a count mismatch skips every line of this header
        // instead of pairing the wrong rows.
        if (rawLines is null || rawLines.Count != header.Lines.Count) return 0;

        int fixedCount = 0;
        var lines = header.Lines.OrderBy(x => x.LineNumber).ToList();
        for (int i = 0; i < lines.Count; i++)
        {
            var rl = rawLines[i];
            var line = lines[i];

            var qty = JsonNumber.Read(rl["sluong"]);
            var price = JsonNumber.Read(rl["dgia"]);
            var amount = JsonNumber.Read(rl["thtien"]);
            var taxRate = JsonNumber.ReadNullable(rl["tsuat"]);
            var taxAmount = JsonNumber.ReadNullable(rl["tthue"]);
            var discRate = JsonNumber.ReadNullable(rl["tlckhau"]);
            var discAmount = JsonNumber.ReadNullable(rl["stckhau"]);

            // A zero amount is rebuilt as quantity times price only when there is no discount. For
            // example, a quantity of 3 at a price of 20,000 gives 60,000.
            if (amount == 0 && qty > 0 && price > 0 && (discAmount ?? 0m) == 0 && (discRate ?? 0m) == 0)
                amount = qty * price;

            // A missing tax counts as zero, so 60,000 plus 6,000 tax gives 66,000, and 60,000 with
            // no tax stays 60,000.
            var afterTax = amount + (taxAmount ?? 0m);

            // An unchanged line is skipped so that it is not counted as fixed.
            if (line.Quantity == qty && line.UnitPrice == price && line.Amount == amount
                && line.TaxRate == taxRate && line.TaxAmount == taxAmount
                && line.DiscountRate == discRate && line.DiscountAmount == discAmount
                && line.AmountAfterTax == afterTax)
                continue;

            line.Quantity = qty;
            line.UnitPrice = price;
            line.Amount = amount;
            line.TaxRate = taxRate;
            line.TaxAmount = taxAmount;
            line.DiscountRate = discRate;
            line.DiscountAmount = discAmount;
            line.AmountAfterTax = afterTax;
            fixedCount++;
        }
        return fixedCount;
    }

    private static int FixTaxes(InvoiceHeader header, JObject detail)
    {
        var arr = detail["thueSuats"] as JArray;
        if (arr is null || arr.Count != header.Taxes.Count) return 0;

        int fixedCount = 0;
        // Tax rows are ordered by Id and paired by position with the thueSuats array, and only
        // when both counts match.
        var taxes = header.Taxes.OrderBy(x => x.Id).ToList();
        for (int i = 0; i < taxes.Count; i++)
        {
            var j = arr[i];
            var rate = JsonNumber.Read(j["tsuat"]);
            var taxable = JsonNumber.Read(j["thtien"]);
            var tax = JsonNumber.Read(j["tthue"]);
            var t = taxes[i];

            if (t.TaxRate == rate && t.TaxableAmount == taxable && t.TaxAmount == tax) continue;

            t.TaxRate = rate;
            t.TaxableAmount = taxable;
            t.TaxAmount = tax;
            fixedCount++;
        }
        return fixedCount;
    }
}

/// <summary>How many headers, lines and tax rows RepairAsync rewrote.</summary>
public sealed record InvoiceAmountRepairResult(int HeadersFixed, int LinesFixed, int TaxesFixed);
