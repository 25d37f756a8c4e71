/*
 * Holds sheet stock entries in an immutable warehouse: Create wraps a fresh copy of the given
 * stock, and SheetWarehouse finds items by that copy's Id.
 */
using System.Collections.Immutable;

namespace PelmeTix.Domain;

public sealed record WarehouseItem
{
   public required Guid        Id       { get; init; }
   public required SheetStock  Stock    { get; init; }
   public int                  Quantity { get; init; }
   public string               Location { get; init; } = "";
   public string               Note     { get; init; } = "";
   public DateTime             AddedUtc { get; init; } = DateTime.UtcNow;

   public static WarehouseItem Create(SheetStock stock, int quantity, string note = "", string location = "")
   {
      ArgumentNullException.ThrowIfNull(stock);

      return new WarehouseItem
      {
         Id       = Guid.NewGuid(),
         Stock    = stock with { Id = Guid.NewGuid(), AvailableCount = 0, Enabled = true },
         Quantity = Math.Max(0, quantity),
         Note     = note,
         Location = location,
      };
   }
}

public sealed record SheetWarehouse
{
   public static SheetWarehouse Empty { get; } = new();

   public ImmutableList<WarehouseItem> Items { get; init; } =
      ImmutableList<WarehouseItem>.Empty;

   /// <summary>
   /// Returns the first match, or null when none matches.
   /// </summary>
   public WarehouseItem? FindByStock(Guid stockId) =>
      Items.FirstOrDefault(i => i.Stock.Id == stockId);
}
