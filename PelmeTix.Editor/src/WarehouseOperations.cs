using System.Collections.Immutable;
using PelmeTix.Domain;

namespace PelmeTix.Editor;

/// <summary>
/// Uso do armazém da máquina × estado do projeto.
///
/// A placa usada (chapa inteira ou sobra) é BAIXADA do estoque.
/// Sobras podem voltar como itens novos no armazém.
/// Operações puras: o chamador decide o que grava.
/// </summary>
public static class WarehouseOperations
{
    public static SheetWarehouse Add(SheetWarehouse warehouse, WarehouseItem item) =>
        warehouse with { Items = warehouse.Items.Add(item) };

    public static SheetWarehouse Remove(SheetWarehouse warehouse, Guid itemId) =>
        warehouse with { Items = warehouse.Items.RemoveAll(i => i.Id == itemId) };

    /// <summary>Troca o item (mesmo Id) — o refinamento das quantidades.</summary>
    public static SheetWarehouse Update(SheetWarehouse warehouse, WarehouseItem item)
    {
        var index = warehouse.Items.FindIndex(x => x.Id == item.Id);
        // An unknown id returns the same warehouse instance.
        return index < 0 ? warehouse : warehouse with { Items = warehouse.Items.SetItem(index, item) };
    }

    public static SheetWarehouse SetQuantity(SheetWarehouse warehouse, Guid itemId, int quantity)
    {
        var item = warehouse.Items.FirstOrDefault(i => i.Id == itemId);
        // Negative quantities are clamped to zero, and an unknown id leaves the warehouse
        // unchanged.
        return item is null ? warehouse : Update(warehouse, item with { Quantity = Math.Max(0, quantity) });
    }

    /// <summary>
    /// Leva os itens pro projeto antes de rodar o nest: cada um vira stock de
    /// chapa habilitado com AvailableCount = quantidade. Item já presente no
    /// projeto (mesmo Id do stock) mantém a prioridade do projeto. Sobras (Priority 0)
    /// entram ganhando prioridade 1 e no início da lista de stocks.
    /// </summary>
    public static ProjectState TakeIntoProject(ProjectState state, IEnumerable<WarehouseItem> items)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(items);
        foreach (var item in items)
        {
            // Items with zero or negative quantity are skipped, so they never enter the project.
            if (item.Quantity <= 0)
            {
                continue;
            }

            var stock = item.Stock with
            {
                AvailableCount = item.Quantity,
                Enabled = true,
                Priority = item.Stock.IsRemnant && item.Stock.Priority == 0 ? 1 : item.Stock.Priority,
            };
            var existing = state.FindSheetStock(stock.Id);
            if (existing is not null)
            {
                // Stock já no projeto: a prioridade vale a do projeto;
                // dimensões e contador vêm da máquina.
                state = state.WithSheetStock(stock with { Priority = existing.Priority });
            }
            else
            {
                // New remnants go to the front of the stock list and full sheets go to the end.
                state = stock.IsRemnant
                    ? ProjectOperations.InsertSheetStock(state, 0, stock)
                    : ProjectOperations.AddSheetStock(state, stock);
            }
        }

        return state;
    }

    /// <summary>
    /// Uso da execução atual: folhas com peças no plano, agrupadas por stock,
    /// × item do armazém desse stock. Remaining é a sugestão do que sobra
    /// no catálogo, nunca abaixo de zero.
    /// </summary>
    public static IReadOnlyList<WarehouseUsage> Usage(SheetWarehouse warehouse, ProjectState state)
    {
        ArgumentNullException.ThrowIfNull(warehouse);
        ArgumentNullException.ThrowIfNull(state);
        var used = state.Layout.Sheets
            .Where(s => s.Placements.Count > 0)
            .GroupBy(s => s.SheetStockId);
        var result = new List<WarehouseUsage>();
        foreach (var group in used)
        {
            var item = warehouse.FindByStock(group.Key);
            if (item is not null)
            {
                var usedCount = group.Count();
                // For example, quantity 3 with 5 sheets used gives Remaining 0, not -2.
                result.Add(new WarehouseUsage(item, usedCount, Math.Max(0, item.Quantity - usedCount)));
            }
        }

        return result;
    }

    /// <summary>Baixa do catálogo o consumo mostrado na prévia — Remaining vira o estoque real.</summary>
    public static SheetWarehouse Deduct(SheetWarehouse warehouse, IEnumerable<WarehouseUsage> usage)
    {
        ArgumentNullException.ThrowIfNull(usage);
        foreach (var item in usage)
        {
            // Quantities are set to Remaining rather than decremented, so deducting the same usage
            // twice gives the same result.
            warehouse = SetQuantity(warehouse, item.Item.Id, item.Remaining);
        }

        return warehouse;
    }

    public static SheetWarehouse AddRemnants(SheetWarehouse warehouse, IEnumerable<SheetStock> remnants, string note)
    {
        ArgumentNullException.ThrowIfNull(remnants);
        foreach (var stock in remnants)
        {
            // Each remnant becomes its own item with quantity 1.
            warehouse = Add(warehouse, WarehouseItem.Create(stock, 1, note, ""));
        }

        return warehouse;
    }
}

/// <summary>Uso de uma placa do armazém na execução atual do plano.</summary>
public sealed record WarehouseUsage(WarehouseItem Item, int Used, int Remaining);
