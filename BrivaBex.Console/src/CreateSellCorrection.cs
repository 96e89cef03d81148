namespace BrivaBex.Console;

public class CreateSellCorrectionRequest
{
    public decimal CashSum { get; set; } // Сумма по чеку наличными

    public decimal BankSum { get; set; } // Сумма по чеку электронными
    
    /// <summary>
    /// Only requires both sums to be non-negative; zero for both passes.
    /// </summary>
    public bool Validate()
    {
        return CashSum >= 0 && BankSum >= 0;
    }
}
