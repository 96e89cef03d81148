using System.Collections.Generic;
using System.Linq;

namespace BrivaBex.Console;

public class CreateSellRequest
{
    public string? BuyerEmail { get; set; }

    public decimal CashSum { get; set; } // Сумма по чеку наличными

    public decimal BankSum { get; set; } // Сумма по чеку электронными
        
    public decimal Prepaid { get; set; } // Сумма по чеку предоплатой (зачетом аванса и (или) предыдущих платежей)
        
    public decimal Credit { get; set; } // Сумма по чеку постоплатой (в кредит)

    public decimal Total { get; set; } // Сумма по чеку(БСО) «итог»

    public List<ProductModel> Products { get; set; }

    public bool Validate()
    {
        // A null or empty Products list fails, since a null count compares false; sums may be
        // zero, but each product needs positive price and quantity and a non-negative discount.
        return CashSum >= 0 && BankSum >= 0 && Prepaid >= 0 && Credit >= 0 && Total >= 0 && Products?.Count > 0 && Products.All(a => a.Price > 0 && a.Quantity > 0 && a.Discount >= 0);
    }
}

public class ProductModel
{
    public string Name { get; set; }

    public decimal Price { get; set; }

    public decimal Quantity { get; set; }

    public decimal Discount { get; set; }

    public TaxType TaxType { get; set; }

    public Unit UnitId { get; set; }

    public string? UnitSymbol { get; set; }

    public bool Prepaid { get; set; } // Аванс
}
