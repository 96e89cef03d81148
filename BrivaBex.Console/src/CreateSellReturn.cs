using System.Collections.Generic;
using System.Linq;

namespace BrivaBex.Console;

public class CreateSellReturnRequest
{
    public string? BuyerEmail { get; set; }

    public decimal CashSum { get; set; } // Сумма по чеку наличными

    public decimal BankSum { get; set; } // Сумма по чеку электронными
        
    public decimal Credit { get; set; } // Сумма по чеку постоплатой (в кредит)

    public List<ProductReturnModel> Products { get; set; }
    
    public bool Validate()
    {
        // A null or empty Products list fails; discount is not checked here, and each item needs
        // positive price and quantity.
        return CashSum >= 0 && BankSum >= 0 && Credit >= 0 && Products?.Count > 0 && Products.All(a => a.Price > 0 && a.Quantity > 0);
    }
}

public class ProductReturnModel
{
    public string Name { get; set; }

    public decimal Price { get; set; }

    public decimal Quantity { get; set; }

    public TaxType TaxType { get; set; }

    public Unit UnitId { get; set; }

    public string? UnitSymbol { get; set; }

    public bool Payment { get; set; } //Признак оплаты в счет неоплаченной поставки
}
